/*
 * Builds the controller's reply when a departing VFR aircraft checks in: identified, radar control
 * service, and optionally an instruction to report at the zone boundary.
 * ShouldInstructZoneBoundaryReport returns one flag. That flag selects both the controller's
 * boundary clause and the matching "Wilco" or "Roger" readback. GenerateScript itself changes no
 * aircraft state.
 */
using AICommunicationSystem;
using static StringUtilities;

namespace AICommunicationSystem.VFR
{
    public class VFR_DepartureApproachCheckInScript : ScriptGenerator
    {
        public VFR_DepartureApproachCheckInScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            var script = new Script(OnScriptComplete);

            string controllerName = StringUtilities.CapitalizeFirstLetterInAllWords(ControllerAI.CommDetails.commName);

            string greeting = ScriptCommon.Greeting(commonData);
            // The greeting is trimmed and given a leading space. For example, "good morning "
            // produces "Name, good morning identified", and an empty greeting leaves "Name,
            // identified".
            string greetingClause = !string.IsNullOrEmpty(greeting) ? " " + greeting.Trim() : "";

            bool reportAtBoundary = ScriptCommon.ShouldInstructZoneBoundaryReport(ControllerAI, TargetAircraft);
            string boundaryClause = reportAtBoundary ? ", report at the zone boundary" : "";

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {controllerName},{greetingClause} identified, radar control service{boundaryClause}.",
                $"{callsignSpoken}, {controllerName},{greetingClause} identified, radar control service{boundaryClause}.");

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(
                TargetAircraft,
                commonData,
                "Readback",
                true,
                reportAtBoundary
                    ? $"Wilco, report at the zone boundary, {callsignText}."
                    : $"Roger, {callsignText}.",
                reportAtBoundary
                    ? $"Wilco, report at the zone boundary, {callsignSpoken}."
                    : $"Roger, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // No keywords are added here, unlike the squawk readbacks, so passOnAnyResponse alone
            // decides whether the pilot's reply passes.
            evaluator.passOnAnyResponse = true;

            return script;
        }
    }
}
