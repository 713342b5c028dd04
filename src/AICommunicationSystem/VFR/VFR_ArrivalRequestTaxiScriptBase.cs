using AICommunicationSystem.IFR;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Base flow for VFR arrival ground taxi requests:
    /// - callsign verification for player
    /// - validate arrival intention from transcription
    /// - invalid -> regional intentions script
    /// - valid -> regional "intention validated, cleared to ramp" script
    /// </summary>
    public abstract class VFR_ArrivalRequestTaxiScriptBase : ScriptGenerator
    {
        /// <summary>
        /// This flag flips to true before the verification script is pushed, so when that script
        /// re-runs this generator the callsign check is not repeated.
        /// </summary>
        private bool skipCallsignCheck;

        protected VFR_ArrivalRequestTaxiScriptBase(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool skipCallsignCheck) : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsignCheck = skipCallsignCheck;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // AI aircraft never get the callsign check; for the player it runs once, and this
            // branch returns an empty script apart from the verification push.
            if (TargetAircraft.IsPlayer && !skipCallsignCheck)
            {
                EvaluatorCommunication evaluatorComm = script.NewEvaluatorCommunication();
                // This must be set before this instance is handed on; without it, re-entering here
                // after the callsign is verified would ask for the callsign again in an endless
                // loop.
                skipCallsignCheck = true;
                TextSpeakPhrase ts = GetCallsignVerificationPhrase();
                evaluatorComm.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft, ControllerAI, IsProxy, this, ts);
                return script;
            }

            // If this turn produced no words, the previous transcription is used, so a
            // callsign-verification round trip does not lose the original request.
            List<string> cachedWords = commonData.SpeechTranscription.Words;
            if (cachedWords.Count == 0)
            {
                cachedWords = commonData.SpeechTranscription.LastWords;
            }

            bool valid = ValidateIntention(TargetAircraft, cachedWords);
            // Both outcomes push their script on start, so this script itself says nothing and
            // only routes.
            EvaluatorCommunication evaluatorCommValidate = script.NewEvaluatorCommunication(false);
            if (!valid)
            {
                evaluatorCommValidate.pushScriptOnStart = CreateArrivalIntentionsScript();
                return script;
            }

            evaluatorCommValidate.pushScriptOnStart = CreateArrivalIntentionValidatedScript();
            return script;
        }

        protected abstract TextSpeakPhrase GetCallsignVerificationPhrase();
        protected abstract bool ValidateIntention(Aircraft aircraft, List<string> cachedWords);

        /// <summary>
        /// Called when no valid intention was extracted -> re-request intentions (regional behavior).
        /// </summary>
        protected abstract ScriptGenerator CreateArrivalIntentionsScript();

        /// <summary>
        /// Called when intention is valid -> confirm and clear to ramp (regional behavior).
        /// </summary>
        protected abstract ScriptGenerator CreateArrivalIntentionValidatedScript();
    }
}
