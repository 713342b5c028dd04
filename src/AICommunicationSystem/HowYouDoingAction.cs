/*
 * Defines a hidden small-talk action. The constructor sets the name and the LLM hint, hides the
 * action and calls RegenerateAction. That method builds the callsign greeting for the pilot and an
 * evaluator of exact phrases that a transcription is matched against. ReturnRequest turns the
 * action into a HowYouDoingRequest for the same aircraft.
 */
using System.Collections.Generic;
using AICommunicationSystem;

namespace AICommunicationSystem
{
    public class HowYouDoingAction : PlayerAction
    {
        public HowYouDoingAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "How are you?";
            actionLlmHint = "The pilot is asking how the controller is doing, this is not aviation related. Common phrases: 'How are you?', 'How you doing?'.";
            // Set to false against the base default of true, which leaves the action out of the
            // shown list.
            showAction = false;

            // Runs after the fields are set, so the greeting uses the callsign as it stands at
            // construction.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>
                {
                    new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, how's it going?",
                                        $"{aircraft.AircraftData.CallsignSpoken}, how's it going?")
                }
            };

            // Phrases are listed both with and without apostrophes, so "hows it going" and "how's
            // it going" are both covered.
            ParseEvaluator eval0 = new ParseEvaluator();
            eval0.keywords.Add(new ParseKeyword("how are you", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("how's it going", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("hows it going", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("how's is it going", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("hows is it going", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("what's up", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("whats up", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("how you doing", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("how's your day", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("hows your day", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("how have you been", KeywordParseRule.Exact));
            // The evaluator is appended, not swapped in. parseEntry is created once per action, so
            // each further RegenerateAction call adds another evaluator beside the earlier ones.
            parseEntry.parseEvaluators.Add(eval0);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new HowYouDoingRequest(aircraft);
        }
    }
}
