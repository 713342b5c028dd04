/*
 * Approves a change of circuit direction in UK wording. It picks the circuit runway, then chooses
 * between two pairs of phrasings depending on whether the aircraft already holds a landing
 * clearance. It fills the info box to match, expects a readback of the new direction, and
 * refreshes the aircraft's actions when done. With a clearance in hand, the reply also states what
 * follows the current approach, naming the intention and the new downwind entry.
 */
using UnityEngine;
using System.Linq;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// UK circuit direction change script.
    /// Approves hand circuits rather than left/right circuits (tower mode).
    /// UK vernacular: "hand circuits" not "left circuit"/"right circuit".
    /// Used by VFR_ChangeCircuitDirectionEvaluator.
    /// </summary>
    public class UK_VFR_CircuitDirectionChangeScript : ScriptGenerator
    {
        /// <summary>
        /// The circuit direction word as supplied, e.g. "left". It is used lowercase in the phrases
        /// and capitalised for display.
        /// </summary>
        private string direction;

        public UK_VFR_CircuitDirectionChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string direction)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.direction = direction;
        }

        public override AICommunicationSystem.Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            AircraftStateFlags aircraftState = TargetAircraft.AircraftStateFlags;

            // Use the circuit runway rather than the entry runway
            string circuitRunwayId = aircraftState.vfrCircuitRunway;
            // Falls back to assignedRunway when no circuit runway is stored, which includes an
            // empty string.
            if (string.IsNullOrEmpty(circuitRunwayId))
                circuitRunwayId = aircraftState.assignedRunway;
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(circuitRunwayId, ControllerAI.Region);

            // Every word is capitalised, so "left" becomes "Left" for the info box and the text
            // readback.
            string directionCapped = StringUtilities.CapitalizeFirstLetterInAllWords(direction);

            atcComm = script.NewAtcCommunication();

            // Special case: hand circuits from landing clearance state.
            // Approve entering the new circuit direction AND give the standard downwind
            // clearance + intention reminder, so the aircraft doesn't stall.
            if (aircraftState.hasLandingClearance)
            {
                string selectorPhrase;
                // FullStopLanding, None and any other value fall to the default "after landing".
                switch (aircraftState.vfrLandingIntention)
                {
                    case AircraftStateFlags.VFRLandingIntention.TouchAndGo:
                        selectorPhrase = "after the touch and go"; break;
                    case AircraftStateFlags.VFRLandingIntention.StopAndGo:
                        selectorPhrase = "after the stop and go"; break;
                    case AircraftStateFlags.VFRLandingIntention.LowApproach:
                        selectorPhrase = "after the low approach"; break;
                    default:
                        selectorPhrase = "after landing"; break;
                }

                // Example with direction "left" and TouchAndGo: the text form reads ", left hand
                // circuits approved. After the touch and go, runway " followed by the runway text
                // and ", enter left hand circuits.". The selector is capitalised only in the text
                // form, where it starts a new sentence; the spoken form keeps it lowercase.
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {direction} hand circuits approved. {StringUtilities.CapitalizeFirstInSentence(selectorPhrase)}, runway {tsRunway.text}, enter {direction} hand circuits.",
                    $"{callsignSpoken}, {direction} hand circuits approved. {selectorPhrase}, runway {tsRunway.speak}, enter {direction} hand circuits.");
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, approved, {direction} hand circuits. {StringUtilities.CapitalizeFirstInSentence(selectorPhrase)}, enter {direction} hand downwind runway {tsRunway.text}.",
                    $"{callsignSpoken}, approved, {direction} hand circuits. {selectorPhrase}, enter {direction} hand downwind runway {tsRunway.speak}.");

                atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Pattern Entry", $"{directionCapped} downwind");
                // The clearance label comes from the stored intention, with only its first letter
                // raised.
                string clearanceLabel = StringUtilities.CapitalizeFirstInSentence(
                    ScriptCommon.GetVFRIntentionClearanceText(aircraftState.vfrLandingIntention));
                atcComm.infoBoxItemData.NewInfoBoxItem("Clearance", clearanceLabel);
                atcComm.infoBoxItemData.additive = false;
            }
            else
            {
                // Standard: brief approval, no re-clearance needed
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {direction} hand circuits approved, runway {tsRunway.text}.",
                    $"{callsignSpoken}, {direction} hand circuits approved, runway {tsRunway.speak}.");
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, approved, {direction} hand circuits, runway {tsRunway.text}.",
                    $"{callsignSpoken}, approved, {direction} hand circuits, runway {tsRunway.speak}.");

                // Without a landing clearance, only the runway and the new downwind entry are
                // shown, with no clearance line.
                atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Pattern Entry", $"{directionCapped} downwind");
                atcComm.infoBoxItemData.additive = false;
            }

            pilotComm = script.NewPilotCommunication();
            // The text readback uses the capitalised direction and the spoken one the raw value,
            // e.g. "Left hand circuits, " versus "left hand circuits, " before the callsign.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"{directionCapped} hand circuits, {callsignText}.",
                $"{direction} hand circuits, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator();

            return script;
        }

        public override void OnScriptComplete()
        {
            // Refreshes the aircraft's actions; this script sets no state flags itself.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
