/*
 * Template for the base-turn call. GenerateScript turns the optional traffic text into a clause,
 * marks the aircraft as having had its report-final instruction, and then hands the Script to the
 * regional subclass. On completion the extend-downwind flag is cleared and the controller
 * refreshes the aircraft's actions.
 */
namespace AICommunicationSystem.VFR {
    public abstract class VFR_CallBaseTurnScriptBase : ScriptGenerator {
        protected string trafficInfo;
        protected CommonData commonData;
        protected string trafficClause;

        protected VFR_CallBaseTurnScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string trafficInfo = "") : base(targetAircraft, controllerAI, isProxy) {
            this.trafficInfo = trafficInfo;
        }

        public override Script GenerateScript() {
            commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            // Null or empty traffic gives an empty clause; anything else gets a leading comma,
            // e.g. "traffic ahead" becomes ", traffic ahead", ready to append to a phrase.
            trafficClause = string.IsNullOrEmpty(trafficInfo) ? "" : $", {trafficInfo}";

            // This is set while the script is generated, not on completion, so the flag is already
            // raised before the exchange finishes.
            TargetAircraft.AircraftStateFlags.vfrHasReportFinalInstruction = true;

            BuildBaseTurnCommunication(script);
            return script;
        }

        protected abstract void BuildBaseTurnCommunication(Script script);

        public override void OnScriptComplete() {
            EventLogger.Log($"[VFR - Debug] CallBaseTurn complete: {TargetAircraft.AircraftData.CallsignText}", true);
            TargetAircraft.AircraftStateFlags.isExtendingDownwind = false; // Hide the extend button since we are going to base
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
