/*
 * Defines the player's wind check request. The constructor sets priority 19 and turns on
 * passIfAnyEvaluatorsFound. RegenerateAction builds a callsign message and an evaluator of exact
 * keywords, and ReturnRequest yields a WindCheckRequest.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{
    public class WindCheckAction : PlayerAction
    {
        public WindCheckAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Wind Check";
            actionLlmHint = "The pilot is requesting the current wind conditions at the current airport. Common phrases: 'Wind check.', 'What is the wind?'.";
            priority = 19;
            // Set to true here, against the base default of false.
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>
                {
                    new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, wind check.", $"{aircraft.AircraftData.CallsignSpoken}, wind check.")
                }
            };

            ParseEvaluator eval0 = new ParseEvaluator();
            // The joined spellings "wincheck" and "windcheck" are listed beside the spaced form.
            eval0.keywords.Add(new ParseKeyword("wind check", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("wincheck", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("windcheck", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(eval0);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new WindCheckRequest(aircraft);
        }
    }
}
