/*
 * Generates the re-ask step of callsign verification. ATC asks the aircraft to say its callsign,
 * the pilot action answers with the callsign, and an evaluator accepts only an exact numeric
 * callsign match. A trailing evaluator communication starts the stored follow-up generator, which
 * is the same one GenericVerifyCallsignEvaluatorScript pushes on success.
 */
using UnityEngine;

namespace AICommunicationSystem
{
    public class GenericVerifyCallsignScript : ScriptGenerator
    {
        private ScriptGenerator pushOnSuccess;
        private TextSpeakPhrase tsVerifySpeak;

        public GenericVerifyCallsignScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, ScriptGenerator pushOnSuccess, TextSpeakPhrase tsVerifySpeak): base(targetAircraft, controllerAI, isProxy)
        {
            this.pushOnSuccess = pushOnSuccess;
            this.tsVerifySpeak = tsVerifySpeak;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            string _callsign = ControllerAI.CommDetails.commName;

            atcComm = script.NewAtcCommunication();
            // tsVerifySpeak itself is dereferenced here, so it must be non-null; only a null or
            // empty text falls back to the generic request.
            if(string.IsNullOrEmpty(tsVerifySpeak.text))
            {
                atcComm.transmission.NewPhrase("Aircraft calling, say callsign.", "Aircraft calling, say callsign.");
            }
            else
            {
                atcComm.transmission.NewPhrase(tsVerifySpeak);
            }

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, callsignText + ".", callsignSpoken);
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExactNumeric, "", "");
            // Add response for evaluator failure.
            evaluator.atcResponse.NewPhrase("Aircraft calling for new altitude, say callsign.");

            // This step comes after the pilot communication and pushes pushOnSuccess when it
            // starts, rather than through an evaluator result.
            EvaluatorCommunication evaluateCallsignAtcComm = script.NewEvaluatorCommunication();
            evaluateCallsignAtcComm.pushScriptOnStart = pushOnSuccess;

            return script;
        }
    }
}
