/*
 * Picks at most one ATC action per call for aircraft on approach and returns it as a script
 * generator paired with the aircraft. OnEvaluate first scans the controller's pending requests
 * (airport in sight, established, go-around) and answers the first match. If none matches, it
 * walks the IFR aircraft, player aircraft first, and for each eligible one works through a chain
 * of checks: terrain escalation, IF altitude shaping, IF and IAF clearances, localizer-blowthrough
 * recovery, tower handoff, visual field-in-sight prompts and ICAO descend-via steps. Each step
 * reads and writes the aircraft's AircraftStateFlags, so the latches set on one evaluation shape
 * the next. The private helpers supply the geometry and distance tests, and ReturnRequestActions
 * lists the calls a player pilot may make.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;


using VectorInstructions;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Lets an instance of this task be created as an asset from Unity's create menu under the
    /// given path.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Tracon/Aircraft Approach Handler")]
    public class AircraftApproachHandler : AITaskBase
    {
        /// <summary>
        /// Returns (true, script, aircraft) for the single request or aircraft acted on, or (false,
        /// null, null) when nothing needs saying. Flags are changed before the tuple is returned,
        /// so one call handles at most one action.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Requests are checked in list order, and the first airport-in-sight, established or
            // fresh go-around request ends the call. A go-around request for an aircraft already
            // going around is handed back and skipped.
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase base_request = atcAI.PendingRequests[i];
                if (base_request is AirportInSightRequest)
                {
                    AircraftStateFlags flags = base_request.Aircraft.AircraftStateFlags;
                    // The script is built before calledFieldInSight is set, and pending vector
                    // instructions are cleared before the request is handed back.
                    TraconClearedVisualScript generator = new TraconClearedVisualScript(base_request.Aircraft, atcAI, isProxy);
                    flags.calledFieldInSight = true;
                    //Clear and stop any vector instruction.
                    flags.currentVectorInstruction?.ClearPendingInstructions();
                    atcAI.HandleRequest(base_request);
                    return (true, generator, base_request.Aircraft);
                }
                else if (base_request is ReportEstablishedRequest)
                {
                    AircraftStateFlags flags = base_request.Aircraft.AircraftStateFlags;
                    TraconAcknowledgeEstablishedScript generator = new TraconAcknowledgeEstablishedScript(base_request.Aircraft, atcAI, isProxy);
                    // Latches calledEstablished, which ReturnRequestActions and the blowthrough
                    // gate read to stop offering or checking the established call.
                    flags.calledEstablished = true;
                    atcAI.HandleRequest(base_request);
                    return (true, generator, base_request.Aircraft);
                }
                else if (base_request is TowerGoAroundRequest goAroundRequest)
                {
                    var aircraft = goAroundRequest.Aircraft;
                    var flags = aircraft.AircraftStateFlags;

                    // A repeated go-around report gets no new transmission. It is handed to the
                    // controller and the scan goes on to the next request.
                    if (flags.isGoingAround)
                    {
                        atcAI.HandleRequest(base_request);
                        continue;
                    }

                    var runway = flags.assignedRunway;
                    EventLogger.Log("[ApproachEval] Go-around (pilot declared on approach freq): " + aircraft.FlightPlan.planCallsign + " rwy " + runway, false);
                    Airport destAirport = aircraft.ReturnDestAirport();
                    // The aircraft leaves the runway's approaching list only at a player airport
                    // and only when a runway is assigned, since TryRemoveAircraftApproaching needs
                    // the runway id.
                    if (destAirport != null && destAirport.isPlayerAirport && !string.IsNullOrEmpty(runway))
                    {
                        destAirport.airportInstance.RunwayController.TryRemoveAircraftApproaching(runway, aircraft);
                    }
                    GoAroundContextScript goAroundScript = new GoAroundContextScript(aircraft, atcAI, isProxy, true, true);
                    // The go-around script is built first, and then SetToGoAroundState switches
                    // the flags before the request is handed back.
                    flags.SetToGoAroundState();
                    atcAI.HandleRequest(base_request);
                    return (true, goAroundScript, aircraft);
                }
            }

            // Despite the name, this list is not sorted here. The two passes copy it into
            // playerPrioBuffer with all player aircraft first and all others after, each group
            // keeping its original order. The buffer is a field, cleared and refilled on every
            // call.
            var sortedAircraft = atcAI.IFR_ControlledAircraft;
            playerPrioBuffer.Clear();
            for (int i = 0; i < sortedAircraft.Count; i++)
            {
                if (sortedAircraft[i].IsPlayer) playerPrioBuffer.Add(sortedAircraft[i]);
            }
            for (int i = 0; i < sortedAircraft.Count; i++)
            {
                if (!sortedAircraft[i].IsPlayer) playerPrioBuffer.Add(sortedAircraft[i]);
            }
            var playerPrioSorted = playerPrioBuffer;
            for (int y = 0; y < playerPrioSorted.Count; y++)
            {
                Aircraft aircraft = playerPrioSorted[y];
                // Only aircraft the controller may handle and that have a flight plan, a descent
                // instruction and the on-approach flag are evaluated further.
                if (!atcAI.ReturnAircraftCanBeHandled(aircraft))
                    continue;
                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                if (!flags.hasFlightPlan || !flags.hasDescentInstruction || !flags.isOnApproach)
                    continue;

                Airport airport = aircraft.ReturnDestAirport();
                Airport.ApproachType approachType = aircraft.ReturnApproachType(airport, flags.assignedRunway);

                Phraseology phraseology = atcAI.Region;
                // IF and IAF clearances need allowCleared. It holds when the flight plan's last
                // fix is the approach's first fix or the approach type is Procedure.
                bool allowCleared = aircraft.FlightPlan.lastInFpIsFirstInApproach || approachType == Airport.ApproachType.Procedure;

                Waypoint currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;
                Waypoint nextWaypoint = aircraft.WaypointPath.NextWaypoint;

                var vectorInstructionData = aircraft.VectorInstructionData;

                // Terrain-trouble escalation (player aircraft only): if a player has stayed in terrain trouble
                // for longer than 45 seconds, escalate according to the approach type:
                //  - Visual: mark the escalation and fall through to the normal visual procedure flow.
                //  - Otherwise: climb to the required safe altitude so the terrain conflict clears.
                // Latched per-aircraft.
                if (aircraft.IsPlayer && !flags.terrainEscalationIssued && vectorInstructionData != null
                    && vectorInstructionData.terrainTroubleStartTime >= 0f
                    && Time.time - vectorInstructionData.terrainTroubleStartTime > 45f)
                {
                    // Trouble duration is measured from terrainTroubleStartTime. A negative start
                    // time means no trouble, which the condition above already excludes. Example:
                    // start 100 s, now 150 s gives 50 s, which is past the 45 s limit.
                    float troubleDur = Time.time - vectorInstructionData.terrainTroubleStartTime;
                    if (approachType == Airport.ApproachType.Visual)
                    {
                        // For visual approaches the escalation only sets the latch and logs, and
                        // evaluation continues into the normal flow below.
                        flags.terrainEscalationIssued = true;
                        EventLogger.Log($"[VectorGuard] callsign={aircraft.FlightPlan.planCallsign}|terrainEscalation=visualFlow|troubleDur={troubleDur:F0}s", true);
                        // Fall through to the normal visual procedure flow.
                    }
                    else if (vectorInstructionData.terrainConflictRequiredAltFeet > 0)
                    {
                        // The climb target is the terrain-required altitude passed through
                        // RoundUpToNearest500.
                        int safeAlt = AltitudeUtilities.RoundUpToNearest500(vectorInstructionData.terrainConflictRequiredAltFeet);
                        // The climb is issued only when it raises the assigned altitude. Otherwise
                        // terrainEscalationIssued stays false and the check repeats on later
                        // evaluations.
                        if (safeAlt > flags.assignedAltitude)
                        {
                            flags.terrainEscalationIssued = true;
                            // Metric phrasing uses the controller airport's usesMetricAltitude.
                            // With no airport it uses whether the area code starts with "Z".
                            // Either way the build must enable metric altitude. The same
                            // expression recurs below for every altitude assignment.
                            bool escalationMetric = (atcAI.Airport?.usesMetricAltitude ?? atcAI.AreaCode.StartsWith("Z")) && atcAI.CommonData.VersionMaster.BuildVersion.EnableMetricAltitude;
                            flags.SetAssignedAltitude(safeAlt, escalationMetric, aircraft.ReturnRouteBearing());
                            EventLogger.Log($"[VectorGuard] callsign={aircraft.FlightPlan.planCallsign}|terrainEscalation=safetyClimb|target={safeAlt}|troubleDur={troubleDur:F0}s", true);
                            // The altitude set above is spoken through a vector-instruction
                            // script, and the call ends here for this aircraft.
                            VectorInstructionScript terrainEscalationClimbScript = new VectorInstructionScript(aircraft, atcAI, isProxy, false, true);
                            return (true, terrainEscalationClimbScript, aircraft);
                        }
                    }
                }

                // Marks a current waypoint flagged final but not approach while on approach, i.e.
                // a pre-final point that is not part of the approach itself.
                bool waypointAlteredPreFinal = flags.isOnApproach && currentWaypoint.isFinal && !currentWaypoint.isApproach;
                //This sets either the final or boundary altitude at the IF (not FAF) or next arcing waypoint so that aircraft explicitly maintain this altitude.
                if ((flags.currentVectorInstruction.IsInVectorSegment || waypointAlteredPreFinal) && !flags.isClearedIf && !currentWaypoint.isRunway)
                {
                    // The target altitude comes from the approach's IF planned altitude. If no IF
                    // has one, the highest planned altitude among final waypoints is used. If that
                    // is also zero, the reference fix's own planned altitude is used.
                    int plannedIfAlt = 0;
                    var approachWaypoints = aircraft.FlightPlan.assignedApproach?.Waypoints;
                    if (approachWaypoints != null)
                    {
                        foreach (var iWp in approachWaypoints)
                        {
                            if (iWp.isIF) { plannedIfAlt = iWp.plannedAlt; break; }
                        }
                    }
                    if (plannedIfAlt == 0 && approachWaypoints != null)
                    {
                        foreach (var fWp in approachWaypoints)
                        {
                            if (fWp.isFinal && fWp.plannedAlt > plannedIfAlt)
                                plannedIfAlt = fWp.plannedAlt;
                        }
                    }

                    const float ifProximityMiles = 0.5f;
                    bool nextWaypointValid = !nextWaypoint.Equals(Waypoint.invalidWaypoint);
                    double distanceToCurrent = TransformUtilities.WorldCoordDistanceMiles(aircraft.WorldPosition.worldCoord, currentWaypoint.worldPos.worldCoord);
                    // Within 0.5 miles of the current waypoint, and with a valid next waypoint,
                    // the reference fix moves to the next waypoint so the altitude tracks the fix
                    // ahead.
                    bool finalReached = nextWaypointValid && distanceToCurrent < ifProximityMiles;
                    bool metric = (atcAI.Airport?.usesMetricAltitude ?? atcAI.AreaCode.StartsWith("Z")) && atcAI.CommonData.VersionMaster.BuildVersion.EnableMetricAltitude;
                    Waypoint finalFixRef = finalReached ? nextWaypoint : currentWaypoint;
                    if (plannedIfAlt == 0) plannedIfAlt = finalFixRef.plannedAlt;
                    // The target is never below either the reference fix's planned altitude or the
                    // IF altitude found above.
                    int newAlt = Mathf.Max(finalFixRef.plannedAlt, plannedIfAlt);
                    // Off-approach fixes get floors. The first is 318 ft per mile from the fix to
                    // the field above field elevation; for example, field 500 ft and 10 miles
                    // gives 500 + 3180 = 3680. The second is field + 900. The result is then
                    // passed through RoundUpToNearest500 and capped by the constraint-anchored cap
                    // when one exists.
                    if (airport != null && !finalFixRef.isApproach)
                    {
                        int fieldElev = airport.elevationFeet;
                        float remainingNm = TransformUtilities.WorldCoordDistanceMilesFloat(finalFixRef.worldPos.worldCoord, airport.WorldCoord);
                        int physicsFloor = fieldElev + (int)(remainingNm * 318f);
                        newAlt = Mathf.Max(newAlt, physicsFloor);
                        newAlt = Mathf.Max(newAlt, fieldElev + 900);
                        newAlt = AltitudeUtilities.RoundUpToNearest500(newAlt);
                        int anchoredCap = ReturnConstraintAnchoredCapFeet(aircraft, finalFixRef, fieldElev);
                        if (anchoredCap > 0)
                            newAlt = Mathf.Min(newAlt, anchoredCap);
                    }
                    // A lower target is applied only if the descent profile is not already ahead
                    // of the assigned altitude. The profile counts as driving when the assigned
                    // altitude sits below the profile altitude minus its trigger lead.
                    bool tryingToDescend = true;
                    if (newAlt < flags.assignedAltitude)
                    {
                        float profileAltitude = AircraftDescentHandlerListener.ComputeProfileAltitude(aircraft);

                        if (profileAltitude > 0f &&
                            flags.assignedAltitude < profileAltitude - AircraftDescentHandlerListener.ReturnProfileTriggerLeadFeet(aircraft))
                        {
                            // Profile is currently driving the descent, so don't intervene.
                            tryingToDescend = false;
                        }
                    }

                    // The target normally only lowers the assigned altitude. During a go-around it
                    // is applied even when it raises it.
                    if ((newAlt < flags.assignedAltitude && tryingToDescend) || flags.isGoingAround)
                    {
                        flags.SetAssignedAltitude(newAlt, metric, aircraft.ReturnRouteBearing());
                    }
                }

                bool ifReached = !currentWaypoint.Equals(Waypoint.invalidWaypoint) && currentWaypoint.isIF;
                bool ifProximitySatisfied = true;
                // For an IF inside a vector-between-legs segment the aircraft has entered,
                // clearance also needs it within 3 miles of that waypoint. Otherwise proximity is
                // not checked.
                if (ifReached && currentWaypoint.isVectorBetweenLegs && flags.hasEnteredVectorBetweenLegs)
                {
                    const float arcIfProximityMiles = 3.0f;
                    double distToArcWp = TransformUtilities.WorldCoordDistanceMiles(aircraft.WorldPosition.worldCoord, currentWaypoint.worldPos.worldCoord);
                    ifProximitySatisfied = distToArcWp <= arcIfProximityMiles;
                }

                Waypoint lastWaypoint = aircraft.WaypointPath.LastWaypoint;
                // When the last waypoint is a vector bring-around, the lead-distance gate below is
                // skipped.
                bool inBringAroundWindow = !lastWaypoint.Equals(Waypoint.invalidWaypoint) && lastWaypoint.isVectorBringAround;
                bool bringAroundInterceptSafe = true;

                // Aircraft flying straight into the procedure IF are only cleared once they are within a
                // speed-dependent lead distance of the fix.
                bool interceptsFromFirstFix = ifReached && currentWaypoint.isProcedure && !currentWaypoint.isVectorBetweenLegs
                    && aircraft.FlightPlan.lastInFpIsFirstInApproach && !inBringAroundWindow;
                if (interceptsFromFirstFix)
                {
                    float groundSpeed = aircraft.AircraftData.GroundSpeedKnots;
                    // Lead distance is 8 miles for GA. Otherwise it is ground speed clamped to
                    // 200..500 kt, divided by 60 and times 2.5, with at least 12. Example: 420 kt
                    // gives 17.5 miles, 250 kt gives 10.4 so 12 is used, and the most is about
                    // 20.8.
                    float leadNm = aircraft.AircraftPerformanceData.isGA ? 8f : Mathf.Max(12f, Mathf.Clamp(groundSpeed, 200f, 500f) / 60f * 2.5f);
                    bringAroundInterceptSafe = TransformUtilities.WorldCoordDistanceMiles(aircraft.WorldPosition.worldCoord, currentWaypoint.worldPos.worldCoord) <= leadNm;
                }

                // Clearance feasibility: don't clear an aircraft to the IF when it is too high to make the intercept altitude.
                bool clearanceFeasible = true;
                if (ifReached && allowCleared && !flags.isClearedIf)
                {
                    float distToIf = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, currentWaypoint.worldPos.worldCoord);
                    int interceptAlt = currentWaypoint.plannedAlt > 0 ? currentWaypoint.plannedAlt : flags.assignedAltitude;
                    float excessFt = aircraft.AircraftData.Altitude - interceptAlt;
                    // An aircraft may descend at most 450 ft per mile to the IF. Example: 9000 ft
                    // with intercept 3000 ft at 10 miles gives 6000 ft excess, more than 4500, so
                    // the clearance is deferred (needNm logs 13).
                    if (excessFt > 0f && excessFt > distToIf * 450f)
                    {
                        clearanceFeasible = false;
                        // The defer log line and start time are latched once per deferral, and the
                        // start time drives the 60 s timeout below.
                        if (!flags.clearanceFeasibilityDeferLogged)
                        {
                            flags.clearanceFeasibilityDeferLogged = true;
                            flags.clearanceFeasibilityDeferStartTime = Time.time;
                            EventLogger.Log($"[VectorGuard] callsign={aircraft.FlightPlan.planCallsign}|defer=clearanceFeasibility|alt={(int)aircraft.AircraftData.Altitude}|interceptAlt={interceptAlt}|distToIf={distToIf:F1}nm|needNm={excessFt / 450f:F0}", aircraft.IsPlayer);
                        }
                        // While vectoring, a high aircraft is first told to descend to the
                        // intercept altitude. Off-approach fixes get a field + 900 floor and
                        // rounding. The instruction is spoken only if it lowers the current
                        // assignment.
                        if (flags.currentVectorInstruction.IsInVectorSegment)
                        {
                            int deferAlt = interceptAlt;
                            if (airport != null && !currentWaypoint.isApproach)
                            {
                                deferAlt = Mathf.Max(deferAlt, airport.elevationFeet + 900);
                                deferAlt = AltitudeUtilities.RoundUpToNearest500(deferAlt);
                            }
                            if (flags.assignedAltitude > deferAlt)
                            {
                                bool metricDefer = (atcAI.Airport?.usesMetricAltitude ?? atcAI.AreaCode.StartsWith("Z")) && atcAI.CommonData.VersionMaster.BuildVersion.EnableMetricAltitude;
                                flags.SetAssignedAltitude(deferAlt, metricDefer, aircraft.ReturnRouteBearing());
                                EventLogger.Log($"[VectorGuard] callsign={aircraft.FlightPlan.planCallsign}|action=deferDescent|target={deferAlt}|from={(int)aircraft.AircraftData.Altitude}", aircraft.IsPlayer);
                                VectorInstructionScript deferScript = new VectorInstructionScript(aircraft, atcAI, isProxy, false, true);
                                return (true, deferScript, aircraft);
                            }
                            // A player aircraft may get a new approach instead of waiting. This
                            // happens when the excess is over 700 ft per mile, when 60 s have
                            // passed since deferral began, or when it is within 2 miles of the IF
                            // and still high.
                            bool unmakeable = excessFt > distToIf * 700f;
                            bool deferTimedOut = flags.clearanceFeasibilityDeferStartTime >= 0f && Time.time - flags.clearanceFeasibilityDeferStartTime > 60f;
                            bool atIfStillHigh = distToIf < 2f;
                            if (aircraft.IsPlayer && airport != null && (unmakeable || deferTimedOut || atIfStillHigh))
                            {
                                string trigger = unmakeable ? "unmakeable" : deferTimedOut ? "deferTimeout" : "atIfStillHigh";
                                float deferDur = flags.clearanceFeasibilityDeferStartTime >= 0f ? Time.time - flags.clearanceFeasibilityDeferStartTime : -1f;
                                EventLogger.Log($"[VectorGuard] callsign={aircraft.FlightPlan.planCallsign}|action=bringAround|trigger={trigger}|excess={(int)excessFt}|distToIf={distToIf:F1}|deferDur={deferDur:F0}s", true);
                                // On a successful regeneration the deferral and fallback latches
                                // are cleared and evaluation moves to the next aircraft. On
                                // failure it logs and falls through with clearanceFeasible still
                                // false, so no IF clearance is given this call.
                                if (Singleton<FlightPlanningUtilities>.main.RegenerateApproach(airport, aircraft, atcAI.CommonData, true, false))
                                {
                                    flags.clearanceFeasibilityDeferLogged = false;
                                    flags.clearanceFeasibilityDeferStartTime = -1f;
                                    flags.fallbackClearanceDeclinedLogged = false;
                                    flags.currentVectorInstruction.ResetGaveLocalizerVector();
                                    continue;
                                }
                                EventLogger.Log("[VectorGuard] callsign=" + aircraft.FlightPlan.planCallsign + "|action=bringAroundFailed|still deferring", true);
                            }
                        }
                    }
                    else
                    {
                        // Once the clearance is feasible again, any open deferral is logged as
                        // resolved and its state reset, so a later deferral starts a fresh timer.
                        if (flags.clearanceFeasibilityDeferLogged && flags.clearanceFeasibilityDeferStartTime >= 0f)
                        {
                            EventLogger.Log($"[VectorGuard] callsign={aircraft.FlightPlan.planCallsign}|resolve=clearanceFeasibility|deferDuration={Time.time - flags.clearanceFeasibilityDeferStartTime:F0}s", aircraft.IsPlayer);
                        }
                        flags.clearanceFeasibilityDeferLogged = false;
                        flags.clearanceFeasibilityDeferStartTime = -1f;
                    }
                }

                if (ifReached && allowCleared && !flags.isClearedIf && ifProximitySatisfied && bringAroundInterceptSafe && clearanceFeasible)
                {
                    // The clearance altitude is at least the assigned runway's FAF altitude when
                    // the runway is known, otherwise the current assigned altitude.
                    int safeAlt = flags.assignedAltitude;
                    string clearanceRunway = flags.assignedRunway;
                    if (airport.runwaysById.ContainsKey(clearanceRunway))
                        safeAlt = airport.runwaysById[clearanceRunway].fafAltitude;

                    // An assigned altitude of -1 leaves the fix's planned altitude as is.
                    // Otherwise the higher of the safe and planned altitudes is passed through
                    // RoundToNearestHundred.
                    int setAlt = currentWaypoint.plannedAlt;
                    if (flags.assignedAltitude != -1)
                        setAlt = ExtensionMethods.RoundToNearestHundred(Mathf.Max(safeAlt, currentWaypoint.plannedAlt));

                    if (flags.isGoingAround) flags.ResetGoAroundState();
                    flags.isClearedIf = true;
                    flags.currentVectorInstruction?.ClearPendingInstructions();
                    flags.clearedDirectWaypointId = currentWaypoint.nameId;
                    // These reset values mean side unknown (int.MinValue) and no previous
                    // cross-track (-1), so blowthrough tracking in TryDeclareLocalizerBlowthrough
                    // restarts from this clearance.
                    flags.blowthroughInitialSide = int.MinValue;
                    flags.blowthroughLastCrossNm = -1f;
                    if (aircraft.IsPlayer)
                        flags.vectoringSession.Close(aircraft, "cleared direct " + currentWaypoint.nameId + " (IF)");

                    bool betweenLegs = currentWaypoint.isVectorBetweenLegs;
                    // The clearance is spoken when the aircraft was not already cleared to the
                    // IAF, or when it is in a between-legs vector segment. An IAF-cleared aircraft
                    // is marked cleared to the IF silently.
                    if (!flags.isClearedIaf || flags.hasEnteredVectorBetweenLegs)
                    {
                        // The spoken fix is the approach's procedure IF, whose planned altitude,
                        // if positive, overrides setAlt. Without one, the current waypoint is
                        // used.
                        Waypoint movedIf = Waypoint.invalidWaypoint;
                        foreach (var wp in aircraft.FlightPlan.assignedApproach.Waypoints)
                        {
                            if (wp.isIF && wp.isProcedure) { if (wp.plannedAlt > 0) setAlt = wp.plannedAlt; movedIf = wp; break; }
                        }
                        if (movedIf.Equals(Waypoint.invalidWaypoint)) movedIf = currentWaypoint;

                        if (betweenLegs)
                        {
                            // Advancing the index steps the path past the between-legs vector
                            // waypoint, and the vector state is reset so vectoring does not
                            // resume.
                            aircraft.WaypointPath.AdvanceIndex();
                            flags.hasEnteredVectorBetweenLegs = false;
                            flags.wasInVectorInstruction = false;
                            if (flags.currentVectorInstruction != null)
                                flags.currentVectorInstruction.ResetInstruction();
                        }

                        bool metricIf = (atcAI.Airport?.usesMetricAltitude ?? atcAI.AreaCode.StartsWith("Z")) && atcAI.CommonData.VersionMaster.BuildVersion.EnableMetricAltitude;
                        if (setAlt > 0)
                        {
                            flags.SetAssignedAltitude(setAlt, metricIf, aircraft.ReturnRouteBearing());
                            flags.lastSpokenAltitude = flags.assignedAltitude;
                            // setAlt is read back from the flags so the spoken altitude and
                            // lastSpokenAltitude match what SetAssignedAltitude stored.
                            setAlt = flags.assignedAltitude;
                        }

                        ClearedDirectIf directScript = new ClearedDirectIf(aircraft, atcAI, isProxy, movedIf, currentWaypoint, setAlt, allowCleared, interceptsFromFirstFix);
                        return (true, directScript, aircraft);
                    }
                    if (betweenLegs)
                    {
                        // Silent case: an IAF-cleared aircraft at a between-legs IF still has its
                        // path advanced and vector state reset. No script is returned, and
                        // evaluation continues below.
                        aircraft.WaypointPath.AdvanceIndex();
                        flags.hasEnteredVectorBetweenLegs = false;
                        flags.wasInVectorInstruction = false;
                        if (flags.currentVectorInstruction != null)
                            flags.currentVectorInstruction.ResetInstruction();
                    }
                }

                bool iafReached = false;
                if (aircraft.FlightPlan.lastInFpIsFirstInApproach)
                {
                    // When the flight plan joins the approach at its first fix, reaching that fix
                    // counts only within the same speed-based lead distance as the IF gate.
                    string firstFixId = aircraft.FlightPlan.assignedApproach.ReturnFirstWaypointInPath(false).nameId;
                    iafReached = !currentWaypoint.Equals(Waypoint.invalidWaypoint) && currentWaypoint.nameId == firstFixId;
                    if (iafReached)
                    {
                        float gsIaf = aircraft.AircraftData.GroundSpeedKnots;
                        float leadNmIaf = aircraft.AircraftPerformanceData.isGA ? 8f : Mathf.Max(12f, Mathf.Clamp(gsIaf, 200f, 500f) / 60f * 2.5f);
                        if (TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, currentWaypoint.worldPos.worldCoord) > leadNmIaf)
                            iafReached = false;
                    }
                }
                else if (!currentWaypoint.Equals(Waypoint.invalidWaypoint) && currentWaypoint.isIAF
                    && aircraft.FlightPlan.assignedApproach.ReturnFirstWaypointInPath(false).isInFlightPlan
                    && TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, currentWaypoint.worldPos.worldCoord) < 6f)
                {
                    iafReached = true;
                }
                if (iafReached && flags.isGoingAround && aircraft.FlightPlan.usingChartedGoAround && !currentWaypoint.Equals(Waypoint.invalidWaypoint))
                {
                    float distMissed = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, currentWaypoint.worldPos.worldCoord);
                    // While flying a charted missed approach, the IAF clearance is held until the
                    // aircraft is within 6 miles of the fix.
                    if (distMissed >= 6f)
                    {
                        EventLogger.Log($"[GoAround] {aircraft.FlightPlan.planCallsign}: IAF clearance for {currentWaypoint.nameId} HELD — still flying the charted missed approach ({distMissed:F1} nm out)", false);
                        iafReached = false;
                    }
                }
                bool hasBetweenLegsSegment = aircraft.FlightPlan.assignedApproach.Waypoints.Any(w => w.isVectorBetweenLegs);
                // Approaches with between-legs vector segments reached by a descent transition
                // never get an IAF clearance here. They are cleared at the IF instead.
                bool betweenLegsTransition = flags.hasDescentApproachTransition && hasBetweenLegsSegment;
                // The IAF clearance is given once, never after an IF clearance, and follows the
                // same flag sequence as the IF clearance.
                if (iafReached && allowCleared && !flags.isClearedIaf && !flags.isClearedIf && !betweenLegsTransition)
                {
                    int iafAlt = currentWaypoint.plannedAlt;
                    if (flags.isGoingAround) flags.ResetGoAroundState();
                    flags.isClearedIaf = true;
                    flags.currentVectorInstruction?.ClearPendingInstructions();
                    flags.clearedDirectWaypointId = currentWaypoint.nameId;
                    flags.blowthroughInitialSide = int.MinValue;
                    flags.blowthroughLastCrossNm = -1f;
                    bool metricIaf = (atcAI.Airport?.usesMetricAltitude ?? atcAI.AreaCode.StartsWith("Z")) && atcAI.CommonData.VersionMaster.BuildVersion.EnableMetricAltitude;
                    if (iafAlt > 0)
                    {
                        flags.SetAssignedAltitude(iafAlt, metricIaf, aircraft.ReturnRouteBearing());
                        flags.lastSpokenAltitude = flags.assignedAltitude;
                        iafAlt = flags.assignedAltitude;
                    }
                    if (aircraft.IsPlayer)
                        flags.vectoringSession.Close(aircraft, "cleared direct " + currentWaypoint.nameId + " (IAF)");
                    ClearedDirectIaf iafScript = new ClearedDirectIaf(aircraft, atcAI, isProxy, currentWaypoint, iafAlt, allowCleared);
                    return (true, iafScript, aircraft);
                }

                var wpPath = aircraft.WaypointPath;
                int wpIdx = wpPath.WaypointIndex;
                int wpCount = wpPath.Waypoints.Count;
                // Terminal recovery for a player near the end of its path: the index is the last
                // or second-to-last, e.g. 6 or 7 of 8 waypoints. It applies only while uncleared
                // and not going around. No script is returned, so evaluation of this aircraft
                // continues.
                if (aircraft.IsPlayer && airport != null && flags.isOnApproach && !flags.isClearedIf && !flags.isClearedIaf && !flags.calledFieldInSight && !flags.hasLandingClearance && !flags.isGoingAround && wpIdx + 1 >= wpCount - 1)
                {
                    float fieldBearingFromNow = TransformUtilities.WorldCoordBearingBetween(aircraft.WorldPosition.worldCoord, airport.WorldCoord);
                    float angleOffNow = Mathf.Abs(Mathf.DeltaAngle(aircraft.AircraftData.HeadingTrue, fieldBearingFromNow));
                    // An aircraft heading 90 degrees or more away from the bearing to the field
                    // gets its approach regenerated.
                    if (angleOffNow >= 90f)
                    {
                        EventLogger.Log($"[VectorGuard] callsign={aircraft.FlightPlan.planCallsign}|terminalRecovery=declared|offField={angleOffNow:F0}|curr={currentWaypoint.nameId}|alt={(int)aircraft.AircraftData.Altitude}", true);
                        Singleton<FlightPlanningUtilities>.main.RegenerateApproach(airport, aircraft, atcAI.CommonData, true, false);
                    }
                }

                // Set when the aircraft should be handed to tower. The handoff itself happens at
                // the end of this aircraft's evaluation.
                bool bringAroundVisualGate = false;
                if (approachType == Airport.ApproachType.Procedure || aircraft.FlightPlan.lastInFpIsFirstInApproach)
                {
                    bool isClearedIfOrIaf = flags.isClearedIaf || flags.isClearedIf;
                    bool stillBetweenLegs = currentWaypoint.isVectorBetweenLegs && flags.hasEnteredVectorBetweenLegs;
                    if (!isClearedIfOrIaf && !stillBetweenLegs)
                    {
                        // An uncleared aircraft already past the IF or on a final waypoint cannot
                        // be cleared normally. AI aircraft are marked cleared silently, and player
                        // aircraft must pass the geometric check.
                        bool wpPastThreshold = currentWaypoint.isPastIF || currentWaypoint.isFinal;
                        if (wpPastThreshold)
                        {
                            if (!aircraft.IsPlayer)
                            {
                                if (flags.isGoingAround) flags.ResetGoAroundState();
                                flags.isClearedIf = true;
                                flags.currentVectorInstruction?.ClearPendingInstructions();
                                isClearedIfOrIaf = true;
                            }
                            else
                            {
                                bool fallbackOnFinal = false;
                                float crossTrackMilesDbg = -1f;
                                float angleOffFinalDbg = -1f;

                                // Geometric localizer-intercept check: the aircraft must be close to the final course line
                                // and pointed along it.
                                Waypoint finalWp = aircraft.WaypointPath.LastWaypoint;
                                if (!finalWp.Equals(Waypoint.invalidWaypoint))
                                {
                                    // The course line runs from the path's last waypoint to the
                                    // current waypoint in the horizontal plane.
                                    Vector3 fieldPos = new Vector3(finalWp.worldPos.Position.x, 0f, finalWp.worldPos.Position.z);
                                    Vector3 ifPos = new Vector3(currentWaypoint.worldPos.Position.x, 0f, currentWaypoint.worldPos.Position.z);
                                    Vector3 courseDir = (ifPos - fieldPos);
                                    if (courseDir.sqrMagnitude > 0.001f)
                                    {
                                        courseDir = courseDir.normalized;
                                        Vector3 acPos = new Vector3(aircraft.transform.position.x, 0f, aircraft.transform.position.z);
                                        Vector3 acOffset = acPos - fieldPos;
                                        // Cross-track is the perpendicular offset from the course
                                        // line, scaled by /0.1/1852 into miles. The fallback needs
                                        // at most 1.5 miles off and a heading within 30 degrees of
                                        // the course bearing.
                                        crossTrackMilesDbg = Mathf.Abs(Vector3.Cross(courseDir, acOffset).y) / 0.1f / 1852f;
                                        float courseBearingDbg = VectoringUtilities.ReturnHeading(courseDir);
                                        angleOffFinalDbg = Mathf.Abs(Mathf.DeltaAngle(aircraft.AircraftData.HeadingTrue, courseBearingDbg));
                                        fallbackOnFinal = crossTrackMilesDbg <= 1.5f && angleOffFinalDbg <= 30f;
                                    }
                                }

                                if (fallbackOnFinal)
                                {
                                    if (flags.isGoingAround) flags.ResetGoAroundState();
                                    flags.isClearedIf = true;
                                    flags.currentVectorInstruction?.ClearPendingInstructions();
                                    isClearedIfOrIaf = true;
                                    flags.clearedDirectWaypointId = currentWaypoint.nameId;
                                    flags.blowthroughInitialSide = int.MinValue;
                                    flags.blowthroughLastCrossNm = -1f;
                                    // Close the vectoring episode — fallback clearance is the equivalent of a hand clearance.
                                    flags.vectoringSession.Close(aircraft, "established on final (fallback clearance)");
                                    // Altitude choice and IF lookup repeat the normal IF
                                    // clearance. The script is given false for the last argument
                                    // instead of interceptsFromFirstFix.
                                    int safeAlt = flags.assignedAltitude;
                                    if (airport.runwaysById.ContainsKey(flags.assignedRunway))
                                        safeAlt = airport.runwaysById[flags.assignedRunway].fafAltitude;

                                    int setAlt = currentWaypoint.plannedAlt;
                                    if (flags.assignedAltitude != -1)
                                        setAlt = ExtensionMethods.RoundToNearestHundred(Mathf.Max(safeAlt, currentWaypoint.plannedAlt));

                                    Waypoint movedIf = Waypoint.invalidWaypoint;
                                    foreach (var wp in aircraft.FlightPlan.assignedApproach.Waypoints)
                                    {
                                        if (wp.isIF && wp.isProcedure) { if (wp.plannedAlt > 0) setAlt = wp.plannedAlt; movedIf = wp; break; }
                                    }
                                    if (movedIf.Equals(Waypoint.invalidWaypoint)) movedIf = currentWaypoint;

                                    EventLogger.Log($"[VectorGuard] callsign={aircraft.FlightPlan.planCallsign}|fallback=spokenClearance|crossNm={crossTrackMilesDbg:F1}|hdgDelta={angleOffFinalDbg:F0}", true);

                                    bool metricFb = (atcAI.Airport?.usesMetricAltitude ?? atcAI.AreaCode.StartsWith("Z")) && atcAI.CommonData.VersionMaster.BuildVersion.EnableMetricAltitude;
                                    if (setAlt > 0)
                                    {
                                        flags.SetAssignedAltitude(setAlt, metricFb, aircraft.ReturnRouteBearing());
                                        flags.lastSpokenAltitude = flags.assignedAltitude;
                                        setAlt = flags.assignedAltitude;
                                    }

                                    ClearedDirectIf directScript = new ClearedDirectIf(aircraft, atcAI, isProxy, movedIf, currentWaypoint, setAlt, allowCleared, false);
                                    return (true, directScript, aircraft);
                                }
                                else if (!flags.fallbackClearanceDeclinedLogged)
                                {
                                    // The decline is logged once. The flag is reset when an
                                    // approach is regenerated, so a new approach can log again.
                                    flags.fallbackClearanceDeclinedLogged = true;
                                    EventLogger.Log($"[VectorGuard] callsign={aircraft.FlightPlan.planCallsign}|fallback=declined|crossNm={crossTrackMilesDbg:F1}|hdgDelta={angleOffFinalDbg:F0}|wp={currentWaypoint.nameId}", true);
                                }
                            }
                        }
                    }

                    // Blowthrough checks run only for player aircraft that are cleared but have
                    // not reported established, are not going around, and have a destination
                    // airport.
                    if (aircraft.IsPlayer && isClearedIfOrIaf && !flags.calledEstablished && !flags.isGoingAround && airport != null)
                    {
                        var (declared, clearanceScript) = TryDeclareLocalizerBlowthrough(
                            aircraft, atcAI, airport, currentWaypoint, isProxy);
                        if (declared)
                            return (true, clearanceScript, aircraft);
                    }
                    // With an approach, handoff needs a clearance and the aircraft within 10 miles
                    // by the helper's measure. Without a planned approach, range alone is enough.
                    if (aircraft.FlightPlan.planHasApproach && isClearedIfOrIaf)
                    {
                        if (ReturnAircraftInRangeToRunway(aircraft, 10f))
                        {
                            bringAroundVisualGate = true;
                        }
                    }
                    else if (!aircraft.FlightPlan.planHasApproach)
                    {
                        if (ReturnAircraftInRangeToRunway(aircraft, 10f))
                        {
                            bringAroundVisualGate = true;
                        }
                    }
                }
                else if (approachType == Airport.ApproachType.Visual)
                {
                    // After the field-in-sight call, handoff is triggered by the track-distance
                    // check. For player aircraft it can also come from a straight-line distance
                    // under 10 miles to the threshold.
                    if (flags.waitingCallFieldInSight && flags.calledFieldInSight)
                    {
                        if (ReturnAircraftInRangeToRunway(aircraft, 10f))
                        {
                            bringAroundVisualGate = true;
                        }
                        else if (aircraft.IsPlayer && ReturnAircraftWithinRangeToRunway(aircraft, 10))
                        {
                            EventLogger.Log($"[DepartureEval] Tower handoff (visual, threshold distance): {aircraft.FlightPlan.planCallsign} rwy {flags.assignedRunway}", false);
                            bringAroundVisualGate = true;
                        }
                    }
                    else if (flags.waitingCallFieldInSight && !flags.calledFieldInSight)
                    {
                        // Timeout case: the aircraft has flown close to the runway without ever calling field in sight.
                        // Don't hand off to tower, go around instead.
                        if (ReturnAircraftWithinRangeToRunway(aircraft, 4))
                        {
                            string rwyVis = flags.assignedRunway;
                            EventLogger.Log($"[DepartureEval] Go-around (visual, no field in sight): {aircraft.FlightPlan.planCallsign} rwy {rwyVis}", false);
                            TraconInitiateGoAroundScript goAroundVis = new TraconInitiateGoAroundScript(aircraft, atcAI, isProxy);
                            flags.ResetGoAroundState();
                            flags.SetToGoAroundState();
                            flags.isGoingAroundFromVisual = true;
                            return (true, goAroundVis, aircraft);
                        }
                    }
                    else if(!flags.waitingCallFieldInSight && !flags.calledFieldInSight)
                    {

                        // A missing runway skips this aircraft, which also skips the ICAO and
                        // handoff steps below.
                        string rwy = flags.assignedRunway;
                        if (!airport.runwaysById.TryGetValue(rwy, out RunwayDetails runway))
                            continue;
                        Vector3 approachRunwayPos = runway.ReturnStartPos(atcAI.CommonData.PlayerData, flags.assignedExtendedThreshold);
                        // && binds before ||, so this skips an aircraft going around that has not
                        // passed the airport, or any aircraft on a SID or STAR waypoint.
                        if (flags.isGoingAround && !flags.hasGoAroundPassedAirport || currentWaypoint.isSid || currentWaypoint.isStar)
                        {
                            continue;
                        }
                        else if (currentWaypoint.isRoute)
                        {
                            // On a route waypoint the prompt is considered only if a final
                            // waypoint lies ahead of the current index.
                            bool hasFinalInRemainingPath = false;
                            WaypointPath waypointPath = aircraft.WaypointPath;
                            List<Waypoint> waypointList = waypointPath?.Waypoints;
                            if (waypointList != null)
                            {
                                for (int idx = waypointPath.WaypointIndex + 1; idx < waypointList.Count; idx++)
                                {
                                    if (waypointList[idx].isFinal)
                                    {
                                        hasFinalInRemainingPath = true;
                                        break;
                                    }
                                }
                            }
                            if (!hasFinalInRemainingPath)
                                continue;
                        }

                        float visibilityMiles = PositionUtilities.ResolveFieldInSightVisibilityNm(airport.visibilityMiles, airport.visibilityKms);
                        Vector3 runwayDir = runway.ReturnRunwayDir(atcAI.CommonData.PlayerData);

                        // The aircraft must be inside the runway's visibility cone, sized by the
                        // field visibility, and its nose must point toward the threshold before it
                        // is asked to report the field.
                        if (!PositionUtilities.IsInRunwayVisibilityCone(approachRunwayPos, runwayDir, aircraft.WorldPosition.Position, visibilityMiles, PositionUtilities.FieldInSightConeHalfAngleDeg))
                        {
                            continue;
                        }

                        Vector3 noseFwd = Quaternion.Euler(0f, aircraft.AircraftData.HeadingTrue, 0f) * Vector3.forward;
                        if (!PositionUtilities.IsNoseTowardThreshold(aircraft.WorldPosition.Position, noseFwd, approachRunwayPos, PositionUtilities.FieldInSightFacingMaxAngleDeg))
                        {
                            continue;
                        }

                        // The prompt script is returned without changing any flags here.
                        TraconReportFieldInSightScript generator = new TraconReportFieldInSightScript(aircraft, atcAI, isProxy);
                        return (true, generator, aircraft);
                    }
                }
                // ICAO descend-via: while on a STAR with altitude restrictions and not vectoring
                // or cleared, the aircraft is stepped down to the next restricted waypoint's
                // altitude.
                if(phraseology == Phraseology.ICAO && !bringAroundVisualGate)
                {
                    //check if star uses "descend via phrasology"
                    bool hasStar = aircraft.FlightPlan.planHasStar;
                    bool starHasRestriction = hasStar && aircraft.FlightPlan.assignedStar.HasAltitudeRestrictions;
                    if (hasStar && starHasRestriction && currentWaypoint.isStar && !flags.isClearedIf && !flags.calledFieldInSight && !flags.currentVectorInstruction.IsInVectorSegment)
                    {
                        Waypoint restrictedWaypoint = aircraft.WaypointPath.ReturnNextWaypointWithRestriction(0, false, false);
                        if (restrictedWaypoint.Equals(Waypoint.invalidWaypoint))
                        {
                            continue;
                        }
                        int alt = restrictedWaypoint.plannedAlt;
                        if (alt <= 0)
                        {
                            continue;
                        }
                        // The restriction is raised to at least the plan's shelf altitude and then
                        // passed through RoundToNearestHundred.
                        alt = ExtensionMethods.RoundToNearestHundred(Mathf.Max(alt, aircraft.FlightPlan.shelfAltitide));
                        // only descend if the restriction is below the current assigned altitude
                        if (alt >= flags.assignedAltitude)
                        {
                            continue;
                        }
                        bool metricKept = (atcAI.Airport?.usesMetricAltitude ?? atcAI.AreaCode.StartsWith("Z")) && atcAI.CommonData.VersionMaster.BuildVersion.EnableMetricAltitude;
                        flags.SetAssignedAltitude(alt, metricKept, aircraft.ReturnRouteBearing());
                        VectorInstructionScript vectorInstructionScript = new VectorInstructionScript(aircraft, atcAI, isProxy, false, true); //just send and altitude instruction
                        return (true, vectorInstructionScript, aircraft);
                    }
                }

                if (bringAroundVisualGate)
                {
                    // Handoff marks the landing phase, clears go-around state and hands the
                    // aircraft off. A tower frequency gets a handoff script, and an airport
                    // without one gets a no-frequency script for "tower".
                    flags.isLandingPhase = true;
                    flags.ResetGoAroundState();

                    atcAI.HandoffAircraft(aircraft);
                    if (airport.hasTowerFrequency)
                    {
                        GenericTowerHandoffScript handoffScript = new GenericTowerHandoffScript(aircraft, atcAI, isProxy, true);
                        return (true, handoffScript, aircraft);
                    }
                    else
                    {
                        GenericNoFrequencyScript noFrequencyScript = new GenericNoFrequencyScript(aircraft, atcAI, isProxy, "tower");
                        return (true, noFrequencyScript, aircraft);
                    }
                }
            }
            // No request matched and no aircraft needed action during this evaluation.
            return (false, null, null);
        }

        //Decide-and-speak path for a localizer blowthrough. The aircraft's lateral side of the final course is
        //latched on the first evaluation; a blowthrough is only declared after it has crossed to the other side,
        //and then only when it is well off the course and heading away from it, or when it is far off and the
        //cross-track keeps growing. A declared blowthrough regenerates the approach.
        private (bool declared, ScriptGenerator script) TryDeclareLocalizerBlowthrough(
            Aircraft aircraft, ControllerAI atcAI, Airport airport, Waypoint currentWp, bool isProxy)
        {
            // Thresholds: declare when more than 1.5 miles off and more than 60 degrees off
            // course. Count as centred within 0.3 miles. Declare when more than 3 miles off and
            // still drifting away.
            const float BlowthroughMinCrossTrackNm = 1.5f;
            const float BlowthroughMinHeadingDelta = 60f;
            const float BlowthroughCaptureCentreStraddleNm = 0.3f;
            const float BlowthroughCommittedOffCourseNm = 3.0f;

            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            // Only approaches with a procedure IF are checked. Without one a blowthrough is never
            // declared.
            bool hasBetweenLegsIf = false;
            foreach (var wp in aircraft.FlightPlan.assignedApproach.Waypoints)
            {
                if (wp.isIF && wp.isProcedure) { hasBetweenLegsIf = true; break; }
            }
            if (!hasBetweenLegsIf) return (false, null);

            RunwayDetails runway;
            if (!airport.runwaysById.TryGetValue(flags.assignedRunway, out runway)) return (false, null);

            // The field point is the assigned runway's start position, including any extended
            // threshold, flattened to the ground plane.
            Vector3 fieldPos = runway.ReturnStartPos(atcAI.CommonData.PlayerData, flags.assignedExtendedThreshold);
            fieldPos = new Vector3(fieldPos.x, 0f, fieldPos.z);

            Vector3 courseDir = Vector3.zero;
            List<Waypoint> approachWps = aircraft.FlightPlan.assignedApproach.Waypoints;
            // The course runs from the last non-runway approach waypoint toward the field. It is
            // used only if that waypoint is at least a mile away. The loop stops at the first
            // non-runway waypoint either way.
            for (int i = approachWps.Count - 1; i >= 0; i--)
            {
                if (approachWps[i].isRunway) continue;
                Vector3 wpPos = new Vector3(approachWps[i].worldPos.Position.x, 0f, approachWps[i].worldPos.Position.z);
                Vector3 dirToWp = fieldPos - wpPos;
                if (dirToWp.magnitude / 0.1f / 1852f >= 1f) courseDir = dirToWp;
                break;
            }
            // If no usable waypoint course exists, the runway direction is used. With a zero
            // direction, nothing is declared.
            if (courseDir.sqrMagnitude <= 0.001f)
            {
                Vector3 rwyDir = runway.ReturnRunwayDir(atcAI.CommonData.PlayerData);
                courseDir = new Vector3(rwyDir.x, 0f, rwyDir.z);
            }
            if (courseDir.sqrMagnitude <= 0.001f) return (false, null);
            courseDir = courseDir.normalized;
            float courseBearing = VectoringUtilities.ReturnHeading(courseDir);

            // Skip while the current approach leg disagrees with the final course (aircraft not yet on the final segment).
            Waypoint lastWp = aircraft.WaypointPath.LastWaypoint;
            // The check is skipped while the current procedure leg differs by more than 25 degrees
            // from the final course. That leg runs from the last waypoint to the current one and
            // must not be the fix the aircraft was cleared to.
            if (currentWp.isProcedure && currentWp.isApproach && currentWp.nameId != flags.clearedDirectWaypointId
                && !lastWp.Equals(Waypoint.invalidWaypoint) && lastWp.isProcedure && lastWp.isApproach)
            {
                Vector3 currentPos = new Vector3(currentWp.worldPos.Position.x, 0f, currentWp.worldPos.Position.z);
                Vector3 lastPos = new Vector3(lastWp.worldPos.Position.x, 0f, lastWp.worldPos.Position.z);
                Vector3 legDir = currentPos - lastPos;
                if (legDir.sqrMagnitude > 0.001f
                    && Mathf.Abs(Mathf.DeltaAngle(VectoringUtilities.ReturnHeading(legDir.normalized), courseBearing)) > 25f)
                {
                    return (false, null);
                }
            }

            Vector3 acPosFull = aircraft.transform.position;
            Vector3 acPos = new Vector3(acPosFull.x, 0f, acPosFull.z);
            // The sign of the cross product's y gives the side of the course, and its size, scaled
            // as in the fallback check, gives miles off course.
            float signedCrossTrackNm = Vector3.Cross(courseDir, acPos - fieldPos).y / 0.1f / 1852f;
            float crossTrackNm = Mathf.Abs(signedCrossTrackNm);
            float currentHeadingDelta = Mathf.Abs(Mathf.DeltaAngle(aircraft.AircraftData.HeadingTrue, courseBearing));
            // The side is 0 inside 0.3 miles, otherwise +1 or -1 by the sign.
            int side = crossTrackNm < BlowthroughCaptureCentreStraddleNm ? 0 : signedCrossTrackNm > 0f ? 1 : -1;

            // The side on the first call after a clearance is latched. A centred start (0) flips
            // on any non-zero side. A side start flips only on the opposite non-zero side, e.g. +1
            // then -1.
            bool initialSideKnown = flags.blowthroughInitialSide != int.MinValue;
            if (!initialSideKnown)
                flags.blowthroughInitialSide = side;
            bool sideFlipped = initialSideKnown
                && (flags.blowthroughInitialSide == 0 ? side != 0 : side != 0 && side != flags.blowthroughInitialSide);

            float prevCrossNm = flags.blowthroughLastCrossNm;
            // Growth needs more than 0.05 miles over the previous call, and the stored value
            // updates on every call whether or not a blowthrough is declared.
            bool crossTrackGrowing = prevCrossNm >= 0f && crossTrackNm > prevCrossNm + 0.05f;
            flags.blowthroughLastCrossNm = crossTrackNm;

            if (!sideFlipped) return (false, null);
            // After a flip, declare when more than 60 degrees and more than 1.5 miles off.
            // Otherwise declare only when more than 3 miles off and growing. Example: 2.0 miles at
            // 45 degrees is not declared; 3.4 miles after 3.2 miles is.
            if (currentHeadingDelta <= BlowthroughMinHeadingDelta || crossTrackNm <= BlowthroughMinCrossTrackNm)
            {
                if (!(crossTrackNm > BlowthroughCommittedOffCourseNm && crossTrackGrowing))
                    return (false, null);
            }

            // The count rises on every declaration, even when regeneration then fails.
            flags.blowthroughCount++;
            EventLogger.Log($"[VectorGuard] callsign={aircraft.FlightPlan.planCallsign}|blowthrough=declared|crossNm={crossTrackNm:F1}|prevCrossNm={prevCrossNm:F1}|hdgDelta={currentHeadingDelta:F0}|courseBearing={courseBearing:F0}|initialSide={flags.blowthroughInitialSide}|side={side}|count={flags.blowthroughCount}", true);
            // On success the fallback log latch and last cross-track are reset, but not the
            // latched initial side. On failure false is returned and the check repeats on later
            // calls.
            if (Singleton<FlightPlanningUtilities>.main.RegenerateApproach(airport, aircraft, atcAI.CommonData, true, true))
            {
                flags.fallbackClearanceDeclinedLogged = false;
                flags.blowthroughLastCrossNm = -1f;
                return (true, new FlownThroughFinalScript(aircraft, atcAI, isProxy));
            }
            EventLogger.Log("[VectorGuard] callsign=" + aircraft.FlightPlan.planCallsign + "|blowthrough=regenFailed", true);
            return (false, null);
        }

        //Returns the altitude cap anchored on the next approach constraint after clampWp, or -1 if there is none.
        private int ReturnConstraintAnchoredCapFeet(Aircraft aircraft, Waypoint clampWp, int fieldElev)
        {
            // Cap = max(constraint altitude + 318 ft per mile of path from clampWp to it, field +
            // 900), passed through RoundUpToNearest500. -1 means no path, clampWp not found, or no
            // later approach constraint.
            List<Waypoint> waypoints = aircraft.WaypointPath?.Waypoints;
            if (waypoints == null) return -1;

            int clampIndex = -1;
            for (int i = 0; i < waypoints.Count; i++)
            {
                // clampWp is found by instanceId, so a copy of the waypoint struct still matches
                // its path entry.
                if (waypoints[i].instanceId == clampWp.instanceId) { clampIndex = i; break; }
            }
            if (clampIndex < 0) return -1;

            float cumulativeNm = 0f;
            for (int i = clampIndex; i < waypoints.Count - 1; i++)
            {
                Waypoint next = waypoints[i + 1];
                cumulativeNm += TransformUtilities.WorldCoordDistanceMilesFloat(waypoints[i].worldPos.worldCoord, next.worldPos.worldCoord);
                // The first later approach waypoint with a positive planned altitude anchors the
                // cap. Example: 2000 ft at 5 miles gives 2000 + 1590 = 3590 before rounding.
                if (next.isApproach && next.plannedAlt > 0)
                    return AltitudeUtilities.RoundUpToNearest500(Mathf.Max(next.plannedAlt + (int)(cumulativeNm * 318f), fieldElev + 900));
            }
            return -1;
        }

        private bool ReturnAircraftInRangeToRunway(Aircraft aircraft, float range = 10f)
        {
            // More than 20 straight-line miles from the field is never in range.
            Airport airport = aircraft.ReturnDestAirport();
            float distToField = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, airport.WorldCoord);
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            WaypointPath waypointPath = aircraft.WaypointPath;
            if (distToField > 20f) return false;

            Waypoint lastWp = waypointPath.LastWaypoint;
            // When the path ends on a final, non-IF waypoint, a straight-line distance under 12
            // miles decides, and the range argument is not used.
            if (!lastWp.Equals(Waypoint.invalidWaypoint) && lastWp.isFinal && !lastWp.isIF)
                return distToField < 12f;

            // The current waypoint, or else the last one, locates the aircraft on the complete
            // flight-plan path. A missing or unnamed sample, or a failed index set, returns false.
            Waypoint sampleWp = waypointPath.CurrentWaypoint;
            if (sampleWp.Equals(Waypoint.invalidWaypoint)) sampleWp = waypointPath.LastWaypoint;
            if (sampleWp.Equals(Waypoint.invalidWaypoint)) return false;

            string sampleId = sampleWp.nameId;
            if (string.IsNullOrEmpty(sampleId)) return false;

            Vector3 position = aircraft.WorldPosition.Position;
            WaypointPath completePath = aircraft.FlightPlan.ReturnCompletePath(false, true, false, false);
            if (!completePath.SetIndexFromSampleId(sampleId, flags.isGoingAround)) return false;

            float trackMilesRemaining = completePath.ReturnTrackMilesRemaining(position, !flags.isGoingAround);
            // Under 1 track mile left while still farther than range from the field means the path
            // ran out away from the runway, which is not in range.
            if (trackMilesRemaining < 1f && distToField > range) return false;
            return trackMilesRemaining < range;
        }

        private bool ReturnAircraftWithinRangeToRunway(Aircraft aircraft, int range)
        {
            // Range here is straight-line miles to the assigned runway's threshold, including any
            // extended threshold. An unknown runway returns false.
            Airport airport = aircraft.ReturnDestAirport();
            string runwayId = aircraft.AircraftStateFlags.assignedRunway;
            if (!airport.runwaysById.TryGetValue(runwayId, out RunwayDetails runway)) return false;
            WorldCoordinate thresholdCoord = runway.ReturnStartCoord(aircraft.AircraftStateFlags.assignedExtendedThreshold);
            return TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, thresholdCoord) < range;
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // Returns null, never an empty list, when the controller cannot handle the aircraft or
            // no action applies.
            if (!atcAI.ReturnAircraftCanBeHandled(aircraft)) return null;
            var flags = aircraft.AircraftStateFlags;
            List<PlayerAction> actions = new List<PlayerAction>();
            // Field in sight is offered while the aircraft is asked to report it and has not yet
            // done so.
            if (flags.waitingCallFieldInSight && !flags.calledFieldInSight)
            {
                actions.Add(new ReportFieldInSightAction(aircraft, commonData));
            }
            // Established is offered once the aircraft is cleared to the IF or IAF, until it has
            // been reported.
            if (!flags.calledEstablished){
                if(flags.isClearedIaf || flags.isClearedIf)
                {
                    actions.Add(new ReportEstablishedAction(aircraft, commonData, true));
                }
            }
            // Go-around is offered after a clearance or established report, unless the aircraft is
            // already going around or has landed.
            if (flags.isClearedIaf || flags.isClearedIf || flags.calledEstablished)
            {
                if (!flags.isGoingAround && !flags.hasLanded)
                {
                    actions.Add(new GoAroundRequestAction(aircraft, commonData));
                }
            }
            if (actions.Count > 0)
            {
                return actions;
            }
            return null;
        }

        /// <summary>
        /// Reused by OnEvaluate as the player-first ordering of controlled aircraft. It is refilled
        /// on each call and holds no state between calls.
        /// </summary>
        private readonly List<Aircraft> playerPrioBuffer = new List<Aircraft>();
    }
}
