/*
 * Builds the circuit-exit call, which names a cardinal direction taken from the aircraft's true
 * heading, along with the keywords that recognise it. ReturnRequest answers with
 * AerodromeServiceChangingFrequencyRequest, so leaving the circuit goes through the same request
 * as a frequency change.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR Aerodrome Service Leaving Circuit action. Tells the station the aircraft
    /// is leaving the circuit towards a cardinal direction and changing frequency.
    /// </summary>
    public class AerodromeServiceLeavingCircuitAction : VFRPlayerAction
    {
        public AerodromeServiceLeavingCircuitAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Report Leaving the Circuit";
            actionLlmHint = "The circuits pilot announces they are leaving the circuit/pattern and departing the frequency. Phrases: 'leaving the circuit', 'departing the circuit', 'leaving the pattern'.";
            passIfAnyEvaluatorsFound = true;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The aircraft's current heading is its exit direction.
            string exitBucket = StringUtilities.GetCompassDirectionCardinal(aircraft.AircraftData.HeadingTrue);

            // The direction bucket is computed each time the phrase is regenerated, so the call
            // names the heading at that moment, as in "Callsign, leaving the circuit to the
            // <direction>, changing frequency." Text and speech differ only in the callsign form.
            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(
                        aircraft.AircraftData.CallsignText + ", leaving the circuit to the " + exitBucket + ", changing frequency.",
                        aircraft.AircraftData.CallsignSpoken + ", leaving the circuit to the " + exitBucket + ", changing frequency.")
                }
            };

            // Four phrases are accepted, from the full "leaving the circuit" and "leaving the
            // pattern" down to the bare word "leaving".
            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("leaving the circuit", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("leaving the pattern", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("departing the circuit", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("leaving", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // The exit is reported through the changing-frequency request rather than a
            // circuit-specific one.
            return new AerodromeServiceChangingFrequencyRequest(aircraft);
        }
    }
}
