/*
 * Template for an extend-downwind instruction. Before the regional subclass builds the exchange,
 * GenerateScript prepares a traffic clause. When there is traffic to spot, it also prepares a
 * "report traffic in sight" suffix and sets a waiting flag. On completion the aircraft is set to
 * extend downwind instead of orbiting and is held in the circuit, and the readback is checked for
 * a traffic-in-sight call.
 */
using System;

namespace AICommunicationSystem.VFR {
    public abstract class VFR_ExtendDownwindScriptBase : ScriptGenerator {
        protected string trafficInfo;
        protected CommonData commonData;
        protected string trafficClause;
        protected string reportTraffic;

        protected VFR_ExtendDownwindScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string trafficInfo = "") : base(targetAircraft, controllerAI, isProxy) {
            this.trafficInfo = trafficInfo;
        }

        public override Script GenerateScript() {
            commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            trafficClause = string.IsNullOrEmpty(trafficInfo) ? "" : $", {trafficInfo}";
            // Traffic text containing "on the runway" never adds the sighting request; e.g.
            // "Cessna on the runway" leaves reportTraffic empty.
            bool hasTraffic = !string.IsNullOrEmpty(trafficInfo) && !trafficInfo.Contains("on the runway");
            reportTraffic = hasTraffic ? " Report traffic in sight." : "";
            // The flag is only ever set here, never cleared, so an earlier true value survives
            // when there is no traffic.
            if (hasTraffic) TargetAircraft.AircraftStateFlags.awaitingTrafficInSightReport = true;
            BuildExtendDownwindCommunication(script);
            return script;
        }

        protected abstract void BuildExtendDownwindCommunication(Script script);

        public override void OnScriptComplete() {
            EventLogger.Log($"[VFR - Debug] ExtendDownwind complete: {TargetAircraft.AircraftData.CallsignText}", true);
            TargetAircraft.AircraftStateFlags.isExtendingDownwind = true;
            TargetAircraft.AircraftStateFlags.isOrbiting = false;
            TargetAircraft.AircraftStateFlags.hasCircuitHoldInstruction = true;
            ScriptCommon.CheckTrafficInSightInReadback(TargetAircraft, ControllerAI.CommonData);
            // Actions are refreshed only if the aircraft still awaits the traffic-in-sight report
            // after the readback check.
            if (TargetAircraft.AircraftStateFlags.awaitingTrafficInSightReport)
                ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
