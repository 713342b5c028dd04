/*
 * Builds the controller's squawk assignment for a flight service. It reads the code already stored
 * in assignedSquawk rather than drawing a new one. When usIdentRequested is set, " and ident" is
 * appended to both the instruction and the readback. The readback is checked for the code as a
 * numeric keyword, and "Confirm squawk" is attached as the evaluator's ATC response.
 */
using AICommunicationSystem;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class VFR_ServiceSquawkScript : ScriptGenerator
    {
        public VFR_ServiceSquawkScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            string squawk = TargetAircraft.AircraftStateFlags.assignedSquawk;
            string ident = TargetAircraft.AircraftStateFlags.usIdentRequested
                ? " and ident"
                : string.Empty;

            var script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignText}, squawk {squawk}{ident}.",
                $"{callsignSpoken}, squawk {squawk}{ident}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(
                TargetAircraft,
                ControllerAI.CommonData,
                "Readback",
                true,
                $"Squawk {squawk}{ident}, {callsignText}.",
                $"Squawk {squawk}{ident}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // With an empty assignedSquawk no keyword is added, and every phrase reads "squawk"
            // followed directly by the ident clause or the full stop.
            if (!string.IsNullOrEmpty(squawk))
            {
                evaluator.NewKeyword(squawk, KeywordParseRule.NumericExact, "", "");
            }

            evaluator.atcResponse.NewPhrase($"Confirm squawk {squawk}.", $"Confirm squawk {squawk}.");

            return script;
        }
    }
}
