/*
 * Defines a hidden action for a pilot who declares distress or urgency. RegenerateAction sets a
 * single-string "Invalid" phrase and an evaluator of exact keywords. ReturnRequest yields a
 * ReportMaydayRequest.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{
    public class ReportMaydayAction : PlayerAction
    {
        public ReportMaydayAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Mayday";
            actionLlmHint = "The pilot is reporting a mayday situation. Common phrases: 'Mayday, mayday, mayday.', 'Pan, pan, pan.', 'We are declaring an emergency.'.";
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
            // Each call is listed both joined and spaced, so "mayday", "may day", "panpan" and
            // "pan pan" are all covered.
            eval0.keywords.Add(new ParseKeyword("mayday", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("may day", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("panpan", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("pan pan", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(eval0);
        }
        public override AtcRequestBase ReturnRequest()
        {
            return new ReportMaydayRequest(aircraft);
        }
    }
}
