/*
 * Template for a circuit breakout. The breakout direction is stored for the regional subclass,
 * which builds the transmissions into the Script. On completion the circuit hold state is reset
 * and the intentions-reported flag is cleared, so the aircraft starts a fresh downwind, and the
 * controller refreshes its actions.
 */
namespace AICommunicationSystem.VFR {
    public abstract class VFR_CircuitBreakoutScriptBase : ScriptGenerator {
        protected string breakoutDirection;
        protected CommonData commonData;

        protected VFR_CircuitBreakoutScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string breakoutDirection) : base(targetAircraft, controllerAI, isProxy) {
            this.breakoutDirection = breakoutDirection;
        }

        public override Script GenerateScript() {
            commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            BuildBreakoutCommunication(script);
            return script;
        }

        protected abstract void BuildBreakoutCommunication(Script script);

        public override void OnScriptComplete() {
            EventLogger.Log($"[VFR - Debug] CircuitBreakout complete: {TargetAircraft.AircraftData.CallsignText}, resetting for fresh downwind", true);
            var asf = TargetAircraft.AircraftStateFlags;
            asf.ResetCircuitHoldState();
            // Cleared after the hold reset, so the aircraft is again treated as not having
            // reported its circuit intentions.
            asf.hasReportedCircuitIntentions = false;
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
