/*
 * Checks whether the pilot's transmission contains the aircraft's ICAO type designator. A match
 * pushes the caller-supplied success script. A miss falls back to callsign verification with the
 * same success script and prompt, so the flow can resume either way.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR {
    public class GenericVerifyAircraftTypeEvaluatorScript : ScriptGenerator
    {
        ScriptGenerator pushOnSuccess;
        TextSpeakPhrase tsVerifySpeak;

        public GenericVerifyAircraftTypeEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, ScriptGenerator pushOnSuccess, TextSpeakPhrase tsVerifySpeak)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.pushOnSuccess = pushOnSuccess;
            this.tsVerifySpeak = tsVerifySpeak;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            var ec = script.NewEvaluatorCommunication();
            evaluator = ec.NewEvaluator();
            evaluator.NewKeyword(TargetAircraft.AircraftData.IcaoType ?? "");
            // The fallback is always built with isProxy false, whatever this script's IsProxy is.
            evaluator.pushScriptOnFailure = new GenericVerifyCallsignScript(TargetAircraft, ControllerAI, false, pushOnSuccess, tsVerifySpeak);
            evaluator.pushScriptOnSuccess = pushOnSuccess;

            return script;
        }
    }
}
