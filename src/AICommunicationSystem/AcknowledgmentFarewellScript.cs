/*
 * Builds the controller's farewell reply. Two "good day" phrases, one plain and one led by the
 * callsign, are joined by extra phrases chosen by the controller's VFR region. One entry is then
 * drawn at random and added as the only phrase of a new ATC communication. Each entry pairs the
 * written text with its spoken form, so the subtitle and the speech match. A new script is built
 * on every call and finishes through the base OnScriptComplete.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{
    public class AcknowledgmentFarewellScript : ScriptGenerator
    {
        public AcknowledgmentFarewellScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy) :
            base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            List<TextSpeakPhrase> validPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase
                (
                    $"Good day.",
                    $"Good day."
                ),
                new TextSpeakPhrase
                (
                    $"{callsignText}, good day.",
                    $"{callsignSpoken}, good day."
                )
            };

            // The region sets the size of the pool: UK adds three phrases for five in all, while
            // AU and every other value add two for four.
            switch (ControllerAI.VFRAIRegion)
            {
                case ControllerAI.AIRegion.UK:
                    validPhrases.Add(new TextSpeakPhrase($"Bye bye.", $"Bye bye."));
                    validPhrases.Add(new TextSpeakPhrase($"{callsignText}, bye bye.", $"{callsignSpoken}, bye bye."));
                    validPhrases.Add(new TextSpeakPhrase($"Goodbye.", $"Goodbye."));
                    break;

                case ControllerAI.AIRegion.AU:
                    validPhrases.Add(new TextSpeakPhrase($"Cheers.", $"Cheers."));
                    validPhrases.Add(new TextSpeakPhrase($"See you.", $"See you."));
                    break;

                default:
                    validPhrases.Add(new TextSpeakPhrase($"So long.", $"So long."));
                    validPhrases.Add(new TextSpeakPhrase($"Have a good day.", $"Have a good day."));
                    break;
            }

            // Unity's integer Random.Range excludes its upper bound, so with five phrases the
            // index runs from 0 to 4 and always falls inside the list.
            int phrasePicked = UnityEngine.Random.Range(0, validPhrases.Count);

            atcComm = script.NewAtcCommunication(true);
            atcComm.transmission.NewPhrase(validPhrases[phrasePicked]);

            return script;
        }
    }
}
