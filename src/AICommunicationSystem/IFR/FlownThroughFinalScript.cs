/*
 * Builds the re-vector call for an aircraft that has crossed the final approach course. A custom
 * vector from the current waypoint is computed and turned into either a present-heading
 * instruction or a turn-and-heading instruction, which the pilot reads back. The controller's
 * actions are refreshed when the script finishes.
 */
using UnityEngine;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem.IFR
{
    public class FlownThroughFinalScript : ScriptGenerator
    {
        public FlownThroughFinalScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            AircraftStateFlags asf = TargetAircraft.AircraftStateFlags;
            Waypoint cw = TargetAircraft.WaypointPath.CurrentWaypoint;
            VectorInstructions.VectorInstruction vi = asf.customVectorInstruction;
            vi.CalculateCustomVectorInstruction(cw, Waypoint.invalidWaypoint);

            // No turn needed: tell the pilot to fly the present heading; otherwise give
            // the turn direction and heading.
            bool presentFlyHeading = vi.VectorLR == PositionUtilities.LeftRight.Front;
            // Example: VectorLR Left with VectorHeadingFormatted "270" yields the verb "turn left"
            // and the clause ", heading 270"; Front yields "fly present heading" and an empty
            // clause.
            string instructionVerb = presentFlyHeading ? "fly present heading" : (vi.VectorLR == PositionUtilities.LeftRight.Left ? "turn left" : "turn right");
            string headingClause = presentFlyHeading ? string.Empty : ", heading " + vi.VectorHeadingFormatted;

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(callsignText + ", it appears you've flown through the final approach course, " + instructionVerb + headingClause + ", I'll bring you back around for the approach.",
                callsignSpoken + ", it appears you've flown through the final approach course, " + instructionVerb + headingClause + ", I'll bring you back around for the approach.");
            
            // The info box entry is added only for an actual turn, titled for example "Turn Left"
            // with the heading as its value.
            if (!presentFlyHeading)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem(StringUtilities.CapitalizeFirstLetterInAllWords(instructionVerb), vi.VectorHeadingFormatted);
            }

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);

            // The readback reuses the same verb and clause with the first letter capitalized, e.g.
            // "Turn left, heading 270, <callsign>."
            action.transmission.NewPhrase(StringUtilities.CapitalizeFirstInSentence(instructionVerb) + headingClause +
                ", " + callsignText + ".", StringUtilities.CapitalizeFirstInSentence(instructionVerb) + headingClause + ", " + callsignSpoken + ".");

            return script;
        }

        /// <summary>
        /// Refreshes the controller's available actions for this aircraft once the exchange ends.
        /// </summary>
        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
