/*
 * Defines the player's radio check. The constructor sets priority 20, the highest set in these
 * actions, and turns on passIfAnyEvaluatorsFound. RegenerateAction then builds the callsign
 * message and an evaluator of exact keywords. ReturnRequest yields a RadioCheckRequest.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{
    public class RadioCheckAction : PlayerAction
    {
        public RadioCheckAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Radio Check";
            actionLlmHint = "The pilot is checking if their radio is working properly. Common phrases: 'Radio check.', 'How do you read?', 'How copy?'.";
            priority = 20;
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
                    new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, radio check.", $"{aircraft.AircraftData.CallsignSpoken}, radio check.")
                }
            };

            ParseEvaluator eval0 = new ParseEvaluator();
            // Besides "radio check" and "mic check", the list holds near-homophones that speech
            // transcription can produce, such as "radio chick" and "mike check".
            eval0.keywords.Add(new ParseKeyword("radio check", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("radio chick", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("mic check", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("mike check", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("radio shack", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("radioshack", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(eval0);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new RadioCheckRequest(aircraft);
        }
    }
}
