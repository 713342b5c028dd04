/*
 * Decides when approach control transmits traffic information to player VFR aircraft and builds
 * the callout for that transmission. Each evaluation first applies the player's queued "in sight"
 * or "not in sight" replies. It then walks the controlled aircraft and, for the first one that
 * qualifies, returns a definite-risk warning, a "no longer a factor" close-out, or a routine
 * traffic call, in that order of priority. Per-aircraft state on AircraftStateFlags ties
 * evaluations together: the pending and called target ids, callout timestamps, the sighted set and
 * two dedup dictionaries. ReturnRequestActions offers the sighting replies while a call is still
 * open.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Raised by VFR Traffic Service — the US "Class E/G ATC Awareness" service
    /// and the UK/AU "Traffic Service" (CAP 774 §3.5; AIP GEN 3.3 para 4.7.1).
    /// Monitors active VFR aircraft under the AI's approach control and notifies
    /// the pilot when other traffic comes relevant on the observer's programmed
    /// course. The task is variant-agnostic — all regulatory language and display
    /// conventions live on the per-region ScriptGenerator subclasses.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Approach/Traffic Information Listener")]
    public class VFR_TrafficInformationListener : AITaskBase
    {
        /// <summary>
        /// US routine calls replace maxRangeNm and verticalFilterFeet with these values in
        /// SelectTargets only; the risk scan and IsNoLongerAFactor keep the serialized fields.
        /// </summary>
        private const float usRoutineMaxRangeNm = 5f;
        private const float usRoutineVerticalFeet = 2000f;
        /// <summary>
        /// Measured as the absolute DeltaAngle between the observer's true heading and the bearing
        /// to the target, so it is a value between 0 and 180.
        /// </summary>
        private const float usRearAspectOffNoseDeg = 120f;

        /// <summary>
        /// Besides the routine scan, this also bounds the risk scan for every region, and
        /// IsNoLongerAFactor treats any target beyond it as cleared.
        /// </summary>
        [SerializeField, Range(2f, 30f), Tooltip("Outer scan range from observer, in nautical miles. CPA filter still decides relevance — this just bounds the per-cycle work.")]
        private float maxRangeNm = 12f;

        /// <summary>
        /// IsNoLongerAFactor also reads this value for US aircraft, even though US routine
        /// selection uses the 2,000 ft constant instead.
        /// </summary>
        [SerializeField, Range(500f, 5000f), Tooltip("Vertical filter — targets outside ±this many feet of observer altitude are ignored. CAP 774 §3.5 specifies 3,000 ft for Traffic Service relevance.")]
        private float verticalFilterFeet = 3000f;

        [SerializeField, Range(1f, 5f), Tooltip("Predicted lateral closest-point-of-approach (NM) for a target to be considered relevant. CAP 774 §3.5: 3 NM.")]
        private float relevantCpaLateralNm = 3f;

        [SerializeField, Range(30f, 300f), Tooltip("How far ahead (seconds) to predict the closest point of approach. Used to satisfy the §3.5 5 NM heads-up rule — call out a predicted conflictor before it closes inside 5 NM.")]
        private float cpaLookaheadSeconds = 180f;

        [SerializeField, Range(2f, 10f), Tooltip("Quiet-frequency awareness calls: forward-cone range (NM). FAA flight-following practice issues advisories inside ~5 NM; CAP 774 leaves additional traffic to controller judgment.")]
        private float forwardConeRangeNm = 5f;

        [SerializeField, Range(15f, 90f), Tooltip("Quiet-frequency awareness calls: half-angle (degrees) of the forward cone around the observer's track. 45 = a 90-degree cone ahead.")]
        private float forwardConeHalfAngleDeg = 45f;

        [SerializeField, Range(0.5f, 2.5f), Tooltip("Lateral CPA threshold (NM) for a definite-risk warning. Fires regardless of service type.")]
        private float riskAlertCpaLateralNm = 1.5f;

        [SerializeField, Range(200f, 1500f), Tooltip("Vertical separation threshold (feet) for a definite-risk warning.")]
        private float riskAlertVerticalFeet = 500f;

        [SerializeField, Range(15f, 120f), Tooltip("Maximum time-to-CPA (seconds) for an imminent risk warning.")]
        private float riskAlertLookaheadSeconds = 60f;

        /// <summary>
        /// Kept in recentRiskAlerts, a separate dictionary from the routine dedup, so a routine
        /// call does not hold back a risk warning on the same target.
        /// </summary>
        [SerializeField, Range(10f, 60f), Tooltip("Suppress repeat risk warnings on the same target inside this many seconds.")]
        private float riskAlertDedupSeconds = 25f;

        /// <summary>
        /// Both selectors use this as the list capacity and as the cut-off when taking the nearest
        /// candidates.
        /// </summary>
        [SerializeField, Range(1, 3), Tooltip("Maximum number of targets to combine into a single transmission. 1 = one traffic per call (real controllers call them one after another).")]
        private int maxTargetsPerCallout = 1;

        [SerializeField, Range(5f, 120f), Tooltip("Don't re-announce the same target within this many seconds unless distance has materially closed.")]
        private float dedupWindowSeconds = 30f;

        /// <summary>
        /// ShouldAnnounce compares against the rounded whole-NM distance stored by MarkAnnounced,
        /// not the raw distance.
        /// </summary>
        [SerializeField, Range(0.25f, 0.9f), Tooltip("If distance has reduced to this fraction of the last reported distance, allow re-announce within the dedup window.")]
        private float reannounceDistanceFraction = 0.5f;

        [SerializeField, Range(5f, 60f), Tooltip("Minimum spacing between ROUTINE callouts to the same pilot, regardless of target — real controllers pace advisories. Risk alerts ignore this.")]
        private float routineCalloutSpacingSeconds = 20f;

        [SerializeField, Range(10f, 90f), Tooltip("How long a callout's response window stays open. While open, no new ROUTINE callout is issued (one exchange at a time); expiry releases the frequency if the pilot never answers.")]
        private float pendingResponseTimeoutSeconds = 30f;

        [SerializeField, Range(10f, 90f), Tooltip("Grace period after a callout before the target can be declared no longer a factor. Stops a call and its close-out landing back to back.")]
        private float noLongerFactorGraceSeconds = 25f;

        /// <summary>
        /// Returns (true, script, aircraft) for the single transmission chosen on this pass, or
        /// (false, null, null) when nothing is due. Because each branch returns at once, at most
        /// one observer is served per evaluation.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Only acts on frequencies that VFR_FlightServiceListener recognises as a
            // flight-service frequency, which is also the gate used in ReturnRequestActions.
            if (!IsFlightServiceFrequency(atcAI))
                return (false, null, null);

            // Drain any pending sighting responses before evaluating fresh calls.
            for (int i = atcAI.PendingRequests.Count - 1; i >= 0; i--)
            {
                // Walking the list from the end means that removing a handled entry would not
                // shift the entries still to be visited.
                if (atcAI.PendingRequests[i] is VFR_TrafficServiceSightingRequest request)
                {
                    Aircraft a = request.Aircraft;
                    AircraftStateFlags flags = a.AircraftStateFlags;
                    // An id carried on the request wins. Zero falls back to the target the
                    // aircraft is currently waiting on, and zero there as well means there is
                    // nothing to record.
                    int awaitingId = request.TargetId != 0 ? request.TargetId : flags.pendingTrafficResponseTargetId;
                    if (request.InSight && awaitingId != 0)
                    {
                        // Sighted ids are skipped by SelectTargets, so that traffic gets no
                        // further routine calls. The risk scan does not consult this set.
                        flags.sightedTraffic.Add(awaitingId);

                        if (flags.calledTrafficTargetId == awaitingId)
                        {
                            // Traffic reported in sight needs no close-out, so the called id is
                            // cleared here and the close-out branch never fires for it.
                            flags.calledTrafficTargetId = 0;
                            flags.calledTrafficAt = -1f;
                        }
                    }

                    // This runs for both replies. A "not in sight" answer also releases the
                    // pending state, but it leaves calledTrafficTargetId set so that a close-out
                    // follows later.
                    if (flags.pendingTrafficResponseTargetId == awaitingId)
                        flags.pendingTrafficResponseTargetId = 0;

                    atcAI.HandleRequest(request);
                    // Asks for the aircraft's actions to be refreshed, so the reply menu can
                    // follow the ids that were just cleared.
                    atcAI.TryRefreshActions(a);
                }
            }

            // Hold while the pilot hasn't answered the last transmission on this
            // frequency: nobody else can talk anyway, and one callout per gap
            // matches real controller pacing.
            if (atcAI.AreCommsBusy())
                return (false, null, null);

            CommonData commonData = atcAI.CommonData;
            if (commonData == null || commonData.ActiveAircraftRuntimeSet == null)
                return (false, null, null);

            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                Aircraft observer = atcAI.VFR_ControlledAircraft[i];
                // Only airborne player aircraft receive traffic calls; AI aircraft appear only as
                // targets.
                if (observer == null || !observer.IsPlayer || observer.AircraftData.IsOnGround)
                    continue;

                AircraftStateFlags flags = observer.AircraftStateFlags;
                if (flags.flightServiceType == AircraftStateFlags.FlightServiceType.None)
                    continue;
                // The aircraft must be receiving its service on this controller's frequency, and
                // no flight-following handoff to another frequency may be set.
                if (flags.flightServiceCommValue != atcAI.CommDetails.commValue)
                    continue;
                if (!string.IsNullOrEmpty(flags.vfrFfHandoffToCommValue))
                    continue;

                // Definite-risk warning — fires regardless of service type. §1.5
                // safety override applies: Basic Service pilots are still entitled
                // to a warning about an unadvised conflictor.
                List<VFR_TrafficCalloutScriptBase.Target> riskAlertTargets = SelectRiskAlertTargets(observer, commonData);
                // Risk warnings are checked before the close-out, the Basic filter, the pending
                // timeout and the routine spacing, so none of those can hold them back.
                if (riskAlertTargets.Count > 0)
                {
                    MarkRiskAlerted(flags, riskAlertTargets);
                    // Candidates are sorted nearest first, so the reply and the later close-out
                    // both track the closest target.
                    flags.pendingTrafficResponseTargetId = riskAlertTargets[0].aircraft.GetInstanceID();
                    flags.calledTrafficTargetId = flags.pendingTrafficResponseTargetId;
                    flags.calledTrafficAt = Time.time;
                    // Setting the callout time also restarts routine spacing and the pending
                    // timeout for this aircraft.
                    flags.lastTrafficCalloutTime = Time.time;
                    ScriptGenerator riskScript = BuildRegionalScript(observer, atcAI, isProxy, riskAlertTargets);
                    if (riskScript != null)
                        return (true, riskScript, observer);
                }

                // No-longer-a-factor close-out: a callout this aircraft's target
                // wasn't sighted never ends on its own, so once it has cleared the
                // protective areas the call needs its closing half or the pilot
                // waits forever. The flag is held across the grace window so the
                // call and its close-out never land back to back.
                if (flags.calledTrafficTargetId != 0 && Time.time - flags.calledTrafficAt >= noLongerFactorGraceSeconds)
                {
                    Aircraft calledTarget = FindAircraftById(commonData, flags.calledTrafficTargetId);
                    // A target that has left the active set or has landed is dropped silently,
                    // with no transmission; only the reply menu is refreshed.
                    if (calledTarget == null || calledTarget.AircraftData.IsOnGround)
                    {
                        flags.calledTrafficTargetId = 0;
                        flags.calledTrafficAt = -1f;
                        atcAI.TryRefreshActions(observer);
                    }
                    else if (IsNoLongerAFactor(observer, calledTarget))
                    {
                        flags.calledTrafficTargetId = 0;
                        flags.calledTrafficAt = -1f;
                        // Clears the pending reply only when it belongs to this same target, so an
                        // unrelated pending id is left alone.
                        if (flags.pendingTrafficResponseTargetId == calledTarget.GetInstanceID())
                            flags.pendingTrafficResponseTargetId = 0;
                        // Counting the close-out as a callout keeps the routine spacing between it
                        // and the next routine call.
                        flags.lastTrafficCalloutTime = Time.time;
                        return (true, new VFR_TrafficNoLongerFactorScript(observer, atcAI, isProxy), observer);
                    }
                }

                // Basic Service gets no routine awareness calls.
                if (flags.flightServiceType == AircraftStateFlags.FlightServiceType.Basic)
                    continue;

                // §3.5 is an advisory service, not a state. An unanswered callout
                // expires so the frequency can never go permanently quiet.
                bool reducedTrafficInfo = flags.reducedTrafficInfo;
                // An open reply blocks new routine calls until the timeout passes. Example with
                // the default 30 s: a call at t=100 blocks until t=130, where the pending id is
                // dropped and the aircraft can be considered again.
                if (flags.pendingTrafficResponseTargetId != 0)
                {
                    if (Time.time - flags.lastTrafficCalloutTime < pendingResponseTimeoutSeconds)
                        continue;
                    flags.pendingTrafficResponseTargetId = 0;
                }

                // Pace routine callouts the way real controllers do — rapid-fire
                // advisories across every aircraft in range is unrealistic.
                if (flags.lastTrafficCalloutTime > 0f && Time.time - flags.lastTrafficCalloutTime < routineCalloutSpacingSeconds)
                    continue;

                // The forward-cone "quiet" calls are allowed only when reduced traffic information
                // is off and the frequency is empty.
                List<VFR_TrafficCalloutScriptBase.Target> selected = SelectTargets(observer, commonData, quiet: !reducedTrafficInfo && atcAI.AreCommsEmpty(), atcAI.VFRAIRegion);
                if (selected.Count == 0)
                    continue;

                MarkAnnounced(flags, selected);
                // Same bookkeeping as the risk branch: the nearest selected target becomes both
                // the pending reply and the called target.
                flags.pendingTrafficResponseTargetId = selected[0].aircraft.GetInstanceID();
                flags.calledTrafficTargetId = flags.pendingTrafficResponseTargetId;
                flags.calledTrafficAt = Time.time;
                flags.lastTrafficCalloutTime = Time.time;
                ScriptGenerator trafficScript = BuildRegionalScript(observer, atcAI, isProxy, selected);
                if (trafficScript != null)
                    return (true, trafficScript, observer);
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // The same gates as OnEvaluate, plus VFR and frequency checks. The replies stay on
            // offer as long as either the pending id or the called id is non-zero.
            if (!IsFlightServiceFrequency(atcAI))
                return null;
            if (!aircraft.AircraftStateFlags.isVfr)
                return null;
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (flags.pendingTrafficResponseTargetId == 0 && flags.calledTrafficTargetId == 0)
                return null;
            if (flags.flightServiceCommValue != atcAI.CommDetails.commValue)
                return null;
            // While a traffic call is open, offer the "in sight" and
            // "not in sight" replies.
            return new List<PlayerAction>
            {
                new VFR_TrafficServiceSightingAction(aircraft, commonData, true),
                new VFR_TrafficServiceSightingAction(aircraft, commonData, false)
            };
        }

        private static ScriptGenerator BuildRegionalScript(Aircraft observer, ControllerAI atcAI, bool isProxy, IList<VFR_TrafficCalloutScriptBase.Target> targets)
        {
            // Each region maps to its own callout script; any region not listed falls back to the
            // UK script.
            switch (atcAI.VFRAIRegion)
            {
                case ControllerAI.AIRegion.UK:
                    return new UK_VFR_TrafficCalloutScript(observer, atcAI, isProxy, targets);
                case ControllerAI.AIRegion.US:
                    return new US_VFR_TrafficCalloutScript(observer, atcAI, isProxy, targets);
                case ControllerAI.AIRegion.AU:
                    return new AU_VFR_TrafficCalloutScript(observer, atcAI, isProxy, targets);
                default:
                    return new UK_VFR_TrafficCalloutScript(observer, atcAI, isProxy, targets);
            }
        }

        private List<VFR_TrafficCalloutScriptBase.Target> SelectTargets(Aircraft observer, CommonData commonData, bool quiet, ControllerAI.AIRegion region)
        {
            List<VFR_TrafficCalloutScriptBase.Target> selected = new List<VFR_TrafficCalloutScriptBase.Target>(maxTargetsPerCallout);
            WorldCoordinate observerCoord = observer.WorldPosition.worldCoord;
            float observerHeading = observer.AircraftData.HeadingTrue;
            float observerAltitude = observer.AircraftData.Altitude;
            float observerSpeed = observer.AircraftData.GroundSpeedKnots;
            // Maps a target instance id to the time and rounded distance of its last routine
            // callout; MarkAnnounced writes it and ShouldAnnounce reads it.
            Dictionary<int, (float time, float distance)> dedup = observer.AircraftStateFlags.recentTrafficCallouts;
            float now = Time.time;

            // US Class E/G ATC Awareness (7-2-1): ±2,000 ft vertical, 5 NM range.
            // UK/AU Traffic Service keeps the §3.5 3,000 ft model.
            bool usRoutine = region == ControllerAI.AIRegion.US;
            float verticalLimitFeet = usRoutine ? usRoutineVerticalFeet : verticalFilterFeet;
            float rangeNm = usRoutine ? usRoutineMaxRangeNm : maxRangeNm;

            List<(Aircraft aircraft, float distance)> candidates = new List<(Aircraft, float)>();
            foreach (Aircraft target in commonData.ActiveAircraftRuntimeSet.Items)
            {
                // Filters run from cheapest to costliest: identity and ground state, then altitude
                // band, then the sighted set, and only after that the distance and CPA maths.
                if (target == null || target == observer || target.AircraftData.IsOnGround)
                    continue;
                if (Mathf.Abs(target.AircraftData.Altitude - observerAltitude) > verticalLimitFeet)
                    continue;
                if (observer.AircraftStateFlags.sightedTraffic.Contains(target.GetInstanceID()))
                    continue;

                float radialDistanceNm = TransformUtilities.WorldCoordDistanceMilesFloat(observerCoord, target.WorldPosition.worldCoord);
                if (radialDistanceNm > rangeNm)
                    continue;

                if (usRoutine)
                {
                    // US: drop targets more than 120° off the observer's nose.
                    float usBearing = TransformUtilities.WorldCoordBearingBetween(observerCoord, target.WorldPosition.worldCoord);
                    // Example: heading 000 and a target bearing 200 give a DeltaAngle of -160. Its
                    // absolute value of 160 is above 120, so the target is dropped as behind the
                    // aircraft.
                    if (Mathf.Abs(Mathf.DeltaAngle(observerHeading, usBearing)) > usRearAspectOffNoseDeg)
                        continue;
                }

                // Predict closest point so the relevance bar (CAP 774 §3.5:
                // 3 NM lateral, heads-up at 5 NM) applies to predicted track,
                // not just the current radial.
                (float cpaLateralNm, float cpaTimeSeconds, bool diverging) = PredictCpa(
                    observerCoord, observerHeading, observerSpeed,
                    target.WorldPosition.worldCoord, target.AircraftData.HeadingTrue, target.AircraftData.GroundSpeedKnots);

                // A diverging target is never relevant here, even inside 3 NM. Otherwise it
                // qualifies when it is already within 3 NM, or when it is predicted to pass within
                // 3 NM inside the lookahead.
                bool isRelevant = !diverging
                    && (radialDistanceNm <= relevantCpaLateralNm || (cpaTimeSeconds <= cpaLookaheadSeconds && cpaLateralNm <= relevantCpaLateralNm));

                // Quiet-frequency awareness call: keep an eye on anything ahead
                // of the nose even if it isn't a textbook conflictor.
                if (!isRelevant && quiet)
                {
                    float relativeBearing = TransformUtilities.WorldCoordBearingBetween(observerCoord, target.WorldPosition.worldCoord);
                    float offNoseDeg = Mathf.Abs(Mathf.DeltaAngle(observerHeading, relativeBearing));
                    isRelevant = radialDistanceNm <= forwardConeRangeNm && offNoseDeg <= forwardConeHalfAngleDeg;
                }

                if (!isRelevant)
                    continue;

                // Relevance is tested before dedup, so a target that stops being relevant never
                // has its dedup entry checked.
                if (!ShouldAnnounce(dedup, target.GetInstanceID(), radialDistanceNm, now))
                    continue;
                candidates.Add((target, radialDistanceNm));
            }

            // Sorting by current radial distance puts the nearest target first, and the loop below
            // takes at most maxTargetsPerCallout of them.
            candidates.Sort((a, b) => a.distance.CompareTo(b.distance));

            for (int i = 0; i < candidates.Count && selected.Count < maxTargetsPerCallout; i++)
            {
                (Aircraft target, float distance) = candidates[i];
                selected.Add(BuildTarget(observer, target, distance, observerHeading, dedup));
            }

            return selected;
        }

        /// <summary>
        /// Definite-risk scan: targets already inside the risk distance, or
        /// predicted to close inside it within the risk lookahead.
        /// </summary>
        private List<VFR_TrafficCalloutScriptBase.Target> SelectRiskAlertTargets(Aircraft observer, CommonData commonData)
        {
            List<VFR_TrafficCalloutScriptBase.Target> selected = new List<VFR_TrafficCalloutScriptBase.Target>(maxTargetsPerCallout);
            WorldCoordinate observerCoord = observer.WorldPosition.worldCoord;
            float observerHeading = observer.AircraftData.HeadingTrue;
            float observerAltitude = observer.AircraftData.Altitude;
            float observerSpeed = observer.AircraftData.GroundSpeedKnots;
            // Holds only the time of each risk alert per target id. Distance plays no part in
            // suppressing repeats.
            Dictionary<int, float> dedup = observer.AircraftStateFlags.recentRiskAlerts;
            float now = Time.time;

            List<(Aircraft aircraft, float distance)> candidates = new List<(Aircraft, float)>();
            foreach (Aircraft target in commonData.ActiveAircraftRuntimeSet.Items)
            {
                if (target == null || target == observer || target.AircraftData.IsOnGround)
                    continue;
                // The band is much tighter than the routine filter (default 500 ft against 3,000
                // ft), so only traffic close in altitude can trigger a warning.
                if (Mathf.Abs(target.AircraftData.Altitude - observerAltitude) > riskAlertVerticalFeet)
                    continue;

                float radialDistanceNm = TransformUtilities.WorldCoordDistanceMilesFloat(observerCoord, target.WorldPosition.worldCoord);
                if (radialDistanceNm > maxRangeNm)
                    continue;

                (float cpaLateralNm, float cpaTimeSeconds, bool diverging) = PredictCpa(
                    observerCoord, observerHeading, observerSpeed,
                    target.WorldPosition.worldCoord, target.AircraftData.HeadingTrue, target.AircraftData.GroundSpeedKnots);

                // Current proximity counts even when the pair are diverging; only the predicted
                // branch requires them to be converging.
                bool currentlyConflicting = radialDistanceNm <= riskAlertCpaLateralNm;
                bool imminentConflict = !diverging && cpaTimeSeconds <= riskAlertLookaheadSeconds && cpaLateralNm <= riskAlertCpaLateralNm;
                if (!currentlyConflicting && !imminentConflict)
                    continue;

                int targetId = target.GetInstanceID();
                // Example with the default 25 s: an alert at t=100 suppresses the same target
                // until t=125.
                if (dedup.TryGetValue(targetId, out float lastAlert) && now - lastAlert < riskAlertDedupSeconds)
                    continue;

                candidates.Add((target, radialDistanceNm));
            }

            candidates.Sort((a, b) => a.distance.CompareTo(b.distance));

            for (int i = 0; i < candidates.Count && selected.Count < maxTargetsPerCallout; i++)
            {
                (Aircraft target, float distance) = candidates[i];
                // Passing the routine dictionary means isReannounce reflects whether this target
                // has had a routine call before, not an earlier risk alert.
                VFR_TrafficCalloutScriptBase.Target built = BuildTarget(observer, target, distance, observerHeading, observer.AircraftStateFlags.recentTrafficCallouts);
                // Set after BuildTarget so the region scripts can choose warning phrasing for this
                // target.
                built.severity = VFR_TrafficCalloutScriptBase.Severity.RiskAlert;
                selected.Add(built);
            }

            return selected;
        }

        /// <summary>
        /// Linear scan of the active set. It returns null once the aircraft has been removed, which
        /// the close-out branch treats as cleared.
        /// </summary>
        private static Aircraft FindAircraftById(CommonData commonData, int instanceId)
        {
            foreach (Aircraft item in commonData.ActiveAircraftRuntimeSet.Items)
            {
                if (item != null && item.GetInstanceID() == instanceId)
                    return item;
            }
            return null;
        }

        /// <summary>The factual "no longer a factor" test: the target has left the
        /// vertical filter, dropped out of range, or is diverging outside the
        /// relevance distance.</summary>
        private bool IsNoLongerAFactor(Aircraft observer, Aircraft target)
        {
            // Any one of the three tests is enough to end the call. A converging target within
            // range and altitude stays a factor.
            if (Mathf.Abs(target.AircraftData.Altitude - observer.AircraftData.Altitude) > verticalFilterFeet)
                return true;

            float currentRangeNm = TransformUtilities.WorldCoordDistanceMilesFloat(observer.WorldPosition.worldCoord, target.WorldPosition.worldCoord);
            if (currentRangeNm > maxRangeNm)
                return true;

            (float cpaLateralNm, _, bool diverging) = PredictCpa(
                observer.WorldPosition.worldCoord, observer.AircraftData.HeadingTrue, observer.AircraftData.GroundSpeedKnots,
                target.WorldPosition.worldCoord, target.AircraftData.HeadingTrue, target.AircraftData.GroundSpeedKnots);

            // A diverging target still counts as a factor while it is within the relevance
            // distance.
            return diverging && currentRangeNm > relevantCpaLateralNm;
        }

        private static void MarkRiskAlerted(AircraftStateFlags flags, List<VFR_TrafficCalloutScriptBase.Target> targets)
        {
            float now = Time.time;
            // Each entry is overwritten with the current time, so the dedup window restarts from
            // this alert.
            for (int i = 0; i < targets.Count; i++)
                flags.recentRiskAlerts[targets[i].aircraft.GetInstanceID()] = now;
        }

        /// <summary>
        /// Straight-line CPA from the current radial and both aircraft's headings
        /// and ground speeds. Returns zero time and the current radial when the
        /// pair are diverging on their current headings.
        /// </summary>
        private static (float cpaLateralNm, float cpaTimeSeconds, bool diverging) PredictCpa(
            WorldCoordinate obsCoord, float obsHeadingDeg, float obsSpeedKt,
            WorldCoordinate tgtCoord, float tgtHeadingDeg, float tgtSpeedKt)
        {
            // Uses a flat local projection at the observer's latitude: 60 NM per degree of
            // latitude, and longitude scaled by the cosine of latitude.
            float cosLat = Mathf.Cos((float)(obsCoord.latitude * Mathf.Deg2Rad));
            float eastNm = (float)((tgtCoord.longitude - obsCoord.longitude) * 60.0 * cosLat);
            float northNm = (float)((tgtCoord.latitude - obsCoord.latitude) * 60.0);
            float radialNm = Mathf.Sqrt(eastNm * eastNm + northNm * northNm);

            float obsHeadingRad = obsHeadingDeg * Mathf.Deg2Rad;
            float tgtHeadingRad = tgtHeadingDeg * Mathf.Deg2Rad;
            // Velocities use the compass convention (x east = sin, y north = cos) in knots, so a
            // time solved from them comes out in hours.
            float obsVX = Mathf.Sin(obsHeadingRad) * obsSpeedKt;
            float obsVY = Mathf.Cos(obsHeadingRad) * obsSpeedKt;
            float tgtVX = Mathf.Sin(tgtHeadingRad) * tgtSpeedKt;
            float tgtVY = Mathf.Cos(tgtHeadingRad) * tgtSpeedKt;

            float relVX = tgtVX - obsVX;
            float relVY = tgtVY - obsVY;
            float relSpeedSquared = relVX * relVX + relVY * relVY;

            // When both aircraft have nearly the same velocity, the separation never changes. The
            // current radial is returned with time zero, flagged as not diverging.
            if (relSpeedSquared < 0.001f)
                return (radialNm, 0f, false);

            // This is the standard minimiser of |r + v·t|. Example: a target 10 NM east heading
            // 270 at 100 kt, with the observer heading 090 at 100 kt, gives relVX = -200 and t =
            // 2000/40000 = 0.05 h. That is 180 s, with a CPA of 0 NM.
            float cpaTimeHours = -(eastNm * relVX + northNm * relVY) / relSpeedSquared;
            // A non-positive time means the closest point is now or already past, so the pair are
            // treated as diverging.
            if (cpaTimeHours <= 0f)
                return (radialNm, 0f, true);

            float cpaEast = eastNm + relVX * cpaTimeHours;
            float cpaNorth = northNm + relVY * cpaTimeHours;
            float cpaLateralNm = Mathf.Sqrt(cpaEast * cpaEast + cpaNorth * cpaNorth);
            // Hours are converted to seconds to match the lookahead settings.
            return (cpaLateralNm, cpaTimeHours * 3600f, false);
        }

        private static VFR_TrafficCalloutScriptBase.Target BuildTarget(Aircraft observer, Aircraft target, float distanceNm, float observerHeading,
            Dictionary<int, (float time, float distance)> dedup)
        {
            float relativeBearing = PositionUtilities.ReturnBearingToPosition(target.WorldPosition.Position, observer.WorldPosition.Position, 0);
            int clockPosition = PositionUtilities.ReturnClockPosition(observerHeading, relativeBearing);
            PositionUtilities.RelativeMovement movement = PositionUtilities.ReturnRelativeMovement(observerHeading, target.AircraftData.HeadingTrue, relativeBearing);
            // Floors at 1 so a target very close by is never read out as zero miles; for example,
            // 0.4 NM rounds to 0 and becomes 1.
            int distanceRounded = Mathf.Max(1, Mathf.RoundToInt(distanceNm));
            // The integer cast happens before the division, which rounds to the nearest 100 ft:
            // 2,549 becomes 2,500 and 2,550 becomes 2,600.
            int altitudeFeet = (int)(target.AircraftData.Altitude + 50f) / 100 * 100;
            // Example: a target 349 ft above gives 3.49, which rounds to 3, so the value is +300
            // ft.
            int relativeAltitudeFeet = Mathf.RoundToInt((target.AircraftData.Altitude - observer.AircraftData.Altitude) / 100f) * 100;
            int groundSpeed = Mathf.RoundToInt(target.AircraftData.GroundSpeedKnots);
            // Any earlier routine entry, however old, marks this call as a re-announcement.
            bool isReannounce = dedup.ContainsKey(target.GetInstanceID());
            // Only re-announcements carry a side hint: clock positions up to 6 read as right and
            // the rest as left.
            string sideHint = isReannounce ? (clockPosition <= 6 ? "right" : "left") : string.Empty;
            string aircraftType = target.AircraftData.AirframeName;
            // The type falls back from airframe name to ICAO type, and then to the generic word.
            if (string.IsNullOrEmpty(aircraftType))
                aircraftType = target.AircraftData.IcaoType;
            if (string.IsNullOrEmpty(aircraftType))
                aircraftType = "aircraft";
            string cardinalDirection = StringUtilities.GetCompassDirectionCardinal(relativeBearing);

            return new VFR_TrafficCalloutScriptBase.Target
            {
                aircraft = target,
                distanceNm = distanceRounded,
                clockPosition = clockPosition,
                movement = movement,
                altitudeFeet = altitudeFeet,
                relativeAltitudeFeet = relativeAltitudeFeet,
                speedKnots = groundSpeed,
                isReannounce = isReannounce,
                sideHint = sideHint,
                aircraftType = aircraftType,
                cardinalDirection = cardinalDirection
            };
        }

        private bool ShouldAnnounce(Dictionary<int, (float time, float distance)> dedup, int targetId, float currentDistanceNm, float now)
        {
            // No record means the target has never been called, so it is announced.
            if (!dedup.TryGetValue(targetId, out var prior))
                return true;

            if (now - prior.time >= dedupWindowSeconds)
                return true;

            // Inside the window, a re-call is allowed only if the target has closed to the set
            // fraction. Example: last called at 8 NM with 0.5, so 3.9 NM qualifies and 4.5 NM
            // waits for the window to expire.
            return currentDistanceNm <= prior.distance * reannounceDistanceFraction;
        }

        private static void MarkAnnounced(AircraftStateFlags flags, List<VFR_TrafficCalloutScriptBase.Target> selected)
        {
            float now = Time.time;
            for (int i = 0; i < selected.Count; i++)
            {
                int targetId = selected[i].aircraft.GetInstanceID();
                // Stores the rounded distance from BuildTarget, which is the baseline
                // ShouldAnnounce compares against later.
                flags.recentTrafficCallouts[targetId] = (now, selected[i].distanceNm);
            }
        }

        private static bool IsFlightServiceFrequency(ControllerAI atcAI)
        {
            return VFR_FlightServiceListener.IsFlightServiceFrequency(atcAI);
        }
    }
}
