/*
 * Validates a voice direct-to request for one waypoint and, if the request passes, asks the pilot
 * to confirm it. GenerateScript runs the Query checks in a fixed order and returns a single
 * controller refusal for the first one that matches. The evaluator script calls the same checks
 * for CPDLC requests. If every check passes, a confirm question offers two pilot actions. Success
 * on the affirmative action pushes DoDirectToFixScript; the negative action has no follow-up
 * script.
 */
namespace AICommunicationSystem
{
    public class RequestDirectToFixHandlerScript : ScriptGenerator
    {
        /// <summary>
        /// Every Query method except QuerySameWaypointName reads this field directly.
        /// </summary>
        private Waypoint requestFix;

        public RequestDirectToFixHandlerScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            Waypoint requestFix) : base(targetAircraft, controllerAI, isProxy)
        {
            this.requestFix = requestFix;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // Order matters here. A fix equal to the current waypoint would also make
            // QueryIsWaypointBehindPlayer return true, so this check runs first and answers
            // "continue direct" instead of "behind you".
            if (QuerySameWaypointName(requestFix))
            {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {requestFix.nameId} is your current waypoint. Continue direct {requestFix.nameId}.",
                    $"{callsignSpoken}, {requestFix.nameSpoken} is your current waypoint. Continue direct {requestFix.nameSpoken}."
                );

                return script;
            }

            if (QueryIsWaypointBehindPlayer())
            {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {requestFix.nameId} is behind you. Unable direct {requestFix.nameId}.",
                    $"{callsignSpoken}, {requestFix.nameSpoken} is behind you. Unable direct {requestFix.nameSpoken}."
                );

