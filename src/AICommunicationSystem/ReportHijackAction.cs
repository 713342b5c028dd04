/*
 * Defines a hidden action for a pilot who reports a hijacking or illegal activity on board. Its
 * transmission holds one single-string phrase, "Invalid". RegenerateAction adds an evaluator of
 * exact keywords, and ReturnRequest yields a ReportHijackRequest.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{
    public class ReportHijackAction : PlayerAction
    {
        public ReportHijackAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Hijack Action";
            actionLlmHint = "The pilot is reporting a hijack or illegal activity on board the aircraft.";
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
                    new TextSpeakPhrase($"Invalid")
                }
            };

            ParseEvaluator eval0 = new ParseEvaluator();
            // The singular and plural of "terrorist" are separate keywords, listed beside the
            // forms that begin with "report".
            eval0.keywords.Add(new ParseKeyword("report hijacking", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("report terrorist", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("terrorist", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("terrorists", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("hijacking", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(eval0);
        }
        public override AtcRequestBase ReturnRequest()
        {
            return new ReportHijackRequest(aircraft);
        }
    }
}
