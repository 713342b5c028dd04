/*
 * Builds the fixed "ready for departure" call for the holding point at an uncontrolled field,
 * recognises it by the single keyword "ready", and returns
 * AerodromeServiceReadyForDepartureRequest.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR Aerodrome Service Ready for Departure action. At uncontrolled fields the
    /// pilot reports ready for departure at the holding point.
    /// </summary>
    public class AerodromeServiceReadyForDepartureAction : VFRPlayerAction
    {
        public AerodromeServiceReadyForDepartureAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Ready for Departure";
            actionLlmHint = "The pilot at an uncontrolled field reports ready for departure at the holding point. Phrases: 'ready for departure', 'ready'.";
            passIfAnyEvaluatorsFound = true;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Only the callsign varies. Text and speech differ just in its written and spoken
            // forms, and no station name is prefixed.
            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(
                        aircraft.AircraftData.CallsignText + ", ready for departure.",
                        aircraft.AircraftData.CallsignSpoken + ", ready for departure.")
                }
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            // The one keyword is the short form also named in the hint, so the full phrase is not
            // needed.
            parseEvaluator.keywords.Add(new ParseKeyword("ready", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new AerodromeServiceReadyForDepartureRequest(aircraft);
        }
    }
}
