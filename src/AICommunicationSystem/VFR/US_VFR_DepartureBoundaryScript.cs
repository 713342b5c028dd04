/*
 * Builds the exchange that releases a VFR departure at the edge of the Bravo or Charlie surface
 * area. It consists of the controller's one-phrase release, an optional VFR squawk info-box item
 * and the pilot's readback. The constructor's mode picks both the wording and whether service
 * ends. When the script completes, the two terminate modes swap the squawk for a conspicuity code
 * and reset the flight-service state, while the other modes leave that state as it was. Every mode
 * then asks the controller to refresh the aircraft's actions.
 */
using UnityEngine;
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Departure's surface-area boundary step: Bravo — "leaving the Bravo airspace" with radar
    /// service terminated or resume own navigation; Charlie — radar service terminated or
    /// "altitude restriction canceled, resume own navigation".
    /// </summary>
    public class US_VFR_DepartureBoundaryScript : ScriptGenerator
    {
        public enum Mode
        {
            BravoTerminate,
            BravoContinue,
            CharlieTerminate,
            CharlieResume
        }

        /// <summary>
        /// Fixed for the script's lifetime and read both when the phrases are built and again in
        /// OnScriptComplete, so the spoken release and the state change follow the same choice.
        /// </summary>
        private readonly Mode mode;

        public US_VFR_DepartureBoundaryScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            Mode mode) : base(targetAircraft, controllerAI, isProxy)
        {
            this.mode = mode;
        }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            string surfaceSpoken = UsAirspaceClassification.SpokenSurfaceName(ControllerAI.Airport);
            // Only the two terminate modes end radar service; this flag decides whether the squawk
            // info-box item is added and whether the readback is "Squawk VFR" or "Wilco".
            bool terminateService = mode == Mode.BravoTerminate || mode == Mode.CharlieTerminate;

            // CharlieResume reaches the default arm, and only the two Bravo modes name the surface
            // area in the phrase.
            string clearPhrase = mode switch
            {
                Mode.BravoTerminate =>
                    $"leaving the {surfaceSpoken} Bravo airspace, radar service terminated, squawk VFR, frequency change approved",
                Mode.BravoContinue =>
                    $"leaving the {surfaceSpoken} Bravo airspace, altitude restriction canceled, resume own navigation, maintain VFR",
                Mode.CharlieTerminate =>
                    "radar service terminated, squawk VFR, frequency change approved",
                _ => "altitude restriction canceled, resume own navigation, maintain VFR"
            };

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, {clearPhrase}.", $"{callsignSpoken}, {clearPhrase}.");
            if (terminateService)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", "VFR (1200)");
            }
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                terminateService ? $"Squawk VFR, {callsignText}." : $"Wilco, {callsignText}.",
                terminateService ? $"Squawk VFR, {callsignSpoken}." : $"Wilco, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // No keywords are registered for the readback; passOnAnyResponse is set instead.
            evaluator.passOnAnyResponse = true;

            return script;
        }

        public override void OnScriptComplete()
        {
            var aircraftFlags = TargetAircraft.AircraftStateFlags;

            if (mode == Mode.BravoTerminate || mode == Mode.CharlieTerminate)
            {
                // Service terminated: a standard conspicuity code replaces the service squawk and
                // the flight-service state is cleared.
                aircraftFlags.assignedSquawk = FrequencyManagement.FlightServiceSquawkPool.GetConspicuityCode(ControllerAI.VFRAIRegion);
                aircraftFlags.ResetFlightServiceState();
            }
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
