/*
 * Template for the airport-busy advisory. GenerateScript caches the controller's CommonData,
 * creates a Script that completes through OnScriptComplete, and lets the regional subclass add the
 * transmissions. On completion it only logs and asks the controller to refresh the aircraft's
 * actions, without changing any state flags.
 */
namespace AICommunicationSystem.VFR {
    public abstract class VFR_AirportBusyAdvisoryScriptBase : ScriptGenerator {
        protected CommonData commonData;
        protected VFR_AirportBusyAdvisoryScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript() {
            // Assigned before the subclass hook runs, so the field is already filled when the
            // override builds its phrases.
            commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            BuildAdvisoryCommunication(script);
            return script;
        }

        // Regional subclasses override this with their specific text
        protected abstract void BuildAdvisoryCommunication(Script script);

        public override void OnScriptComplete() {
            EventLogger.Log($"[VFR - Debug] AirportBusyAdvisory complete: {TargetAircraft.AircraftData.CallsignText}, orbit continues", true);
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
