/*
 * Supplies the Australian wording for the three phrase hooks of the VFR runway change flow. The
 * base class calls the ask phrase when the pilot must still pick a runway.
 * VFR_RunwayChangeResultScript calls the confirmation and readback phrases after it has matched,
 * validated and applied the runway. Every phrase is a text and spoken pair, with the runway
 * formatted by ScriptCommon.ReturnTextSpeakRunway for the controller's region.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Runway change for Australian airspace.
    ///
    /// Confirmation (approved / runway [X], [direction] circuit):
    ///   - Circuit joins use "[direction] circuit".
    ///   - Straight-in approaches are asked to report final.
    /// </summary>
    public class AU_VFR_RunwayChangeScript : VFR_RunwayChangeScriptBase
    {
        public AU_VFR_RunwayChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            bool isDeparture, List<RunwayDetails> availableRunways, string preSelectedRunway = null)
            : base(targetAircraft, controllerAI, isProxy, isDeparture, availableRunways, preSelectedRunway) { }

        /// <summary>
        /// Adds two wordings of the request to one transmission. The pilot's reply is parsed by the
        /// per-runway and cancel actions the base class builds, so editing these words does not
        /// change what the pilot may answer.
        /// </summary>
        protected override void BuildAskRunwayPhrase(AtcCommunication atcComm)
        {
            // Australian phraseology: ask the pilot for their preferred runway
            atcComm.transmission.NewPhrase(
                $"{callsignText}, roger, say preferred runway.",
                $"{callsignSpoken}, roger, say preferred runway.");
            atcComm.transmission.NewPhrase(
                $"{callsignText}, roger, advise preferred runway.",
                $"{callsignSpoken}, roger, advise preferred runway.");
        }

        public override void BuildConfirmationPhrase(AtcCommunication atcComm, string newRunwayId,
            RunwayChangeJoinType joinType, string circuitDirection)
        {
            var rt = ScriptCommon.ReturnTextSpeakRunway(newRunwayId, ControllerAI.Region);

            // The result script picks joinType. Circuit is used when the aircraft is looking for
            // VFR circuits, StraightIn for any other arrival, and Departure otherwise.
            switch (joinType)
            {
                case RunwayChangeJoinType.Circuit:
                    // circuitDirection is inserted exactly as received, for example "left" gives
                    // "left circuit". Only the info box capitalises it.
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, approved, runway {rt.text}, {circuitDirection} circuit.",
                        $"{callsignSpoken}, approved, runway {rt.speak}, {circuitDirection} circuit.");
                    break;

                case RunwayChangeJoinType.StraightIn:
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, approved, straight-in approach runway {rt.text}, report final.",
                        $"{callsignSpoken}, approved, straight-in approach runway {rt.speak}, report final.");
                    break;

                // Catches Departure and any other enum value, so the approval carries no join or
                // report instruction.
                default: // Departure
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, approved, runway {rt.text}.",
                        $"{callsignSpoken}, approved, runway {rt.speak}.");
                    break;
            }
        }

        public override void BuildReadbackPhrase(PilotCommunication pilotComm, string newRunwayId)
        {
            var rt = ScriptCommon.ReturnTextSpeakRunway(newRunwayId, ControllerAI.Region);
            var commonData = ControllerAI.CommonData;
            // The readback reuses the confirmation's runway text and spoken forms, so ATC and
            // pilot name the runway identically.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Runway {rt.text}, {callsignText}.",
                $"Runway {rt.speak}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The keyword must match the spoken runway exactly. The ?? "" passes an empty keyword
            // rather than null when no spoken form exists.
            evaluator.NewKeyword(rt.speak ?? "", KeywordParseRule.RunwayExact, "", "");
            // The ATC reply attached to this evaluator asks the pilot to confirm the runway.
            evaluator.atcResponse.NewPhrase($"confirm runway {rt.text}", $"confirm runway {rt.speak}");
        }
    }
}
