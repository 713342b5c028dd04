/*
 * Caches, per active departure runway end, the intersection departure points computed by the
 * airport instance's runway paths. SyncAirport stores the airport and instance and rebuilds at
 * once. Update then polls every dutyCycle seconds and rebuilds only when the set of active
 * departure runway ids differs from the last rebuild's set. Callers read the cache through
 * GetIntersections, or through GetIntersectionsForAircraft, which drops points too short for the
 * aircraft's takeoff distance. The two structs carry intersection and hold-short data between
 * these path calculations and their callers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public struct IntersectionDeparturePoint {
    /// <summary>
    /// This field is left out of serialization, so a deserialized copy has a null TaxiPoint while
    /// its other fields survive.
    /// </summary>
    [NonSerialized]
    public Pathing.TaxiPoint TaxiPoint;
    public string TaxiwayIcao;
    public int RemainingLengthFeet;
    public float FractionAlongRunway;
    public TextSpeakPhrase TaxiwayName;

    public IntersectionDeparturePoint(
        Pathing.TaxiPoint taxiPoint, string taxiwayIcao,
        int remainingLengthFeet, float fractionAlongRunway,
        TextSpeakPhrase taxiwayName) {
        TaxiPoint = taxiPoint;
        TaxiwayIcao = taxiwayIcao;
        RemainingLengthFeet = remainingLengthFeet;
        FractionAlongRunway = fractionAlongRunway;
        TaxiwayName = taxiwayName;
    }
}

/// <summary>
/// Keeps the intersection departure points of every active departure runway, rebuilding them
/// when the set of active departure runways changes.
/// </summary>
public class IntersectionManager : MonoBehaviour, IAirportController {
    private Airport airport;
    private AirportInstance airportInstance;
    /// <summary>
    /// Seconds between the active-runway checks in Update.
    /// </summary>
    private const float dutyCycle = 2f;
    private float cycleTimer;

    /// <summary>
    /// Keyed by runway end identifier. An end whose calculation returns no points gets no entry, so
    /// lookups for it fall through to an empty list.
    /// </summary>
    private Dictionary<string, List<IntersectionDeparturePoint>> intersectionsByRunway = new Dictionary<string, List<IntersectionDeparturePoint>>();
    /// <summary>
    /// Active departure end ids recorded by the last rebuild; Update compares its fresh set against
    /// this one.
    /// </summary>
    private HashSet<string> lastActiveDepartureRunways = new HashSet<string>();

    public void SyncAirport(Airport airport, AirportInstance airportInstance) {
        this.airport = airport;
        this.airportInstance = airportInstance;
        RebuildIntersections();
    }

    /// <summary>
    /// On a hit this returns the cached list itself, so a caller that edits it changes what every
    /// later caller sees. A null, empty or unknown id gets a new empty list.
    /// </summary>
    public List<IntersectionDeparturePoint> GetIntersections(string runwayId) {
        if (string.IsNullOrEmpty(runwayId)) {
            return new List<IntersectionDeparturePoint>();
        }

        if (intersectionsByRunway.TryGetValue(runwayId, out var intersections)) {
            return intersections;
        }

        return new List<IntersectionDeparturePoint>();
    }

    /// <summary>
    /// Intersections of the runway with enough remaining length for the aircraft's takeoff
    /// distance. Without a known takeoff distance every intersection is returned.
    /// </summary>
    public List<IntersectionDeparturePoint> GetIntersectionsForAircraft(string runwayId, Aircraft aircraft) {
        var intersections = GetIntersections(runwayId);
        if (intersections.Count == 0 || aircraft == null) {
            return intersections;
        }

        float takeoffDistanceMeters = aircraft.AircraftPerformanceData.takeoff.distance;
        if (takeoffDistanceMeters <= 0f) {
            return intersections;
        }

        // Metres are converted to feet and rounded up. For example, 1000 m gives 3280.84, which
        // becomes 3281 ft, so an intersection with 3280 ft remaining is dropped. FindAll returns a
        // new list.
        int takeoffDistanceFeet = Mathf.CeilToInt(takeoffDistanceMeters * 3.28084f);
        return intersections.FindAll(p => p.RemainingLengthFeet >= takeoffDistanceFeet);
    }

    public void RebuildIntersections() {
        // Both caches are cleared before the guards run, so any early return leaves no
        // intersections and an empty active set.
        intersectionsByRunway.Clear();
        lastActiveDepartureRunways.Clear();
        if (airport == null) {
            return;
        }

        if (airport.runwaysById == null || airport.runwaysById.Count == 0) {
            return;
        }

        if (airportInstance?.Pathing == null) {
            return;
        }

        foreach (var runwayPath in airportInstance.Pathing.RunwayPaths) {
            if (runwayPath.RunwayDetailsStart != null && runwayPath.RunwayDetailsStart.isActiveDeparture) {
                string startId = runwayPath.IdentifierStart;
                var startPoints = runwayPath.CalculateIntersectionDeparturePoints(startId);
                if (startPoints.Count > 0) {
                    intersectionsByRunway[startId] = startPoints;
                }
                // The end is recorded even when it yields no points, so a runway without
                // intersections does not trigger a rebuild on every cycle.
                lastActiveDepartureRunways.Add(startId);
            }

            if (runwayPath.RunwayDetailsEnd != null && runwayPath.RunwayDetailsEnd.isActiveDeparture) {
                string endId = runwayPath.IdentifierEnd;
                var endPoints = runwayPath.CalculateIntersectionDeparturePoints(endId);
                if (endPoints.Count > 0) {
                    intersectionsByRunway[endId] = endPoints;
                }
                lastActiveDepartureRunways.Add(endId);
            }
        }
    }

    private void Update() {
        // cycleTimer starts at zero, so the first check happens once Time.time reaches two
        // seconds.
        if (Time.time - cycleTimer < dutyCycle) {
            return;
        }

        cycleTimer = Time.time;
        if (airport == null || airport.runwaysById == null || airport.runwaysById.Count == 0) {
            return;
        }

        var activeDepartureRunways = new HashSet<string>();
        foreach (var runway in airport.runwaysById) {
            if (runway.Value.isActiveDeparture) {
                activeDepartureRunways.Add(runway.Key);
            }
        }

        // SetEquals ignores order and duplicates; the rebuild runs only when an end has become
        // active or inactive.
        if (!activeDepartureRunways.SetEquals(lastActiveDepartureRunways)) {
            RebuildIntersections();
        }
    }
}

/// <summary>
/// Properties have private setters, so a hold-short entry is fixed once constructed.
/// </summary>
public struct RunwayHoldShort {
    public string RunwayIdentifier { get; private set; }
    public string TaxiPathIdentifier { get; private set; }
    public Vector3 HoldShortPos { get; private set; }
    public float DistAlongPath { get; private set; }
    public Pathing.RunwayPath RunwayPathTarget { get; private set; }

    public List<Pathing.TaxiPathCalculator.TaxiPointConnection> PathToRunway { get; private set; }

    /// <summary>
    /// The specific hold-short point instance this entry refers to; Guid.Empty when the entry
    /// is not tied to one.
    /// </summary>
    public Guid TaxiPointInstanceId { get; private set; }

    public RunwayHoldShort(
        string runwayIdentifier, string taxiPathIdentifier,
        Vector3 holdShortPosition, float distAlongPath,
        List<Pathing.TaxiPathCalculator.TaxiPointConnection> pathToRunway,
        Pathing.RunwayPath runwayPathTarget,
        Guid taxiPointInstanceId = default(Guid)) {
        RunwayIdentifier = runwayIdentifier;
        TaxiPathIdentifier = taxiPathIdentifier;
        HoldShortPos = holdShortPosition;
        DistAlongPath = distAlongPath;
        PathToRunway = pathToRunway;
        RunwayPathTarget = runwayPathTarget;
        TaxiPointInstanceId = taxiPointInstanceId;
    }
}
