/*
 * Defines a hidden action that matches insulting remarks from the pilot. It holds a single-string
 * "Invalid" phrase and an evaluator of exact keywords, and it yields a RudePilotRequest on a
 * match.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{
    public class RudePilotAction : PlayerAction
    {
        public RudePilotAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            // No LLM hint is set, so actionLlmHint keeps the base default of an empty string.
            actionName = "Rude Pilot";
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
                    new TextSpeakPhrase("Invalid")
                }
            };

            // Several keywords are stored with asterisks in place of letters and are added exactly
            // as written.
            ParseEvaluator rudeEval = new ParseEvaluator();
            rudeEval.keywords.Add(new ParseKeyword("****you", KeywordParseRule.Exact));
            rudeEval.keywords.Add(new ParseKeyword("get****", KeywordParseRule.Exact));
            rudeEval.keywords.Add(new ParseKeyword("get******", KeywordParseRule.Exact));
            rudeEval.keywords.Add(new ParseKeyword("screw you", KeywordParseRule.Exact));
            rudeEval.keywords.Add(new ParseKeyword("I hate you", KeywordParseRule.Exact));
            rudeEval.keywords.Add(new ParseKeyword("you suck", KeywordParseRule.Exact));
            rudeEval.keywords.Add(new ParseKeyword("suck****", KeywordParseRule.Exact));
            rudeEval.keywords.Add(new ParseKeyword("suck a****", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(rudeEval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new RudePilotRequest(aircraft);
        }
    }
}
