/*
 * Breaks a VFR aircraft out of its approach with a turn in the given direction, then has it
 * re-enter the pattern and report downwind. Three alternative ATC wordings are built, and each
 * includes breakoutDirection as given to the constructor. Two of them end "due to traffic" and one
 * starts "break off approach". The expected readback is the turn direction plus "will report
 * downwind" and the callsign.
 */
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_CircuitBreakoutScript : VFR_CircuitBreakoutScriptBase
    {
        /// <summary>
        /// breakoutDirection is used verbatim in every phrase, so it must already be the word to
        /// say, such as "left".
        /// </summary>
        public US_VFR_CircuitBreakoutScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string breakoutDirection)
            : base(targetAircraft, controllerAI, isProxy, breakoutDirection)
        {
        }

        protected override void BuildBreakoutCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                callsignText + ", turn " + breakoutDirection + ", re-enter and report midfield downwind, due to traffic.",
                callsignSpoken + ", turn " + breakoutDirection + ", re-enter and report midfield downwind, due to traffic.");
            atcComm.transmission.NewPhrase(
                callsignText + ", sorry about that, turn " + breakoutDirection + ", re-enter the pattern, report downwind, due to traffic.",
                callsignSpoken + ", sorry about that, turn " + breakoutDirection + ", re-enter the pattern, report downwind, due to traffic.");
            atcComm.transmission.NewPhrase(
                callsignText + ", break off approach, turn " + breakoutDirection + ", re-enter the pattern, report midfield downwind.",
                callsignSpoken + ", break off approach, turn " + breakoutDirection + ", re-enter the pattern, report midfield downwind.");
            // The info box shows the re-entry instruction only, not the turn direction.
            atcComm.infoBoxItemData.NewInfoBoxItem("Instruction", "Re-enter pattern, report downwind");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            // The readback asks for "report downwind" without "midfield", so it fits all three ATC
            // variants.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Turning " + breakoutDirection + ", will report downwind, " + callsignText + ".",
                "Turning " + breakoutDirection + ", will report downwind, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true);
        }
    }
}
