using UnityEngine;
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Shared body of the service-grant scripts: ends a lingering VFR departure phase, selects the
    /// squawk (a service-range squawk already assigned is kept), lets the derived script add the
    /// service acknowledgment and switches the aircraft's flight service state.
    /// </summary>
    public abstract class VFR_AssignServiceScriptBase : ScriptGenerator
    {
        protected readonly AircraftStateFlags.FlightServiceType serviceType;
        /// <summary>
        /// Set in GenerateScript before BuildAssignServiceCommunication runs, so derived scripts
        /// can read the chosen code.
        /// </summary>
        protected string assignedSquawkCode;

        protected VFR_AssignServiceScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            AircraftStateFlags.FlightServiceType serviceType) : base(targetAircraft, controllerAI, isProxy)
        {
            this.serviceType = serviceType;
        }

        /// <summary>
        /// Adds the service-acknowledgment phrasing (+ the paired readback action) to
        /// the script; squawk selection and state update are done by the base.
        /// </summary>
        protected abstract void BuildAssignServiceCommunication(Script script);

        public override Script GenerateScript()
        {
            var flags = TargetAircraft.AircraftStateFlags;
            // A VFR departure still flagged as departing loses its departure clearance when the
            // service is granted with no airport, or away from its departure airport.
            if (flags.hasVFRClearance && flags.lookingForVFRDeparture)
            {
                string airportIcao = ControllerAI.Airport?.icaoId;
                // A missing ICAO id counts as having left; an empty recorded departure ICAO never
                // does by itself.
                bool trafficLeft = string.IsNullOrEmpty(airportIcao)
                    || (!string.IsNullOrEmpty(flags.vfrDepartureAirportIcao)
                        && flags.vfrDepartureAirportIcao != airportIcao);
                if (trafficLeft)
                {
                    EventLogger.Log($"[VFR - Debug] Service grant ends the departure phase — clearing the departure clearance");
                    flags.hasVFRClearance = false;
                    flags.SetLookingForVFRDeparture(false);
                    flags.vfrDepartureAirportIcao = string.Empty;
                }
            }

            // Squawk selection:
            //   - A FISO unit issues its reference squawk.
            //   - Otherwise a squawk already on file that is not a conspicuity code is kept.
            //   - Anything else gets a service squawk from the pool.
            var assignBase = TargetAircraft.AircraftStateFlags.assignedSquawk;
            // The FISO reference squawk overrides any squawk already on file.
            if (ControllerAI.IsFisoUnit)
            {
                assignedSquawkCode = ControllerAI.FisoReferenceSquawk;
                TargetAircraft.AircraftStateFlags.assignedSquawk = assignedSquawkCode;
            }
            else if (!string.IsNullOrEmpty(assignBase) && !FrequencyManagement.FlightServiceSquawkPool.IsConspicuityCode(assignBase))
            {
                assignedSquawkCode = assignBase;
            }
            else
            {
                assignedSquawkCode = FrequencyManagement.FlightServiceSquawkPool.GetServiceSquawk(ControllerAI.VFRAIRegion);
                TargetAircraft.AircraftStateFlags.assignedSquawk = assignedSquawkCode;
            }

            Script script = new Script(OnScriptComplete);

            // Derived scripts build their wording while flightServiceType still holds the previous
            // service; it is switched only after this call.
            BuildAssignServiceCommunication(script);

            // Logged before the switch, so the log shows the old and new service.
            EventLogger.Log($"[VFR - Debug] Service grant: {TargetAircraft.AircraftData.CallsignText} " +
                $"{TargetAircraft.AircraftStateFlags.flightServiceType} → {serviceType} " +
                $"on {ControllerAI.CommDetails.commValue}, squawk={TargetAircraft.AircraftStateFlags.assignedSquawk}");

            // Switch the aircraft to the granted service on this frequency.
            TargetAircraft.AircraftStateFlags.flightServiceType = serviceType;
            TargetAircraft.AircraftStateFlags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.None;
            TargetAircraft.AircraftStateFlags.flightServiceStartTime = Time.time;
            TargetAircraft.AircraftStateFlags.flightServiceCommValue = ControllerAI.CommDetails.commValue;

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
