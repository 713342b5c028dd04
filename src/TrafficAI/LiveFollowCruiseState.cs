/*
 * Makes a traffic aircraft follow a live feed track by keeping a private mirror pose that chases a
 * dead-reckoned projection of the latest live fix, and writing that pose onto the aircraft every
 * tick. Static gates (ShouldEnter, TryReanchorForCapture) decide when an aircraft may start
 * following. OnEnter seeds the mirror from the current pose. OnTick runs exit checks in a fixed
 * order, then steers, advances and writes the mirror. Exits push Cruise, Descend or Land substates
 * on the parent, or remove the aircraft. OnExit stamps an exit time and short cause on the
 * aircraft flags, which later entry checks read to widen the reacquire distance.
 */
using System;
using AICommunicationSystem;
using AICommunicationSystem.IFR;
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Substate of a traffic flight state machine, active while the aircraft's position, altitude,
    /// track and speed come from the live feed rather than from its synthetic spline.
    /// </summary>
    public class LiveFollowCruiseState : TrafficLogicStateBase
    {
        /// <summary>
        /// Owning state machine; exits call PushSubstate on it to hand control to Cruise, Descend
        /// or Land.
        /// </summary>
        private IStateMachine parent;

        /// <summary>
        /// Both the latest and previous fix must be within ±300 fpm for the track to count as
        /// level.
        /// </summary>
        private const float kEnterLevelVsFpm = 300f;
        private const float kFollowLevelVsFpm = 500f;
        /// <summary>
        /// At normal capture, the aircraft must be within 15 nm of the predicted live position.
        /// Hidden aircraft that recently left for a feed range or feed jump cause may rejoin from
        /// 25 nm, within 600 s of leaving.
        /// </summary>
        private const float kCaptureMaxNm = 15f;
        private const float kMaxFixAgeToEnterSec = 90f;
        private const float kReacquireMaxNm = 25f;
        private const float kReacquireWindowSec = 600f;
        private const float kMaxTurnRateDegPerSec = 3f;
        private const float kMaxSpeedBias = 0.10f;
        private const float kMaxVsFpm = 3500f;
        private const float kDirectPursuitErrNm = 3f;
        private const float kSnapWhenInvisibleNm = 5f;
        private const float kSnapAltWhenInvisibleFt = 1000f;
        private const float kCaptureMaxAltDivVisibleFt = 1000f;
        private const float kCaptureMaxAltDivHiddenFt = 20000f;
        /// <summary>
        /// Entry for player-destination traffic needs more than 250 nm to go, while following ends
        /// at 150 nm. An aircraft that exits at the boundary cannot re-enter until it is beyond 250
        /// nm again.
        /// </summary>
        private const float kPlayerArrivalEntryMinNm = 250f;
        private const float kPlayerArrivalExitNm = 150f;
        private const float kDescentVsFpm = 500f;
        /// <summary>
        /// Feed silence counts once the fix age passes 1.5 feed intervals. The same multiple also
        /// sets a lower bound on the divergence exit delay.
        /// </summary>
        private const float kFeedSilenceIntervalMultiple = 1.5f;
        private const float kFeedSilenceMaxAglFt = 3000f;
        private const float kFeedSilenceMaxDistNm = 8f;
        private const float kFieldFloorRangeNm = 30f;
        private const float kHandoverMaxAglFt = 3000f;
        private const float kHandoverMaxDistNm = 12f;
        private const float kRunwayAlignMaxDeg = 12f;
        private const float kHandoverRetrySec = 30f;
        private const float kDescentBelowCruiseFt = 1000f;
        private const float kDescentMaxDistToDestNm = 250f;
        private const float kUnexpectedDescentFloorFt = 15000f;
        private const float kTouchdownAglFt = 100f;
        private const float kTouchdownMaxDistNm = 5f;
        /// <summary>
        /// When no destination airport resolves, a live altitude below 4000 ft ends the follow,
        /// because no field-elevation floor can be applied.
        /// </summary>
        private const float kEnrouteFollowAbsoluteFloorFt = 4000f;
        private const float kExchangeVsFpm = 500f;
        private const float kExchangeMinDeltaFt = 400f;
        private const float kExchangeMinIntervalSec = 120f;
        /// <summary>
        /// The track must stay level for 300 s before a climb counts as a climb from cruise and may
        /// trigger a level exchange.
        /// </summary>
        private const float kCruiseConfirmSec = 300f;

        /// <summary>
        /// The mirror fields are the only position source while following. OnTick steers them
        /// toward the live prediction and WritePose copies them onto the aircraft.
        /// </summary>
        private WorldCoordinate mirrorCoord;
        private float mirrorAltFt;
        /// <summary>
        /// Realtime before which landing handover is not retried. It is set 30 s ahead after a
        /// failed plan regeneration.
        /// </summary>
        private float handoverRetryRealtime;
        /// <summary>
        /// Keeps a failed handover to one log line per follow entry. OnEnter resets it.
        /// </summary>
        private bool handoverDeclineLogged;
        private float mirrorTrackDeg;
        private float mirrorGsKts;
        /// <summary>
        /// Highest mirror altitude since entry. Descent handback requires the live altitude to be
        /// more than 1000 ft below it.
        /// </summary>
        private float maxMirrorAltFt;
        /// <summary>
        /// Set while the time scale is not 1. The first normal-speed tick afterwards checks how far
        /// the mirror drifted.
        /// </summary>
        private bool wasScaledLastTick;
        /// <summary>
        /// Last level announced by exchange or restamped after levelling off. At entry it is the
        /// mirror altitude rounded to the nearest thousand feet.
        /// </summary>
        private int lastSpokenLevelFt;
        /// <summary>
        /// Latches once the current climb or descent has been handled, so one sustained trend
        /// causes at most one exchange decision. It clears only after the track is level again.
        /// </summary>
        private bool trendEpisodeActive;
        /// <summary>
        /// The divergence exit threshold grows with fix age: 8 nm plus 0.15 nm per second of age
        /// beyond 20 s. For example, a 40 s old fix gives 8 + 20 × 0.15 = 11 nm.
        /// </summary>
        private const float kDivergenceExitNm = 8f;
        private const float kDivergenceExitAfterSec = 45f;
        private const float kDivergenceAgeGraceNmPerSec = 0.15f;
        private const float kDivergenceAgeGraceFromSec = 20f;
        /// <summary>
        /// A reanchor needs at least 25 nm of drift and a fix no older than 90 s. It is limited to
        /// once per 300 s per aircraft and once per 15 s across all aircraft.
        /// </summary>
        private const float kReanchorMinDivergenceNm = 25f;
        private const float kReanchorPerAircraftCooldownSec = 300f;
        private const float kReanchorGlobalMinIntervalSec = 15f;
        private const float kReanchorMaxFixAgeSec = 90f;
        /// <summary>
        /// Receive time of the last fix the spline was synced to. Starting at -1 makes the first
        /// fix sync.
        /// </summary>
        private float lastSyncedFixRealtime = -1f;
        /// <summary>
        /// Realtime when the error first exceeded the divergence threshold, or -1 while it is
        /// within bounds.
        /// </summary>
        private float highErrSinceRealtime = -1f;
        /// <summary>
        /// Set just before pushing a substate. OnExit logs it and maps it with ShortExitCause; an
        /// empty value is logged as external.
        /// </summary>
        private string exitReason = "";
        /// <summary>
        /// Starting far in the past means the first exchange is not blocked by the 120 s minimum
        /// interval.
        /// </summary>
        private float lastExchangeRealtime = -999f;
        /// <summary>
        /// Realtime since which the live track has been level, or -1 while it is not level.
        /// </summary>
        private float levelSinceRealtime = -1f;
        /// <summary>
        /// Whether cruise had been confirmed when the track last stopped being level, so a climb
        /// that begins from cruise still qualifies once the track is no longer level.
        /// </summary>
        private bool cruiseHeldWhenLevelLeft;

        /// <summary>
        /// Shared by every aircraft; it enforces the global 15 s spacing between reanchors.
        /// </summary>
        private static float s_lastReanchorRealtime = -999f;

        public LiveFollowCruiseState(IStateMachine parent, TrafficLogicController logicController) : base(logicController)
        {
            this.parent = parent;
        }

        /// <summary>
        /// Applies only when ReturnDestAirport gives null. Then the latest fix altitude is compared
        /// against the fixed 4000 ft floor.
        /// </summary>
        private static bool MirrorBelowUnknownFieldFloor(Aircraft aircraft, AircraftData ad)
        {
            if (aircraft.ReturnDestAirport() != null)
            {
                return false;
            }

            return ad.LiveFixLatest.altitudeFeet < kEnrouteFollowAbsoluteFloorFt;
        }

        /// <summary>
        /// Needs two valid fixes that are both at or below -500 fpm, so a single descending sample
        /// does not count. A null aircraft returns false.
        /// </summary>
        public static bool LiveTrackIsDescending(Aircraft aircraft)
        {
            AircraftData ad = aircraft?.AircraftData;
            if (ad == null || !ad.HasLiveFix || !ad.LiveFixPrevious.IsValid)
            {
                return false;
            }
            return ad.LiveFixLatest.verticalRateFpm <= -kFollowLevelVsFpm
                && ad.LiveFixPrevious.verticalRateFpm <= -kFollowLevelVsFpm;
        }

        /// <summary>
        /// True only while the aircraft is in live follow and its traffic destination is not the
        /// player airport.
        /// </summary>
        public static bool LiveFollowOwnsDescentTiming(Aircraft aircraft)
        {
            if (aircraft?.AircraftData == null)
            {
                return false;
            }

            return aircraft.AircraftStateFlags.isLiveFollow && !aircraft.AircraftData.TrafficDestinationIsPlayerAirport;
        }

        /// <summary>
        /// True only when the aircraft's current logic state is a StateMachineStateBase whose
        /// active substate is CruiseFlightState.
        /// </summary>
        private static bool IsEstablishedInSyntheticCruise(Aircraft aircraft)
        {
            StateMachineStateBase flight = aircraft.AILogicController?.CurrentLogicState as StateMachineStateBase;
            if (flight == null)
            {
                return false;
            }
            return flight.currentSubstate is CruiseFlightState;
        }

        /// <summary>
        /// Like IsEstablishedInSyntheticCruise, but it also accepts DescendFlightState, so
        /// departures may enter follow once their synthetic climb has ended.
        /// </summary>
        private static bool IsPastSyntheticClimb(Aircraft aircraft)
        {
            StateMachineStateBase flight = aircraft.AILogicController?.CurrentLogicState as StateMachineStateBase;
            if (flight == null) return false;
            TrafficLogicStateBase sub = flight.currentSubstate;
            return sub is CruiseFlightState || sub is DescendFlightState;
        }

        /// <summary>
        /// Every gate must pass, checked in this order: feature enabled, normal time scale,
        /// airborne, phase ownership, a live flight id, not going around, a fresh fix pair, level
        /// flight for arrivals, then capture distance and altitude.
        /// </summary>
        public static bool ShouldEnter(Aircraft aircraft)
        {
            if (aircraft.CommonData?.VersionMaster?.BuildVersion?.EnableLiveFollow != true)
            {
                return false;
            }

            // Entry is refused at any other time scale. OnTick only dead-reckons while scaled and
            // rechecks the drift when normal speed resumes.
            if (Time.timeScale != 1f)
            {
                return false;
            }

            AircraftData ad = aircraft.AircraftData;
            if (ad.IsOnGround)
            {
                return false;
            }

            // Player-destination traffic enters only while more than 250 nm out. An unknown
            // distance (negative) also refuses entry. For example, 260 nm passes and 250 nm fails.
            if (TaltarexOwnsArrivalPhase(ad))
            {
                float distNm = aircraft.DistanceToDestinationNm();
                if (distNm < 0f || distNm <= kPlayerArrivalEntryMinNm)
                {
                    return false;
                }
            }
            else if (TaltarexOwnsDeparturePhase(ad))
            {
                // Departures from the player airport must first leave the synthetic climb.
                if (!IsPastSyntheticClimb(aircraft))
                {
                    return false;
                }
            }

            if (string.IsNullOrEmpty(aircraft.FlightPlan?.liveFlightId))
            {
                return false;
            }

            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (flags.isGoingAround)
            {
                return false;
            }
            // An arrival that already holds a descent instruction stays synthetic.
            if (TaltarexOwnsArrivalPhase(ad) && flags.hasDescentInstruction)
            {
                return false;
            }

            // Both fixes are needed because the later checks and the level test read the previous
            // fix too. The latest fix must be at most 90 s old.
            if (!ad.HasLiveFix || !ad.LiveFixPrevious.IsValid || ad.LiveFixAgeSeconds > kMaxFixAgeToEnterSec)
            {
                return false;
            }

            // Arrivals must be flying level on both fixes, unlike other traffic.
            if (TaltarexOwnsArrivalPhase(ad))
            {
                if (Mathf.Abs(ad.LiveFixLatest.verticalRateFpm) > kEnterLevelVsFpm)
                {
                    return false;
                }
                if (Mathf.Abs(ad.LiveFixPrevious.verticalRateFpm) > kEnterLevelVsFpm)
                {
                    return false;
                }
            }

            // Distance is measured from the current pose to where the latest fix predicts the
            // aircraft is now, not to the raw fix.
            float enterDistNm = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, PredictedLiveCoord(ad));
            bool hiddenFromPlayer = IsHiddenFromPlayer(aircraft, ad);
            // Example: a hidden aircraft that left for "feed range" 200 s ago may rejoin from 20
            // nm. A visible one is limited to 15 nm.
            float distThresholdNm = hiddenFromPlayer && IsRecentRecoverableExit(flags) ? kReacquireMaxNm : kCaptureMaxNm;
            if (enterDistNm > distThresholdNm)
            {
                return false;
            }
            // Hidden aircraft may differ by up to 20000 ft, visible ones by 1000 ft. Example:
            // 35000 ft against a predicted 33500 ft (1500 ft apart) passes only when hidden.
            float altDiv = Mathf.Abs(ad.Altitude - PredictedLiveAltitudeFeet(ad));
            float altTolFt = hiddenFromPlayer ? kCaptureMaxAltDivHiddenFt : kCaptureMaxAltDivVisibleFt;
            return altDiv <= altTolFt;
        }

        /// <summary>
        /// Exit time must be positive and at most 600 s ago. The accepted causes are the strings
        /// ShortExitCause produces for feedLoss and divergence exits.
        /// </summary>
        private static bool IsRecentRecoverableExit(AircraftStateFlags flags)
        {
            if (flags.liveFollowExitRealtime <= 0f)
            {
                return false;
            }
            if (Time.realtimeSinceStartup - flags.liveFollowExitRealtime > kReacquireWindowSec)
            {
                return false;
            }
            return flags.liveFollowExitCause == "feed range" || flags.liveFollowExitCause == "feed jump";
        }

        /// <summary>
        /// Running total of successful reanchors across all aircraft, shown in the reanchor log
        /// line.
        /// </summary>
        public static int ReanchorCount { get; private set; }

        /// <summary>
        /// Moves a hidden, non-following aircraft onto the predicted live position when it has
        /// drifted 25 nm or more, leaving it inside ShouldEnter's capture distance. Every guard
        /// returns false without side effects. Timestamps and the counter change only on the
        /// success path.
        /// </summary>
        public static bool TryReanchorForCapture(Aircraft aircraft)
        {
            if (aircraft == null) { return false; }
            if (aircraft.CommonData?.VersionMaster?.BuildVersion?.EnableLiveFollow != true) { return false; }
            if (Time.timeScale != 1f) { return false; }
            // Global spacing check against every aircraft's last reanchor, before any per-aircraft
            // checks.
            if (Time.realtimeSinceStartup - s_lastReanchorRealtime < kReanchorGlobalMinIntervalSec) { return false; }

            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (flags.isLiveFollow) { return false; }
            if (flags.liveReanchorRealtime > 0f && Time.realtimeSinceStartup - flags.liveReanchorRealtime < kReanchorPerAircraftCooldownSec) { return false; }
            if (flags.hasDescentInstruction || flags.isGoingAround) { return false; }

            AircraftData ad = aircraft.AircraftData;
            if (ad.IsOnGround) { return false; }
            if (string.IsNullOrEmpty(aircraft.FlightPlan?.liveFlightId)) { return false; }
            // Arrivals to the player airport are never reanchored. Departures from it qualify only
            // once in synthetic cruise, which is stricter than ShouldEnter, where descent also
            // counts.
            if (TaltarexOwnsArrivalPhase(ad)) { return false; }
            if (TaltarexOwnsDeparturePhase(ad) && !IsEstablishedInSyntheticCruise(aircraft)) { return false; }

            // Requires the aircraft to be out of the player's range as IsHiddenFromPlayer judges
            // it, so the position jump happens there.
            if (!IsHiddenFromPlayer(aircraft, ad)) { return false; }
            if (!ad.HasLiveFix || !ad.LiveFixPrevious.IsValid) { return false; }
            if (ad.LiveFixAgeSeconds > kReanchorMaxFixAgeSec) { return false; }

            WorldCoordinate liveCoord = PredictedLiveCoord(ad);
            float driftNm = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, liveCoord);
            if (driftNm < kReanchorMinDivergenceNm) { return false; }
            // Skips while a spline regeneration is requested or in progress.
            if (flags.splineRegnerating || flags.forceSplineRegeneration) { return false; }

            TrafficLogicController controller = aircraft.AILogicController;
            TrafficFlightState ta = controller?.CurrentLogicState as TrafficFlightState;
            if (ta == null) { return false; }

            AIAircraftManager trafficManager = ad.TrafficManager;
            if (trafficManager == null) { return false; }

            LiveFix fix = ad.LiveFixLatest;
            // Falls back to the current altitude when the fix reports zero or less.
            int altTarget = fix.altitudeFeet > 0 ? fix.altitudeFeet : (int)ad.Altitude;
            // The route is re-anchored first, then the aircraft is placed on it, then the spline
            // rebuild is requested.
            trafficManager.ReanchorLiveRouteToPosition(aircraft, liveCoord, fix.headingDegrees, altTarget);
            FlightController.PositionAircraftAtWorldCoord(aircraft, controller.FlightSpline, liveCoord, altTarget, fix.headingDegrees, false);

            ta.RequestImmediateSplineRebuild();
            s_lastReanchorRealtime = Time.realtimeSinceStartup;
            flags.liveReanchorRealtime = Time.realtimeSinceStartup;
            ReanchorCount++;
            EventLogger.Log(string.Format(
                "[LiveReanchor] {0} re-anchored | drift={1:F0}nm | alt={2} | fixAge={3:F0}s | total={4}",
                aircraft.FlightPlan.planCallsign, driftNm, altTarget, ad.LiveFixAgeSeconds, ReanchorCount), false);
            return true;
        }

        /// <summary>
        /// True when the traffic departs from the player airport.
        /// </summary>
        private static bool TaltarexOwnsDeparturePhase(AircraftData ad)
        {
            return ad.TrafficDepartureIsPlayerAirport;
        }

        /// <summary>
        /// True when the traffic is bound for the player airport.
        /// </summary>
        private static bool TaltarexOwnsArrivalPhase(AircraftData ad)
        {
            return ad.TrafficDestinationIsPlayerAirport;
        }

        /// <summary>
        /// AGL is the fix altitude minus field elevation, and it must be 100 ft or less within 5 nm
        /// of the destination. Example: fix 600 ft, field 520 ft gives 80 ft AGL, which passes.
        /// Distance uses the mirrored aircraft position, not the fix.
        /// </summary>
        private bool TryCompleteEnrouteFollowAtTouchdown(Aircraft aircraft, AircraftData ad)
        {
            Airport destAirport = aircraft.ReturnDestAirport();
            if (destAirport == null)
            {
                return false;
            }

            int fixAltFt = ad.LiveFixLatest.altitudeFeet;
            float fieldElevFt = destAirport.elevationFeet;
            float aglFt = fixAltFt - fieldElevFt;

            if (aglFt > kTouchdownAglFt)
            {
                return false;
            }

            float distToDestNm = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, destAirport.WorldCoord);
            if (distToDestNm > kTouchdownMaxDistNm)
            {
                return false;
            }

            CompleteFollowAtDestination(aircraft, destAirport, $"touchdown | fixAlt={fixAltFt} | fieldElev={fieldElevFt:F0} | agl={aglFt:F0}ft | dist={distToDestNm:F1}nm");
            return true;
        }

        /// <summary>
        /// Silence threshold is the feed interval × 1.5; for example, a 20 s interval gives 30 s.
        /// The method rejects a last fix that was climbing, more than 3000 ft AGL, or more than 8
        /// nm out.
        /// </summary>
        private bool TryCompleteFollowOnFeedSilence(Aircraft aircraft, AircraftData ad)
        {
            Airport destAirport = aircraft.ReturnDestAirport();
            if (destAirport == null)
            {
                return false;
            }

            float ageSec = ad.LiveFixAgeSeconds;
            float silenceThresholdSec = Navigraph.NavigraphTrafficFeed.CurrentIntervalSeconds * kFeedSilenceIntervalMultiple;
            if (ageSec < silenceThresholdSec)
            {
                return false;
            }

            LiveFix lastFix = ad.LiveFixLatest;
            int fixAltFt = lastFix.altitudeFeet;
            float fieldElevFt = destAirport.elevationFeet;
            float aglFt = fixAltFt - fieldElevFt;

            if (lastFix.verticalRateFpm > 0f)
            {
                return false;
            }
            if (aglFt > kFeedSilenceMaxAglFt)
            {
                return false;
            }

            float distToDestNm = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, destAirport.WorldCoord);
            if (distToDestNm > kFeedSilenceMaxDistNm)
            {
                return false;
            }

            CompleteFollowAtDestination(aircraft, destAirport,
                $"feed silent {ageSec:F0}s>{silenceThresholdSec:F0}s | lastFixAgl={aglFt:F0}ft | vs={lastFix.verticalRateFpm} | dist={distToDestNm:F1}nm");
            return true;
        }

        /// <summary>
        /// Logs the completion detail and then removes the aircraft. Callers return immediately
        /// afterwards.
        /// </summary>
        private void CompleteFollowAtDestination(Aircraft aircraft, Airport destAirport, string detail)
        {
            EventLogger.Log("[LiveFollow] " + aircraft.FlightPlan.planCallsign + " follow complete at " + destAirport.icaoId + " | " + detail, true);
            aircraft.Remove(false);
        }

        /// <summary>
        /// Keeps active arrival runways within 12° of the fix heading with the aircraft before the
        /// threshold. The assigned runway wins as soon as it qualifies; otherwise the smallest
        /// cross-track distance wins. Output is null on false.
        /// </summary>
        private static bool TryResolveApproachRunway(Aircraft aircraft, Airport destAirport, out string runwayId)
        {
            runwayId = null;
            if (destAirport?.runways == null)
            {
                return false;
            }

            WorldCoordinate aircraftCoord = aircraft.WorldPosition.worldCoord;
            float headingDeg = aircraft.AircraftData.LiveFixLatest.headingDegrees;
            string assignedRunway = aircraft.FlightPlan.planDestRunway;

            string bestId = null;
            float bestCrossTrackNm = float.MaxValue;

            foreach (RunwayDetails candidate in destAirport.runways)
            {
                if (!candidate.isActiveArrival)
                {
                    continue;
                }

                WorldCoordinate threshold = new WorldCoordinate(candidate.latitudeStart, candidate.longitudeStart);
                WorldCoordinate end = new WorldCoordinate(candidate.latitudeEnd, candidate.longitudeEnd);

                float runwayHeadingDeg = TransformUtilities.WorldCoordBearingBetween(threshold, end);
                if (Mathf.Abs(Mathf.DeltaAngle(headingDeg, runwayHeadingDeg)) > kRunwayAlignMaxDeg)
                {
                    continue;
                }

                float distToThresholdNm = TransformUtilities.WorldCoordDistanceMilesFloat(threshold, aircraftCoord);
                // Example: runway heading 090 with the aircraft 5 nm west of the threshold.
                // Bearing from the threshold is 270, delta 180, so along-track is -5 nm (before
                // the threshold) and cross-track is 0.
                float bearingErrRad = Mathf.DeltaAngle(runwayHeadingDeg, TransformUtilities.WorldCoordBearingBetween(threshold, aircraftCoord)) * Mathf.Deg2Rad;
                float alongTrackNm = distToThresholdNm * Mathf.Cos(bearingErrRad);

                // Zero or positive along-track means the aircraft is abeam or past the threshold,
                // so that runway is skipped.
                if (alongTrackNm >= 0f)
                {
                    continue;
                }

                if (candidate.runwayIdentifier == assignedRunway)
                {
                    runwayId = assignedRunway;
                    return true;
                }

                float crossTrackNm = Mathf.Abs(distToThresholdNm * Mathf.Sin(bearingErrRad));
                if (crossTrackNm < bestCrossTrackNm)
                {
                    bestCrossTrackNm = crossTrackNm;
                    bestId = candidate.runwayIdentifier;
                }
            }

            if (bestId == null)
            {
                return false;
            }

            runwayId = bestId;
            return true;
        }

        /// <summary>
        /// Hands control to the landing substate when within 3000 ft AGL and 12 nm of the
        /// destination with an aligned runway. A failed plan regeneration backs off 30 s and leaves
        /// following active.
        /// </summary>
        private bool TryHandOverToLanding(Aircraft aircraft, AircraftData ad)
        {
            if (aircraft.AircraftStateFlags.isGoingAround)
            {
                return false;
            }

            if (handoverRetryRealtime > Time.realtimeSinceStartup)
            {
                return false;
            }

            Airport destAirport = aircraft.ReturnDestAirport();
            if (destAirport == null)
            {
                return false;
            }

            int fixAltFt = ad.LiveFixLatest.altitudeFeet;
            float fieldElevFt = destAirport.elevationFeet;
            float aglFt = fixAltFt - fieldElevFt;

            if (aglFt > kHandoverMaxAglFt)
            {
                return false;
            }

            float distToDestNm = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, destAirport.WorldCoord);
            if (distToDestNm > kHandoverMaxDistNm)
            {
                return false;
            }

            if (!TryResolveApproachRunway(aircraft, destAirport, out string resolvedRunway))
            {
                return false;
            }

            // The resolved runway must also exist in runwaysById before the plan is touched.
            if (destAirport.runwaysById == null || !destAirport.runwaysById.ContainsKey(resolvedRunway))
            {
                return false;
            }

            // The runway is written before regeneration and restored on failure, so a declined
            // handover leaves the plan's runway as it was.
            string priorRunway = aircraft.FlightPlan.planDestRunway;
            aircraft.FlightPlan.planDestRunway = resolvedRunway;
            CommonData cd = logicController.CommonData;
            if (!Singleton<FlightPlanningUtilities>.main.RegenerateDestinationPlan(destAirport, aircraft, cd))
            {
                aircraft.FlightPlan.planDestRunway = priorRunway;
                handoverRetryRealtime = Time.realtimeSinceStartup + kHandoverRetrySec;
                if (!handoverDeclineLogged)
                {
                    handoverDeclineLogged = true;
                    EventLogger.Log($"[LiveFollow] {aircraft.FlightPlan.planCallsign} landing handover DECLINED at {destAirport.icaoId} | could not regenerate plan for {resolvedRunway} | agl={aglFt:F0}ft dist={distToDestNm:F1}nm | falling back to follow-to-removal (further declines this approach not logged)", true);
                }
                return false;
            }

            EventLogger.Log($"[LiveFollow] {aircraft.FlightPlan.planCallsign} landing handover at {destAirport.icaoId} | rwy={resolvedRunway}{(resolvedRunway == priorRunway ? " (kept TALTAREX)" : " (OVERRODE TALTAREX " + priorRunway + ")")} | agl={aglFt:F0}ft dist={distToDestNm:F1}nm track={ad.LiveFixLatest.headingDegrees:F0}", true);
            // Set before the push so OnExit skips its generic log; the handover line above already
            // records the exit.
            exitReason = "landingHandover(" + resolvedRunway + ")";
            parent.PushSubstate<LandFlightState>();
            return true;
        }

        /// <summary>
        /// Near the destination (within 30 nm) the floor is the field elevation. Otherwise negative
        /// infinity, so floor comparisons never clamp.
        /// </summary>
        private static float MirrorAltitudeFloorFeet(Aircraft aircraft)
        {
            Airport destAirport = aircraft.ReturnDestAirport();
            if (destAirport == null)
            {
                return float.NegativeInfinity;
            }

            if (TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, destAirport.WorldCoord)
                > kFieldFloorRangeNm)
            {
                return float.NegativeInfinity;
            }

            return destAirport.elevationFeet;
        }

        /// <summary>
        /// Never hidden when the aircraft is in the sim or there is no player data. The horizon is
        /// 105 nm with the player above 19200 ft, else 55 nm. The non-negative check discards
        /// DistanceToPlayerNm's -1 result.
        /// </summary>
        private static bool IsHiddenFromPlayer(Aircraft aircraft, AircraftData ad)
        {
            if (ad.InSim)
            {
                return false;
            }
            PlayerData players = aircraft.CommonData?.PlayerData;
            if (players == null)
            {
                return false;
            }
            float horizonNm = players.altitude > 19200f ? 105f : 55f;
            float distNm = DistanceToPlayerNm(aircraft);
            return distNm >= 0f && distNm > horizonNm;
        }

        /// <summary>
        /// Returns -1 when no player data exists.
        /// </summary>
        private static float DistanceToPlayerNm(Aircraft aircraft)
        {
            PlayerData players = aircraft.CommonData?.PlayerData;
            if (players == null)
            {
                return -1f;
            }
            return TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, players.PlayerWorldCoord);
        }

        /// <summary>
        /// The flight phase is set first. On failure the aircraft is removed and no follow state is
        /// initialised. The mirror starts from the current pose, so entry causes no visible jump.
        /// </summary>
        public override void OnEnter()
        {
            if (!FlightPlanningUtilities.SetFlightPhase(aircraft, 1, logicController.CommonData))
            {
                EventLogger.Log("[Traffic] Aircraft " + aircraft.name + " was unable to set their flight state. Removing aircraft.", true);
                aircraft.Remove(true);
                return;
            }

            AircraftData ad = aircraft.AircraftData;
            mirrorCoord = aircraft.WorldPosition.worldCoord;
            handoverRetryRealtime = 0f;
            handoverDeclineLogged = false;
            mirrorAltFt = ad.Altitude;
            mirrorTrackDeg = ad.HeadingTrue;
            // Uses the aircraft's own ground speed when above 50 kt, otherwise the fix's.
            mirrorGsKts = ad.GroundSpeedKnots > 50 ? ad.GroundSpeedKnots : ad.LiveFixLatest.groundSpeedKnots;
            maxMirrorAltFt = mirrorAltFt;
            lastSyncedFixRealtime = -1f;
            highErrSinceRealtime = -1f;
            wasScaledLastTick = false;
            exitReason = "";
            // Example: 34600 ft rounds to 35000 ft.
            lastSpokenLevelFt = Mathf.RoundToInt(mirrorAltFt / 1000f) * 1000;
            trendEpisodeActive = false;
            // If the track is already level, cruise timing starts now.
            levelSinceRealtime = IsLiveTrackLevel(ad) ? Time.realtimeSinceStartup : -1f;
            cruiseHeldWhenLevelLeft = false;
            // Read by LiveFollowOwnsDescentTiming, TryReanchorForCapture and TryBreakFollowForAtc.
            aircraft.AircraftStateFlags.isLiveFollow = true;

            float divNm = TransformUtilities.WorldCoordDistanceMilesFloat(mirrorCoord, PredictedLiveCoord(ad));
            EventLogger.Log(string.Format(
                "[LiveFollow] {0} entered follow | div={1:F1}nm | fixAge={2:F0}s | alt={3:F0}",
                aircraft.FlightPlan.planCallsign, divNm, ad.LiveFixAgeSeconds, mirrorAltFt), false);

            // TrySubmitLevelExchange needs a tuned controller, so a Center controller is tuned if
            // none is.
            if (aircraft.TunedControllerAI == null)
            {
                logicController.TryTuneController(Frequency.Center);
            }
        }

        /// <summary>
        /// Clears follow, stamps exit time and short cause for IsRecentRecoverableExit, and forces
        /// a spline rebuild from the mirrored position.
        /// </summary>
        public override void OnExit()
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            flags.isLiveFollow = false;
            flags.liveFollowExitRealtime = Time.realtimeSinceStartup;
            flags.liveFollowExitCause = ShortExitCause(exitReason);
            flags.forceSplineRegeneration = true;

            if (logicController.VelocityController != null)
            {
                // Airspeed is the ground speed minus the differential, at least 120 kt, converted
                // to m/s. Example: 480 − 30 = 450 kt ≈ 231.5 m/s.
                float airspeedKts = Mathf.Max(120f, mirrorGsKts - aircraft.AircraftData.GroundSpeedDifferentialKnots);
                logicController.VelocityController.SetVelocity(airspeedKts * 0.5144444f, 0.1f, 40, 70, true);
            }

            if (string.IsNullOrEmpty(exitReason) || !exitReason.StartsWith("landingHandover"))
            {
                EventLogger.Log(string.Format(
                    "[LiveFollow] {0} exited follow | reason={1} | alt={2:F0}",
                    aircraft.FlightPlan.planCallsign, string.IsNullOrEmpty(exitReason) ? "external" : exitReason, mirrorAltFt), true);
            }
        }

        /// <summary>
        /// Order matters: time-scale handling, then exits (boundary, feed loss, phase-specific,
        /// descent, divergence), then steering, altitude, level tracking, pose write and spline
        /// sync. Each exit returns at once so no later step runs on a superseded state.
        /// </summary>
        public override void OnTick()
        {
            AircraftData ad = aircraft.AircraftData;
            float dt = Time.deltaTime;
            // A zero delta (paused) does nothing, which also keeps the vertical speed in WritePose
            // from dividing by zero.
            if (dt <= 0f)
            {
                return;
            }

            bool scaled = Time.timeScale != 1f;
            // On the first normal-speed tick after scaling, drift that grew beyond 15 nm while
            // dead-reckoning ends the follow.
            if (!scaled && wasScaledLastTick)
            {
                wasScaledLastTick = false;
                float rejoinErrNm = TransformUtilities.WorldCoordDistanceMilesFloat(mirrorCoord, PredictedLiveCoord(ad));
                if (rejoinErrNm > kCaptureMaxNm)
                {
                    ExitToSynthetic(string.Format("1xRejoinDivergence({0:F1}nm)", rejoinErrNm));
                    return;
                }
            }

            // While scaled, the mirror only dead-reckons on its last track and speed; no exits,
            // steering or altitude changes.
            if (scaled)
            {
                wasScaledLastTick = true;
                AdvanceMirror(dt);
                WritePose(dt);
                return;
            }

            if (ad.TrafficDestinationIsPlayerAirport)
            {
                float destNm = aircraft.DistanceToDestinationNm();
                if (destNm >= 0f && destNm <= kPlayerArrivalExitNm)
                {
                    ExitToSynthetic(string.Format("playerArrivalBoundary({0:F0}nm)", destNm));
                    return;
                }
            }

            // A fix older than the feed's grace period ends the follow.
            float fixAge = ad.LiveFixAgeSeconds;
            float graceSec = Navigraph.NavigraphTrafficFeed.FeedGraceSeconds;
            if (fixAge > graceSec)
            {
                ExitToSynthetic(string.Format("feedLoss({0:F0}s>{1:F0}s)", fixAge, graceSec));
                return;
            }

            // Non-player destinations try, in order: landing handover, touchdown removal, silence
            // removal, then the low-altitude exit. The first that acts ends the tick.
            if (!TaltarexOwnsArrivalPhase(ad))
            {
                if (TryHandOverToLanding(aircraft, ad))
                {
                    return;
                }
                if (TryCompleteEnrouteFollowAtTouchdown(aircraft, ad))
                {
                    return;
                }
                if (TryCompleteFollowOnFeedSilence(aircraft, ad))
                {
                    return;
                }
                if (MirrorBelowUnknownFieldFloor(aircraft, ad))
                {
                    ExitToSynthetic(string.Format("enrouteFollowFloor(alt={0}, destFieldUnknown)", ad.LiveFixLatest.altitudeFeet));
                    return;
                }
            }
            else
            {
                // Player-destination traffic leaves for descent once its current waypoint is a
                // STAR or approach point, or lies outside the flight plan and is not a departure
                // vector. The invalid waypoint is ignored.
                Waypoint current = aircraft.WaypointPath.CurrentWaypoint;
                if (!current.Equals(Waypoint.invalidWaypoint)
                    && (current.isStar || current.isApproach || (!current.isInFlightPlan && !current.isDepartureVector)))
                {
                    exitReason = "waypointDescentGeometry";
                    parent.PushSubstate<DescendFlightState>();
                    return;
                }
            }

            bool descending = ad.LiveFixLatest.verticalRateFpm <= -kDescentVsFpm && ad.LiveFixPrevious.verticalRateFpm <= -kDescentVsFpm;
            // Applies only to player-destination traffic, descending on two fixes at 500 fpm or
            // more, with the live altitude more than 1000 ft below the highest mirror altitude.
            // Within 250 nm it hands back to descent. Beyond that, or at an unknown distance,
            // below 15000 ft it exits to cruise; otherwise following continues.
            if (TaltarexOwnsArrivalPhase(ad) && descending && ad.LiveFixLatest.altitudeFeet < maxMirrorAltFt - kDescentBelowCruiseFt)
            {
                float distToDestNm = aircraft.DistanceToDestinationNm();
                bool distKnown = distToDestNm >= 0f;
                if (distKnown && distToDestNm <= kDescentMaxDistToDestNm)
                {
                    exitReason = string.Format("descentHandback(vs={0} dist={1:F0}nm)", ad.LiveFixLatest.verticalRateFpm, distToDestNm);
                    parent.PushSubstate<DescendFlightState>();
                    return;
                }
                if (ad.LiveFixLatest.altitudeFeet < kUnexpectedDescentFloorFt)
                {
                    ExitToSynthetic(string.Format("unexpectedLowDescent(alt={0} dist={1}nm)",
                        ad.LiveFixLatest.altitudeFeet, distKnown ? distToDestNm.ToString("F0") : "?"));
                    return;
                }
            }

            WorldCoordinate liveCoord = PredictedLiveCoord(ad);
            float errNm = TransformUtilities.WorldCoordDistanceMilesFloat(mirrorCoord, liveCoord);
            // Example: fix age 30 s gives exitNm 8 + 10 × 0.15 = 9.5 nm. exitAfterSec is at least
            // 45 s, or 1.5 feed intervals if that is longer.
            float exitNm = kDivergenceExitNm + Mathf.Max(0f, fixAge - kDivergenceAgeGraceFromSec) * kDivergenceAgeGraceNmPerSec;
            float exitAfterSec = Mathf.Max(kDivergenceExitAfterSec, Navigraph.NavigraphTrafficFeed.CurrentIntervalSeconds * kFeedSilenceIntervalMultiple);
            // The first over-threshold tick only starts the timer. The exit fires once the error
            // has stayed high longer than exitAfterSec, and any in-bounds tick resets it.
            if (errNm > exitNm)
            {
                if (highErrSinceRealtime < 0f)
                {
                    highErrSinceRealtime = Time.realtimeSinceStartup;
                }
                else if (Time.realtimeSinceStartup - highErrSinceRealtime > exitAfterSec)
                {
                    ExitToSynthetic(string.Format("divergence({0:F1}nm>{1:F1}nm for {2:F0}s)", errNm, exitNm, exitAfterSec));
                    return;
                }
            }
            else
            {
                highErrSinceRealtime = -1f;
            }

            // A hidden aircraft more than 5 nm off snaps straight to the live prediction, adopting
            // the fix's heading and speed.
            if (errNm > kSnapWhenInvisibleNm && IsHiddenFromPlayer(aircraft, ad))
            {
                mirrorCoord = liveCoord;
                mirrorTrackDeg = ad.LiveFixLatest.headingDegrees;
                mirrorGsKts = ad.LiveFixLatest.groundSpeedKnots;
            }
            else
            {
                float bearingToLive = TransformUtilities.WorldCoordBearingBetween(mirrorCoord, liveCoord);
                // Pursuit weight is error/3 nm clamped to 0–1. At 0 nm the mirror holds the fix
                // heading; at 3 nm or more it heads straight for the live point; at 1.5 nm it aims
                // halfway between. Turn rate is limited to 3°/s.
                float pursuitWeight = Mathf.Clamp01(errNm / kDirectPursuitErrNm);
                float desiredTrack = Mathf.LerpAngle(ad.LiveFixLatest.headingDegrees, bearingToLive, pursuitWeight);
                mirrorTrackDeg = Mathf.MoveTowardsAngle(mirrorTrackDeg, desiredTrack, kMaxTurnRateDegPerSec * dt);
                // Bias is the cosine of the angle off the bearing to the live point, × error/3,
                // clamped to ±1 and then × 10%. Example: fix 450 kt, live point 1.5 nm dead ahead
                // gives +5%, a target of 472.5 kt, approached at 15 kt per second.
                float speedBias = Mathf.Clamp(Mathf.Cos(Mathf.DeltaAngle(mirrorTrackDeg, bearingToLive) * Mathf.Deg2Rad) * errNm / kDirectPursuitErrNm, -1f, 1f) * kMaxSpeedBias;
                float targetGsKts = Mathf.Max(60f, ad.LiveFixLatest.groundSpeedKnots * (1f + speedBias));
                mirrorGsKts = Mathf.MoveTowards(mirrorGsKts, targetGsKts, 15f * dt);
            }

            // Steering is applied before advancing, so this tick already moves on the new track
            // and speed.
            AdvanceMirror(dt);

            // The predicted altitude is floored at field elevation near the destination.
            float targetAltFt = PredictedLiveAltitudeFeet(ad);
            float floorFt = MirrorAltitudeFloorFeet(aircraft);
            if (targetAltFt < floorFt)
            {
                targetAltFt = floorFt;
            }
            // A hidden aircraft more than 1000 ft off snaps. Otherwise the rate is limited to 3500
            // fpm, about 58 ft per second.
            if (Mathf.Abs(mirrorAltFt - targetAltFt) > kSnapAltWhenInvisibleFt && IsHiddenFromPlayer(aircraft, ad))
            {
                mirrorAltFt = targetAltFt;
            }
            else
            {
                mirrorAltFt = Mathf.MoveTowards(mirrorAltFt, targetAltFt, kMaxVsFpm / 60f * dt);
            }
            // Clamped again because the snap or rate-limited move may land below the floor.
            if (mirrorAltFt < floorFt)
            {
                mirrorAltFt = floorFt;
            }
            if (mirrorAltFt > maxMirrorAltFt)
            {
                maxMirrorAltFt = mirrorAltFt;
            }

            // Level tracking and any exchange run before the pose is written each tick.
            TryReflectCruiseLevelChange(ad);
            WritePose(dt);

            // Once per new fix, the spline parameter is reprojected from the mirrored transform so
            // the synthetic logic resumes where the aircraft is. While the spline is regenerating,
            // the sync waits, because the stored receive time is left unchanged.
            if (ad.LiveFixLatest.receivedRealtime != lastSyncedFixRealtime && !aircraft.AircraftStateFlags.splineRegnerating)
            {
                lastSyncedFixRealtime = ad.LiveFixLatest.receivedRealtime;
                FlightSpline spline = logicController.FlightSpline;
                if (spline != null && !spline.IsEmpty)
                {
                    spline.SetSplineTFromPosition(aircraft.AnchorCoord, aircraft.transform.position, out float _);
                }
            }
        }

        /// <summary>
        /// A trend needs both fixes at 500 fpm or more with the same sign. Each trend gets one
        /// decision: climbs from confirmed cruise request last level + 2000 ft, other trends just
        /// latch. When the track settles, the episode closes and the level may be restamped.
        /// </summary>
        private void TryReflectCruiseLevelChange(AircraftData ad)
        {
            LiveFix latest = ad.LiveFixLatest;
            LiveFix previous = ad.LiveFixPrevious;
            bool trending = Mathf.Abs(latest.verticalRateFpm) >= kExchangeVsFpm
                && Mathf.Abs(previous.verticalRateFpm) >= kExchangeVsFpm
                && Mathf.Sign(latest.verticalRateFpm) == Mathf.Sign(previous.verticalRateFpm);

            // Leaving level records whether cruise was confirmed at that moment, so a climb that
            // has just begun can still count as from cruise.
            if (IsLiveTrackLevel(ad))
            {
                if (levelSinceRealtime < 0f)
                {
                    levelSinceRealtime = Time.realtimeSinceStartup;
                    cruiseHeldWhenLevelLeft = false;
                }
            }
            else
            {
                if (levelSinceRealtime > 0f)
                {
                    cruiseHeldWhenLevelLeft = IsAtCruise;
                }
                levelSinceRealtime = -1f;
            }

            if (trending)
            {
                if (trendEpisodeActive)
                {
                    return;
                }
                bool climbing = latest.verticalRateFpm > 0;
                // The trend must exceed the last spoken level by more than 400 ft in its own
                // direction; otherwise the method waits and retries next tick.
                float deltaFt = latest.altitudeFeet - lastSpokenLevelFt;
                if (!(climbing ? deltaFt > kExchangeMinDeltaFt : deltaFt < -kExchangeMinDeltaFt))
                {
                    return;
                }
                // Descents, and climbs not from confirmed cruise, latch the episode without any
                // radio call.
                if (!climbing || !(IsAtCruise || cruiseHeldWhenLevelLeft))
                {
                    trendEpisodeActive = true;
                    return;
                }
                // Example: spoken level 35000 ft, climbing fix at 35600 ft. The 600 ft delta
                // exceeds 400, the target is 37000 ft, and the fix is still below it, so an
                // exchange is tried.
                int targetFt = lastSpokenLevelFt + 2000;
                if (latest.altitudeFeet >= targetFt)
                {
                    trendEpisodeActive = true;
                    return;
                }
                // If the 120 s interval has not passed or the submit fails, the episode stays open
                // and this is retried next tick.
                if (Time.realtimeSinceStartup - lastExchangeRealtime >= kExchangeMinIntervalSec && TrySubmitLevelExchange(targetFt))
                {
                    trendEpisodeActive = true;
                }
                return;
            }

            if (!trendEpisodeActive)
            {
                return;
            }
            // After the trend, both fixes must be back within ±300 fpm before the episode closes.
            if (Mathf.Abs(latest.verticalRateFpm) > kEnterLevelVsFpm || Mathf.Abs(previous.verticalRateFpm) > kEnterLevelVsFpm)
            {
                return;
            }

            int roundedLevelFt = Mathf.RoundToInt(latest.altitudeFeet / 1000f) * 1000;
            // Example: 36800 ft rounds to 37000 ft, which is within 300 ft, so 37000 ft is
            // restamped if it differs from the spoken level. At 36500 ft (500 ft off) the episode
            // closes without a restamp.
            bool nearLevel = Mathf.Abs(latest.altitudeFeet - roundedLevelFt) <= 300;
            trendEpisodeActive = false;
            if (!nearLevel)
            {
                return;
            }
            if (roundedLevelFt != lastSpokenLevelFt)
            {
                RestampEstablishedLevel(roundedLevelFt);
            }
        }

        /// <summary>
        /// Needs a valid previous fix; otherwise the track never counts as level.
        /// </summary>
        private static bool IsLiveTrackLevel(AircraftData ad)
        {
            if (!ad.HasLiveFix || !ad.LiveFixPrevious.IsValid)
            {
                return false;
            }
            return Mathf.Abs(ad.LiveFixLatest.verticalRateFpm) <= kEnterLevelVsFpm
                && Mathf.Abs(ad.LiveFixPrevious.verticalRateFpm) <= kEnterLevelVsFpm;
        }

        /// <summary>
        /// True only after 300 s of continuous level flight. Leaving level resets
        /// levelSinceRealtime to -1.
        /// </summary>
        private bool IsAtCruise
        {
            get
            {
                return levelSinceRealtime > 0f && Time.realtimeSinceStartup - levelSinceRealtime >= kCruiseConfirmSec;
            }
        }

        /// <summary>
        /// Updates the spoken level, assigned altitude and plan cruise level together without a
        /// radio call.
        /// </summary>
        private void RestampEstablishedLevel(int actualLevelFt)
        {
            lastSpokenLevelFt = actualLevelFt;
            aircraft.AircraftStateFlags.assignedAltitude = actualLevelFt;
            aircraft.FlightPlan.planCruiseLevelFeet = actualLevelFt.ToString();
        }

        /// <summary>
        /// Needs a tuned controller that is ready, not holding comms for the player, and not handed
        /// off. On success the target becomes the spoken level at once, so later deltas are
        /// measured from it.
        /// </summary>
        private bool TrySubmitLevelExchange(int targetFt)
        {
            ControllerAI controller = aircraft.TunedControllerAI;
            if (controller == null)
            {
                return false;
            }
            if (!controller.RadioCommsReady)
            {
                return false;
            }
            if (controller.HoldCommsForPlayer)
            {
                return false;
            }
            if (controller.ReturnAircraftHandedOff(aircraft))
            {
                return false;
            }

            LiveCruiseLevelChangeScript script = new LiveCruiseLevelChangeScript(aircraft, controller, targetFt, false);
            controller.SubmitTrafficCommunication(aircraft, script);
            lastSpokenLevelFt = targetFt;
            lastExchangeRealtime = Time.realtimeSinceStartup;

            LiveFix fix = aircraft.AircraftData.LiveFixLatest;
            string cruiseFor = levelSinceRealtime > 0f ? (Time.realtimeSinceStartup - levelSinceRealtime).ToString("F0") : "?";
            EventLogger.Log(string.Format(
                "[LiveFollow] {0} level exchange request -> {1}ft | fixAlt={2} vs={3} cruiseFor={4}s",
                aircraft.FlightPlan.planCallsign, targetFt, fix.altitudeFeet, fix.verticalRateFpm, cruiseFor), true);
            return true;
        }

        /// <summary>
        /// Dead-reckons the fix altitude by its vertical rate over its age. Example: 30000 ft at
        /// -1500 fpm, 20 s old, gives 29500 ft.
        /// </summary>
        private static float PredictedLiveAltitudeFeet(AircraftData ad)
        {
            LiveFix fix = ad.LiveFixLatest;
            return fix.altitudeFeet + fix.verticalRateFpm * (fix.AgeSeconds / 60f);
        }

        /// <summary>
        /// Projects the fix along its heading by ground speed in m/s × age. Example: 450 kt for 30
        /// s ≈ 6945 m.
        /// </summary>
        private static WorldCoordinate PredictedLiveCoord(AircraftData ad)
        {
            LiveFix fix = ad.LiveFixLatest;
            float distMeters = fix.groundSpeedKnots * 0.5144444f * fix.AgeSeconds;
            return TransformUtilities.WorldCoordProjectionByBearingMeters(fix.coord, fix.headingDegrees, distMeters);
        }

        /// <summary>
        /// The same projection as PredictedLiveCoord, applied to the mirror's track for one frame.
        /// </summary>
        private void AdvanceMirror(float dt)
        {
            float stepMeters = mirrorGsKts * 0.5144444f * dt;
            mirrorCoord = TransformUtilities.WorldCoordProjectionByBearingMeters(mirrorCoord, mirrorTrackDeg, stepMeters);
        }

        /// <summary>
        /// Writes the mirror onto the transform and the aircraft data. Vertical speed comes from
        /// the altitude stored before this write. Pitch is 0.002° per fpm clamped to ±8°; for
        /// example, 2000 fpm gives 4°.
        /// </summary>
        private void WritePose(float dt)
        {
            AircraftData ad = aircraft.AircraftData;
            PlayerData players = logicController.CommonData.PlayerData;
            Vector3 position = TransformUtilities.TransformCoord(mirrorCoord, players);
            float previousAltFt = ad.Altitude;
            // Feet converted to metres, then scaled by 0.1 for the scene height.
            position.y = mirrorAltFt * 0.3048f * 0.1f;
            aircraft.transform.position = position;

            ad.SetAltitude(mirrorAltFt);
            ad.SetHeadingTrue(mirrorTrackDeg);
            ad.SetHeadingMagnetic(mirrorTrackDeg);
            ad.SetGroundSpeedKnots((int)mirrorGsKts);
            ad.SetAirSpeedKnots((int)Mathf.Max(60f, mirrorGsKts - ad.GroundSpeedDifferentialKnots));

            float vsFpm = dt > 0f ? (mirrorAltFt - previousAltFt) / dt * 60f : 0f;
            ad.SetPitch(Mathf.Clamp(vsFpm * 0.002f, -8f, 8f));
            ad.SetRoll(0f);
        }

        /// <summary>
        /// The reason is stored before pushing Cruise so it is available to OnExit's log and
        /// ShortExitCause.
        /// </summary>
        private void ExitToSynthetic(string reason)
        {
            exitReason = reason;
            parent.PushSubstate<CruiseFlightState>();
        }

        /// <summary>
        /// Maps an exit reason by prefix to the short cause stored on the flags. "feed range" and
        /// "feed jump" are the causes IsRecentRecoverableExit accepts, and unmatched reasons give
        /// "handback".
        /// </summary>
        private static string ShortExitCause(string reason)
        {
            if (string.IsNullOrEmpty(reason))
            {
                return "descent";
            }
            if (reason.StartsWith("descentHandback") || reason.StartsWith("waypointDescentGeometry"))
            {
                return "descent";
            }
            if (reason.StartsWith("playerArrivalBoundary"))
            {
                return "arrival";
            }
            if (reason.StartsWith("feedLoss"))
            {
                return "feed range";
            }
            if (reason.StartsWith("1xRejoin"))
            {
                return "time accel";
            }
            if (reason.StartsWith("unexpectedLowDescent"))
            {
                return "descent";
            }
            if (reason.StartsWith("enrouteFollowFloor"))
            {
                return "low";
            }
            if (reason.StartsWith("divergence"))
            {
                return "feed jump";
            }
            if (reason.StartsWith("landingHandover"))
            {
                return "landing";
            }
            return "handback";
        }

        /// <summary>
        /// Only for aircraft in follow whose current logic state is a TrafficFlightState. It pushes
        /// Cruise directly and leaves the state's exit reason untouched.
        /// </summary>
        public static bool TryBreakFollowForAtc(Aircraft aircraft, string reason)
        {
            if (aircraft == null || !aircraft.AircraftStateFlags.isLiveFollow)
            {
                return false;
            }

            TrafficFlightState flight = aircraft.AILogicController?.CurrentLogicState as TrafficFlightState;
            if (flight == null)
            {
                return false;
            }

            EventLogger.Log("[LiveFollow] " + aircraft.FlightPlan.planCallsign + " follow broken for ATC | reason=" + reason, true);
            flight.PushSubstate<CruiseFlightState>();
            return true;
        }
    }
}
