/*
 * Builds a scripted exchange in which the controller rebukes an aircraft for asking for departure
 * clearance while far from its assigned runway, and the pilot answers with a sheepish
 * acknowledgement. The controller's transmission and a status item in the info box come first. A
 * single pilot action follows, and its evaluator accepts any reply, so whatever the player says
 * completes the exchange.
 */
namespace AICommunicationSystem
{
    public class AircraftNotNearDepartureRunwayScript : ScriptGenerator
    {
        public AircraftNotNearDepartureRunwayScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            string runway = TargetAircraft.AircraftStateFlags.assignedRunway;
            // The runway is turned into a written form and a spoken form for the controller's
            // region; every NewPhrase call in these scripts takes the written text first and the
            // spoken text second.
            TextSpeakPhrase runwayText = ScriptCommon.ReturnTextSpeakRunway(runway, ControllerAI.Region);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText + ", you are no where near " + runwayText.text + ". Why in the world are you asking for departure clearance?",
                callsignSpoken + ", you are no where near " + runwayText.speak + ". Why in the world are you asking for departure clearance?"
            );

            atcComm.infoBoxItemData.NewInfoBoxItem("Status", "Bad Pilot");
            // Set to true here, whereas the hold-position script sets it to false for its own
            // info-box item.
            atcComm.infoBoxItemData.additive = true;

            pilotComm = script.NewPilotCommunication();

            action = pilotComm.NewAction(
                TargetAircraft,
                commonData,
                "What was I thinking?",
                true
            );

            action.transmission.NewPhrase(
                $"Umm, roger that, {callsignText}.",
                $"Umm, roger that, {callsignSpoken}."
            );

            // passOnAnyResponse below makes any pilot transmission satisfy this evaluator.
            evaluator = action.parseEntry.NewEvaluator(appendRule:ElementAppendRule.Join);
            evaluator.passOnAnyResponse = true;

            return script;
        }
    }
}
