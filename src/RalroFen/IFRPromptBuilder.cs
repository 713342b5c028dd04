/*
 * Supplies the IFR-specific parts of the controller system prompt that the base builder assembles.
 * The scenario text lists the planned SID, STAR and approach with their transitions, plus the
 * assigned runway, and any missing value reads "None". The clearance text comes from the shared
 * utility with the flag set to false. The what-if text picks one canned reply per station type
 * from the aircraft's current clearance and taxi flags.
 */
using UnityEngine;

namespace RalroFen
{
    public class IFRPromptBuilder : LLMPromptBuilder
    {
        /// <summary>
        /// Inserted by the base builder just after the strict rules, so this denial rule sits
        /// inside the rules section of the prompt.
        /// </summary>
        protected override string GetFlightTypeRules() => @"
IMPORTANT: This is an IFR flight. If the pilot asks about changing a waypoint or about changing their approach, SID, or STAR, deny the request.
";

        protected override string GetScenarioContext(PlayerAircraft playerAircraft, AircraftStateFlags flags, FlightPlan flightPlan)
        {
            // Each value falls back to "None" when the plan is null or the field is empty, so the
            // prompt never shows a blank slot.
            string sid = !string.IsNullOrEmpty(flightPlan?.plannedSid) ? flightPlan.plannedSid : "None";
            string sidX = !string.IsNullOrEmpty(flightPlan?.plannedSidX) ? flightPlan.plannedSidX : "None";
            string star = !string.IsNullOrEmpty(flightPlan?.plannedStar) ? flightPlan.plannedStar : "None";
            string starX = !string.IsNullOrEmpty(flightPlan?.plannedStarX) ? flightPlan.plannedStarX : "None";
            // When flightPlan is null the null-conditional stops the whole chain, including .text,
            // so IsNullOrEmpty gets null and the value becomes "None" rather than throwing.
            string approach = !string.IsNullOrEmpty(flightPlan?.approachName.text) ? flightPlan.approachName.text : "None";
            string approachX = !string.IsNullOrEmpty(flightPlan?.plannedApproachX) ? flightPlan.plannedApproachX : "None";
            string assignedRunway = !string.IsNullOrEmpty(flags.assignedRunway) ? flags.assignedRunway : "None";

            return $"\n## Scenario\nThe IFR flight plan includes: SID (departure procedure): {sid} (Transition: {sidX}), " +
                $"STAR (arrival procedure): {star} (Transition: {starX}), " +
                $"Approach: {approach} (Transition: {approachX}), Runway: {assignedRunway}. ";
        }

        protected override string GetClearanceContext(PlayerAircraft playerAircraft) =>
            RalroFenUtilities.ReturnClearanceFlagContexts(playerAircraft, false);

        /// <summary>
        /// Returns an empty string for any station type without a branch, such as UNICOM, so no
        /// what-if line is added for those frequencies.
        /// </summary>
        protected override string GetWhatIfs(Frequency stationType, AircraftStateFlags flags, AICommunicationSystem.ControllerAI controller)
        {
            // Ground and tower names can fall back to "Tower" or "Center" when the airport lacks
            // those frequencies, so the replies point the pilot at a station that exists.
            var (groundCallsignName, towerCallsignName) = GetControllerRoles(controller);

            string whatIf = "";
            // Clearance delivery sends the pilot on only when an IFR clearance is already on file.
            if (stationType == Frequency.Clearance)
            {
                whatIf = (flags.hasIfrClearance) ? $"If the pilot asks for start up, pushback or taxi, respond with 'Contact {groundCallsignName}'.\n" : "If the pilot asks for start up, pushback or taxi, respond with 'We show no IFR clearance on file'.\n";
            }
            else if (stationType == Frequency.Ground)
            {
                // The checks run in priority order, so a hold instruction wins over a missing taxi
                // path, and both win over the default hint to contact tower at the hold point.
                if (flags.isToldToHoldTaxiPosition)
                    whatIf = $"If the pilot asks for taxi, respond with 'Hold for traffic, we'll call you back when clear'.\n";
                else if (flags.hasNoTaxiPath)
                    whatIf = $"If the pilot asks for taxi, respond with 'Taxi at pilots discretion'.\n";
                else
                    whatIf = $"If the pilot asks for takeoff or departure clearance, respond with 'Contact {towerCallsignName} when at runway hold point'.\n";
            }
            else if (stationType == Frequency.Tower)
            {
                // Takeoff clearance is tested first. An aircraft holding both clearance flags
                // therefore gets the takeoff reply, and the ready-for-departure reply is used only
                // when neither clearance is held.
                if (flags.hasTakeoffClearance)
                    whatIf = "If the pilot asks for take off clearance, respond with 'Clearance already given, proceed'.\n";
                else if (flags.hasLandingClearance)
                    whatIf = "If the pilot asks for landing clearance, respond with 'Continue'.\n";
                else if (flags.isReadyForDeparture)
                    whatIf = "If the pilot says they are holding short then respond with 'Roger on the hold short, I'll need a new clear request for departure'.\n";
                else
                    whatIf = $"If the pilot asks for takeoff or departure clearance, respond with 'We don't see you at assigned departure runway as yet. Contact {groundCallsignName}'.\n";
            }
            else if (stationType == Frequency.Approach)
            {
                whatIf = $"If the pilot asks for landing clearance, respond with 'Contact {towerCallsignName}'.\n";
                whatIf += $"If the pilot calls established or field in sight, respond with 'Continue'.\n";
            }
            else if (stationType == Frequency.Departure)
            {
                whatIf = $"If the pilot asks for takeoff, respond with 'Contact {towerCallsignName}'.\n";
            }
            else if (stationType == Frequency.ApproachDeparture)
            {
                whatIf = $"If the pilot asks for takeoff or departure clearance, respond with 'Contact {towerCallsignName}'.\n";
                whatIf += $"If the pilot asks for landing clearance, respond with 'Contact {towerCallsignName}'.\n";
                whatIf += $"If the pilot calls established or field in sight, respond with 'Continue'.\n";
            }
            else if (stationType == Frequency.Center)
            {
                // Uses the literal "Approach" rather than a name from GetControllerRoles.
                whatIf = $"If the pilot asks for landing clearance, respond with 'Contact Approach'.\n";
            }

            return whatIf;
        }
    }
}
