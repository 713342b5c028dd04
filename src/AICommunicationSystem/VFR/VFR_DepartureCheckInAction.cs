/*
 * Builds the pilot's check-in with the radar facility after a VFR departure handoff, with two
 * phrasings chosen by the tuned controller's region. The US form gives departure airport and
 * present altitude. The other form gives "airborne" and, if set, the assigned altitude from the
 * state flags. Both variants share one keyword set, and selection returns a
 * `VFR_DepartureCheckInRequest`.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Player check-in after a VFR departure handoff to the tuned radar facility. Quick action: contextual
    /// callsign + PRESENT altitude only (US) / assigned altitude (UK) - the departure report already gave the position.
    /// </summary>
    public class VFR_DepartureCheckInAction : VFRPlayerAction
    {
        public VFR_DepartureCheckInAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = ScriptCommon.announceOnFreq;
            actionLlmHint = "The pilot is checking in with the radar controller after the departure handoff. Common phrases: '[station], [callsign], airborne...', 'with you', 'off [airport] passing [altitude]', 'climbing not above [altitude]'.";
            isExclusiveSubMenu = true;
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            AircraftData data = aircraft.AircraftData;
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            // The facility name is title-cased word by word and followed by ", ", or left empty
            // when no controller is tuned.
            string facilityCallout = aircraft.TunedControllerAI == null
                ? string.Empty
                : StringUtilities.CapitalizeFirstLetterInAllWords(aircraft.TunedControllerAI.CommDetails.commName) + ", ";
            // With no tuned controller this is false, so that case uses the non-US phrasing.
            bool isUs = aircraft.TunedControllerAI != null && aircraft.TunedControllerAI.VFRAIRegion == ControllerAI.AIRegion.US;

            transmission = new Transmission();
            if (isUs)
            {
                // Rounds to the nearest hundred and clamps negatives to 0.
                int altitudeRounded = Mathf.Max(0, Mathf.RoundToInt(data.Altitude / 100f) * 100);
                // Uses the closest airport's name; when none is found, the phrase falls back to
                // "airborne". An example result is "off X, passing 1500".
                string departure = aircraft.ReturnClosestAirport()?.name ?? string.Empty;
                string departurePhrase = string.IsNullOrEmpty(departure) ? "airborne" : "off " + departure;
                transmission.textSpeakPhrases = new List<TextSpeakPhrase>
                {
                    new TextSpeakPhrase(
                        string.Format("{0}{1}, {2}, passing {3}.", facilityCallout, data.CallsignText, departurePhrase, altitudeRounded),
                        facilityCallout + data.CallsignSpoken + ", " + departurePhrase + ", passing " + StringUtilities.NumberToWords(altitudeRounded) + ".")
                };
            }
            else
            {
                // The assigned altitude comes from the state flags rather than the aircraft's
                // present altitude.
                int altitude = flags.assignedAltitude;
                // Zero or less omits the "climbing not above" clause, leaving just "airborne".
                string altitudeText = altitude > 0 ? string.Format(", climbing not above altitude {0} feet", altitude) : string.Empty;
                string altitudeSpoken = altitude > 0 ? ", climbing not above altitude " + StringUtilities.NumberToWords(altitude) + " feet" : string.Empty;
                transmission.textSpeakPhrases = new List<TextSpeakPhrase>
                {
                    new TextSpeakPhrase(
                        facilityCallout + data.CallsignText + ", airborne" + altitudeText + ".",
                        facilityCallout + data.CallsignSpoken + ", airborne" + altitudeSpoken + ".")
                };
            }

            // One keyword set serves both regions, so words from either phrasing match.
            var parseEval = new ParseEvaluator();
            parseEval.keywords.Add(new ParseKeyword("airborne", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("with you", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("passing", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("climbing", KeywordParseRule.Exact));
            // "off" is an exact keyword on its own, taken from the US phrase "off [airport]".
            parseEval.keywords.Add(new ParseKeyword("off", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_DepartureCheckInRequest(aircraft);
        }
    }
}
