
/*
 * Used when a startup request did not state circuits or a departure: it asks the pilot to say
 * intentions and then routes the reply. GenerateScript adds a controller transmission, then lets
 * the regional subclass add its pilot options. It ends with an evaluator for the exact keyword
 * "cancel". A match pushes VFR_CancelStartupRequestScript; anything else pushes the region's
 * startup script again.
 */
namespace AICommunicationSystem.VFR
{
    public abstract class VFR_SayStartupIntentionsScriptBase : ScriptGenerator
    {
        protected bool failureToUnderstand;

        protected VFR_SayStartupIntentionsScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool failureToUnderstand)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.failureToUnderstand = failureToUnderstand;
        }

        protected abstract void BuildSayIntentionsCommunication(Script script, CommonData commonData);
        protected abstract ScriptGenerator CreateRequestStartupScript();

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            // When failureToUnderstand is set, the controller asks for a repeat rather than making
            // the plain say-intentions request.
            if (failureToUnderstand)
            {
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(callsignText + ", you broke up, say again.", callsignSpoken + ", you broke up, say again.");
                atcComm.transmission.NewPhrase(callsignText + ", I didn't get your last transmission, say again.", callsignSpoken + ", I didn't get your last transmission, say again.");
            }
            else
            {
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(callsignText + ", " + ControllerAI.CommDetails.commName + ", please say intentions.",
                                               callsignSpoken + ", " + ControllerAI.CommDetails.commName + ", please say intentions.");
            }
            // This is called after the controller call and before the evaluator, so the pilot
            // options follow the question in the script.
            BuildSayIntentionsCommunication(script, commonData);
            EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(true);
            evaluator = evalComm.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword("cancel", KeywordParseRule.Exact, "", "");
            evaluator.pushScriptOnSuccess = new VFR_CancelStartupRequestScript(TargetAircraft, ControllerAI, IsProxy);
            // Any reply without "cancel" goes back to the startup script, which parses the words
            // again for circuits or a departure.
            evaluator.pushScriptOnFailure = CreateRequestStartupScript();
            return script;
        }
    }
}
