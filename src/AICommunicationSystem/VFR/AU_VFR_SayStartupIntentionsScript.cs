/*
 * Adds the Australian pilot options to the startup intentions prompt built by
 * VFR_SayStartupIntentionsScriptBase, and names the startup script to go back to.
 * BuildSayIntentionsCommunication adds one pilot communication offering three choices: cancel the
 * start request, start for circuits, or start for a VFR departure.
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_SayStartupIntentionsScript : VFR_SayStartupIntentionsScriptBase
    {
        public AU_VFR_SayStartupIntentionsScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool failureToUnderstand)
            : base(targetAircraft, controllerAI, isProxy, failureToUnderstand) { }

        protected override void BuildSayIntentionsCommunication(Script script, CommonData commonData)
        {
            // This runs after the base class has added the controller's say-intentions call and
            // before it adds the cancel keyword evaluator.
            pilotComm = script.NewPilotCommunication(false);
            pilotComm.suppressAutoRespond = true;
            action = pilotComm.NewAction(TargetAircraft, commonData, "Cancel Start Request", true,
                "Cancel start request, " + callsignText + ".", "Cancel start request, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // Circuits and VFR departure are the two intentions that the startup script accepts as
            // valid.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Circuits", true,
                "Request start for circuits, " + callsignText + ".", "Request start for circuits, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            action = pilotComm.NewAction(TargetAircraft, commonData, "VFR Departure", true,
                "Request start for VFR departure, " + callsignText + ".", "Request start for VFR departure, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }

        protected override ScriptGenerator CreateRequestStartupScript()
        {
            // This returns to the Australian startup script with skipCallsignCheck false and
            // isRepeat true. A player aircraft is therefore asked for its callsign again there.
            return new AU_VFR_RequestStartupScript(TargetAircraft, ControllerAI, IsProxy, false, true);
        }
    }
}
