/*
 * Plugs US wording into the VFR runway change flow. When no runway was pre-selected, the base
 * script first asks which runway the pilot prefers. Once VFR_RunwayChangeResultScript has picked
 * and applied a runway, it calls the confirmation phrase with a join type and direction, then the
 * readback phrase. Unlike the Australian and UK variants, every approval opens with "runway change
 * approved".
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Runway change for US airspace.
    ///
    /// US phraseology: "Runway change approved, [direction] traffic" for circuit joins.
    ///
    /// Confirmation (runway change approved / runway [X], [direction] traffic):
    ///   - No "report downwind" for circuit joins.
    ///   - Straight-in approaches are asked to report a 3 mile final.
    /// </summary>
    public class US_VFR_RunwayChangeScript : VFR_RunwayChangeScriptBase
    {
        public US_VFR_RunwayChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            bool isDeparture, List<RunwayDetails> availableRunways, string preSelectedRunway = null)
            : base(targetAircraft, controllerAI, isProxy, isDeparture, availableRunways, preSelectedRunway) { }

        /// <summary>
        /// Two alternative wordings of the request share one transmission. The replies the pilot
        /// can give come from the runway and cancel actions built by the base class.
        /// </summary>
        protected override void BuildAskRunwayPhrase(AtcCommunication atcComm)
        {
            atcComm.transmission.NewPhrase(
                $"{callsignText}, roger, say preferred runway.",
                $"{callsignSpoken}, roger, say preferred runway.");
            atcComm.transmission.NewPhrase(
                $"{callsignText}, roger, which runway do you prefer?",
                $"{callsignSpoken}, roger, which runway do you prefer?");
        }

        public override void BuildConfirmationPhrase(AtcCommunication atcComm, string newRunwayId,
            RunwayChangeJoinType joinType, string circuitDirection)
        {
            var rt = ScriptCommon.ReturnTextSpeakRunway(newRunwayId, ControllerAI.Region);

            // The result script passes Circuit when lookingForVFRCircuits is set, StraightIn for
            // other arrivals and Departure otherwise. It fills circuitDirection from the stored
            // override or from the airport lookup.
            switch (joinType)
            {
                // The direction is used as given, so "right" yields "right traffic". The info box
                // shown afterwards capitalises it separately.
                case RunwayChangeJoinType.Circuit:
                    // No "report downwind" for circuit joins.
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, runway change approved, runway {rt.text}, {circuitDirection} traffic.",
                        $"{callsignSpoken}, runway change approved, runway {rt.speak}, {circuitDirection} traffic.");
                    break;

                case RunwayChangeJoinType.StraightIn:
                    // US straight-in arrivals are asked to report a 3 mile final, where the
                    // Australian and UK variants ask only for final.
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, runway change approved, make straight-in runway {rt.text}, report 3 mile final.",
                        $"{callsignSpoken}, runway change approved, make straight-in runway {rt.speak}, report 3 mile final.");
                    break;

                // Handles Departure and any unlisted value with a bare approval and no join
                // instruction.
                default: // Departure
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, runway change approved, runway {rt.text}.",
                        $"{callsignSpoken}, runway change approved, runway {rt.speak}.");
                    break;
            }
        }

        public override void BuildReadbackPhrase(PilotCommunication pilotComm, string newRunwayId)
        {
            var rt = ScriptCommon.ReturnTextSpeakRunway(newRunwayId, ControllerAI.Region);
            var commonData = ControllerAI.CommonData;
            // The readback shares the same runway text and spoken forms as the confirmation,
            // keeping both sides consistent.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Runway {rt.text}, {callsignText}.",
                $"Runway {rt.speak}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // Requires the spoken runway exactly. The ?? "" avoids passing null as the keyword.
            evaluator.NewKeyword(rt.speak ?? "", KeywordParseRule.RunwayExact, "", "");
            // The ATC reply attached to this evaluator restates only the runway, without the
            // "confirm" used by the Australian and UK variants.
            evaluator.atcResponse.NewPhrase($"runway {rt.text}", $"runway {rt.speak}");
        }
    }
}
