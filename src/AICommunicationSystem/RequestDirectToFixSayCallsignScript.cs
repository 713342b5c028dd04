/*
 * Asks an unidentified aircraft that requested a direct-to to say its callsign. A single pilot
 * action replies with the callsign and is evaluated on its numeric part. An evaluator step then
 * pushes the request evaluator again with skipCallsign set, so the callsign check is not repeated.
 */
namespace AICommunicationSystem
{
    public class RequestDirectToFixSayCallsignScript : ScriptGenerator
    {
        public RequestDirectToFixSayCallsignScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                "Aircraft calling for direct to, say callsign.",
                "Aircraft calling for direct to, say callsign."
            );

            pilotComm = script.NewPilotCommunication();
            // The written reply ends with a period, and the spoken reply is the bare spoken
            // callsign.
            action = pilotComm.NewAction(
                TargetAircraft,
                commonData,
                "Say Callsign",
                true,
                callsignText + ".",
                callsignSpoken
            );

            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExactNumeric);

            // This say-again reply is attached to the callsign evaluator.
            evaluator.atcResponse.NewPhrase(
                "Aircraft, say again callsign."
            );

            EvaluatorCommunication evalComm = script.NewEvaluatorCommunication();
            // skipCallsign stops the request evaluator from pushing this script again.
            evalComm.pushScriptOnStart = new RequestDirectToFixEvaluatorScript(
                TargetAircraft,
                ControllerAI,
                IsProxy,
                skipCallsign:true
            );

            return script;
        }
    }
}
