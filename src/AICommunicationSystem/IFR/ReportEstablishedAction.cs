/*
 * Builds the pilot's call reporting that the aircraft is established on its approach, choosing
 * phrase variants from the assigned runway and the first word of the flight-plan approach name. It
 * also registers the keywords that recognise the report. The constructor sets the action's labels
 * and then calls RegenerateAction. RegenerateAction replaces the transmission with a fresh phrase
 * list on every call and appends one keyword evaluator to parseEntry. ReturnRequest turns the
 * action into a ReportEstablishedRequest for the same aircraft.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    public class ReportEstablishedAction : IFRPlayerAction
    {
        public ReportEstablishedAction(Aircraft aircraft, CommonData commonData, bool showAction) : base(aircraft, commonData)
        {
            actionName = "Report Established";
            actionLlmHint =
                "The pilot is reporting that they are established on the approach. "
                + "Common phrases: 'Established runway 22.', 'Established ILS 22.', 'Established on the localizer.', "
                + "'Localizer established, runway X.', 'Established on final approach track.'.";
            this.showAction = showAction;
            // RegenerateAction runs last, after the labels are in place. It reads the aircraft's
            // current runway and flight plan, so calling it again later picks up any changes to
            // either.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // A new Transmission and phrase list are created on every call, so no phrase from an
            // earlier call carries over. The list must exist before any of the Add calls below.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>();
            
            // Get runway and approach type
            string assignedRunway = aircraft.AircraftStateFlags.assignedRunway;
            // Stays null when the flight plan has no approach name, which skips every
            // approach-type phrase below.
            string approachType = null;
            
            // Extract approach type from the approach name
            string approachNameRaw = aircraft.FlightPlan.approachNameRaw;
            if (!string.IsNullOrEmpty(approachNameRaw))
            {
                // Extract first word of approach name which contains the type (ILS, RNAV, VOR, etc.)
                int spaceIndex = approachNameRaw.IndexOf(' ');
                // The type is the text before the first space: "ILS 22L" gives "ILS", and a name
                // with no space, such as "VOR", is kept whole. A name that starts with a space has
                // spaceIndex 0, so the whole raw string is kept and matches none of the ILS-family
                // names.
                approachType = spaceIndex > 0 ? approachNameRaw.Substring(0, spaceIndex) : approachNameRaw;
            }
            
            // Build runway text if available
            bool hasRunway = !string.IsNullOrEmpty(assignedRunway);
            // tsRunway is read only inside branches guarded by hasRunway, so its default value
            // never reaches a phrase.
            TextSpeakPhrase tsRunway = hasRunway 
                ? ScriptCommon.ReturnTextSpeakRunway(assignedRunway, aircraft.AircraftData.Region)
                : default;
            
            // Phrase construction: build several phrase variants based on available information
            
            // Generic established phrase (works for all approach types)
            if (hasRunway)
            {
                // Added for any approach type whenever a runway exists. The text form says
                // "established on final approach" and the spoken form says "on final approach".
                transmission.textSpeakPhrases.Add(new TextSpeakPhrase(
                    aircraft.AircraftData.CallsignText + ", established on final approach, " + tsRunway.text + ".",
                    aircraft.AircraftData.CallsignSpoken + ", on final approach, " + tsRunway.speak + "."));
            }
            
            // Approach-type specific phrases
            if (!string.IsNullOrEmpty(approachType))
            {
                // ILS approach specific
                if (approachType == "ILS" || approachType == "MLS" || approachType == "LOCALIZER" || 
                    approachType == "LOCALIZER_BACK_COURSE" || approachType == "LDA" || approachType == "SDF")
                {
                    // ILS type approaches
                    if (approachType == "ILS" && hasRunway)
                    {
                        // The comparisons are case-sensitive, so only an upper-case "ILS" reaches
                        // this branch. With a runway this gives three phrases in total: the
                        // generic final-approach phrase plus these two.
                        transmission.textSpeakPhrases.Add(new TextSpeakPhrase(
                            aircraft.AircraftData.CallsignText + ", established ILS " + tsRunway.text + ".",
                            aircraft.AircraftData.CallsignSpoken + ", established ILS " + tsRunway.speak + "."));
                        
                        // Simple variant without ILS
                        transmission.textSpeakPhrases.Add(new TextSpeakPhrase(
                            aircraft.AircraftData.CallsignText + ", established " + tsRunway.text + ".",
                            aircraft.AircraftData.CallsignSpoken + ", established " + tsRunway.speak + "."));
                    }
                    else if (hasRunway)
                    {
                        // Localizer variants
                        transmission.textSpeakPhrases.Add(new TextSpeakPhrase(
                            aircraft.AircraftData.CallsignText + ", localizer established, runway " + tsRunway.text + ".",
                            aircraft.AircraftData.CallsignSpoken + ", localizer established, runway " + tsRunway.speak + "."));
                        
                        // Reached by MLS, LOCALIZER, LOCALIZER_BACK_COURSE, LDA and SDF when a
                        // runway exists, again giving three phrases. Any member of the family
                        // without a runway, ILS included, falls through to the single localizer
                        // phrase.
                        transmission.textSpeakPhrases.Add(new TextSpeakPhrase(
                            aircraft.AircraftData.CallsignText + ", established " + tsRunway.text + ".",
                            aircraft.AircraftData.CallsignSpoken + ", established " + tsRunway.speak + "."));
                    }
                    else
                    {
                        // Without runway - just localizer
                        transmission.textSpeakPhrases.Add(new TextSpeakPhrase(
                            aircraft.AircraftData.CallsignText + ", established on the localizer.",
                            aircraft.AircraftData.CallsignSpoken + ", established on the localizer."));
                    }
                }
                else
                {
                    // Generic approach - no instrument landing system
                    transmission.textSpeakPhrases.Add(new TextSpeakPhrase(
                        aircraft.AircraftData.CallsignText + ", established on final approach course.",
                        aircraft.AircraftData.CallsignSpoken + ", established on final approach course."));
                }
            }

            // If no phrases were generated, add fallback
            if (transmission.textSpeakPhrases.Count == 0)
            {
                // Used only when there is neither a runway nor an approach name. Any non-empty
                // approach type adds at least one phrase, even without a runway.
                transmission.textSpeakPhrases.Add(new TextSpeakPhrase(
                    aircraft.AircraftData.CallsignText + ", established.",
                    aircraft.AircraftData.CallsignSpoken + ", established."));
            }

            // Set up voice recognition input
            ParseEvaluator parseEvaluator = new ParseEvaluator();
            // The keyword set is fixed and does not depend on the approach type or runway. A fresh
            // evaluator is appended to parseEntry on every regeneration.
            parseEvaluator.keywords.Add(new ParseKeyword("established", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("ILS", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("on final", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("localizer", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("track", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Creates a new request object on each call, tied to the aircraft the phrases were
            // built from.
            return new ReportEstablishedRequest(aircraft);
        }
    }
}
