/*
 * Builds a script with a single evaluator step that checks the pilot's callsign. VFR aircraft must
 * match the full alphabetic callsign text, and all others must match the numeric callsign. A match
 * pushes the caller-supplied follow-up generator. A miss pushes GenericVerifyCallsignScript, which
 * asks the pilot to say the callsign and carries the same follow-up and verify phrase, so the
 * check repeats until it passes.
 */
using UnityEngine;


namespace AICommunicationSystem
{
    public class GenericVerifyCallsignEvaluatorScript : ScriptGenerator
    {
        private ScriptGenerator pushOnSuccess;
        private TextSpeakPhrase tsVerifySpeak;

        public GenericVerifyCallsignEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, ScriptGenerator pushOnSuccess, TextSpeakPhrase tsVerifySpeak): base(targetAircraft, controllerAI, isProxy)
        {
            this.pushOnSuccess = pushOnSuccess;
            this.tsVerifySpeak = tsVerifySpeak;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            string _callsign = ControllerAI.CommDetails.commName;

            EvaluatorCommunication evaluateCallsignAtcComm = script.NewEvaluatorCommunication();
            evaluator = evaluateCallsignAtcComm.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // Only the VFR flag picks the keyword rule, so an aircraft without it takes the
            // numeric branch.
            if(TargetAircraft.AircraftStateFlags.isVfr)
            {
                evaluator.NewKeyword(callsignKeyword ?? "", KeywordParseRule.CallsignExactAlphabetic, "", TargetAircraft.AircraftData.CallsignTextFull);
            }
            else
            {
                evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExactNumeric, "", "");
            }

            // Add push scripts for evaluator.
            evaluator.pushScriptOnFailure = new GenericVerifyCallsignScript(TargetAircraft, ControllerAI, false, pushOnSuccess, tsVerifySpeak);
            evaluator.pushScriptOnSuccess = pushOnSuccess;

            return script;
        }
    }
}
