/*
 * Lets the player acknowledge a transmission. RegenerateAction builds the pilot readback "Roger,
 * <callsign>." in text and spoken forms and registers the acknowledgment words the parser matches.
 * ReturnRequest turns the current transcript into an AcknowledgmentRequest, flagged as a farewell
 * when the transcript contains a closing phrase. The constructor calls RegenerateAction, so both
 * parts exist once the action is built.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{
    public class AcknowledgmentAction : PlayerAction
    {
        /// <summary>
        /// These are matched as plain substrings of the lowercased transcript, so "thank" also
        /// covers "thanks" and "thank you". The list only sets the farewell flag and is separate
        /// from the parse keywords.
        /// </summary>
        private static readonly string[] farewellPhrases = new[]
        {
            "good day", "gooday", "thank", "cheers", "so long", "goodbye", "good bye"
        };

        public AcknowledgmentAction(Aircraft aircraft, CommonData commonData): base(aircraft, commonData)
        {
            actionName = "Acknowledge";
            showAction = false;
            priority = 200;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();

            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase("Roger, " + aircraft.AircraftData.CallsignText + ".", "Roger, " + aircraft.AircraftData.CallsignSpoken + ".")
            };

            ParseEvaluator eval = new ParseEvaluator();
            eval.keywords.Add(new ParseKeyword("roger", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("wilco", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("copy", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("copied", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("thank you", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("thanks", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("good day", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("wilcox", KeywordParseRule.Exact, "", ""));

            parseEntry.parseEvaluators.Add(eval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Get transcription
            List<string> words = commonData.SpeechTranscription.Words;
            // Falls back to LastWords when Words is empty. If both are empty the text is empty, no
            // phrase matches and the request is not a farewell.
            if (words.Count == 0) words = commonData.SpeechTranscription.LastWords;
            string text = string.Join(" ", words).ToLower();

            bool isFarewell = false;
            foreach (string phrase in farewellPhrases)
            {
                if (text.Contains(phrase))
                {
                    isFarewell = true;
                    break;
                }
            }

            // Example: for the words ["roger", "good", "day"] the text is "roger good day", which
            // contains "good day", so isFarewell is true.
            return new AcknowledgmentRequest(aircraft, isFarewell);
        }
    }
}
