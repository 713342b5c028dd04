/*
 * Decides how a ground controller answers an IFR aircraft's pushback or startup request and which
 * of those requests the player may make. OnEvaluate handles the first pending pushback or startup
 * request it finds. It then scans the controlled aircraft to re-offer the follow-up request after
 * a denial, flag a player pushing back without clearance, or retry an earlier denial.
 * EvaluatePushbackClear builds the push path and push corridor and checks them against other
 * traffic and against the blocker registry, using OpposingTrafficOnInitialCorridor,
 * ReservedPathConflictsWithPushArc and DistancePointToSegment. The AircraftStateFlags of each
 * aircraft carry the state between calls, with a negative pushbackDeniedTime meaning no denial
 * countdown is running.
 */
using System.Collections.Generic;
using System.Linq;
using AICommunicationSystem.IFR;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Registers the task in the Unity asset creation menu so it can be set up as an asset.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Ground/Pushback Request Listener")]
    public class GroundPushbackRequestHandlerListener : AITaskBase
    {
        /// <summary>
        /// After a pushback denial the player may call again with a follow-up request
        /// (see <see cref="PushbackFollowUpRequestAction"/>) once this many seconds have passed.
        /// </summary>
        private const float pushbackFollowUpDelaySeconds = 120f;

        /// <summary>
        /// Returns at most one script per call as (handled, script, aircraft). Pending requests
        /// take priority over the per-aircraft scan, and each branch returns at once, so every
        /// other aircraft waits for a later evaluation.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // An airport whose instance is not loaded yields nothing. A null Airport does not stop
            // here, and EvaluatePushbackClear then reports the push as clear.
            if (atcAI.Airport != null && atcAI.Airport.airportInstance == null)
                return (false, null, null);

            // Check pending requests first
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase pendingRequest = atcAI.PendingRequests[i];

                // Only pushback and startup requests are acted on. Other request types are stepped
                // over and stay in the list.
                if (pendingRequest is PushbackRequest)
                {
                    Aircraft aircraft = pendingRequest.Aircraft;

                    (bool canClear, Aircraft blockingAircraft) = EvaluatePushbackClear(atcAI, aircraft);
                    // The same evaluation later drives the retry in the aircraft scan, so a denied
                    // aircraft gets cleared as soon as its path frees up.
                    if (canClear)
                    {
                        ScriptGenerator approvedScript = CreatePushbackApprovedScript(pendingRequest.Aircraft, atcAI, isProxy);
                        atcAI.AnnounceAircraft(aircraft);
                        atcAI.HandleRequest(pendingRequest);
                        return (true, approvedScript, aircraft);
                    }
                    else
                    {
                        PushbackDeniedScript deniedScript = new PushbackDeniedScript(pendingRequest.Aircraft, atcAI, isProxy, blockingAircraft);
                        aircraft.AircraftStateFlags.hasPushbackClearance = false;
                        aircraft.AircraftStateFlags.waitingPushbackClearance = true;
                        // The timestamp is set only while no countdown is running, so a second
                        // denial does not restart the 120 s wait. Example: denied at Time.time
                        // 300, denied again at 350, follow-up still offered from 420.
                        if (aircraft.IsPlayer && aircraft.AircraftStateFlags.pushbackDeniedTime < 0f)
                        {
                            aircraft.AircraftStateFlags.pushbackDeniedTime = Time.time;
                            aircraft.AircraftStateFlags.pushbackFollowUpRefreshed = false;
                        }
                        atcAI.AnnounceAircraft(aircraft);
                        atcAI.HandleRequest(pendingRequest);
                        return (true, deniedScript, aircraft);
                    }
                }
                else if (pendingRequest is IFRStartupRequest)
                {
                    Aircraft aircraft = pendingRequest.Aircraft;
                    // A startup request is approved without any path or traffic check, and it
                    // marks the aircraft as holding pushback clearance.
                    StartupApprovedScript startupScript = new StartupApprovedScript(pendingRequest.Aircraft, atcAI, isProxy);
                    atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(pendingRequest);
                    aircraft.AircraftStateFlags.hasPushbackClearance = true;
                    aircraft.AircraftStateFlags.waitingPushbackClearance = false;
                    return (true, startupScript, aircraft);
                }
            }

            // For each controlled aircraft: refresh the follow-up action once the denial countdown
            // has expired, then check for pushback without permission, then retry a denied pushback.
            for (int aiAircraftIndex = 0; aiAircraftIndex < atcAI.IFR_ControlledAircraft.Count; aiAircraftIndex++)
            {
                Aircraft ifrAircraft = atcAI.IFR_ControlledAircraft[aiAircraftIndex];
                AircraftStateFlags flags = ifrAircraft.AircraftStateFlags;
                // Runs at most once per denial, because pushbackFollowUpRefreshed is set here and
                // only cleared again when a denial starts a new countdown or a clearance is
                // issued. Refreshing lets the follow-up action appear without waiting for another
                // trigger.
                if (ifrAircraft.IsPlayer && flags.waitingPushbackClearance && !flags.pushbackFollowUpRefreshed &&
                    flags.pushbackDeniedTime >= 0f && Time.time - flags.pushbackDeniedTime >= pushbackFollowUpDelaySeconds)
                {
                    flags.pushbackFollowUpRefreshed = true;
                    atcAI.TryRefreshActions(ifrAircraft);
                }

                // Treats a player airliner as pushing without clearance when it is on the ground
                // with engines running, moving faster than 3 knots, and has no pushback, taxi or
                // takeoff clearance. Aircraft flagged as GA or in the landing phase are exempt.
                if (ifrAircraft.IsPlayer &&
                    !ifrAircraft.AircraftPerformanceData.isGA &&
                    !flags.hasTaxiInstructions &&
                    !flags.hasTakeoffClearance &&
                    ifrAircraft.AircraftData.IsOnGround &&
                    !flags.isLandingPhase &&
                    !flags.hasPushbackClearance &&
                    !flags.wrongfulPushbackWarning &&
                    ifrAircraft.AircraftData.GroundSpeedKnots > 3 &&
                    atcAI.CommonData.PlayerData.areEnginesRunning)
                {
                    AircraftPushbackWithoutPermissionScript wrongfulScript =
                        new AircraftPushbackWithoutPermissionScript(ifrAircraft, atcAI, isProxy);

                    // The warning flag keeps this branch from firing again on the next evaluation.
                    // Clearing the waiting flag also stops the retry branch below from approving
                    // this aircraft.
                    flags.wrongfulPushbackWarning = true;
                    flags.waitingPushbackClearance = false;

                    // Clear the non-tracking taxi blockers held for this aircraft.
                    if (atcAI.Airport?.airportInstance != null)
                    {
                        atcAI.Airport.airportInstance.TaxiManager.ClearNonTrackingTaxiBlockers(ifrAircraft);
                    }

                    // Refresh the available actions now that the warning has been generated.
                    atcAI.TryRefreshActions(ifrAircraft);
                    return (true, wrongfulScript, ifrAircraft);
                }

                // Retries a previous denial without a new request. A clear result goes through
                // CreatePushbackApprovedScript, which resets the waiting and countdown flags.
                // Unlike the pending-request path, no request is handled or announced here.
                if (atcAI.ReturnAircraftCanBeHandled(ifrAircraft) && flags.waitingPushbackClearance)
                {
                    (bool tryAgain, _) = EvaluatePushbackClear(atcAI, ifrAircraft);
                    if (tryAgain)
                    {
                        ScriptGenerator tryAgainScript = CreatePushbackApprovedScript(ifrAircraft, atcAI, isProxy);
                        return (true, tryAgainScript, ifrAircraft);
                    }
                }
            }

            // Nothing to say this evaluation.
            return (false, null, null);
        }

        /// <summary>
        /// Returns null when no pushback-related action applies. The checks cover being airborne,
        /// being at another airport, already holding taxi or pushback clearance, having a descent
        /// instruction, and a flight plan on hold for release.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (atcAI.Airport != null && atcAI.Airport.airportInstance == null)
                return null;

            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            if (flags.hasDescentInstruction)
                return null;

            if (!aircraft.AircraftData.IsOnGround)
                return null;

            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft))
                return null;

            if (flags.hasTaxiInstructions)
                return null;

            if (flags.hasPushbackClearance)
                return null;

            if (aircraft.FlightPlan.holdForRelease)
                return null;

            // The countdown survives a wrongful-pushback warning, because that branch clears only
            // the waiting flag. Such an aircraft is offered the follow-up action at once in the
            // final list.
            bool hasDenialCountdown = flags.pushbackDeniedTime >= 0f;

            // Already denied: offer the follow-up request only after the countdown has expired.
            if (flags.waitingPushbackClearance)
            {
                // Example: denial recorded at Time.time 300, so the follow-up is offered from 420
                // onward. Before that, or for an AI aircraft, nothing is offered.
                if (aircraft.IsPlayer && hasDenialCountdown &&
                    Time.time - flags.pushbackDeniedTime >= pushbackFollowUpDelaySeconds)
                {
                    return new List<PlayerAction>
                    {
                        new PushbackFollowUpRequestAction(aircraft, commonData)
                    };
                }

                return null;
            }

            // A fresh aircraft gets the normal pushback request plus the startup request. The
            // follow-up variant replaces the normal request only when a denial countdown exists.
            return new List<PlayerAction>
            {
                hasDenialCountdown ? new PushbackFollowUpRequestAction(aircraft, commonData) : new PushbackRequestAction(aircraft, commonData),
                new StartupRequestAction(aircraft, commonData)
            };
        }

        /// <summary>
        /// Builds the approval script and applies every side effect of a granted pushback: state
        /// flags, action refresh, blockers along the push path and, for the player, the external
        /// pushback flow. Every approval in OnEvaluate comes through here, so these effects stay
        /// consistent.
        /// </summary>
        private ScriptGenerator CreatePushbackApprovedScript(Aircraft aircraft, ControllerAI atcAI, bool isProxy)
        {
            PushbackApprovedScript pushbackScript;
            if (aircraft.IsPlayer)
            {
                // Player aircraft receive the outgoing path from the gate radius here.
                string depRwy = aircraft.FlightPlan.planDepartRunway;
                // Only player aircraft with a planned departure runway get their outgoing path
                // generated from the gate radius before the script is created.
                if (!string.IsNullOrEmpty(depRwy) && atcAI.Airport != null)
                {
                    atcAI.Airport.airportInstance.Pathing.GenerateOutgoingPathByGateRadius(
                        aircraft.WorldPosition, depRwy,
                        aircraft.AircraftStateFlags.assignedExtendedThreshold);
                }
                pushbackScript = new PushbackApprovedScript(aircraft, atcAI, isProxy);
            }
            else
            {
                pushbackScript = new PushbackApprovedScript(aircraft, atcAI, isProxy);
            }
            // Resetting pushbackDeniedTime to -1 ends any countdown, so ReturnRequestActions goes
            // back to offering the normal request if clearance is later lost.
            aircraft.AircraftStateFlags.hasPushbackClearance = true;
            aircraft.AircraftStateFlags.waitingPushbackClearance = false;
            aircraft.AircraftStateFlags.pushbackDeniedTime = -1f;
            aircraft.AircraftStateFlags.pushbackFollowUpRefreshed = false;

            if (aircraft.IsPlayer)
            {
                atcAI.TryRefreshActions(aircraft);
            }

            // Register TaxiManager blockers along the projected push path so other aircraft
            // see the corridor as occupied.
            if (aircraft.IsPlayer
                && atcAI.Airport?.airportInstance != null)
            {
                AirportInstance airportInst = atcAI.Airport.airportInstance;
                Pathing.TaxiPathCalculator calculator = airportInst.Pathing.PathCalculator;

                string departureRunwayID = aircraft.FlightPlan.planDepartRunway;
                Vector3 pos = aircraft.WorldPosition.Position;
                // A nonzero validated runway entry point takes precedence. Otherwise the target is
                // the taxi point nearest the departure runway's origin within its extended runway,
                // matching the target used in EvaluatePushbackClear.
                Vector3 branchPos = aircraft.ValidatedRunwayEntryPoint != Vector3.zero
                    ? aircraft.ValidatedRunwayEntryPoint
                    : airportInst.Pathing.ReturnRunwayPathById(departureRunwayID)
                        .ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(departureRunwayID, pos);

                // Rebuilds the same outgoing readback that EvaluatePushbackClear uses, so the
                // blockers registered below follow the path that was checked for conflicts.
                TaxiReadback taxiReadback = calculator.ReturnTaxiReadback(
                    pos,
                    branchPos,
                    departureRunwayID,
                    new List<string>(),
                    Pathing.TaxiDirection.Outgoing,
                    Vector3.zero,
                    true,
                    false,
                    true,
                    true);

                if (taxiReadback != null)
                {
                    List<WorldPosition> pushbackPath = calculator.CalculatePushbackPath(
                        taxiReadback.taxiPointPath,
                        aircraft);

                    if (pushbackPath != null)
                    {
                        foreach (WorldPosition point in pushbackPath)
                        {
                            // One blocker per push path node for this aircraft.
                            // EvaluatePushbackClear's DetectCollision queries for other aircraft
                            // can then report this corridor as occupied.
                            airportInst.TaxiManager.AddTaxiBlocker(aircraft, point, false, 4f);
                        }
                    }
                }
            }

            // Runs only for the player and only when the departure setting on the aircraft's
            // common data is enabled, after the flags and blockers are in place.
            if (aircraft.CommonData.GsxDepartureSetting.Value && aircraft.IsPlayer == true)
            {
                Singleton<GSX>.main.ExecutePushbackFlow();
            }

            return pushbackScript;
        }

        /// <summary>
        /// True when <paramref name="theirPath"/> meets the push corridor at one node and later at
        /// a node of equal or lower corridor rank, i.e. it travels the corridor against the push direction.
        /// The distance along their path to the first corridor node is divided by the aircraft's
        /// current speed; if that time is at most 45 s + corridorLen / 0.5, the traffic is too close.
        /// When the aircraft is (almost) stopped, it is too close if that distance is within
        /// the corridor length plus 8 m.
        /// </summary>
        private static bool OpposingTrafficOnInitialCorridor(
            Aircraft other,
            List<Pathing.TaxiPoint> theirPath,
            Dictionary<System.Guid, int> corridorOrder,
            float corridorLen)
        {
            // first and firstRank record where their path first enters the corridor. oppRank holds
            // the rank of the next corridor node they reach, and stays -1 if there is none.
            int first = -1;
            int firstRank = -1;
            int oppRank = -1;
            float alongMFirst = 0f;
            Pathing.TaxiPoint prev = null;

            for (int i = 0; i < theirPath.Count; i++)
            {
                Pathing.TaxiPoint pt = theirPath[i];
                if (pt == null)
                    continue;
                // Distance is summed only until the first corridor node is found, so alongMFirst
                // is the path length from their first non-null point to where they enter the
                // corridor.
                if (prev != null && first < 0)
                    alongMFirst += Vector3.Distance(prev.Position, pt.Position);
                prev = pt;

                if (!corridorOrder.TryGetValue(pt.InstanceId, out int rank))
                    continue;

                if (first < 0)
                {
                    first = i;
                    firstRank = rank;
                    continue;
                }

                // Only the second corridor node met is compared. Later nodes on their path are
                // ignored.
                oppRank = rank;
                break;
            }

            if (first < 0 || oppRank < 0)
                return false;

            // A higher rank means they move along the corridor in the push direction, which is not
            // opposing. Equal rank counts as opposing.
            if (oppRank > firstRank)
                return false;

            float nominalGroundMs = other.AILogicController != null
                ? other.AILogicController.VelocityController.CurrentSpeed * 0.1f
                : 0f;

            // Below 0.05 of this scaled speed the aircraft counts as stopped, and only distance
            // decides. Example: corridor 40 m, they enter it 45 m along their path, 45 ≤ 48, so it
            // conflicts.
            if (nominalGroundMs < 0.05f)
            {
                const float minLeadAlongM = 8f;
                return alongMFirst <= corridorLen + minLeadAlongM;
            }

            float timeToFirstCorridorNodeSec = alongMFirst / nominalGroundMs;
            // Example: corridorLen 40 m gives a 125 s window. At a scaled speed of 2, traffic
            // entering 200 m along its path arrives in 100 s and conflicts.
            float reachableWindowSec = 45f + corridorLen / 0.5f;

            return timeToFirstCorridorNodeSec <= reachableWindowSec;
        }

        /// <summary>
        /// Returns (true, null) when the push may proceed, or (false, blocker) naming the first
        /// conflicting aircraft found. If the airport, its instance, the readback or the push path
        /// is missing, the result counts as clear rather than blocked.
        /// </summary>
        private (bool, Aircraft) EvaluatePushbackClear(ControllerAI atcAI, Aircraft queryAircraft)
        {
            Airport airport = atcAI.Airport;
            if (airport == null)
                return (true, null);

            AirportInstance airportInstance = airport.airportInstance;
            if (airportInstance == null)
                return (true, null);

            Pathing.TaxiPathCalculator calculator = airportInstance.Pathing.PathCalculator;
            string departureRunwayID = queryAircraft.FlightPlan.planDepartRunway;
            Vector3 pos = queryAircraft.WorldPosition.Position;
            // The readback must be built the same way as in CreatePushbackApprovedScript.
            // Otherwise the checked path and the blocked path would differ.
            Vector3 branchPos = queryAircraft.ValidatedRunwayEntryPoint != Vector3.zero
                ? queryAircraft.ValidatedRunwayEntryPoint
                : airport.airportInstance.Pathing.ReturnRunwayPathById(departureRunwayID).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(departureRunwayID, pos);

            TaxiReadback taxiReadback = calculator.ReturnTaxiReadback(
                pos,
                branchPos,
                departureRunwayID,
                new List<string>(),
                Pathing.TaxiDirection.Outgoing,
                Vector3.zero,
                true,
                false,
                true,
                true);

            if (taxiReadback == null)
                return (true, null);

            // The push path nodes drive the proximity checks as a list of positions and the
            // blocker scan at the end.
            List<WorldPosition> pushbackPathNodes = calculator.CalculatePushbackPath(taxiReadback.taxiPointPath, queryAircraft);
            if (pushbackPathNodes == null)
                return (true, null);

            List<Vector3> pushPts = new List<Vector3>(pushbackPathNodes.Count);
            for (int i = 0; i < pushbackPathNodes.Count; i++)
                pushPts.Add(pushbackPathNodes[i].Position);

            TaxiReservationSystem resSys = airportInstance.ReservationSystem;
            Dictionary<System.Guid, int> pushCorridorPointOrder = new Dictionary<System.Guid, int>();
            float corridorLen = 0f;
            {
                List<Pathing.TaxiPoint> tx = taxiReadback.taxiPointPath;
                // The corridor is the opening stretch of the outgoing route: at most the first 15
                // taxi points, ending at the first node after the start with three or more
                // connections. Example: an intersection at index 4 yields ranks 0 to 4.
                int scan = Mathf.Min(tx.Count, 15);
                Pathing.TaxiPoint prevCor = null;
                for (int i = 0; i < scan; i++)
                {
                    Pathing.TaxiPoint node = tx[i];
                    if (node == null)
                        continue;
                    if (prevCor != null)
                        corridorLen += Vector3.Distance(prevCor.Position, node.Position);
                    // Ranks are original path indices, so skipped null nodes leave gaps, but the
                    // order stays increasing along the push direction.
                    pushCorridorPointOrder[node.InstanceId] = i;
                    prevCor = node;
                    if (i > 0 && node.Connections != null && node.Connections.Count >= 3)
                        break;
                }
            }

            foreach (Aircraft other in airportInstance.AircraftAtAirport)
            {
                if (other == queryAircraft)
                    continue;
                if (other.AircraftData.IsParked)
                    continue;

                bool usesIFR = other.AircraftStateFlags.hasTaxiInstructions;
                // Parked aircraft and the querying aircraft are ignored. Of the rest, only
                // aircraft with taxi instructions, in the landing phase, or holding pushback
                // clearance are checked. The expression reduces to those three flags.
                bool treatSpatially =
                    (!usesIFR && (other.AircraftStateFlags.isLandingPhase || other.AircraftStateFlags.hasPushbackClearance)) ||
                    usesIFR;

                if (!treatSpatially)
                    continue;

                if (usesIFR)
                {
                    // Aircraft with a non-empty reservation path are judged only by that path, and
                    // the continue skips the plain distance test below. Without a reservation they
                    // fall through to the distance test.
                    List<Pathing.TaxiPoint> res = resSys != null ? resSys.ReturnReservationPath(other) : null;
                    if (res != null && res.Count > 0)
                    {
                        const float conflictRadius = 8f;
                        const float windowSeconds = 60f;
                        if (ReservedPathConflictsWithPushArc(other, res, pushPts, conflictRadius, windowSeconds))
                            return (false, other);
                        // A corridor of one node has no order to oppose, so the opposing-traffic
                        // test needs at least two ranked nodes.
                        if (pushCorridorPointOrder.Count > 1 &&
                            OpposingTrafficOnInitialCorridor(other, res, pushCorridorPointOrder, corridorLen))
                        {
                            return (false, other);
                        }
                        continue;
                    }
                }

                // Distance test: any such aircraft within 8 m of any push path point blocks the
                // push.
                foreach (Vector3 pushPointPosition in pushPts)
                {
                    if (Vector3.Distance(other.transform.position, pushPointPosition) <= 8f)
                        return (false, other);
                }
            }

            // Path-based check: query the TaxiManager blocker registry along the calculated push
            // path, stepping each segment at fixed intervals so blockers between consecutive
            // nodes are not skipped.
            const float interpolationStepMeters = 2.0f;
            // Each node is queried, then points every 2 m toward the next node. Example: a 7 m
            // segment gives ceil(3.5) = 4 samples, at t 0.25, 0.5 and 0.75, which is 1.75, 3.5 and
            // 5.25 m. The far end is checked as the next node.
            for (int i = 0; i < pushbackPathNodes.Count; i++)
            {
                Vector3 nodePosition = pushbackPathNodes[i].Position;

                (bool nodeCollides, var nodeBlocker) = airportInstance.TaxiManager.DetectCollision(queryAircraft, nodePosition);
                if (nodeCollides)
                    return (false, nodeBlocker.blockingAircraft);

                if (i + 1 < pushbackPathNodes.Count)
                {
                    Vector3 nextNodePosition = pushbackPathNodes[i + 1].Position;
                    float segmentDistance = Vector3.Distance(nodePosition, nextNodePosition);
                    int samples = Mathf.CeilToInt(segmentDistance / interpolationStepMeters);
                    for (int sample = 1; sample < samples; sample++)
                    {
                        float t = (float)sample / samples;
                        Vector3 interpolated = Vector3.Lerp(nodePosition, nextNodePosition, t);
                        (bool segCollides, var segBlocker) = airportInstance.TaxiManager.DetectCollision(queryAircraft, interpolated);
                        if (segCollides)
                            return (false, segBlocker.blockingAircraft);
                    }
                }
            }

            return (true, null);
        }

        /// <summary>
        /// True if the aircraft's reserved path passes within <paramref name="conflictRadius"/> of any
        /// push path point, and that first conflict lies within the conflict radius along the path or
        /// will be reached within <paramref name="windowSeconds"/> at the aircraft's ground speed.
        /// </summary>
        private static bool ReservedPathConflictsWithPushArc(
            Aircraft aircraft,
            List<Pathing.TaxiPoint> path,
            List<Vector3> pushPts,
            float conflictRadius,
            float windowSeconds)
        {
            // The conflict chosen is the earliest along their path, measured from the aircraft's
            // current position and not from the path's first point.
            float firstConflictingAlongTrackDistance = float.MaxValue;
            bool sawConflict = false;
            // The first segment runs from the aircraft's transform to the first non-null path
            // point. Null points are skipped without breaking the chain.
            Vector3 pathStart = aircraft.transform.position;
            float pathLenToStart = 0f;
            for (int fi = 0; fi < path.Count; fi++)
            {
                if (path[fi] == null)
                    continue;
                Vector3 pathEnd = path[fi].Position;
                float segmentLength = Vector3.Distance(pathStart, pathEnd);
                for (int ti = 0; ti < pushPts.Count; ti++)
                {
                    float t;
                    float segmentDistance = DistancePointToSegment(pushPts[ti], pathStart, pathEnd, out t);
                    if (segmentDistance > conflictRadius)
                        continue;
                    // Along-track distance is the length of the earlier segments plus the fraction
                    // t of this one at the point nearest the push point.
                    float alongTrackDistance = pathLenToStart + segmentLength * t;
                    if (alongTrackDistance < firstConflictingAlongTrackDistance)
                    {
                        firstConflictingAlongTrackDistance = alongTrackDistance;
                        sawConflict = true;
                    }
                }
                pathLenToStart += segmentLength;
                pathStart = pathEnd;
            }
            if (!sawConflict)
                return false;

            // A conflict within the radius along their path means the aircraft is already at the
            // push arc, so it blocks whatever its speed.
            if (firstConflictingAlongTrackDistance <= conflictRadius)
                return true;

            // Knots to metres per second, scaled by 0.1.
            float speedMps = aircraft.AircraftData.GroundSpeedKnots * 0.5144f * 0.1f;
            // A stopped aircraft whose conflict lies further away than the radius does not block.
            if (speedMps <= 0.01f)
                return false;
            // Example: 20 knots gives 20 × 0.5144 × 0.1 ≈ 1.03. A conflict 50 m ahead is reached
            // in about 48.6 s, which is within 60 s, so it conflicts.
            float secondsToConflictPoint = firstConflictingAlongTrackDistance / speedMps;
            return secondsToConflictPoint <= windowSeconds;
        }

        /// <summary>
        /// Returns the distance from point to segment a–b. t gets the clamped 0–1 position of the
        /// nearest point on the segment, which callers use for along-track distance.
        /// </summary>
        private static float DistancePointToSegment(Vector3 point, Vector3 a, Vector3 b, out float t)
        {
            Vector3 ab = b - a;
            float lengthSquared = ab.sqrMagnitude;
            // A segment shorter than about 0.001 m counts as a single point, which avoids dividing
            // by a near-zero length.
            if (lengthSquared < 1e-6f)
            {
                t = 0f;
                return Vector3.Distance(point, a);
            }
            // Example: a (0,0,0), b (10,0,0), point (4,3,0): t = 40/100 = 0.4, the projection is
            // (4,0,0), and the distance is 3. Points beyond b clamp to t = 1.
            t = Mathf.Clamp01(Vector3.Dot(point - a, ab) / lengthSquared);
            Vector3 projection = a + ab * t;
            return Vector3.Distance(point, projection);
        }
    }
}
