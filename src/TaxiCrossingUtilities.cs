using System.Collections.Generic;
using Pathing;
using UnityEngine;

/// <summary>
/// Runway-crossing exit-room check for taxiing aircraft.
/// </summary>
public static class TaxiCrossingUtilities
{
    /// <summary>
    /// Holds aircraft-and-runway keys so the "no exit hold short" message is logged only once for
    /// each pair for the life of the process.
    /// </summary>
    private static readonly HashSet<string> s_loggedNoExitHoldShort = new HashSet<string>();

    /// <summary>Exit-room test for a taxiing aircraft sitting at entryHoldShortIndex of path.</summary>
    /// <param name="path">The aircraft's current taxi path.</param>
    /// <param name="entryHoldShortIndex">Index of the entry hold-short point (the aircraft's current index).</param>
    /// <param name="crossingRunway">The runway being crossed.</param>
    /// <param name="aircraftGameLength">Aircraft length in game units.</param>
    /// <param name="runways">Live runway state list.</param>
    /// <param name="reservationSystem">Reservation system for the aircraft-ahead check.</param>
    /// <param name="aircraft">The taxiing aircraft.</param>
    /// <param name="suppressLog">When true, logging and log dedup state are skipped.</param>
    public static bool CheckExitRoomFromPath(
        List<TaxiPoint> path,
        int entryHoldShortIndex,
        RunwayPath crossingRunway,
        float aircraftGameLength,
        List<RunwayDetails> runways,
        TaxiReservationSystem reservationSystem,
        Aircraft aircraft,
        bool suppressLog = false)
    {
        // Invalid input denies the crossing rather than throwing.
        if (path == null || entryHoldShortIndex < 0 || entryHoldShortIndex >= path.Count || crossingRunway == null)
        {
            return false;
        }

        int exitHoldShortIndex = -1;

        // Set when a hold short for another, active runway is met before the exit.
        bool conflictingRunwayFound = false;
        // Search distance: twice the runway width in game units, plus the aircraft length and a buffer
        float distanceToSpanFlyingStart = crossingRunway.WidthFeet * 0.3048f * 0.1f * 2f + aircraftGameLength + 10f;

        // Skip the exit hold short that is the aircraft's own final taxi point.
        TaxiPoint aircraftFinalHold = aircraft != null && aircraft.AircraftStateFlags != null
            ? aircraft.AircraftStateFlags.finalTaxiPoint
            : null;

        float legDistance = 0f;
        TaxiPoint legStart = path[entryHoldShortIndex];
        // Null points are skipped without moving the segment start, so the next distance spans the
        // gap.
        for (int i = entryHoldShortIndex + 1; i < path.Count; i++)
        {
            TaxiPoint point = path[i];
            if (point == null)
            {
                continue;
            }

            // measure the distance between starting hold short and current taxi point
            legDistance += Vector3.Distance(legStart.Position, point.Position);
            legStart = point;
            if (legDistance > distanceToSpanFlyingStart)
            {
                break;
            }

            // Check if this taxi point is the hold short for the runway being crossed (the exit side).
            if (point.IsRunwayHoldShort && point.RunwayHoldShortTarget == crossingRunway)
            {
                // The aircraft's own final taxi point is not counted as the exit, so the search
                // goes on past it.
                if (aircraftFinalHold != null && point.InstanceId == aircraftFinalHold.InstanceId)
                {
                    continue;
                }

                exitHoldShortIndex = i;
                break;
            }

            // If a hold short is encountered for another runway and that runway is active, stop the search.
            if (point.IsRunwayHoldShort && point.RunwayHoldShortTarget != null && point.RunwayHoldShortTarget != crossingRunway)
            {
                if (IsRunwayPathActive(point.RunwayHoldShortTarget, runways))
                {
                    conflictingRunwayFound = true;
                    break;
                }
            }
        }

        // A conflict ends the search before any exit is found and denies the crossing. With no
        // exit and no conflict found, the crossing is judged by distance below.
        if (conflictingRunwayFound)
        {
            return false; // deny the runway crossing, and hold short on the entry point for this runway
        }

        // No exit hold short found for the crossingRunway
        if (exitHoldShortIndex < 0)
        {
            // Converts feet to metres and then to game units (metres * 0.1). Example: 100 ft gives
            // 3.048 units, so the crossing length is 3.048 plus the aircraft length.
            float runwayCrossingWidthMeters = crossingRunway.WidthFeet * 0.3048f;
            float runwayCrossingGameWidth = runwayCrossingWidthMeters * 0.1f;
            float crossingLength = runwayCrossingGameWidth + aircraftGameLength;

            float pathDistance = 0f;
            TaxiPoint prevPoint = path[entryHoldShortIndex];
            int firstPointOnRunway = -1;

            for (int i = entryHoldShortIndex + 1; i < path.Count; i++)
            {
                TaxiPoint point = path[i];
                if (point == null)
                {
                    continue;
                }

                pathDistance += Vector3.Distance(prevPoint.Position, point.Position);
                prevPoint = point;

                // firstPointOnRunway marks the first point past the runway width.
                if (firstPointOnRunway < 0 && pathDistance >= runwayCrossingGameWidth)
                {
                    firstPointOnRunway = i;
                }

                if (pathDistance >= crossingLength)
                {
                    break;
                }
            }

            // If we can't traverse the full crossing length, deny - not enough clear path
            if (pathDistance < crossingLength)
            {
                // suppressLog skips both the message and the update of the dedup set, so a later
                // call that is not suppressed still logs once.
                if (!suppressLog)
                {
                    string logKey = aircraft.name + "_" + crossingRunway.IdentifierStart + "/" + crossingRunway.IdentifierEnd;
                    if (s_loggedNoExitHoldShort.Add(logKey))
                    {
                        EventLogger.Log($"[RunwayCrossing] No exit hold short for {crossingRunway.IdentifierStart}/{crossingRunway.IdentifierEnd}, insufficient path distance for {aircraft.name}. Denying crossing.", true);
                    }
                }
                return false;
            }

            // Deny when the next hold point ahead is taken by another aircraft closer than
            // one aircraft length past the runway, unless it waits at this same runway.
            if (reservationSystem != null && aircraft != null && firstPointOnRunway >= 0)
            {
                (Aircraft towerAhead, Vector3 towerDestBeyond, TaxiPoint towerHoldBeyond) =
                    reservationSystem.ReturnNextHoldPoint(aircraft);
                if (towerAhead != null && towerHoldBeyond != null)
                {
                    // An aircraft ahead that is itself waiting at this runway's hold short is
                    // ignored by the room check.
                    bool aheadIsOther =
                        !(towerAhead.AircraftStateFlags.isWaitingRunwayHoldShort
                          && towerAhead.AircraftStateFlags.runwayHoldShort == crossingRunway);
                    if (aheadIsOther)
                    {
                        float aheadDistance = DistanceAlongPath(path, firstPointOnRunway, towerHoldBeyond);
                        // A negative distance means the held point is not on the path ahead, so
                        // that aircraft does not block.
                        if (aheadDistance >= 0f && aheadDistance < aircraftGameLength)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }
        else
        {
            // Path beyond the exit hold short - calculate total path distance and check if aircraft has enough length
            // Iterate forward from the exit hold short, accumulating total path distance until we have room or hit conflicting runway point
            float totalPathDistance = 0f;
            TaxiPoint currentPoint = path[exitHoldShortIndex];

            for (int i = exitHoldShortIndex + 1; i < path.Count; i++)
            {
                TaxiPoint point = path[i];
                if (point == null)
                {
                    continue;
                }

                totalPathDistance += Vector3.Distance(currentPoint.Position, point.Position);
                currentPoint = point;

                // Enough room for the aircraft length
                if (totalPathDistance >= aircraftGameLength)
                {
                    break;
                }

                // Check if this taxi point is a hold short for a DIFFERENT runway path
                // If so, that runway could be active or become active before we finish clearing
                if (point.IsRunwayHoldShort && point.RunwayHoldShortTarget != null && point.RunwayHoldShortTarget != crossingRunway)
                {
                    if (IsRunwayPathActive(point.RunwayHoldShortTarget, runways))
                    {
                        return false; // Another active runway is in the way, deny crossing
                    }
                }
            }

            // If we can't traverse the full aircraft length, deny - not enough clear path
            if (totalPathDistance < aircraftGameLength)
            {
                return false;
            }

            // Same aircraft-ahead check, measured from the exit hold short.
            if (reservationSystem != null && aircraft != null)
            {
                (Aircraft towerAhead, Vector3 towerDestBeyondFull, TaxiPoint towerHoldBeyondFull) =
                    reservationSystem.ReturnNextHoldPoint(aircraft);
                if (towerAhead != null && towerHoldBeyondFull != null)
                {
                    bool aheadIsOther =
                        !(towerAhead.AircraftStateFlags.isWaitingRunwayHoldShort
                          && towerAhead.AircraftStateFlags.runwayHoldShort == crossingRunway);
                    if (aheadIsOther)
                    {
                        float aheadDistance = DistanceAlongPath(path, exitHoldShortIndex, towerHoldBeyondFull);
                        if (aheadDistance >= 0f && aheadDistance < aircraftGameLength)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }
    }

    /// <summary>
    /// True when either end of the runway is an active arrival or departure runway.
    /// </summary>
    public static bool IsRunwayPathActive(RunwayPath runwayPath, List<RunwayDetails> runways)
    {
        GetRunwayPathActivity(runwayPath, runways, out bool startIsActive, out bool endIsActive);
        return startIsActive || endIsActive;
    }

    /// <summary>
    /// Identifier of the active end when the end is active, else the start.
    /// </summary>
    public static string ReturnActiveRunwayIdentifier(RunwayPath runwayPath, List<RunwayDetails> runways)
    {
        GetRunwayPathActivity(runwayPath, runways, out bool startIsActive, out bool endIsActive);
        // When neither end is active, the start identifier is still returned.
        return endIsActive ? runwayPath.IdentifierEnd : runwayPath.IdentifierStart;
    }

    /// <summary>Per-end activation for a runway path, derived from the
    /// <c>isActiveArrival</c>/<c>isActiveDeparture</c> runway state flags.</summary>
    public static void GetRunwayPathActivity(RunwayPath runwayPath, List<RunwayDetails> runways, out bool startIsActive, out bool endIsActive)
    {
        startIsActive = false;
        endIsActive = false;
        if (runwayPath == null || runways == null)
        {
            return;
        }

        for (int i = 0; i < runways.Count; i++)
        {
            RunwayDetails rd = runways[i];
            // Both ends are matched by identifier; a later duplicate entry overwrites an earlier
            // one.
            if (rd.runwayIdentifier == runwayPath.IdentifierStart)
            {
                startIsActive = rd.isActiveArrival || rd.isActiveDeparture;
            }
            else if (rd.runwayIdentifier == runwayPath.IdentifierEnd)
            {
                endIsActive = rd.isActiveArrival || rd.isActiveDeparture;
            }
        }
    }

    /// <summary>Distance along the path from path[startIndex] to the target point,
    /// or -1.0f when the target is not ahead of it.</summary>
    private static float DistanceAlongPath(List<TaxiPoint> path, int startIndex, TaxiPoint target)
    {
        float distance = 0f;
        TaxiPoint prev = path[startIndex];
        for (int i = startIndex + 1; i < path.Count; i++)
        {
            TaxiPoint point = path[i];
            if (point == null)
            {
                continue;
            }
            distance += Vector3.Distance(prev.Position, point.Position);
            prev = point;
            // Points are matched by InstanceId, not by reference. Example: segments of 3 and 4
            // ending at the target give 7.
            if (point.InstanceId == target.InstanceId)
            {
                return distance;
            }
        }
        return -1f;
    }
}
