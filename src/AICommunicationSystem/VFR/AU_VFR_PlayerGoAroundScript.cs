using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Australian VFR-specific player go-around script.
    /// Tells the pilot to go around and make left/right circuit.
    /// On completion, frees the runway, resets circuit state and re-activates the VFR circuit.
    /// </summary>
    public class AU_VFR_PlayerGoAroundScript : ScriptGenerator
    {
        /// <summary>
        /// Kept as fields because OnScriptComplete needs the same runway and direction after the
        /// exchange ends.
        /// </summary>
        private string direction;
        private string runwayId;

        public AU_VFR_PlayerGoAroundScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            string direction, string runwayId) : base(targetAircraft, controllerAI, isProxy)
        {
            this.direction = direction;
            this.runwayId = runwayId;
        }

        /// <summary>
        /// The controller phrases say the direction in lower case, while the info box and the text
        /// readback use the capitalised form.
        /// </summary>
        public override AICommunicationSystem.Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);
            string directionCapped = StringUtilities.CapitalizeFirstLetterInAllWords(direction);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, roger, go around. Make {direction} circuit, runway {tsRunway.text}, report turning base.",
                $"{callsignSpoken}, roger, go around. Make {direction} circuit, runway {tsRunway.speak}, report turning base.");
            // Shorter alternative that still states runway and base report, so either wording
            // leads to the same readback.
            atcComm.transmission.NewPhrase(
                $"{callsignText}, roger, {direction} circuit, runway {tsRunway.text}, report turning base.",
                $"{callsignSpoken}, roger, {direction} circuit, runway {tsRunway.speak}, report turning base.");

            atcComm.infoBoxItemData.NewInfoBoxItem("Instruction", "Go Around");
            atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", $"{directionCapped} circuit");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"{directionCapped} circuit, {callsignText}.",
                $"{direction} circuit, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator();

            return script;
        }

        /// <summary>
        /// Order matters: runway queues are cleared, then the flags are reset, then the intention
        /// is restored, and only then is the circuit marked active.
        /// </summary>
        public override void OnScriptComplete()
        {
            EventLogger.Log($"[VFR - Debug] PlayerGoAround complete: {TargetAircraft.AircraftData.CallsignText}, dir={direction}", true);

            // Remove aircraft from the runway queues and free up the runway.
            if (ControllerAI.Airport.isPlayerAirport)
            {
                // Runway queues are only kept for the player's airport, so other airports skip
                // this removal.
                AirportRunwayController runwayController = ControllerAI.Airport.airportInstance.RunwayController;
                runwayController.TryRemoveAircraftApproaching(runwayId, TargetAircraft);
                runwayController.TryRemoveAircraftAssigned(runwayId, TargetAircraft);
            }

            // Set go-around state.
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            // Set before the reset; this assumes ResetForCircuitReEntry leaves isVfrGoAround
            // alone.
            flags.isVfrGoAround = true;
            // Capture lookingForVFRCircuits and intention before reset so they can be restored
            bool wasLookingForCircuits = flags.lookingForVFRCircuits;
            AircraftStateFlags.VFRLandingIntention originalIntention = flags.vfrLandingIntention;
            // The reset can clear intention and circuit flags, so both were captured just above.
            flags.ResetForCircuitReEntry();
            // An aircraft that was neither flying circuits nor holding an intention is treated as
            // wanting a full stop landing.
            if (originalIntention == AircraftStateFlags.VFRLandingIntention.None && !wasLookingForCircuits)
            {
                // No intention and not flying circuits: default to full stop landing.
                originalIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
            }
            // Circuit traffic with no intention stays at None, so the next report can ask for it.
            if (originalIntention != AircraftStateFlags.VFRLandingIntention.None)
            {
                flags.vfrLandingIntention = originalIntention;
                flags.lastVfrLandingIntention = originalIntention;
            }

            // Mark the aircraft as actively in the VFR circuit for this runway.
            flags.SetVFRCircuitActive(runwayId, ControllerAI.Airport?.icaoId);

            // Refreshes the controller actions so they match the new circuit state.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
