/*
 * Template for an orbit instruction. GenerateScript builds the traffic clause and any
 * traffic-in-sight request from the stored direction and traffic, and the regional subclass builds
 * the exchange. On completion the aircraft is set to orbit with extend-downwind cleared and held
 * in the circuit. A downwind aircraft is additionally flagged, and the readback is checked for a
 * sighting.
 */
using System;

namespace AICommunicationSystem.VFR {
    public abstract class VFR_OrbitScriptBase : ScriptGenerator {
        protected string orbitDirection;
        protected string trafficInfo;
        protected CommonData commonData;
        protected string trafficClause;
        protected string reportTraffic;

        protected VFR_OrbitScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string orbitDirection, string trafficInfo = "") : base(targetAircraft, controllerAI, isProxy) {
            this.orbitDirection = orbitDirection;
            this.trafficInfo = trafficInfo;
        }

        public override Script GenerateScript() {
            commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            trafficClause = string.IsNullOrEmpty(trafficInfo) ? "" : $", {trafficInfo}";
            // Uses the same rule as extend-downwind: only text containing "on the runway"
            // suppresses the sighting request.
            bool hasTraffic = !string.IsNullOrEmpty(trafficInfo) && !trafficInfo.Contains("on the runway");
            reportTraffic = hasTraffic ? " Report traffic in sight." : "";
            if (hasTraffic) TargetAircraft.AircraftStateFlags.awaitingTrafficInSightReport = true;
            BuildOrbitCommunication(script);
            return script;
        }

        protected abstract void BuildOrbitCommunication(Script script);

        public override void OnScriptComplete() {
            EventLogger.Log($"[VFR - Debug] Orbit complete: {TargetAircraft.AircraftData.CallsignText}, dir={orbitDirection}", true);
            TargetAircraft.AircraftStateFlags.isOrbiting = true;
            TargetAircraft.AircraftStateFlags.isExtendingDownwind = false; // Mutually exclusive with Extend
            // Both orbit and extend set the hold flag, while their two mode flags stay mutually
            // exclusive.
            TargetAircraft.AircraftStateFlags.hasCircuitHoldInstruction = true;

            // On downwind, the orbit waits until the aircraft departs that leg.
            if (TargetAircraft.AircraftStateFlags.lastKnownCircuitLeg == CircuitLeg.Downwind) {
                TargetAircraft.AircraftStateFlags.orbitAwaitingLegDeparture = true;
            }

            ScriptCommon.CheckTrafficInSightInReadback(TargetAircraft, ControllerAI.CommonData);
            // Refreshes actions only if the report is still outstanding after the readback check.
            if (TargetAircraft.AircraftStateFlags.awaitingTrafficInSightReport)
                ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
