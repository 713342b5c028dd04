using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Corrects an off-course aircraft by issuing a direct-to next-most concurrent waypoint they should be flying toward.
    /// This script is typically called upon detecting an aircraft that is off its route. 
    /// </summary>
    public class OffCourseScript : ScriptGenerator
    {
        /// <summary>
        /// The waypoint is chosen by the caller; this script only announces it.
        /// </summary>
        private Waypoint clearDirectWp;

        public OffCourseScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Waypoint clearDirectWp) : base(targetAircraft, controllerAI, isProxy)
        {
            this.clearDirectWp = clearDirectWp;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new(OnScriptComplete);

            AircraftStateFlags aircraftState = TargetAircraft.AircraftStateFlags;

            // Clear the aircraft direct to the next closest concurrent waypoint.
            string clearedWp = clearDirectWp.nameId;
            string clearedWpSpoken = clearDirectWp.nameSpoken;

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", you're off course. Cleared direct " + clearedWp + ". Resume own navigation.", callsignSpoken + ", you're off course. Cleared direct " + clearedWpSpoken + ". Resume own navigation.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared Direct", clearedWp);
            // Additive makes the cleared-direct item add to the info box instead of replacing its
            // contents.
            atcComm.infoBoxItemData.additive = true;

            string acknowledge = StringUtilities.CapitalizeFirstInSentence(ScriptCommon.ReturnGenericAcknowledge());

            pilotComm = script.NewPilotCommunication();
            // Any response passes.
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true);
            action.transmission.NewPhrase(acknowledge + ". Cleared direct " + clearedWp + ", resume own navigation, " + callsignText + ".", acknowledge + ". Cleared direct " + clearedWpSpoken + ", resume own navigation, " + callsignSpoken + ".");
            ParseEvaluator evaluator = action.parseEntry.NewEvaluator(true, 0);

            evaluator.passOnAnyResponse = true;

            return script;
        }
    }
}
