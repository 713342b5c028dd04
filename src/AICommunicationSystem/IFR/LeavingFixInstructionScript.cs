/*
 * Builds the call for an aircraft reaching a fix that carries a manual leaving heading. As the
 * script is generated, a vector-instruction record is stored on the aircraft. The controller then
 * says to depart (ICAO) or leave the fix on that heading, with vectors to the next non-vector
 * waypoint, or for sequencing if there is none. The pilot's readback must contain the heading,
 * with or without leading zeros. Completion does nothing, so every state change happens during
 * generation.
 */
using AICommunicationSystem;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Issued when an aircraft passes a fix that has a manually designated leaving heading.
    /// The fix is not a procedure point so it requires an explicit vector instruction to be issued.
    /// </summary>
    public class LeavingFixInstructionScript : ScriptGenerator
    {
        public LeavingFixInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            Script script = new(OnScriptComplete);
            CommonData commonData = ControllerAI.CommonData;

            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;

            int manualLeavingHeading = TargetAircraft.WaypointPath.CurrentWaypoint.leavingHeading;
            // Padded to three digits, so 90 becomes "090" and 5 becomes "005".
            string leavingHeadingCode = manualLeavingHeading.ToString("000");

            Waypoint currentWaypoint = TargetAircraft.WaypointPath.CurrentWaypoint;
            Waypoint nextWaypoint = TargetAircraft.WaypointPath.ReturnNextWaypointNotAVector();

            // The invalid-waypoint sentinel means no later non-vector waypoint exists, and every
            // phrase then ends "vectors for sequencing" instead of naming a waypoint.
            bool hasNextWaypoint = !nextWaypoint.Equals(Waypoint.invalidWaypoint);

            Vector3 issueDirection = PositionUtilities.ReturnVectorFromHeading(manualLeavingHeading);
            VectorInstructions.VectorInstructionIssued data = new()
            {
                issuePosition = currentWaypoint.worldPos,
                issueDirection = issueDirection,
                issueReason = "Leaving Manual Fix Instruction",
                heading = manualLeavingHeading,
            };

            // Overwritten when the script is generated, before the pilot answers. The recorded
            // position is the fix's world position, not the aircraft's own.
            TargetAircraft.VectorInstructionData.lastIssuedInstruction = data;

            TextSpeakPhrase currentFixText = new(currentWaypoint.nameId, currentWaypoint.nameSpoken);
            TextSpeakPhrase nextWaypointText = nextWaypoint != Waypoint.invalidWaypoint
                ? new TextSpeakPhrase(nextWaypoint.nameId, nextWaypoint.nameSpoken)
                : new TextSpeakPhrase(string.Empty);

            Phraseology region = ControllerAI.Region;
            // The ATC form is lower case because it follows the callsign; the pilot form is
            // capitalised because the readback starts with it.
            string departTextAtc = region == Phraseology.ICAO ? "depart" : "leave";
            string departTextAircraft = region == Phraseology.ICAO ? "Depart" : "Leave";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", " + departTextAtc + " " + currentFixText.text + " heading " + leavingHeadingCode + ", vectors" + (hasNextWaypoint ? " to " + nextWaypointText.text : " for sequencing") + ".", callsignSpoken + ", " + departTextAtc + " " + currentFixText.speak + " heading " + leavingHeadingCode + ", vectors" + (hasNextWaypoint ? " to " + nextWaypointText.speak : " for sequencing") + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Leave Fix Heading", leavingHeadingCode);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff);
            action.transmission.NewPhrase(departTextAircraft + " " + currentFixText.text + " heading " + leavingHeadingCode + ", vectors" + (hasNextWaypoint ? " to " + nextWaypointText.text : " for sequencing") + ".", departTextAircraft + " " + currentFixText.speak + " heading " + leavingHeadingCode + ", vectors" + (hasNextWaypoint ? " to " + nextWaypointText.speak : " for sequencing") + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0);

            evaluator.NewKeyword(leavingHeadingCode, KeywordParseRule.NumericExact);
            // Both forms are accepted, so a heading of 090 matches a readback of "090" or "90".
            evaluator.NewKeyword(leavingHeadingCode.TrimStart('0'), KeywordParseRule.NumericExact);

            // The controller's correction is just the padded heading code.
            evaluator.atcResponse.NewPhrase(leavingHeadingCode, leavingHeadingCode);

            return script;
        }

        /// <summary>
        /// Overrides the base completion with no action.
        /// </summary>
        public override void OnScriptComplete() { }
    }
}
