/*
 * Builds the instruction for an aircraft to leave the end of its STAR on an assigned heading and
 * expect radar vectors to its approach, with the pilot's heading readback. The fix comes from a
 * constructor override, or otherwise from the last waypoint of the assigned STAR. The heading
 * comes from the aircraft's custom vector instruction. The approach phrase depends on the approach
 * type at the controller's airport, or at the destination for a center controller.
 */
using System;
using UnityEngine;
using static AICommunicationSystem.ScriptCommon;

namespace AICommunicationSystem.IFR
{
    public class LeavingStarInstructionScript : ScriptGenerator
    {
        private readonly Waypoint leaveFixOverride;
        /// <summary>
        /// This stays false when the three-argument constructor is used, so the STAR's last
        /// waypoint is taken.
        /// </summary>
        private readonly bool hasLeaveFixOverride;
        public LeavingStarInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(
            targetAircraft, controllerAI, isProxy)
        {
        }

        public LeavingStarInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            Waypoint leaveFix) : base(
            targetAircraft, controllerAI, isProxy)
        {
            this.leaveFixOverride = leaveFix;
            // Passing Waypoint.invalidWaypoint counts as no override.
            hasLeaveFixOverride = !leaveFix.Equals(Waypoint.invalidWaypoint);
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            CommonData commonData = ControllerAI.CommonData;
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;

            string assignedLeaveHeadingText = flags.customVectorInstruction.VectorHeadingFormatted;
            Waypoint lastWaypoint =
                hasLeaveFixOverride ? leaveFixOverride : TargetAircraft.FlightPlan.assignedStar.ReturnLastWaypointInProcedure();
            TextSpeakPhrase leaveFixPhraseology = new TextSpeakPhrase(lastWaypoint.nameId, lastWaypoint.nameSpoken);

            Phraseology phraseology = ControllerAI.Region;
            Airport airport = ControllerAI.IsCenter ? TargetAircraft.ReturnDestAirport() : ControllerAI.Airport;
            Airport.ApproachType approachType =
                TargetAircraft.ReturnApproachType(airport, flags.assignedRunway);

            TextSpeakPhrase textSpeakRunway = ReturnTextSpeakRunway(flags.assignedRunway, phraseology);
            TextSpeakPhrase textSpeakApproach;
            // Only a visual approach without lastInFpIsFirstInApproach gets the generated "visual
            // approach runway" wording; every other case uses the flight plan's approach name.
            if (approachType == Airport.ApproachType.Visual && !TargetAircraft.FlightPlan.lastInFpIsFirstInApproach)
            {
                textSpeakApproach =
                    new TextSpeakPhrase($"visual approach runway {textSpeakRunway.text}",
                        $"visual approach runway {textSpeakRunway.speak}");
            }
            else
            {
                textSpeakApproach = TargetAircraft.FlightPlan.approachName;
            }

            // ICAO phraseology says "depart" and other regions say "leave"; the capitalized form
            // opens the pilot readback.
            string departOrLeave = phraseology == Phraseology.ICAO ? "depart" : "leave";
            string departOrLeaveCapitalized = phraseology == Phraseology.ICAO ? "Depart" : "Leave";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {departOrLeave} {leaveFixPhraseology.text} heading {assignedLeaveHeadingText}, expect radar vectors for {textSpeakApproach.text}.",
                $"{callsignSpoken}, {departOrLeave} {leaveFixPhraseology.speak} heading {assignedLeaveHeadingText}, expect radar vectors for {textSpeakApproach.speak}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Leave STAR Heading", assignedLeaveHeadingText);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff);
            action.transmission.NewPhrase(
                $"{departOrLeaveCapitalized} {leaveFixPhraseology.text} heading {assignedLeaveHeadingText}, expect radar vectors for {textSpeakApproach.text}, {callsignText}.",
                $"{departOrLeaveCapitalized} {leaveFixPhraseology.speak} heading {assignedLeaveHeadingText}, expect radar vectors for {textSpeakApproach.speak}, {callsignSpoken}.");

            // The readback is checked only for the heading number.
            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
            evaluator.NewKeyword(assignedLeaveHeadingText, KeywordParseRule.NumericExact);
            // This also accepts the heading with leading zeros removed, so "090" matches as "90".
            evaluator.NewKeyword(assignedLeaveHeadingText.TrimStart('0'), KeywordParseRule.NumericExact);

            // The reply set on this evaluator is the bare heading text.
            evaluator.atcResponse.NewPhrase(assignedLeaveHeadingText, assignedLeaveHeadingText);

            return script;
        }

        /// <summary>
        /// This empty override means nothing runs when this script completes, and the base
        /// completion handler is not called.
        /// </summary>
        public override void OnScriptComplete()
        {
        }
    }
}