                return script;
            }

            if (QueryInVectorSegment())
            {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, you're currently being vectored, unable {requestFix.nameId} at this time.",
                    $"{callsignSpoken}, you're currently being vectored, unable {requestFix.nameSpoken} at this time."
                );

                return script;
            }

            if (QueryWaypointInApproach())
            {
                // Reaching this check means the fix is a STAR or an approach fix, so anything that
                // is not a STAR fix is called an approach fix.
                string waypoint = requestFix.isStar ? "STAR" : "approach";

                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, you have not yet been cleared for your descent and {requestFix.nameId}" +
                    $" is part of your {waypoint}. Unable direct {requestFix.nameId} at this time.",
                    $"{callsignSpoken}, you have not yet been cleared for your descent and {requestFix.nameSpoken}" +
                    $" is part of your {waypoint}. Unable direct {requestFix.nameSpoken} at this time."
                );

                return script;
            }

            if (QueryIsWaypointTooFar())
            {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {requestFix.nameId} is too far from your current position to allow safe sequencing. Unable direct {requestFix.nameId} at this time.",
                    $"{callsignSpoken}, {requestFix.nameSpoken} is too far from your current position to allow safe sequencing. Unable direct {requestFix.nameSpoken} at this time."
                );

                return script;
            }

            if (QueryInSTAR())
            {
                // QueryInSTAR requires planHasStar, so this line is reached only when the flight
                // plan has a STAR.
                TextSpeakPhrase starName = TargetAircraft.FlightPlan.assignedStar.ProcedureName;
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, I need you following the {starName.text}; {requestFix.nameId} would take you off track too far to allow safe sequencing. Unable direct {requestFix.nameId} at this time.",
                    $"{callsignSpoken}, I need you following the {starName.speak}; {requestFix.nameSpoken} would take you off track too far to allow safe sequencing. Unable direct {requestFix.nameSpoken} at this time."
                );

                return script;
            }

            if (QueryIsFutureVectorsInFlightPlan())
            {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, I need you following your flight plan right now. Unable direct {requestFix.nameId} at this time.",
                    $"{callsignSpoken}, I need you following your flight plan right now. Unable direct {requestFix.nameSpoken} at this time."
                );

                return script;
            }

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, confirm direct to {requestFix.nameId}?",
                $"{callsignSpoken}, confirm direct to {requestFix.nameSpoken}?"
            );

            pilotComm = script.NewPilotCommunication();

            // The ICAO region uses "Affirm"; every other region uses "Affirmative".
            string affirmative = ControllerAI.Region == Phraseology.ICAO ? "Affirm" : "Affirmative";

            action = pilotComm.NewAction(
                TargetAircraft,
                commonData,
                affirmative,
                true,
                $"{affirmative}, {callsignText}.",
                $"{affirmative}, {callsignSpoken}."
            );

            evaluator = action.parseEntry.NewEvaluator();
            // The keywords include misspelled and split variants of "affirm" so that
            // speech-to-text forms still match. The direct keyword also accepts the spoken fix
            // name as an alternate.
            evaluator.NewKeyword("affirmative", KeywordParseRule.Exact, callsignNumber);
            evaluator.NewKeyword("affirm", KeywordParseRule.Exact, callsignNumber);
            evaluator.NewKeyword("afirm", KeywordParseRule.Exact, callsignNumber);
            evaluator.NewKeyword("a firm", KeywordParseRule.Exact, callsignNumber);
            evaluator.NewKeyword("roger", KeywordParseRule.Exact, callsignNumber);
            evaluator.NewKeyword("yes", KeywordParseRule.Exact, callsignNumber);
            evaluator.NewKeyword("direct " + requestFix.nameId, KeywordParseRule.Exact, alternateKeyword: "direct " + requestFix.nameSpoken);

            // The say-again reply attached to this evaluator asks for the confirmation again.
            evaluator.atcResponse.NewPhrase(
                $"{callsignText}, I didn't get that, say again confirmation direct {requestFix.nameId}.",
                $"{callsignSpoken}, I didn't get that, say again confirmation direct {requestFix.nameSpoken}."
            );

            // The clearance script is created with isProxy false, unlike the other pushes in these
            // scripts, which pass IsProxy on.
            action.pushScriptOnSuccess = new DoDirectToFixScript(
                TargetAircraft,
                ControllerAI,
                false,
                requestFix
            );

            // The action and evaluator fields are reused for the negative reply. The affirmative
            // action's push has already been assigned, so overwriting the fields does not lose it.
            action = pilotComm.NewAction(
                TargetAircraft,
                commonData,
                "Negative",
                true,
                $"Negative, {callsignText}.",
                $"Negative, {callsignSpoken}."
            );

            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword("negative", KeywordParseRule.Exact, callsignNumber);
            evaluator.NewKeyword("no", KeywordParseRule.Exact, callsignNumber);

            return script;
        }


        /// <summary>
        /// Only the names are compared, so two distinct Waypoint objects with the same nameId count
        /// as the same waypoint.
        /// </summary>
        internal bool QuerySameWaypointName(Waypoint requestedWaypoint)
        {
            return TargetAircraft.WaypointPath.CurrentWaypoint.nameId ==
                   requestedWaypoint.nameId;
        }


        /// <summary>
        /// Walks the complete path in order, starting from a result of true. The result becomes
        /// false only if the current waypoint is seen before the requested fix. For a path A, B, C
        /// with the aircraft at B: a request for C passes B first and gives false, while a request
        /// for A stops at A and gives true. A requested fix that is not on the path, with the
        /// current waypoint on it, gives false.
        /// </summary>
        internal bool QueryIsWaypointBehindPlayer()
        {
            WaypointPath wptPath = TargetAircraft.FlightPlan.ReturnCompletePath();
            Waypoint playerWaypoint = TargetAircraft.WaypointPath.CurrentWaypoint;

            bool result = true;
            foreach (Waypoint wpt in wptPath.Waypoints)
            {
                if (wpt.nameId == requestFix.nameId)
                {
                    break;
                }
                else if (wpt.nameId == playerWaypoint.nameId)
                {
                    result = false;
                }
            }
            return result;
        }


        internal bool QueryInVectorSegment()
        {
            return TargetAircraft.AircraftStateFlags.currentVectorInstruction.IsInVectorSegment;
        }


        /// <summary>
        /// True only before a descent instruction has been given, and only for STAR or approach
        /// fixes.
        /// </summary>
        internal bool QueryWaypointInApproach()
        {
            return !TargetAircraft.AircraftStateFlags.hasDescentInstruction &&
                   (requestFix.isStar || requestFix.isApproach);
        }


        /// <summary>
        /// The check is strictly greater than 200 in the distance units this helper returns, so a
        /// fix at exactly 200 is allowed.
        /// </summary>
        internal bool QueryIsWaypointTooFar()
        {
            float distNm = TransformUtilities.WorldCoordDistanceMilesFloat(
                TargetAircraft.WorldPosition.worldCoord,
                requestFix.worldPos.worldCoord
            );

            return distNm > 200f;
        }


        /// <summary>
        /// All four conditions must hold. For example, with a descent instruction given, a flight
        /// plan that has a STAR, and a STAR fix 60 away, the result is true; the same fix 40 away
        /// gives false.
        /// </summary>
        internal bool QueryInSTAR()
        {
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;

            float distNm = TransformUtilities.WorldCoordDistanceMilesFloat(
                TargetAircraft.WorldPosition.worldCoord,
                requestFix.worldPos.worldCoord
            );

            return flags.hasDescentInstruction &&
                   TargetAircraft.FlightPlan.planHasStar &&
                   requestFix.isStar &&
                   distNm > 50f;
        }


        /// <summary>
        /// Scans forward from the index set for the current waypoint's name, up to but not
        /// including the requested fix. Any waypoint in that range that is not in the flight plan
        /// makes the result true, including the current waypoint itself. If the fix is not found
        /// ahead, the scan runs to the end of the path. An approach fix always gives true.
        /// </summary>
        internal bool QueryIsFutureVectorsInFlightPlan()
        {
            Waypoint playerWaypoint = TargetAircraft.WaypointPath.CurrentWaypoint;
            WaypointPath wptPath = TargetAircraft.FlightPlan.ReturnCompletePath();
            wptPath.SetIndexFromSampleId(playerWaypoint.nameId);

            bool result = false;
            for (int i = wptPath.WaypointIndex; i < wptPath.Waypoints.Count; i++)
            {
                Waypoint wpt = wptPath.Waypoints[i];
                if (wpt.nameId == requestFix.nameId)
                {
                    break;
                }

                if (!wpt.isInFlightPlan)
                {
                    result = true;
                    break;
                }
            }

            return result || requestFix.isApproach;
        }
    }
}
