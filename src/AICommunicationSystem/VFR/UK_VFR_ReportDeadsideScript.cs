/*
 * Answers a UK deadside report by clearing the aircraft to join downwind on its assigned runway,
 * in the circuit direction the airport gives for that runway, with a keyword-free readback. The
 * hasReportedDeadside flag is set while the script is generated, before any readback. Completion
 * is left to the base ScriptGenerator.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// UK overhead join: after the deadside report, controller clears the aircraft
    /// to join downwind in the runway's circuit direction.
    /// </summary>
    public class UK_VFR_ReportDeadsideScript : ScriptGenerator
    {
        public UK_VFR_ReportDeadsideScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            var commonData = this.ControllerAI.CommonData;
            var script = new Script(OnScriptComplete);

            // Set at build time, so the flag stays set even if the readback never completes.
            TargetAircraft.AircraftStateFlags.hasReportedDeadside = true;

            var runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            var tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, this.ControllerAI.Region);
            var direction = this.ControllerAI.Airport.GetCircuitDirection(runwayId);

            atcComm = script.NewAtcCommunication(false);
            // The direction string is followed by " hand", giving for example "left hand downwind"
            // when GetCircuitDirection returns "left".
            atcComm.transmission.NewPhrase(
                callsignText + ", join " + direction + " hand downwind, runway " + tsRunway.text + ", report downwind.",
                callsignSpoken + ", join " + direction + " hand downwind, runway " + tsRunway.speak + ", report downwind.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", direction + " hand");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                direction + " hand downwind, runway " + tsRunway.text + ", wilco, " + callsignText + ".",
                direction + " hand downwind, runway " + tsRunway.speak + ", wilco, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            return script;
        }
    }
}
