/*
 * Builds the controller's reply to a player-declared go-around and then resets the aircraft's
 * circuit state. GenerateScript produces two interchangeable ATC phrasings that repeat the circuit
 * direction and runway given to the constructor, plus a pilot readback. When the script finishes,
 * OnScriptComplete takes the aircraft off the runway queues at the player airport and clears its
 * landing state. It then puts back the landing intention it saved and reactivates the circuit on
 * the same runway.
 */
using UnityEngine;
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_PlayerGoAroundScript : ScriptGenerator
    {
        /// <summary>
        /// Circuit direction as passed in, for example "left". It is used lower-case in phrases and
        /// capitalised for displays.
        /// </summary>
        private string direction;
        /// <summary>
        /// Runway passed in. Both the phrases and the queue removal in OnScriptComplete use this
        /// value, not the aircraft's own assigned runway.
        /// </summary>
        private string runwayId;

        public UK_VFR_PlayerGoAroundScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string direction, string runwayId)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.direction = direction;
            this.runwayId = runwayId;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);
            // The capitalised form ("Left") is used in info box items and in the written readback;
            // the spoken strings keep the raw direction.
            string capitalizedDirection = StringUtilities.CapitalizeFirstLetterInAllWords(direction);

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                callsignText + ", roger, go around acknowledged. Make " + direction + " hand circuits, runway " + tsRunway.text + ", report downwind.",
                callsignSpoken + ", roger, go around acknowledged. Make " + direction + " hand circuits, runway " + tsRunway.speak + ", report downwind.");
            // A shorter alternative of the same instruction, without the go-around
            // acknowledgement.
            atcComm.transmission.NewPhrase(
                callsignText + ", roger, " + direction + " hand circuits, runway " + tsRunway.text + ", report downwind.",
                callsignSpoken + ", roger, " + direction + " hand circuits, runway " + tsRunway.speak + ", report downwind.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Instruction", "Go Around");
            atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", capitalizedDirection + " hand");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            // The pilot readback only needs the circuit direction and callsign; the runway is not
            // part of it.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true, capitalizedDirection + " hand circuits, " + callsignText + ".", direction + " hand circuits, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true);

            return script;
        }

        public override void OnScriptComplete()
        {
            EventLogger.Log("[VFR - Debug] PlayerGoAround complete: " + TargetAircraft.AircraftData.CallsignText + ", dir=" + direction, true);

            // Early abort cleanup removing aircraft from runway queues.
            if (ControllerAI.Airport.isPlayerAirport)
            {
                // Runway queues are only touched at the player airport, and both removals use the
                // runway given to this script.
                AirportRunwayController runwayController = ControllerAI.Airport.airportInstance.RunwayController;
                runwayController.TryRemoveAircraftApproaching(runwayId, TargetAircraft);
                runwayController.TryRemoveAircraftAssigned(runwayId, TargetAircraft);
            }

            AircraftStateFlags stateFlags = TargetAircraft.AircraftStateFlags;
            stateFlags.isVfrGoAround = true;

            // Both values are read before ResetForCircuitReEntry, because that call clears the
            // landing state they come from.
            bool wasDownwindOnly = stateFlags.lookingForVFRCircuits;
            var savedIntention = stateFlags.vfrLandingIntention;

            // Clear all landing state for the re-entry.
            stateFlags.ResetForCircuitReEntry();

            // No intention known and not only looking for circuits: treat it as a full stop landing request.
            if (savedIntention == AircraftStateFlags.VFRLandingIntention.None && !wasDownwindOnly)
            {
                savedIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
            }

            // Example: a saved TouchAndGo is written back to both intention fields. A None saved
            // while lookingForVFRCircuits was true stays None, so neither field is written after
            // the reset.
            if (savedIntention != AircraftStateFlags.VFRLandingIntention.None)
            {
                stateFlags.vfrLandingIntention = savedIntention;
                stateFlags.lastVfrLandingIntention = savedIntention;
            }

            // Restore circuit state.
            stateFlags.SetVFRCircuitActive(runwayId, ControllerAI.Airport?.icaoId);

            // Runs last, so the refreshed actions see the go-around flag, the restored intention
            // and the active circuit.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
