/*
 * Template for a VFR go-around. GenerateScript derives the traffic clause and sighting request
 * from the stored inputs, and the regional subclass builds the exchange. Completion does most of
 * the work. It flags the go-around and snapshots the landing intention, the lookingForVFRCircuits
 * flag, the runway and the pending sighting request. It then resets the aircraft for circuit
 * re-entry, restores those values, removes the aircraft from the player airport's runway lists,
 * and reactivates the circuit on the saved runway.
 */
namespace AICommunicationSystem.VFR {
    public abstract class VFR_GoAroundScriptBase : ScriptGenerator {
        protected string circuitDirection;
        protected string trafficInfo;
        protected CommonData commonData;
        protected string trafficClause;
        protected string reportTraffic;

        protected VFR_GoAroundScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string circuitDirection, string trafficInfo = "") : base(targetAircraft, controllerAI, isProxy) {
            this.circuitDirection = circuitDirection;
            this.trafficInfo = trafficInfo;
        }

        public override Script GenerateScript() {
            commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            trafficClause = string.IsNullOrEmpty(trafficInfo) ? "" : $", {trafficInfo}";
            // There are three exclusions here against one in the orbit and extend bases: traffic
            // on the runway, departing the runway, or with a wake caution adds no sighting
            // request.
            bool hasTraffic = !string.IsNullOrEmpty(trafficInfo) && !trafficInfo.Contains("on the runway") && !trafficInfo.Contains("departing the runway") && !trafficInfo.Contains("caution wake");
            reportTraffic = hasTraffic ? " Report traffic in sight." : "";
            if (hasTraffic) TargetAircraft.AircraftStateFlags.awaitingTrafficInSightReport = true;
            BuildGoAroundCommunication(script);
            return script;
        }

        protected abstract void BuildGoAroundCommunication(Script script);

        public override void OnScriptComplete() {
            EventLogger.Log($"[VFR - Debug] GoAround complete: {TargetAircraft.AircraftData.CallsignText}, dir={circuitDirection}", true);
            ScriptCommon.CheckTrafficInSightInReadback(TargetAircraft, ControllerAI.CommonData);

            var asf = TargetAircraft.AircraftStateFlags;

            // Persist VFR go-around flag — stays until sequenced back in circuit
            asf.isVfrGoAround = true;

            // Snapshot VFR state before the reset methods clear it
            AircraftStateFlags.VFRLandingIntention savedIntention = asf.vfrLandingIntention;
            bool wasHelicopter = asf.lookingForVFRCircuits;
            // Prefers vfrCircuitRunway and falls back to assignedRunway when that is null or
            // empty.
            string runwayId = !string.IsNullOrEmpty(asf.vfrCircuitRunway) ? asf.vfrCircuitRunway : asf.assignedRunway;

            // Remember whether the readback asked for traffic-in-sight, so it survives the reset.
            bool pendingTrafficInSight = !string.IsNullOrEmpty(reportTraffic) && asf.awaitingTrafficInSightReport;

            // Reset state similar to FinalScript (using the saved runway)
            asf.ResetForCircuitReEntry();
            // Restored straight after the reset. Because reportTraffic is also checked, a stale
            // flag from an earlier script is dropped when this go-around asked for no sighting.
            asf.awaitingTrafficInSightReport = pendingTrafficInSight;

            // Restore VFR intention so the next downwind/base script can reference it.
            if (savedIntention == AircraftStateFlags.VFRLandingIntention.None && !wasHelicopter) {
                savedIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
            }
            if (savedIntention != AircraftStateFlags.VFRLandingIntention.None) {
                asf.vfrLandingIntention = savedIntention;
                asf.lastVfrLandingIntention = savedIntention;
            }

            // Runway lists are changed only at the player's airport, and both removals use the
            // runway captured before the reset.
            if (ControllerAI.Airport != null && ControllerAI.Airport.isPlayerAirport) {
                AirportRunwayController pc = ControllerAI.Airport.airportInstance.RunwayController;
                pc.TryRemoveAircraftApproaching(runwayId, TargetAircraft);
                pc.TryRemoveAircraftAssigned(runwayId, TargetAircraft);
            }

            // If Airport is null, a null ICAO id is passed.
            asf.SetVFRCircuitActive(runwayId, ControllerAI.Airport?.icaoId);
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
