/*
 * Gives the UK phraseology to the shared VFR runway change flow. The base script uses the ask
 * phrase to request a preferred runway. After VFR_RunwayChangeResultScript has matched the reply
 * against the available runways and updated the aircraft's runway state, it uses the confirmation
 * and readback phrases. The runway is rendered once per phrase through
 * ScriptCommon.ReturnTextSpeakRunway, using the controller's region.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Runway change for UK airspace.
    ///
    /// Confirmation (approved / runway [X], [direction] hand circuits):
    ///   - No "report downwind" for circuit joins.
    ///   - Uses "hand circuits" not "traffic".
    /// </summary>
    public class UK_VFR_RunwayChangeScript : VFR_RunwayChangeScriptBase
    {
        public UK_VFR_RunwayChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            bool isDeparture, List<RunwayDetails> availableRunways, string preSelectedRunway = null)
            : base(targetAircraft, controllerAI, isProxy, isDeparture, availableRunways, preSelectedRunway) { }

        /// <summary>
        /// Both wordings go on the same transmission. Which runways the pilot may name is decided
        /// by the actions the base class adds, not by this text.
        /// </summary>
        protected override void BuildAskRunwayPhrase(AtcCommunication atcComm)
        {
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

            // joinType arrives as Circuit for aircraft looking for VFR circuits, StraightIn for
            // other arrivals, and Departure for departures. circuitDirection is empty unless the
            // join is Circuit.
            switch (joinType)
            {
                case RunwayChangeJoinType.Circuit:
                    // No "report downwind" for circuit joins.
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, approved, runway {rt.text}, {circuitDirection} hand circuits.",
                        $"{callsignSpoken}, approved, runway {rt.speak}, {circuitDirection} hand circuits.");
                    break;

                case RunwayChangeJoinType.StraightIn:
                    // Straight-in arrivals are asked to report final. Elsewhere in the flow,
                    // hasReportedFinal is reset on an arrival runway change so that report can be
                    // made again.
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, approved, straight-in approach runway {rt.text}, report final.",
                        $"{callsignSpoken}, approved, straight-in approach runway {rt.speak}, report final.");
                    break;

                // Any value other than Circuit or StraightIn lands here and gets a bare approval
                // of the runway.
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
            // The action is labelled "Readback". Its text and spoken forms mirror the
            // confirmation's runway rendering.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Runway {rt.text}, {callsignText}.",
                $"Runway {rt.speak}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // Exact runway matching against the spoken form. A null spoken form becomes an empty
            // keyword instead.
            evaluator.NewKeyword(rt.speak ?? "", KeywordParseRule.RunwayExact, "", "");
            // The ATC reply attached to this evaluator asks the pilot to confirm the runway.
            evaluator.atcResponse.NewPhrase($"confirm runway {rt.text}", $"confirm runway {rt.speak}");
        }
    }
}
