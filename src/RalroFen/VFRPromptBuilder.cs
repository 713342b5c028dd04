/*
 * Supplies the VFR-specific parts of the controller system prompt that the base builder assembles.
 * The scenario text gives the assigned runway and the closest airport's circuit altitude and
 * directions. It adds the active circuit and leg when the aircraft is flying one. The clearance
 * text comes from the shared utility with the flag set to true. The what-if text picks canned
 * replies per station type from the clearance, taxi and circuit flags, and it also turns away
 * services this simulation does not offer.
 */
using System.Text;
using UnityEngine;

namespace RalroFen
{
    public class VFRPromptBuilder : LLMPromptBuilder
    {
        /// <summary>
        /// Placed in the rules section by the base builder. It keeps the model informational only,
        /// so it never directs the aircraft or refers to on-screen controls.
        /// </summary>
        protected override string GetFlightTypeRules() => @"
IMPORTANT: This is a VFR flight. You do not handle flight plans, SIDs, STARs, or instrument approaches. If the pilot asks about IFR procedures, respond that this is a VFR flight. Do not issue any VFR circuit, traffic pattern, or sequencing instructions. NEVER tell the pilot to 'continue' doing anything — no 'continue downwind', 'continue in the circuit', 'continue approach', etc. NEVER tell the pilot to turn, extend, orbit, or perform any maneuver. You are INFORMATIONAL ONLY — answer questions, acknowledge, but never direct the aircraft. NEVER refer the pilot to the user interface — no mention of action buttons, menus, or anything on screen. You are a controller on the radio. Flight services (Basic Service, Traffic Service, Flight Following) ARE available on Approach/LARS. If a Deconfliction Service or Procedural Service is asked for, say the service is not available.
";

        protected override string GetScenarioContext(PlayerAircraft playerAircraft, AircraftStateFlags flags, FlightPlan flightPlan)
        {
            string assignedRunway = !string.IsNullOrEmpty(flags.assignedRunway) ? flags.assignedRunway : "None";

            var sb = new StringBuilder();
            sb.Append($"\n## Scenario\nThis is a VFR flight. Assigned runway: {assignedRunway}. ");

            // Everything after the runway line depends on there being a closest airport; without
            // one, the scenario ends at the assigned runway.
            Airport closestAirport = playerAircraft.ReturnClosestAirport();
            if (closestAirport != null)
            {
                int circuitAlt = closestAirport.vfrCircuitAlt;
                sb.Append($"Circuit altitude: {circuitAlt}ft. ");

                sb.Append("Circuit directions: ");
                {
                    foreach (var runway in closestAirport.runways)
                    {
                        // Only runways active for arrival or departure are listed. Each adds its
                        // identifier, its direction string and a trailing ", ".
                        if (runway.isActiveArrival || runway.isActiveDeparture)
                        {
                            string dir = closestAirport.GetCircuitDirection(runway.runwayIdentifier);
                            sb.Append(runway.runwayIdentifier + " " + dir + ", ");
                        }
                    }
                }

                // The active-circuit sentence appears only when a circuit runway is flagged. The
                // leg is added only when it is not None, written as the enum member name in lower
                // case.
                string flagRunway = flags.vfrCircuitRunway;
                if (!string.IsNullOrEmpty(flagRunway))
                {
                    string dir = closestAirport.GetCircuitDirection(flagRunway);
                    CircuitLeg leg = flags.lastKnownCircuitLeg;
                    sb.Append("Active circuit: Runway " + flagRunway + ", " + dir + " circuit. ");
                    if (leg != CircuitLeg.None)
                    {
                        sb.Append("Currently on " + leg.ToString().ToLower() + " leg. ");
                    }
                }
            }

            return sb.ToString();
        }

        protected override string GetClearanceContext(PlayerAircraft playerAircraft) =>
            RalroFenUtilities.ReturnClearanceFlagContexts(playerAircraft, true);

        /// <summary>
        /// Station types without a branch, such as UNICOM, return an empty string and add no
        /// what-if line.
        /// </summary>
        protected override string GetWhatIfs(Frequency stationType, AircraftStateFlags flags, AICommunicationSystem.ControllerAI controller)
        {
            var (groundCallsignName, towerCallsignName) = GetControllerRoles(controller);

            string whatIf = "";
            if (stationType == Frequency.Ground)
            {
                // Same priority as the IFR builder: a hold instruction comes first, then a missing
                // taxi path, then the default hint to contact tower at the hold point.
                if (flags.isToldToHoldTaxiPosition)
                    whatIf = $"If the pilot asks for taxi, respond with 'Hold for traffic, we'll call you back when clear'.\n";
                else if (flags.hasNoTaxiPath)
                    whatIf = $"If the pilot asks for taxi, respond with 'Taxi at pilots discretion'.\n";
                else
                    whatIf = $"If the pilot asks for takeoff or departure clearance, respond with 'Contact {towerCallsignName} when at runway hold point'.\n";
            }
            else if (stationType == Frequency.Tower)
            {
                // The checks run in priority order. An aircraft flying a flagged circuit leg
                // without a clearance is told clearance will come, ahead of the holding-short and
                // not-at-runway replies.
                if (flags.hasTakeoffClearance)
                    whatIf = "If the pilot asks for take off clearance, respond with 'Clearance already given, proceed'.\n";
                else if (flags.hasLandingClearance)
                    whatIf = "If the pilot asks for landing clearance, respond with 'Landing clearance already given'.\n";
                else if (!string.IsNullOrEmpty(flags.vfrCircuitRunway) && flags.lastKnownCircuitLeg != CircuitLeg.None)
                    whatIf = "If the pilot asks about landing, respond with 'You will receive clearance when appropriate'.\n";
                else if (flags.isReadyForDeparture)
                    whatIf = "If the pilot says they are holding short then respond with 'Roger on the hold short, I'll need a new clear request for departure'.\n";
                else
                    whatIf = $"If the pilot asks for takeoff or departure clearance, respond with 'We don't see you at the assigned departure runway yet'.\n";
            }
            else if (stationType == Frequency.Approach || stationType == Frequency.ApproachDeparture)
            {
                // Approach and combined approach/departure share one reply set. It sends circuit
                // and landing requests to the tower role and declines the unsupported services.
                whatIf = $"If the pilot asks about joining a circuit, landing, or tower services, respond with 'Contact {towerCallsignName}'.\n";
                whatIf += $"If the pilot asks for a Deconfliction Service or Procedural Service, respond with 'That service is not supported at this time'.\n";
            }
            else if (stationType == Frequency.Departure)
            {
                whatIf = $"If the pilot asks for takeoff, respond with 'Contact {towerCallsignName}'.\n";
                whatIf += $"If the pilot asks for a traffic service, respond with 'That service is not supported at this time'.\n";
            }
            else if (stationType == Frequency.Center)
            {
                whatIf = $"If the pilot asks about joining a circuit, landing, or tower services, respond with 'Contact {towerCallsignName}'.\n";
                whatIf += $"If the pilot asks for a traffic service, respond with 'That service is not supported at this time'.\n";
            }
            else if (stationType == Frequency.Clearance)
            {
                // Clearance delivery answers that no IFR clearance is needed and passes start,
                // pushback and taxi requests to the ground role.
                whatIf = $"If the pilot asks for IFR clearance, respond with 'This is a VFR flight, no IFR clearance required'.\n";
                whatIf += $"If the pilot asks for start up, pushback or taxi, respond with 'Contact {groundCallsignName}'.\n";
            }

            return whatIf;
        }
    }
}
