/*
 * Defines a hidden action for a pilot who reports that the aircraft cannot move. RegenerateAction
 * builds a fixed callsign message and an evaluator of exact keywords. ReturnRequest yields a
 * ReportStuckPositionRequest for the same aircraft.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{
    public class PositionStuckAction : PlayerAction
    {
        public PositionStuckAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Stuck Position";
            actionLlmHint = "The pilot is reporting that the aircraft is stuck in its current position. Common phrases: 'We are stuck in our current position.', 'We are unable to move from our current position.'.";
            // Set to false against the base default of true, which leaves the action out of the
            // shown list.
            showAction = false;

            RegenerateAction();
        }
        public override void RegenerateAction()
        {
            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>
                {
                    new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, report stuck in position.", $"{aircraft.AircraftData.CallsignSpoken}, report stuck in position."),
                }
            };

            // The keywords cover several wordings of being stuck, and "we're stuck" is listed both
            // with and without its apostrophe.
            ParseEvaluator eval0 = new ParseEvaluator();
            eval0.keywords.Add(new ParseKeyword("stuck in position", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("stuck and cannot move", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("stuck and can't move", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("stuck in the grass", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("we're stuck", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("were stuck", KeywordParseRule.Exact));
            // Added to parseEntry, which is created once with the action, so a second
            // RegenerateAction call adds a second evaluator.
            parseEntry.parseEvaluators.Add(eval0);
        }
        public override AtcRequestBase ReturnRequest()
        {
            return new ReportStuckPositionRequest(aircraft);
        }
    }
}
