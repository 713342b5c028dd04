/*
 * Lets the controller sometimes answer a pilot's thanks. The static helper appends an evaluator to
 * an existing script that listens for "thanks" or "thank you". On a match, it pushes a
 * ThankYouEvaluatorScript that holds the original script. The pushed generator replies only one
 * time in three, and its completion is forwarded to the original script's OnScriptComplete instead
 * of being handled by itself.
 */
using UnityEngine;

namespace AICommunicationSystem
{
    public class ThankYouEvaluatorScript : ScriptGenerator
    {
        private Script proxyScript;

        /// <summary>
        /// Adds to the passed script and returns the same instance; the ref parameter is never
        /// reassigned. The evaluator communication is flagged to push the last transcription to
        /// cache when it starts.
        /// </summary>
        public static Script ReturnThankYouEvaluator(ref Script script, Aircraft aircraft, ControllerAI atcAI, bool isProxy)
        {
            EvaluatorCommunication evaluatorComm = script.NewEvaluatorCommunication(true);
            evaluatorComm.pushLastTranscriptionToCachedOnStart = true;

            ParseEvaluator thankYouEvaluator = evaluatorComm.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            thankYouEvaluator.NewKeyword("thanks", KeywordParseRule.Exact, "", "");
            thankYouEvaluator.NewKeyword("thank you", KeywordParseRule.Exact, "", "");
            // The original script is captured as proxyScript so that the reply's completion can be
            // routed back to it.
            thankYouEvaluator.pushScriptOnSuccess = new ThankYouEvaluatorScript(aircraft, atcAI, isProxy, script);

            return script;
        }

        public ThankYouEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Script proxyScript) : base(targetAircraft, controllerAI, isProxy)
        {
            this.proxyScript = proxyScript;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            // Unity's integer Random.Range(0, 3) yields 0, 1 or 2. Results 1 and 2 return the
            // empty script, so a reply is added only on 0, one time in three.
            if (Random.Range(0, 3) > 0)
            {
                return script;
            }

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(callsignText + ", you're welcome.", callsignSpoken + ", you're welcome.");
            atcComm.transmission.NewPhrase("You're welcome.", "You're welcome.");
            atcComm.transmission.NewPhrase("You're very welcome.", "You're very welcome.");
            atcComm.transmission.NewPhrase("You're welcome. Have a great flight!", "You're welcome. Have a great flight!");
            atcComm.transmission.NewPhrase("You're very welcome. Have a great flight!", "You're very welcome. Have a great flight!");
            atcComm.transmission.NewPhrase("My pleasure. Enjoy your flight.", "My pleasure. Enjoy your flight.");
            atcComm.transmission.NewPhrase("My pleasure.", "My pleasure.");
            return script;
        }

        /// <summary>
        /// new Script(OnScriptComplete) binds this override through virtual dispatch. Finishing
        /// either the empty script or the reply script therefore completes proxyScript, which must
        /// be non-null.
        /// </summary>
        public override void OnScriptComplete()
        {
            proxyScript.OnScriptComplete();
        }
    }
}
