using AICommunicationSystem.IFR;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Base flow for VFR arrival clearance requests ("say intentions" -> cancel / still want ramp).
    /// Regional differences are implemented via ScriptGenerator factory methods.
    /// </summary>
    public abstract class VFR_ArrivalIntentionsScriptBase : ScriptGenerator
    {
        /// <summary>
        /// Set once at construction and never read in this base class; it is kept for the regional
        /// subclasses to use.
        /// </summary>
        protected bool failureToUnderstand;

        protected VFR_ArrivalIntentionsScriptBase(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool failureToUnderstand) : base(targetAircraft, controllerAI, isProxy)
        {
            this.failureToUnderstand = failureToUnderstand;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            BuildArrivalIntentionsCommunication(script, commonData);

            // Whatever the pilot says after the intentions exchange decides the next script, so
            // the whole flow hinges on this single keyword check.
            EvaluatorCommunication evaluatorComm = script.NewEvaluatorCommunication();
            evaluator = evaluatorComm.NewEvaluator();
            // Only the word "cancel" counts as success; any other reply, including silence, takes
            // the failure branch.
            evaluator.NewKeyword("cancel");

            // cancel -> cancel the taxi request
            evaluator.pushScriptOnSuccess = new VFR_CancelTaxiRequestScript(TargetAircraft, ControllerAI, IsProxy);
            // anything else -> back to the regional arrival taxi request
            evaluator.pushScriptOnFailure = CreateArrivalRequestTaxiScript();

            return script;
        }

        /// <summary>
        /// Add the regional intentions exchange between aircraft and ATC.
        /// </summary>
        protected abstract void BuildArrivalIntentionsCommunication(Script script, CommonData commonData);

        /// <summary>
        /// Return the regional arrival taxi request script used when the pilot does not cancel.
        /// </summary>
        protected abstract ScriptGenerator CreateArrivalRequestTaxiScript();
    }
}
