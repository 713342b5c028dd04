using UnityEngine;
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Task listener for VFR circuit holding/extending decisions.
    /// Monitors VFR_ControlledAircraft during circuit flight:
    ///
    /// Pass A (existing holds) — aircraft extending downwind or orbiting:
    ///    Re-evaluates runway threats and issues a base call when they clear.
    ///    Extended downwind times out after 120s → circuit breakout.
    ///    Orbit times out after 180s → airport busy advisory, orbit continues.
    ///
    /// Pass B (new holds) — all aircraft on circuit legs without hold state:
    ///    Checks IFR threats and wake turbulence threats.
    ///    Downwind → extend (or orbit if heavy backlog)
    ///    Base → orbit, opposite of circuit direction
    ///    Final → go-around, same direction as circuit
    ///    Crosswind → orbit, opposite of circuit direction
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Tower/Circuit Hold Listener")]
    public class VFR_CircuitHoldListener : AITaskBase
    {
        // Track when each aircraft entered a hold for timeout logic
        private Dictionary<Aircraft, float> holdStartTimes = new Dictionary<Aircraft, float>();

        // Cooldown after a hold is released — prevents Pass B from immediately re-triggering
        private Dictionary<Aircraft, float> orbitClearTimes = new Dictionary<Aircraft, float>();
        /// <summary>
        /// Separate cooldown maps let an orbit release and an extend release each suppress Pass B
        /// on their own 20 s timer.
        /// </summary>
        private Dictionary<Aircraft, float> extendClearTimes = new Dictionary<Aircraft, float>();
        private const float OrbitClearCooldownSeconds = 20f;
        private const float ExtendClearCooldownSeconds = 20f;

        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Circuit holds are run only at the player's airport.
            if (!atcAI.Airport.isPlayerAirport)
                return (false, null, null);

            // Prune dictionary entries for aircraft that have been destroyed.
            PurgeDeadEntries(holdStartTimes);
            // Dead aircraft are purged first so later lookups and timeouts never act on destroyed
            // keys.
            PurgeDeadEntries(orbitClearTimes);
            PurgeDeadEntries(extendClearTimes);

            // ════════════════════════════════════════════════════════
            // Pass A — Re-evaluate existing extend-downwind and orbit holds
            // ════════════════════════════════════════════════════════
            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                Aircraft vfrAircraft = atcAI.VFR_ControlledAircraft[i];
                if (vfrAircraft == null) continue;

                AircraftStateFlags flags = vfrAircraft.AircraftStateFlags;
                string assignedRunway = flags.assignedRunway;

                // ── Extending downwind: check if threat cleared ──
                if (flags.isExtendingDownwind)
                {
                    // If aircraft turned away from downwind, release the extension
                    // so Pass B can handle it normally.
                    if (flags.lastKnownCircuitLeg != CircuitLeg.Downwind
                        && flags.lastKnownCircuitLeg != CircuitLeg.None)
                    {
                        // A None leg keeps the extension, so a momentary loss of leg data does not
                        // cancel the hold.
                        EventLogger.Log(
                            $"[VFR - Debug] CircuitHold PassA: {vfrAircraft.AircraftData.CallsignText} " +
                            $"extend auto-cleared (turned to {flags.lastKnownCircuitLeg})",
                            true);
                        flags.isExtendingDownwind = false;
                        // Clearing hasCircuitHoldInstruction here lets Pass B pick the aircraft up
                        // again on its new leg.
                        flags.hasCircuitHoldInstruction = false;
                        holdStartTimes.Remove(vfrAircraft);
                        continue;
                    }

                    // Starts the timer lazily if the hold was set outside Pass B, so the 120 s
                    // timeout still applies.
                    if (!holdStartTimes.ContainsKey(vfrAircraft))
                        holdStartTimes[vfrAircraft] = Time.time;

                    // Check if IFR threat has cleared:
                    bool ifrCleared = IsIfrCleared(atcAI, assignedRunway, vfrAircraft);
                    if (!ifrCleared)
                    {
                        var (incomingAircraft, incomingDist) = atcAI.Airport.airportInstance.RunwayController
                            .ReturnClosestIncomingAircraft(assignedRunway, vfrAircraft);
                        // An arrival more than 5 units out, or none at all, is not treated as
                        // blocking, even though IsIfrCleared blocks only within 3.
                        if (incomingAircraft == null || incomingDist > 5f)
                            ifrCleared = true;
                    }
                    if (!ifrCleared)
                    {
                        // Runway-clear release: nothing taking off or landing on the runway
                        // and no aircraft cleared to land on it.
                        AirportRunwayController _rc = atcAI.Airport.airportInstance.RunwayController;
                        bool _runwayClear    = _rc.ReturnHasAircraftTakingOffOrLanding(assignedRunway, vfrAircraft) == null;
                        // Passing null here checks every aircraft cleared to land, not just ones
                        // other than the held aircraft.
                        bool _arrivalsClearOut = !_rc.HasAircraftClearedToLand(assignedRunway, null);
                        if (_runwayClear && _arrivalsClearOut)
                        {
                            EventLogger.Log(
                                $"[VFR - Debug] CircuitHold PassA: {vfrAircraft.AircraftData.CallsignText} runway-clear release (no aircraft cleared to land, runway clear)",
                                true);
                            ifrCleared = true;
                        }
                    }

                    // Wake threat veto.
                    if (ifrCleared)
                    {
                        // Wake is checked last so it can veto every earlier release path.
                        var (hasWakeT, _) = EvaluateWakeThreat(atcAI, assignedRunway, vfrAircraft);
                        if (hasWakeT) ifrCleared = false;
                    }

                    // Timeout — 120s (2 min) on extended downwind, then break out of the circuit
                    if (!ifrCleared && holdStartTimes.TryGetValue(vfrAircraft, out float holdStart) && Time.time - holdStart > 120f)
                    {
                        EventLogger.Log(
                            $"[VFR - Debug] CircuitHold PassA: {vfrAircraft.AircraftData.CallsignText} extend timeout — issuing circuit breakout", true);
                        holdStartTimes.Remove(vfrAircraft);
                        // The breakout turns away from the circuit, opposite to the current
                        // effective direction.
                        string breakoutDir = OppositeOfCircuitDirection(vfrAircraft, atcAI, assignedRunway);
                        ScriptGenerator breakout = CreateCircuitBreakoutScript(vfrAircraft, atcAI, isProxy, breakoutDir);
                        return (true, breakout, vfrAircraft);
                    }

                    if (ifrCleared)
                    {
                        // Release extension — aircraft can continue its circuit
                        EventLogger.Log(
                            $"[VFR - Debug] CircuitHold PassA: {vfrAircraft.AircraftData.CallsignText} " +
                            $"releasing extend-downwind on {assignedRunway}", true);

                        holdStartTimes.Remove(vfrAircraft);
                        // Starts the extend cooldown so Pass B does not re-hold the aircraft on
                        // the next tick.
                        extendClearTimes[vfrAircraft] = Time.time;
                        flags.isExtendingDownwind = false;

                        // If wake is still active on this runway, the base call carries
                        // the wake turbulence advisory.
                        string wakeAdvisory = "";
                        // A second wake check is needed because the first result was folded into
                        // ifrCleared; the advisory is non-empty only when wake is still active.
                        var (stillHasWake, stillDesig) = EvaluateWakeThreat(atcAI, assignedRunway, vfrAircraft);
                        if (stillHasWake)
                            wakeAdvisory = stillDesig;

                        ScriptGenerator baseScript = CreateCallBaseScript(vfrAircraft, atcAI, isProxy, wakeAdvisory);
                        return (true, baseScript, vfrAircraft);
                    }
                }

                // ── Circuit orbiting: check if threat cleared (timeout + release) ──
                // Release/timeout are suppressed while orbitAwaitingLegDeparture is true.
                if (flags.isOrbiting)
                {
                    // ── Clear sub-flag once aircraft has left the downwind leg ──
                    if (flags.orbitAwaitingLegDeparture &&
                        flags.lastKnownCircuitLeg != CircuitLeg.Downwind)
                    {
                        // Clearing the flag ends this tick for the aircraft; release checks start
                        // on the next tick.
                        flags.orbitAwaitingLegDeparture = false;
                    }
                    else
                    {
                        // Suppress release/timeout only while orbitAwaitingLegDeparture is true
                        if (!flags.orbitAwaitingLegDeparture)
                        {
                            if (!holdStartTimes.ContainsKey(vfrAircraft))
                                holdStartTimes[vfrAircraft] = Time.time;

                            bool ifrOrbitCleared = IsIfrCleared(atcAI, assignedRunway, vfrAircraft);
                            if (!ifrOrbitCleared)
                            {
                                var (orbitIncoming, orbitDist) = atcAI.Airport.airportInstance.RunwayController
                                    .ReturnClosestIncomingAircraft(assignedRunway, vfrAircraft);
                                if (orbitIncoming == null || orbitDist > 5f)
                                    ifrOrbitCleared = true;
                            }
                            if (!ifrOrbitCleared)
                            {
                                // Runway-clear release — same as for extend-downwind.
                                AirportRunwayController _rc = atcAI.Airport.airportInstance.RunwayController;
                                bool _runwayClear     = _rc.ReturnHasAircraftTakingOffOrLanding(assignedRunway, vfrAircraft) == null;
                                bool _arrivalsClearOut = !_rc.HasAircraftClearedToLand(assignedRunway, null);
                                if (_runwayClear && _arrivalsClearOut)
                                {
                                    EventLogger.Log(
                                        $"[VFR - Debug] CircuitHold PassA: {vfrAircraft.AircraftData.CallsignText} orbit runway-clear release (no aircraft cleared to land, runway clear)",
                                        true);
                                    ifrOrbitCleared = true;
                                }
                            }

                            // Wake threat veto — orbiting aircraft should stay put until wake window closes.
                            if (ifrOrbitCleared)
                            {
                                var (hasWakeOC, _) = EvaluateWakeThreat(atcAI, assignedRunway, vfrAircraft);
                                if (hasWakeOC) ifrOrbitCleared = false;
                            }

                            // Timeout — 180s (3 min) in orbit.
                            // Upon timeout, reset the timer and issue a busy advisory — the aircraft
                            // continues holding (isOrbiting remains true).
                            if (!ifrOrbitCleared && holdStartTimes.TryGetValue(vfrAircraft, out float holdStart) && Time.time - holdStart > 180f)
                            {
                                EventLogger.Log(
                                    $"[VFR - Debug] CircuitHold PassA: {vfrAircraft.AircraftData.CallsignText} orbit timeout — issuing busy advisory", true);
                                // Resetting the timer repeats the busy advisory every 180 s while
                                // the orbit lasts.
                                holdStartTimes[vfrAircraft] = Time.time;
                                ScriptGenerator busyAdv = CreateAirportBusyAdvisoryScript(vfrAircraft, atcAI, isProxy);
                                return (true, busyAdv, vfrAircraft);
                            }

                            if (ifrOrbitCleared)
                            {
                                EventLogger.Log(
                                    $"[VFR - Debug] CircuitHold PassA: {vfrAircraft.AircraftData.CallsignText} " +
                                    $"orbit release (leg={flags.lastKnownCircuitLeg}), IFR cleared → turn base", true);

                                flags.isOrbiting = false;
                                // Unlike the extend release, this sets hasCircuitHoldInstruction
                                // to true, which keeps Pass B from re-holding the aircraft after
                                // the orbit.
                                flags.hasCircuitHoldInstruction = true;
                                holdStartTimes.Remove(vfrAircraft);
                                // Orbit cooldown mirrors the extend cooldown set at release.
                                orbitClearTimes[vfrAircraft] = Time.time;

                                // Carry wake advisory on the base call (same as extend-downwind).
                                string wakeAdvisory = "";
                                var (stillHasWake, stillDesig) = EvaluateWakeThreat(atcAI, assignedRunway, vfrAircraft);
                                if (stillHasWake)
                                    wakeAdvisory = stillDesig;

                                ScriptGenerator baseScript = CreateCallBaseScript(vfrAircraft, atcAI, isProxy, wakeAdvisory);
                                return (true, baseScript, vfrAircraft);
                            }
                        }
                    }
                }
            }

            // ════════════════════════════════════════════════════════
            // Pass B — Detect new circuit holds (IFR arrival threat)
            // ════════════════════════════════════════════════════════
            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                Aircraft vfrAircraft = atcAI.VFR_ControlledAircraft[i];
                if (vfrAircraft == null) continue;

                AircraftStateFlags flags = vfrAircraft.AircraftStateFlags;

                // Only evaluate aircraft in the airborne circuit phase
                if (vfrAircraft.AircraftData.IsOnGround) continue;
                if (!flags.hasVFRClearance) continue;
                if (!flags.lookingForVFRCircuits) continue;
                if (!flags.hasReportedCircuitIntentions) continue;
                if (flags.hasCircuitHoldInstruction) continue;
                if (flags.isLandingPhase) continue;
                if (flags.hasLandingClearance) continue;

                // Cooldown: aircraft that was just released from orbit or extend
                // is not re-evaluated until the cooldown has passed.
                if (orbitClearTimes.TryGetValue(vfrAircraft, out float clearTime))
                {
                    // Once the cooldown expires the entry is removed, so each release suppresses
                    // Pass B only once.
                    if (Time.time - clearTime < OrbitClearCooldownSeconds)
                        continue;
                    else
                        orbitClearTimes.Remove(vfrAircraft);
                }
                if (extendClearTimes.TryGetValue(vfrAircraft, out float extendClearTime))
                {
                    if (Time.time - extendClearTime < ExtendClearCooldownSeconds)
                        continue;
                    else
                        extendClearTimes.Remove(vfrAircraft);
                }

                string runwayId = flags.assignedRunway;
                // With no assigned runway no threat can be evaluated, so the aircraft is skipped.
                if (string.IsNullOrEmpty(runwayId)) continue;

                // Check IFR threat
                var (hasThreat, threatDesignation) = EvaluateIfrThreat(atcAI, runwayId, vfrAircraft);

                // If no IFR threat, check wake turbulence
                if (!hasThreat)
                {
                    var (hasWake, wakeDesig) = EvaluateWakeThreat(atcAI, runwayId, vfrAircraft);
                    // The wake designation replaces the IFR one only when there is no IFR threat,
                    // so the message names the first cause found.
                    hasThreat = hasWake;
                    threatDesignation = wakeDesig;
                }

                if (!hasThreat) continue;

                // ── Threat detected — determine hold type by circuit leg ──
                CircuitLeg leg = flags.lastKnownCircuitLeg;
                ScriptGenerator holdScript = null;
                string effectiveDirection;

                switch (leg)
                {
                    case CircuitLeg.Downwind:
                        AirportRunwayController downRC = atcAI.Airport.airportInstance.RunwayController;

                        // Check IFR arrivals within 3 units of the runway
                        var (downwindIncoming, downwindDist) = downRC.ReturnClosestIncomingAircraft(runwayId, vfrAircraft);
                        // A distance of 0 is excluded, so only an arrival strictly between 0 and 3
                        // units forces an extension.
                        bool ifrOnFinalCloseEnough = downwindIncoming != null && downwindDist > 0f && downwindDist <= 3f;

                        // Also extend for an airborne aircraft in its landing phase on the runway
                        if (!ifrOnFinalCloseEnough)
                        {
                            Aircraft takingOffOrLanding = downRC.ReturnHasAircraftTakingOffOrLanding(runwayId, vfrAircraft);
                            if (takingOffOrLanding != null
                                && !takingOffOrLanding.AircraftData.IsOnGround
                                && takingOffOrLanding.AircraftStateFlags.isLandingPhase)
                            {
                                ifrOnFinalCloseEnough = true;
                            }
                        }

                        // Runway traffic threat with fewer than two waiting departures — extend downwind.
                        bool hasRunwayTrafficThreat = threatDesignation == "traffic on the runway"
                                                      || threatDesignation == "traffic departing the runway";
                        if (!ifrOnFinalCloseEnough && hasRunwayTrafficThreat)
                        {
                            // Runway traffic with 0 or 1 waiting departures extends; with 2 or
                            // more it falls through to the orbit decision.
                            ifrOnFinalCloseEnough = downRC.ReturnWaitingDepartureCount(runwayId) < 2;
                        }
                        if (ifrOnFinalCloseEnough)
                        {
                            holdScript = CreateExtendDownwindScript(vfrAircraft, atcAI, isProxy, threatDesignation);
                            // Only extensions start the hold timer here; orbits start it lazily in
                            // Pass A.
                            holdStartTimes[vfrAircraft] = Time.time;
                        }
                        else
                        {
                            // Orbit if the IFR queue is deep, departures are stacking up,
                            // or the region is UK; otherwise extend downwind.
                            int ifrCount   = GetIfrQueueDepth(atcAI, runwayId, vfrAircraft);
                            int depCount   = downRC.ReturnWaitingDepartureCount(runwayId);
                            // Despite the name, UK always orbits in this branch rather than
                            // extending.
                            bool forceExtend = atcAI.VFRAIRegion == ControllerAI.AIRegion.UK;
                            // Example: 1 landing plus 1 approaching gives an IFR count of 2, which
                            // forces an orbit.
                            if (ifrCount >= 2 || depCount >= 2 || forceExtend)
                            {
                                string orbitDir = OppositeOfCircuitDirection(vfrAircraft, atcAI, runwayId);
                                holdScript = CreateOrbitScript(vfrAircraft, atcAI, isProxy, orbitDir, threatDesignation);
                            }
                            else
                            {
                                holdScript = CreateExtendDownwindScript(vfrAircraft, atcAI, isProxy, threatDesignation);
                                holdStartTimes[vfrAircraft] = Time.time;
                            }
                        }
                        break;

                    case CircuitLeg.Base:
                        // Base leg: only orbit when an arrival is close, aircraft are landing, or wake is active.
                        AirportRunwayController baseRC = atcAI.Airport.airportInstance.RunwayController;
                        var (baseIncoming, baseDist) = baseRC.ReturnClosestIncomingAircraft(runwayId, vfrAircraft);
                        // Base uses a 5-unit threshold, wider than the 3 units used on downwind.
                        bool baseLanding      = (baseIncoming != null && baseDist <= 5f);
                        bool baseQueueBuiding = baseRC.ReturnAircraftLandingCount(runwayId) > 0;
                        // A threat found by the IFR check alone is not enough on base; without a
                        // close arrival, landing queue or wake, no hold is issued.
                        if (!baseLanding && !baseQueueBuiding
                            && !EvaluateWakeThreat(atcAI, runwayId, vfrAircraft).Item1)
                            continue;
                        effectiveDirection = OppositeOfCircuitDirection(vfrAircraft, atcAI, runwayId);
                        holdScript = CreateOrbitScript(vfrAircraft, atcAI, isProxy, effectiveDirection, threatDesignation);
                        break;

                    case CircuitLeg.Final:
                        // Final leg — go-around. Continue in SAME direction as circuit.
                        string circuitDir = EffectiveCircuitDirection(vfrAircraft, atcAI, runwayId);
                        holdScript = CreateGoAroundScript(vfrAircraft, atcAI, isProxy, circuitDir, threatDesignation);
                        break;

                    case CircuitLeg.Crosswind:
                        // Crosswind — orbit opposite to the circuit direction.
                        string xwDir = OppositeOfCircuitDirection(vfrAircraft, atcAI, runwayId);
                        holdScript = CreateOrbitScript(vfrAircraft, atcAI, isProxy, xwDir, threatDesignation);
                        break;

                    default:
                        // Aircraft on other legs, including None, get no hold this tick.
                        continue; // Other legs — can't hold
                }

                if (holdScript != null)
                {
                    EventLogger.Log(
                        $"[VFR - Debug] CircuitHold PassB: {vfrAircraft.AircraftData.CallsignText} " +
                        $"threat on {runwayId}, leg={leg}, info='{threatDesignation}'", true);

                    // Any script that is neither orbit nor extend is logged as a go-around.
                    string holdKind = holdScript is VFR_OrbitScriptBase ? "orbit"
                                    : holdScript is VFR_ExtendDownwindScriptBase ? "extend"
                                    : "go-around";
                    EventLogger.Log(
                        $"[VFR - Debug] CircuitHold PassB: {vfrAircraft.AircraftData.CallsignText} " +
                        $"issuing {holdKind} on {leg}", true);

                    return (true, holdScript, vfrAircraft);
                }
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // No player actions for circuit holding — handled automatically by AI
            return null;
        }

        // ════════════════════════════════════════════════════════
        // Threat Evaluation
        // ════════════════════════════════════════════════════════

        /// <summary>
        /// Check if there are IFR aircraft on final or on the runway that
        /// warrant a VFR circuit hold.
        /// </summary>
        private (bool, string) EvaluateIfrThreat(ControllerAI atcAI, string runwayId, Aircraft vfrAircraft)
        {
            return ScriptCommon.EvaluateIfrThreat(atcAI.Airport.airportInstance.RunwayController, runwayId, vfrAircraft);
        }

        /// <summary>
        /// Count total IFR arrivals on this runway for severity assessment.
        /// </summary>
        private int GetIfrQueueDepth(ControllerAI atcAI, string runwayId, Aircraft heldAircraft)
        {
            AirportRunwayController rc = atcAI.Airport.airportInstance.RunwayController;
            // Fetched first, but counted only if it is a departure, so a landing aircraft is not
            // counted twice with the landing count.
            Aircraft taking = rc.ReturnHasAircraftTakingOffOrLanding(runwayId, heldAircraft);

            // Count landing aircraft in queue
            int count = rc.ReturnAircraftLandingCount(runwayId);

            // Check for aircraft on final approach (distance-based)
            count += rc.ReturnAircraftApproachingCount(runwayId, heldAircraft);

            // Add departure that is actively taking off
            if (taking != null && !taking.AircraftStateFlags.isLandingPhase)
                count += 1;

            return count;
        }

        /// <summary>
        /// Check if the IFR threat has cleared — no aircraft on final/runway.
        /// </summary>
        private bool IsIfrCleared(ControllerAI atcAI, string runwayId, Aircraft heldAircraft)
        {
            AirportRunwayController rc = atcAI.Airport.airportInstance.RunwayController;

            // Check for aircraft taking off or landing (excluding the held VFR aircraft)
            Aircraft taking = rc.ReturnHasAircraftTakingOffOrLanding(runwayId, heldAircraft);
            if (taking != null)
                return false;

            // Check for landing count
            if (rc.ReturnAircraftLandingCount(runwayId) > 0)
                return false;

            // Check for aircraft on final approach (distance-based)
            var (incomingAircraft, incomingDist) = rc.ReturnClosestIncomingAircraft(runwayId, heldAircraft);
            // Arrivals beyond 3 units do not block, leaving a gap wide enough to release the hold.
            if (incomingAircraft != null && incomingDist <= 3f) // need meaningful gap for extend check
                return false;

            return true;
        }

        /// <summary>
        /// Evaluate wake turbulence threats on the VFR aircraft's runway.
        /// Returns (true, designation) if wake is active on the runway and the last
        /// wake category there is heavier than this aircraft's.
        /// </summary>
        private (bool, string) EvaluateWakeThreat(ControllerAI atcAI, string runwayId, Aircraft vfrAircraft)
        {
            AirportRunwayController rc = atcAI.Airport.airportInstance.RunwayController;
            if (!rc.ReturnWakeOnRunwayById(runwayId)) return (false, "");
            AircraftData.WakeDesignation lastWake = rc.ReturnLastWakeOnRunwayById(runwayId);
            AircraftData.WakeDesignation myWake = vfrAircraft.AircraftData.AirframeWakeType;
            // Hold if the last wake on the runway is of a heavier category.
            if (lastWake > myWake)
                return (true, "caution wake turbulence");
            return (false, "");
        }

        // ════════════════════════════════════════════════════════
        // Script Creation Helpers
        // ════════════════════════════════════════════════════════

        private ScriptGenerator CreateExtendDownwindScript(Aircraft aircraft, ControllerAI atcAI,
            bool isProxy, string trafficInfo)
        {
            switch (atcAI.VFRAIRegion)
            {
                case ControllerAI.AIRegion.US:
                    return new US_VFR_ExtendDownwindScript(aircraft, atcAI, isProxy, trafficInfo);
                case ControllerAI.AIRegion.AU:
                    return new AU_VFR_ExtendDownwindScript(aircraft, atcAI, isProxy, trafficInfo);
                default:
                    return new UK_VFR_ExtendDownwindScript(aircraft, atcAI, isProxy, trafficInfo);
            }
        }

        private ScriptGenerator CreateOrbitScript(Aircraft aircraft, ControllerAI atcAI,
            bool isProxy, string direction, string trafficInfo)
        {
            switch (atcAI.VFRAIRegion)
            {
                case ControllerAI.AIRegion.US:
                    return new US_VFR_OrbitScript(aircraft, atcAI, isProxy, direction, trafficInfo);
                case ControllerAI.AIRegion.AU:
                    return new AU_VFR_OrbitScript(aircraft, atcAI, isProxy, direction, trafficInfo);
                default:
                    return new UK_VFR_OrbitScript(aircraft, atcAI, isProxy, direction, trafficInfo);
            }
        }

        private ScriptGenerator CreateCallBaseScript(Aircraft aircraft, ControllerAI atcAI,
            bool isProxy, string trafficInfo)
        {
            switch (atcAI.VFRAIRegion)
            {
                case ControllerAI.AIRegion.US:
                    return new US_VFR_CallBaseTurnScript(aircraft, atcAI, isProxy, trafficInfo);
                case ControllerAI.AIRegion.AU:
                    return new AU_VFR_CallBaseTurnScript(aircraft, atcAI, isProxy, trafficInfo);
                default:
                    return new UK_VFR_CallBaseTurnScript(aircraft, atcAI, isProxy, trafficInfo);
            }
        }

        private ScriptGenerator CreateGoAroundScript(Aircraft aircraft, ControllerAI atcAI,
            bool isProxy, string direction, string trafficInfo)
        {
            switch (atcAI.VFRAIRegion)
            {
                case ControllerAI.AIRegion.US:
                    return new US_VFR_GoAroundScript(aircraft, atcAI, isProxy, direction, trafficInfo);
                case ControllerAI.AIRegion.AU:
                    return new AU_VFR_GoAroundScript(aircraft, atcAI, isProxy, direction, trafficInfo);
                default:
                    return new UK_VFR_GoAroundScript(aircraft, atcAI, isProxy, direction, trafficInfo);
            }
        }

        private ScriptGenerator CreateCircuitBreakoutScript(Aircraft aircraft, ControllerAI atcAI,
            bool isProxy, string breakoutDirection)
        {
            switch (atcAI.VFRAIRegion)
            {
                case ControllerAI.AIRegion.US:
                    return new US_VFR_CircuitBreakoutScript(aircraft, atcAI, isProxy, breakoutDirection);
                case ControllerAI.AIRegion.AU:
                    return new AU_VFR_CircuitBreakoutScript(aircraft, atcAI, isProxy, breakoutDirection);
                default:
                    return new UK_VFR_CircuitBreakoutScript(aircraft, atcAI, isProxy, breakoutDirection);
            }
        }

        /// <summary>
        /// Issues an airport-busy advisory to an aircraft orbiting past the timeout
        /// threshold. The aircraft keeps orbiting (isOrbiting remains true).
        /// </summary>
        private ScriptGenerator CreateAirportBusyAdvisoryScript(Aircraft aircraft, ControllerAI atcAI, bool isProxy)
        {
            switch (atcAI.VFRAIRegion)
            {
                case ControllerAI.AIRegion.US:
                    return new US_VFR_AirportBusyAdvisoryScript(aircraft, atcAI, isProxy);
                case ControllerAI.AIRegion.AU:
                    return new AU_VFR_AirportBusyAdvisoryScript(aircraft, atcAI, isProxy);
                default:
                    return new UK_VFR_AirportBusyAdvisoryScript(aircraft, atcAI, isProxy);
            }
        }

        /// <summary>
        /// Get the effective circuit direction for an aircraft — runtime override if set,
        /// otherwise the airport default.
        /// </summary>
        private static string EffectiveCircuitDirection(Aircraft aircraft, ControllerAI atcAI, string runwayId)
        {
            string dir = aircraft.AircraftStateFlags.overrideCircuitDirection;
            if (string.IsNullOrEmpty(dir))
                dir = atcAI.Airport.GetCircuitDirection(runwayId);
            return dir;
        }

        /// <summary>
        /// Returns the opposite of the circuit direction.
        /// </summary>
        private static string OppositeOfCircuitDirection(Aircraft aircraft, ControllerAI atcAI, string runwayId)
        {
            string dir = EffectiveCircuitDirection(aircraft, atcAI, runwayId);
            // Any direction other than "left", including null when the airport returns none,
            // yields "left".
            return dir == "left" ? "right" : "left";
        }

        /// <summary>
        /// Remove any dictionary entries keyed by a destroyed Aircraft GameObject.
        /// Called once per tick at the start of OnEvaluate.
        /// </summary>
        private static void PurgeDeadEntries(Dictionary<Aircraft, float> dict)
        {
            if (dict.Count == 0) return;
            List<Aircraft> dead = null;
            foreach (KeyValuePair<Aircraft, float> kv in dict)
            {
                // Unity's overloaded null check also catches destroyed objects, so destroyed
                // aircraft are removed here.
                if (kv.Key == null || kv.Key.gameObject == null)
                {
                    // The list is created only on a hit and keys are removed after the loop, since
                    // a dictionary cannot change while enumerated.
                    if (dead == null) dead = new List<Aircraft>();
                    dead.Add(kv.Key);
                }
            }
            if (dead == null) return;
            for (int i = 0; i < dead.Count; i++) dict.Remove(dead[i]);
        }
    }
}
