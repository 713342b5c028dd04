/*
 * Acknowledges a pilot's position report during a VFR zone transit. An intermediate report
 * produces a radar control service acknowledgement and a readback while the aircraft stays in
 * transit. A final report picks the flight service the aircraft continues with and writes it into
 * the aircraft's state flags while the script is being generated. ResetZoneTransitState is
 * deferred to OnScriptComplete, so the transit flags stay set until the exchange has finished.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Handles all pilot report acknowledgement variants for VFR zone transits.
    ///
    /// Report types:
    ///   isFinal=false — intermediate report
    ///     Acknowledges with radar control service, optionally asking for an exit report.
    ///     Stays in transit state.
    ///
    ///   isFinal=true — pilot confirms clear of the zone
    ///     Resets zone transit state; assigns the flight service to continue with.
    ///     isPilotReport: true = pilot explicitly stated clear too; false = ATC-interrupted
    ///     (controller said "leaving controlled airspace" first, pilot just confirmed).
    /// </summary>
    public class VFR_TransitReportAckScript : ScriptGenerator
    {
        /// <summary>
        /// Chooses between the intermediate path, where the aircraft stays in transit, and the
        /// final clear-of-zone path.
        /// </summary>
        private readonly bool isFinal;
        /// <summary>
        /// On the intermediate path, false produces the "entering" wording. On the final path,
        /// false produces the "approaching the edge of controlled airspace" lead.
        /// </summary>
        private readonly bool isPilotReport;

        public VFR_TransitReportAckScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            bool isFinal, bool isPilotReport = true)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.isFinal = isFinal;
            this.isPilotReport = isPilotReport;
        }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;
            var flags = TargetAircraft.AircraftStateFlags;
            Script script = new Script(OnScriptComplete);

            if (!isFinal)
            {
                // Intermediate report — stay in transit
                string exitSuffix = "";
                // The exit request is appended only when transit reports are required. A known VRP
                // exit name gives "report leaving the zone at [name]", otherwise "report clear of
                // the zone".
                if (flags.transitReportsRequired)
                {
                    exitSuffix = !string.IsNullOrEmpty(flags.transitVrpExitName)
                        ? $", report leaving the zone at {flags.transitVrpExitName}"
                        : ", report clear of the zone";
                }

                atcComm = script.NewAtcCommunication();

                if (isPilotReport)
                {
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, roger, radar control service{exitSuffix}.",
                        $"{callsignSpoken}, roger, radar control service{exitSuffix}.");
                }
                else
                {
                    // ATC-interrupted variant: controller preempted the report
                    string zoneRef = ControllerAI.Airport != null && !string.IsNullOrEmpty(ControllerAI.Airport.name)
                        ? $"the {ControllerAI.Airport.name} zone"
                        : "the zone";
                    // Two alternative phrases go on the transmission. Only the second names the
                    // zone, using the airport name when present and "the zone" otherwise.
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, entering controlled airspace, radar control service{exitSuffix}.",
                        $"{callsignSpoken}, entering controlled airspace, radar control service{exitSuffix}.");
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, entering {zoneRef}, radar control service{exitSuffix}.",
                        $"{callsignSpoken}, entering {zoneRef}, radar control service{exitSuffix}.");
                }

                // The pilot adds "wilco" only when an exit report was requested, matching the
                // exitSuffix condition above.
                string wilcoSuffix = flags.transitReportsRequired ? ", wilco" : "";
                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    $"Radar control service{wilcoSuffix}, {callsignText}.",
                    $"Radar control service{wilcoSuffix}, {callsignSpoken}.");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                // Accepts any reply, so the acknowledgement cannot stall the transit.
                evaluator.passOnAnyResponse = true;

                return script;
            }

            // Final report — assign flight service
            AircraftStateFlags.FlightServiceType assignedService;
            // The regional default is Basic Service for UK and Flight Following everywhere else.
            // It applies only when the checks below do not override it.
            if (ControllerAI.VFRAIRegion == ControllerAI.AIRegion.UK)
            {
                assignedService = AircraftStateFlags.FlightServiceType.Basic;
            }
            else
            {
                assignedService = AircraftStateFlags.FlightServiceType.FlightFollowing;
            }

            // An aircraft under radar control returns to its pre-zone service, or to the regional
            // default if that is None. Any other established service is kept as it is.
            if (flags.flightServiceType == AircraftStateFlags.FlightServiceType.RadarControl)
            {
                // Was in Radar Control — clear back to their pre-zone type
                assignedService = flags.preZoneFlightServiceType != AircraftStateFlags.FlightServiceType.None
                    ? flags.preZoneFlightServiceType
                    : assignedService;
            }
            else if (flags.flightServiceType != AircraftStateFlags.FlightServiceType.None)
            {
                // Had an established service already
                assignedService = flags.flightServiceType;
            }

            // The mapping has only two explicit cases. Every other service type, including Basic,
            // is read as "Basic Service". For example, a US aircraft in RadarControl with preZone
            // None gets FlightFollowing, read as "Flight Following".
            string serviceText = assignedService switch
            {
                AircraftStateFlags.FlightServiceType.Traffic => "Traffic Service",
                AircraftStateFlags.FlightServiceType.FlightFollowing => "Flight Following",
                _ => "Basic Service"
            };

            // These flags are written while the script is generated, not on completion. The
            // service start time and frequency therefore reflect when the acknowledgement was
            // built.
            flags.flightServiceType = assignedService;
            flags.flightServiceStartTime = UnityEngine.Time.time;
            flags.flightServiceCommValue = ControllerAI.CommDetails.commValue;

            // The final transmission always says "leaving controlled airspace". Only its lead-in
            // changes with isPilotReport.
            string ackLead = isPilotReport ? "roger, " : "approaching the edge of controlled airspace, ";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {ackLead}leaving controlled airspace, {serviceText}.",
                $"{callsignSpoken}, {ackLead}leaving controlled airspace, {serviceText}.");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"{serviceText}, {callsignText}.",
                $"{serviceText}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // Any pilot response completes the readback.
            evaluator.passOnAnyResponse = true;

            return script;
        }

        public override void OnScriptComplete()
        {
            // Intermediate reports return early so the transit state survives for the next report.
            if (!isFinal)
            {
                // Intermediate — just refresh actions and stay in transit
                ControllerAI.TryRefreshActions(TargetAircraft);
                return;
            }

            // The reset comes before the refresh, so the refreshed actions no longer offer
            // transit-related options.
            TargetAircraft.AircraftStateFlags.ResetZoneTransitState();
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
