/*
 * Drives the shared step of asking a VFR pilot for taxi intentions. The subclass writes the ATC
 * prompt and the pilot choices into the script; this class then appends an evaluator on which the
 * exact keyword "cancel" pushes the cancellation acknowledgement. Anything else pushes the
 * subclass's taxi-request script, so the pilot's answer goes back through intention validation.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Base class for VFR taxi intention verification scripts.
    /// Contains the evaluator structure: "cancel" → cancel acknowledgement,
    /// anything else → back to the taxi request script.
    /// </summary>
    public abstract class VFR_SayTaxiIntentionsScriptBase : ScriptGenerator
    {
        /// <summary>
        /// Passed to subclasses, which use it to choose the say-again wording instead of the
        /// intentions prompt.
        /// </summary>
        protected bool failureToUnderstand;

        protected abstract void BuildSayIntentionsCommunication(Script script, CommonData commonData);
        protected abstract ScriptGenerator CreateRequestTaxiScript();

        protected VFR_SayTaxiIntentionsScriptBase(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool failureToUnderstand)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.failureToUnderstand = failureToUnderstand;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = this.ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            // The subclass fills the script first, so its communications come before the evaluator
            // added below.
            BuildSayIntentionsCommunication(script, commonData);

            EvaluatorCommunication validateIntentionsEval = script.NewEvaluatorCommunication(true);

            evaluator = validateIntentionsEval.NewEvaluator(
                true, 0, "", ElementAppendRule.Join);

            // Success means the keyword was found; every other answer, including circuits or
            // departure, takes the failure path back to the taxi request.
            evaluator.NewKeyword("cancel", KeywordParseRule.Exact, "", "");
            evaluator.pushScriptOnSuccess = new VFR_CancelTaxiRequestScript(
                TargetAircraft, ControllerAI, IsProxy);
            evaluator.pushScriptOnFailure = CreateRequestTaxiScript();

            return script;
        }
    }
}
