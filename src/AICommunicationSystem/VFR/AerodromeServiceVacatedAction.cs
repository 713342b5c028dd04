/*
 * Builds the fixed "runway vacated, taxiing to parking" call after landing, recognises it by
 * "vacated" or "clear of the runway", and returns AerodromeServiceVacatedRequest.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR Aerodrome Service "Runway Vacated" action. The pilot reports
    /// "runway vacated, taxiing to parking" after landing.
    /// </summary>
    public class AerodromeServiceVacatedAction : VFRPlayerAction
    {
        public AerodromeServiceVacatedAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Report Runway Vacated";
            actionLlmHint = "The pilot reports the runway vacated after landing at an uncontrolled field. Phrases: 'runway vacated', 'vacated', 'clear of the runway'.";
            passIfAnyEvaluatorsFound = true;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // No station prefix is used; only the callsign changes between the text and spoken
            // forms.
            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(
                        aircraft.AircraftData.CallsignText + ", runway vacated, taxiing to parking.",
                        aircraft.AircraftData.CallsignSpoken + ", runway vacated, taxiing to parking.")
                }
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("vacated", KeywordParseRule.Exact));
            // Accepts the alternative wording from the hint, although the generated call itself
            // says "vacated".
            parseEvaluator.keywords.Add(new ParseKeyword("clear of the runway", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new AerodromeServiceVacatedRequest(aircraft);
        }
    }
}
