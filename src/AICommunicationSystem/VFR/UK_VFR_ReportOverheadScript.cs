/*
 * Answers a UK overhead report by telling the aircraft to report descending deadside, and expects
 * a plain wilco checked by a keyword-free Standalone evaluator. The hasReportedOverhead flag is
 * set when the script is generated, and completion uses the base ScriptGenerator.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// UK overhead join: when the aircraft reports overhead the field, controller instructs
    /// the aircraft to report descending deadside.
    /// </summary>
    public class UK_VFR_ReportOverheadScript : ScriptGenerator
    {
        public UK_VFR_ReportOverheadScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            var commonData = this.ControllerAI.CommonData;
            var script = new Script(OnScriptComplete);

            // Set at build time, before any readback, in the same way the deadside script sets
            // hasReportedDeadside.
            TargetAircraft.AircraftStateFlags.hasReportedOverhead = true;

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                callsignText + ", report descending deadside.",
                callsignSpoken + ", report descending deadside.");

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Wilco, " + callsignText + ".",
                "Wilco, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            return script;
        }
    }
}
