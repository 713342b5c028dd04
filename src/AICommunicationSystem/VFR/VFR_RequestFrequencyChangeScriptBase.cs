/*
 * Builds a VFR frequency change request and leaves the phraseology to
 * BuildFrequencyChangeCommunication. For a player aircraft not yet verified, the script first
 * starts a callsign verification that carries this generator.
 */
using UnityEngine;
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Base for VFR frequency change request scripts. Subclass handles the phraseology.
    /// </summary>
    public abstract class VFR_RequestFrequencyChangeScriptBase : ScriptGenerator
    {
        private bool skipCallsign;

        protected abstract TextSpeakPhrase GetCallsignVerificationPhrase();
        protected abstract void BuildFrequencyChangeCommunication(Script script, CommonData commonData);

        protected VFR_RequestFrequencyChangeScriptBase(Aircraft targetAircraft, ControllerAI controllerAI,
            bool isProxy, bool skipCallsign)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsign = skipCallsign;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // Only the player's own aircraft is asked to verify. AI-flown aircraft, and generators
            // constructed with skipCallsign true, go straight to the phraseology.
            if (TargetAircraft.IsPlayer && !skipCallsign)
            {
                EvaluatorCommunication evaluatorComms = script.NewEvaluatorCommunication(true);
                // Setting the flag here means later calls to GenerateScript on this instance skip
                // the verification step.
                skipCallsign = true;

                TextSpeakPhrase callsignVerification = GetCallsignVerificationPhrase();
                evaluatorComms.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft, ControllerAI, IsProxy, this, callsignVerification);
            }

            BuildFrequencyChangeCommunication(script, commonData);
            return script;
        }
    }
}
