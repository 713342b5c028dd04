/*
 * Builds the controller's acknowledgement when a departing VFR aircraft reaches the zone boundary,
 * with two outcomes chosen by the controller's VFR region. In the UK the aircraft keeps a service:
 * GenerateScript records Traffic or RadarControl with its start time and frequency, announces it
 * and asks for a report on changing frequency. OnScriptComplete then only marks the boundary as
 * reported and refreshes actions. Elsewhere a conspicuity code is assigned, the surveillance
 * service ends, and OnScriptComplete resets the flight-service state and unannounces the aircraft.
 */
using AICommunicationSystem;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class VFR_DepartureBoundaryAckScript : ScriptGenerator
    {
        private readonly bool isPilotReport;
        /// <summary>
        /// When true, the UK call drops "leaving controlled airspace" and the roger preamble,
        /// keeping only the service name and the frequency-change request. The non-UK path ignores
        /// this flag.
        /// </summary>
        private readonly bool skipOpening;

        public VFR_DepartureBoundaryAckScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool isPilotReport,
            bool skipOpening = false)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.isPilotReport = isPilotReport;
            this.skipOpening = skipOpening;
        }

        public override Script GenerateScript()
        {
            var stateFlags = TargetAircraft.AircraftStateFlags;
            var script = new Script(OnScriptComplete);
            atcComm = script.NewAtcCommunication(false);

            string preamble = isPilotReport ? "roger, " : "";

            if (ControllerAI.VFRAIRegion == AICommunicationSystem.ControllerAI.AIRegion.UK)
            {
                // Traffic is chosen only when the pilot made a post-CAS choice and that choice was
                // Traffic. Every other case, including no choice at all, gives RadarControl.
                var chosenType = (stateFlags.vfrCasExitChoiceMade
                                  && stateFlags.vfrPostCasServiceChoice
                                     == AircraftStateFlags.FlightServiceType.Traffic)
                    ? AircraftStateFlags.FlightServiceType.Traffic
                    : AircraftStateFlags.FlightServiceType.RadarControl;
                // The spoken name follows chosenType: Traffic gives "Traffic Service" and
                // RadarControl gives "Basic Service".
                string serviceName = chosenType == AircraftStateFlags.FlightServiceType.Traffic
                    ? "Traffic Service"
                    : "Basic Service";

                // These three fields are written while the script is generated, before any
                // readback. OnScriptComplete does not touch them on the UK path.
                stateFlags.flightServiceType = chosenType;
                stateFlags.flightServiceStartTime = Time.time;
                stateFlags.flightServiceCommValue = ControllerAI.CommDetails.commValue;

                if (skipOpening)
                {
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, {serviceName}, report changing frequency.",
                        $"{callsignSpoken}, {serviceName}, report changing frequency.");
                }
                else
                {
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, {preamble}leaving controlled airspace, " +
                        $"{serviceName}, report changing frequency.",
                        $"{callsignSpoken}, {preamble}leaving controlled airspace, " +
                        $"{serviceName}, report changing frequency.");
                }

                pilotComm = script.NewPilotCommunication(false);
                action = pilotComm.NewAction(
                    TargetAircraft,
                    ControllerAI.CommonData,
                    "Readback",
                    true,
                    $"{serviceName}, wilco, {callsignText}.",
                    $"{serviceName}, wilco, {callsignSpoken}.");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.passOnAnyResponse = true;

                // Returning here keeps the UK path away from the conspicuity squawk assignment
                // below.
                return script;
            }

            // On the non-UK path the drawn conspicuity code is stored as the assigned squawk,
            // spoken in full and shown in the info box.
            string squawk = FrequencyManagement.FlightServiceSquawkPool
                .GetConspicuityCode(ControllerAI.VFRAIRegion);
            stateFlags.assignedSquawk = squawk;

            atcComm.transmission.NewPhrase(
                $"{callsignText}, {preamble}leaving controlled airspace, " +
                $"surveillance service terminated, squawk {squawk}.",
                $"{callsignSpoken}, {preamble}leaving controlled airspace, " +
                $"surveillance service terminated, squawk {squawk}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(
                TargetAircraft,
                ControllerAI.CommonData,
                "Readback",
                true,
                $"Squawk {squawk}, {callsignText}.",
                $"Squawk {squawk}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.passOnAnyResponse = true;

            return script;
        }

        public override void OnScriptComplete()
        {
            var stateFlags = TargetAircraft.AircraftStateFlags;
            stateFlags.hasReportedDepartureZoneBoundary = true;

            if (ControllerAI.VFRAIRegion == AICommunicationSystem.ControllerAI.AIRegion.UK)
            {
                // UK: the service continues after this acknowledgement.
                ControllerAI.TryRefreshActions(TargetAircraft);
                return;
            }

            // Reached only outside the UK, where this call ends the service.
            stateFlags.ResetFlightServiceState();
            ControllerAI.UnannounceAircraft(TargetAircraft);
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
