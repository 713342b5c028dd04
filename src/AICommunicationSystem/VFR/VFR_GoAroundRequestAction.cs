/*
 * Builds the menu entry for declaring a go-around: a fixed "going around" phrase, priority 4 and
 * one keyword evaluator. Choosing it returns a go-around request without writing any aircraft
 * state.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class VFR_GoAroundRequestAction : VFRPlayerAction
    {
        public VFR_GoAroundRequestAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Go Around";
            actionLlmHint = "The pilot is declaring a go-around — aborting their approach to re-enter the circuit. " +
                            "Common phrases: 'Going around.', 'On the go.', 'Missed approach.'.";
            priority = 4;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, going around.",
                    $"{aircraft.AircraftData.CallsignSpoken}, going around.")
            };

            ParseEvaluator element = new ParseEvaluator();
            element.keywords.Add(new ParseKeyword("go around", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("going around", KeywordParseRule.Exact));
            // "the go" catches phrasing like "on the go" from the hint, and "missed approach" is
            // accepted as the same declaration.
            element.keywords.Add(new ParseKeyword("the go", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("missed approach", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(element);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Only the aircraft is passed, so the request gets no other data from this entry.
            return new VFR_GoAroundRequest(aircraft);
        }
    }
}
