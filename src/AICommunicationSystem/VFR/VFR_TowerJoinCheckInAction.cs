/*
 * Builds the pilot's first call to Tower after a join, and decides when that call applies.
 * IsAwaitingTowerCheckIn is a static check over the aircraft's flags and a given controller. The
 * action itself builds "{station}, {callsign}{join status}{intention}." from ResolveJoinStatus and
 * ResolveIntention each time RegenerateAction runs. ReturnRequest returns a
 * VFR_TowerJoinCheckInRequest.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class VFR_TowerJoinCheckInAction : VFRPlayerAction
    {
        /// <summary>
        /// True only for a player aircraft that is airborne, not yet announced to this controller,
        /// tuned to a Tower frequency, and with neither a final report nor landing clearance; the
        /// region then decides the last test. Any other region returns false.
        /// </summary>
        public static bool IsAwaitingTowerCheckIn(Aircraft aircraft, ControllerAI atcAI)
        {
            if (atcAI == null || aircraft == null || !aircraft.IsPlayer)
            {
                return false;
            }

            // A null CommDetails compares unequal to Tower and returns here, so the later uses of
            // atcAI.CommDetails never see null.
            if (atcAI.CommDetails?.frequency != Frequency.Tower)
            {
                return false;
            }

            var flags = aircraft.AircraftStateFlags;
            if (flags.hasReportedFinal || flags.hasLandingClearance)
            {
                return false;
            }

            if (aircraft.AircraftData.IsOnGround)
            {
                return false;
            }

            if (atcAI.ReturnAircraftAnnounced(aircraft))
            {
                return false;
            }

            // US / AU: match the tower comm value recorded for the arrival.
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US || atcAI.VFRAIRegion == ControllerAI.AIRegion.AU)
            {
                // An empty recorded value never matches, even when the controller's own commValue
                // is empty too.
                return !string.IsNullOrEmpty(flags.usArrivalTowerCommValue) && flags.usArrivalTowerCommValue == atcAI.CommDetails.commValue;
            }

            // UK: the pilot is expected to call up on Tower after reporting aerodrome in sight.
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.UK)
            {
                return flags.hasReportedAerodromeInSight;
            }

            return false;
        }

        public VFR_TowerJoinCheckInAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Announce On Frequency";
            actionLlmHint = "The pilot makes their initial call to Tower after being handed off from Approach on a join, restating the cleared join and intention. Phrases: '{Tower}, {callsign}, joining left hand downwind, runway 27, to land.', '{Tower}, {callsign}.', '{callsign}, with you.'.";
            priority = 1;
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string stationName = aircraft.TunedControllerAI?.CommDetails.commName ?? "Tower";

            (string joinStatus, string joinStatusSpeak) = ResolveJoinStatus();

            string intention = ResolveIntention(); // e.g. ", to land" / ", for touch and go"

            string initialCall = stationName + ", " + aircraft.AircraftData.CallsignText + joinStatus + intention + ".";
            // The same intention string serves text and speech because it contains no runway or
            // callsign.
            string initialCallSpeak = stationName + ", " + aircraft.AircraftData.CallsignSpoken + joinStatusSpeak + intention + ".";

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(initialCall, initialCallSpeak)
            };

            ParseEvaluator eval = new ParseEvaluator();
            eval.keywords.Add(new ParseKeyword("with you", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("on frequency", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("tower", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("joining", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("downwind", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("overhead", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("straight", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(eval);
        }

        /// <summary>
        /// Returns the written and spoken join status as a pair. The overhead join is checked
        /// first, then a straight-in final instruction, and only then the downwind join.
        /// </summary>
        private (string, string) ResolveJoinStatus()
        {
            var flags = aircraft.AircraftStateFlags;
            Airport airport = aircraft.TunedControllerAI?.Airport;
            string runwayId = flags.assignedRunway;
            // The runway clause is added only when assignedRunway is set and the tuned airport
            // knows that id; otherwise the status ends without a runway.
            bool runwayResolved = !string.IsNullOrEmpty(runwayId) && airport != null && airport.runwaysById.ContainsKey(runwayId);

            string runwayText = "";
            string runwaySpeak = "";
            if (runwayResolved)
            {
                TextSpeakPhrase runway = ScriptCommon.ReturnTextSpeakRunway(runwayId, aircraft.AircraftData.Region);
                runwayText = ", runway " + runway.text;
                runwaySpeak = ", runway " + runway.speak;
            }

            if (flags.isOverheadJoin)
            {
                return (", joining overhead" + runwayText, ", joining overhead" + runwaySpeak);
            }

            if (flags.vfrHasReportFinalInstruction)
            {
                return (", straight-in approach" + runwayText, ", straight-in approach" + runwaySpeak);
            }

            // An override direction wins. Without one, the airport is asked only if the runway
            // resolved; otherwise there is no direction.
            string circuitDir = !string.IsNullOrEmpty(flags.overrideCircuitDirection)
                ? flags.overrideCircuitDirection
                : (runwayResolved ? airport.GetCircuitDirection(runwayId) : null);

            // For example, circuitDir "left" gives ", joining left hand downwind" followed by the
            // runway clause, and no direction gives ", joining downwind".
            string dirText = string.IsNullOrEmpty(circuitDir) ? "" : circuitDir + " hand ";
            return (", joining " + dirText + "downwind" + runwayText, ", joining " + dirText + "downwind" + runwaySpeak);
        }

        private string ResolveIntention()
        {
            var flags = aircraft.AircraftStateFlags;
            // TouchAndGo is checked before FullStopLanding, and both before lookingForVFRCircuits,
            // so a set intention outranks the circuits flag. With none of these the call carries
            // no intention.
            if (flags.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.TouchAndGo)
            {
                return ", for touch and go";
            }
            if (flags.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.FullStopLanding)
            {
                return ", to land";
            }
            if (flags.lookingForVFRCircuits)
            {
                return ", for circuits";
            }
            return "";
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_TowerJoinCheckInRequest(aircraft);
        }
    }
}
