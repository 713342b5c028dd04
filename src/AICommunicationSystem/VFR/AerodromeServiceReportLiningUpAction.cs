/*
 * Builds the call announcing lining up and taking off, naming the runway from the aircraft's
 * assigned-runway flag when one is set. Runway wording comes from
 * ScriptCommon.ReturnTextSpeakRunway, using the tuned controller's phraseology region and
 * defaulting to ICAO. The keywords "lining up" and "entering the runway" recognise the call, and
 * ReturnRequest gives AerodromeServiceLiningUpRequest.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR Aerodrome Service Lining-Up / Entering-the-Runway action. The pilot
    /// announces lining up and taking off, naming the assigned runway if one is set.
    /// </summary>
    public class AerodromeServiceReportLiningUpAction : VFRPlayerAction
    {
        public AerodromeServiceReportLiningUpAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Report Lining Up";
            actionLlmHint = "The pilot announces they are lining up and taking off at an air/ground field. Phrases: 'lining up', 'lining up and taking off', 'entering the runway'.";
            passIfAnyEvaluatorsFound = true;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Resolve the player's assigned runway for the radio phrasing.
            string runwayPhraseText = "";
            string runwayPhraseSpeak = "";
            string assignedRunway = aircraft.AircraftStateFlags.assignedRunway;
            // With no assigned runway both runway strings stay empty, and the call ends at "lining
            // up and taking off."
            if (!string.IsNullOrEmpty(assignedRunway))
            {
                // Without a tuned controller the runway is phrased with ICAO conventions.
                Phraseology region = aircraft.TunedControllerAI != null
                    ? aircraft.TunedControllerAI.Region
                    : Phraseology.ICAO;
                TextSpeakPhrase rwy = ScriptCommon.ReturnTextSpeakRunway(assignedRunway, region);
                runwayPhraseText = " runway " + rwy.text;
                runwayPhraseSpeak = " runway " + rwy.speak;
            }

            // With a runway set, the call reads "Callsign, lining up and taking off runway
            // <runway>.", using the text and spoken runway forms in the matching halves.
            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(
                        aircraft.AircraftData.CallsignText + ", lining up and taking off" + runwayPhraseText + ".",
                        aircraft.AircraftData.CallsignSpoken + ", lining up and taking off" + runwayPhraseSpeak + ".")
                }
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("lining up", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("entering the runway", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new AerodromeServiceLiningUpRequest(aircraft);
        }
    }
}
