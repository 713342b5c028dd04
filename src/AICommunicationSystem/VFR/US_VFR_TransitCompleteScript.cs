/*
 * Builds the controller's release of an aircraft leaving the surface area and the pilot's
 * readback, then updates the aircraft's service state when the script completes. The outcome
 * depends on the surface class and on whether the pilot keeps flight following. Bravo or Charlie
 * without flight following ends radar service, Bravo or Charlie with it resumes own navigation,
 * and Delta approves the frequency change. Completion clears the zone-transit state for every
 * class before any service change and refreshes the aircraft's actions last.
 */
using UnityEngine;
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Releases the pilot clear of the surface area: Bravo/Charlie either terminate radar service
    /// with a VFR squawk (1200) and frequency change, or continue with "resume own navigation"
    /// under flight following; Delta approves the frequency change.
    /// </summary>
    public class US_VFR_TransitCompleteScript : ScriptGenerator
    {
        private readonly UsSurfaceClass surfaceClass;
        private readonly bool continueWithFlightFollowing;

        public US_VFR_TransitCompleteScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            UsSurfaceClass surfaceClass, bool continueWithFlightFollowing) : base(targetAircraft, controllerAI, isProxy)
        {
            this.surfaceClass = surfaceClass;
            this.continueWithFlightFollowing = continueWithFlightFollowing;
        }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            string surfaceSpoken = UsAirspaceClassification.SpokenSurfaceName(ControllerAI.Airport);
            // Delta never terminates service here, whatever continueWithFlightFollowing says. For
            // example, Charlie with continueWithFlightFollowing false gives true, and Charlie with
            // it true gives false.
            bool terminateService = surfaceClass != UsSurfaceClass.Delta && !continueWithFlightFollowing;

            // For each class the guarded arm comes before the unguarded one, so the terminate
            // wording is taken first. Delta and any other value reach the default arm.
            string clearPhrase = surfaceClass switch
            {
                UsSurfaceClass.Bravo when terminateService =>
                    $"leaving the {surfaceSpoken} Bravo airspace, radar service terminated, squawk VFR, frequency change approved",
                UsSurfaceClass.Bravo =>
                    $"leaving the {surfaceSpoken} Bravo airspace, resume own navigation, maintain VFR",
                UsSurfaceClass.Charlie when terminateService =>
                    $"clear of the {surfaceSpoken} Charlie, radar service terminated, squawk VFR, frequency change approved",
                UsSurfaceClass.Charlie =>
                    $"clear of the {surfaceSpoken} Charlie, resume own navigation, maintain VFR",
                _ => "clear of the Class Delta, frequency change approved"
            };

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, {clearPhrase}.", $"{callsignSpoken}, {clearPhrase}.");
            if (terminateService)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", "VFR (1200)");
            }
            else if (continueWithFlightFollowing)
            {
                // Checked only after terminateService, so this item also appears for Delta
                // whenever continueWithFlightFollowing is true.
                atcComm.infoBoxItemData.NewInfoBoxItem("Service", "Flight Following");
            }
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();

            string readbackText, readbackSpoken;
            // The readback order mirrors the phrase choice: terminate first, then Delta, then
            // resume own navigation for Bravo or Charlie under flight following.
            if (terminateService)
            {
                readbackText = $"Squawk VFR, {callsignText}.";
                readbackSpoken = $"Squawk VFR, {callsignSpoken}.";
            }
            else if (surfaceClass == UsSurfaceClass.Delta)
            {
                readbackText = $"Frequency change, so long, {callsignText}.";
                readbackSpoken = $"Frequency change, so long, {callsignSpoken}.";
            }
            else
            {
                readbackText = $"Resume own navigation, {callsignText}.";
                readbackSpoken = $"Resume own navigation, {callsignSpoken}.";
            }

            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true, readbackText, readbackSpoken);
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // No keywords are registered for any of the three readbacks; passOnAnyResponse is set
            // instead.
            evaluator.passOnAnyResponse = true;

            return script;
        }

        public override void OnScriptComplete()
        {
            var aircraftFlags = TargetAircraft.AircraftStateFlags;

            // The transit is over: clear the zone transit state.
            aircraftFlags.ResetZoneTransitState();

            // Delta only clears the zone transit; its service fields stay as they were even when
            // continueWithFlightFollowing is true.
            if (surfaceClass != UsSurfaceClass.Delta)
            {
                if (continueWithFlightFollowing)
                {
                    // The pilot stays in flight following on this frequency.
                    aircraftFlags.flightServiceType = AircraftStateFlags.FlightServiceType.FlightFollowing;
                    aircraftFlags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.None;
                    aircraftFlags.flightServiceCommValue = ControllerAI.CommDetails.commValue;
                    // The frequency and start time are restamped from this controller, so flight
                    // following counts as starting at the end of the transit.
                    aircraftFlags.flightServiceStartTime = Time.time;
                }
                else
                {
                    // Service terminated: back to a conspicuity code and the flight service state
                    // is cleared.
                    aircraftFlags.assignedSquawk = FrequencyManagement.FlightServiceSquawkPool.GetConspicuityCode(ControllerAI.VFRAIRegion);
                    aircraftFlags.ResetFlightServiceState();
                }
            }
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
