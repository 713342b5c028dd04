/*
 * Shared flow for a VFR aircraft calling for clearance. For the player it first queues callsign
 * verification, passing this script in so the verifier can run it again. It then finds the
 * aircraft's closest airport and lets the subclass add the regional exchange. Completion is
 * forwarded to an overridable hook that does nothing by default.
 */
using AICommunicationSystem.IFR;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Base clearance request flow for VFR aircraft that contact ATC.
    /// Regional differences are expressed through subclasses.
    /// </summary>
    public abstract class VFR_RequestClearanceScriptBase : ScriptGenerator
    {
        private bool skipCallsign;

        protected VFR_RequestClearanceScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsign = skipCallsign;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            if (TargetAircraft.IsPlayer && !skipCallsign)
            {
                EvaluatorCommunication evaluatorComm = script.NewEvaluatorCommunication();
                // Set before this instance is handed to the verifier, so when GenerateScript runs
                // again it skips verification instead of repeating it.
                skipCallsign = true;
                TextSpeakPhrase tsVerifySpeak = GetCallsignVerificationPhrase();
                evaluatorComm.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft, ControllerAI, IsProxy, this, tsVerifySpeak);
            }

            // Verification does not return early, so the regional communication is also built in
            // this same script. The airport is the aircraft's closest one, not the controller's.
            Airport currentAirport = TargetAircraft.ReturnClosestAirport();
            BuildRequestClearanceCommunication(script, commonData, currentAirport);

            return script;
        }

        public override void OnScriptComplete()
        {
            OnRequestClearanceScriptComplete();
        }

        protected virtual void OnRequestClearanceScriptComplete()
        {
            // Base implementation does nothing; subclasses can override if required.
        }

        protected abstract TextSpeakPhrase GetCallsignVerificationPhrase();
        protected abstract void BuildRequestClearanceCommunication(Script script, CommonData commonData, Airport currentAirport);
    }
}
