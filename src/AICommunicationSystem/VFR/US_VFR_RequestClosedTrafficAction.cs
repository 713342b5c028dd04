/*
 * Builds the menu entry that asks to stay in the pattern instead of departing. The constructor
 * fixes the name, priority 11 and a hint, then RegenerateAction sets one phrase and a single
 * evaluator of pattern-work keywords. ReturnRequest returns a closed-traffic request without
 * changing any aircraft flags.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_RequestClosedTrafficAction : VFRPlayerAction
    {
        public US_VFR_RequestClosedTrafficAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Request Closed Traffic";
            priority = 11;
            actionLlmHint = "The pilot just departed and wants to stay in the traffic pattern for " +
                            "circuits / touch and goes instead of departing. Common phrases: " +
                            "'Request closed traffic', 'requesting touch and go', 'request pattern work', " +
                            "'we'd like to stay in the pattern'.";
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, request closed traffic.",
                    $"{aircraft.AircraftData.CallsignSpoken}, request closed traffic.")
            };

            ParseEvaluator element = new ParseEvaluator();
            // Any of these wordings can match. "touch and go" is also a keyword of the downwind
            // and change-intention entries.
            element.keywords.Add(new ParseKeyword("closed traffic", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("pattern work", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("touch and go", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("stay in the pattern", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("remain in the pattern", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(element);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Unlike the intention entries, this writes no state flag before making the request.
            return new US_VFR_AirborneClosedTrafficRequest(aircraft);
        }
    }
}
