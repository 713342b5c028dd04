/*
 * Adds the UK pilot options to the startup intentions prompt built by
 * VFR_SayStartupIntentionsScriptBase, and names the startup script to go back to.
 * BuildSayIntentionsCommunication adds one pilot communication offering three choices: cancel the
 * startup request, startup for circuits, or startup for a VFR departure.
 */
namespace AICommunicationSystem.VFR
{
    public class UK_VFR_SayStartupIntentionsScript : VFR_SayStartupIntentionsScriptBase
    {
        public UK_VFR_SayStartupIntentionsScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool failureToUnderstand)
            : base(targetAircraft, controllerAI, isProxy, failureToUnderstand) { }

        protected override void BuildSayIntentionsCommunication(Script script, CommonData commonData)
        {
            // This runs after the base class has added the controller's say-intentions call and
            // before it adds the cancel keyword evaluator.
            pilotComm = script.NewPilotCommunication(false);
            pilotComm.suppressAutoRespond = true;
            action = pilotComm.NewAction(TargetAircraft, commonData, "Cancel Startup Request", true,
                "Cancel startup request, " + callsignText + ".", "Cancel startup request, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // Circuits and VFR departure match the two intentions that the startup script accepts.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Circuits", true,
                "Request startup for circuits, " + callsignText + ".", "Request startup for circuits, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            action = pilotComm.NewAction(TargetAircraft, commonData, "VFR Departure", true,
                "Request startup for VFR departure, " + callsignText + ".", "Request startup for VFR departure, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }

        protected override ScriptGenerator CreateRequestStartupScript()
        {
            // Unlike the Australian version, this passes skipCallsignCheck true as well as
            // isRepeat true. A player is therefore not asked for the callsign a second time.
            return new UK_VFR_RequestStartupScript(TargetAircraft, ControllerAI, IsProxy, true, true);
        }
    }
}
