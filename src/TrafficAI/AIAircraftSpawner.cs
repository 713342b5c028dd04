/*
 * Holds aircraft that are waiting to enter live traffic and releases them one at a time once
 * checks pass. CreateTrafficSpawnIntent adds an entry and places the aircraft at once. Update
 * works on a duty cycle. On each pass it starts a coroutine that checks the entry at
 * rotatingQueryIndex: it tests flight plan and airport validity, distance from the player, nearby
 * traffic and, for arrivals to the player's airport, runway sequencing. An entry that passes gets
 * a new flight spline and joins the manager's active list, and its intent is removed. An entry
 * that fails is deleted or left for a later pass. The manager's insertTriedEnroute and
 * insertTriedArrival sets lose the aircraft's external id on every path that leaves the buffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace TrafficAI
{
public class AIAircraftSpawner : MonoBehaviour
{
    [SerializeField] private AIAircraftManager aircraftManager;
    [SerializeField] private AIAircraftSequencer aircraftSequencer;
    [SerializeField] private CommonData commonData;
    
    /// <summary>
    /// Entries are structs, so any change to one must be written back by index, as
    /// RefreshBufferedLiveFix does. At the start of each rotation Update sorts the list by distance
    /// to the player, nearest first.
    /// </summary>
    private List<AircraftSpawnData> aircraftSpawnIntentBuffer = new List<AircraftSpawnData>();

    /// <summary>
    /// Not read anywhere in this class.
    /// </summary>
    private const float checkTimeInFuture = 200f; //seconds
    /// <summary>
    /// A failed check drops the wait to 0.5 s and every Update pass puts it back to 2 s, so the
    /// next check comes sooner only after a failure.
    /// </summary>
    private const float dutyCycleIntervalMin = 0.5f;
    private const float dutyCycleIntervalMax = 2f;
    
    private float dutyCycleTimer;
    private float dutyCycleInterval = dutyCycleIntervalMax;

    /// <summary>
    /// Index of the buffer entry the next check examines. It moves forward after each failed check
    /// and returns to 0 after a successful spawn or when it passes the end of the buffer.
    /// </summary>
    private int rotatingQueryIndex;

    /// <summary>
    /// Update trims the buffer to this size at the start of each rotation by removing the farthest
    /// aircraft without blacklisting.
    /// </summary>
    private const int maxSpawnIntentBuffer = 200;

    /// <summary>
    /// One buffered spawn request: the aircraft, the spline it is placed on, and either a route
    /// fraction or a live position.
    /// </summary>
    public struct AircraftSpawnData
    {
        public Aircraft aircraft;
        public FlightSpline flightSpline;
        public double routePercent;

        /// <summary>
        /// Live-position fields start out unset, and the heading defaults to -1, so an intent built
        /// here is route-percent based until its caller sets them.
        /// </summary>
        public AircraftSpawnData(Aircraft aircraft, FlightSpline flightSpline, double routePercent)
        {
            this.aircraft = aircraft;
            this.flightSpline = flightSpline;
            this.routePercent = routePercent;
            useLivePosition = false;
            liveCoord = new WorldCoordinate();
            liveAltitudeFeet = 0;
            liveHeadingDegrees = -1;
        }

        /// <summary>
        /// When true, the aircraft is moved to liveCoord/liveAltitudeFeet/liveHeadingDegrees
        /// at spawn time instead of by route percent. Used for live-synced traffic.
        /// </summary>
        public bool useLivePosition;
        public WorldCoordinate liveCoord;
        public int liveAltitudeFeet;
        public int liveHeadingDegrees;

        /// <summary>
        /// Recomputed on every read from the aircraft's current world coordinate, so the Update
        /// sort reflects positions at the moment it runs.
        /// </summary>
        public float DistanceToPlayer =>
            TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, aircraft.CommonData.PlayerData.PlayerWorldCoord);
    }

    /// <summary>
    /// The aircraft is placed right away, with the final argument false; SpawnCheckCoroutine places
    /// it again with the same data and false before its checks, and with true only on a successful
    /// spawn.
    /// </summary>
    public void CreateTrafficSpawnIntent(AircraftSpawnData spawnIntent)
    {
        var fp = spawnIntent.aircraft.FlightPlan;
        EventLogger.Log($"[Traffic] {fp.planCallsign} spawn intention created. Awaiting approval...", false);

        aircraftSpawnIntentBuffer.Add(spawnIntent);

        if (spawnIntent.useLivePosition)
        {
            FlightController.PositionAircraftAtWorldCoord(spawnIntent.aircraft, spawnIntent.flightSpline,
                spawnIntent.liveCoord, spawnIntent.liveAltitudeFeet, spawnIntent.liveHeadingDegrees, false);
        }
        else
        {
            FlightController.PositionAircraftAtRoutePercent(spawnIntent.aircraft, spawnIntent.flightSpline,
                spawnIntent.routePercent, false);
        }
    }

    public void RemoveTrafficSpawnIntent(Aircraft aircraft)
    {
        // List.Find returns a default struct when nothing matches, so a null aircraft in the
        // result means the aircraft was not buffered.
        var spawnIntent = aircraftSpawnIntentBuffer.Find(x => x.aircraft == aircraft);

        if (spawnIntent.aircraft == null)
            return;

        EventLogger.Log($"[Traffic] {spawnIntent.aircraft.FlightPlan.planCallsign} spawn intention removed.", false);

        if (spawnIntent.aircraft.AircraftData.IsEnrouteTraffic)
            aircraftManager.insertTriedEnroute.Remove(spawnIntent.aircraft.AircraftData.TrafficExternalId);
        else
            aircraftManager.insertTriedArrival.Remove(spawnIntent.aircraft.AircraftData.TrafficExternalId);

        // Removal matches by struct equality against the copy that Find returned.
        aircraftSpawnIntentBuffer.Remove(spawnIntent);

        // The spline is cleared after the entry leaves the buffer, so a removed intent holds no
        // spline data.
        spawnIntent.flightSpline.Clear();
    }

    public void RemoveAllTrafficSpawnIntent()
    {
        // The spline is cleared before the null check, so entries whose aircraft is already gone
        // still release their spline.
        for (var i = 0; i < aircraftSpawnIntentBuffer.Count; i++)
        {
            aircraftSpawnIntentBuffer[i].flightSpline.Clear();

            var aircraft = aircraftSpawnIntentBuffer[i].aircraft;

            if (aircraft == null)
                continue;

            if (aircraft.AircraftData.IsEnrouteTraffic)
                aircraftManager.insertTriedEnroute.Remove(aircraft.AircraftData.TrafficExternalId);
            else
                aircraftManager.insertTriedArrival.Remove(aircraft.AircraftData.TrafficExternalId);

            // Each buffered aircraft's GameObject is destroyed here, and the buffer is emptied
            // afterwards in one call rather than entry by entry.
            Destroy(aircraft.gameObject);
        }

        aircraftSpawnIntentBuffer.Clear();
    }

    /// <summary>
    /// Adds the live flight id of every aircraft that is still buffered (awaiting spawn) to 'into'.
    /// </summary>
    public void CollectBufferedLiveFlightIds(HashSet<string> into)
    {
        // A null set is ignored, and entries with no aircraft or an empty liveFlightId add
        // nothing.
        if (into == null)
            return;

        for (var i = 0; i < aircraftSpawnIntentBuffer.Count; i++)
        {
            var fp = aircraftSpawnIntentBuffer[i].aircraft != null ? aircraftSpawnIntentBuffer[i].aircraft.FlightPlan : null;
            if (fp != null && !string.IsNullOrEmpty(fp.liveFlightId))
                into.Add(fp.liveFlightId);
        }
    }

    /// <summary>
    /// Refresh the buffered live-sync spawn intent for a flight with a freshly fetched position/altitude/heading,
    /// so buffered aircraft don't spawn from a fix that has gone stale while it waits for a slot.
    /// Does nothing if the flight isn't buffered.
    /// </summary>
    public void RefreshBufferedLiveFix(string flightId, WorldCoordinate coord, int altitudeFeet, int headingDegrees)
    {
        if (string.IsNullOrEmpty(flightId))
            return;
        for (var i = 0; i < aircraftSpawnIntentBuffer.Count; i++)
        {
            // data is a copy of the entry, so the changes below only take effect through the
            // write-back at index i.
            var data = aircraftSpawnIntentBuffer[i];
            if (!data.useLivePosition)
                continue;
            if (data.aircraft == null || data.aircraft.FlightPlan == null)
                continue;
            if (data.aircraft.FlightPlan.liveFlightId != flightId)
                continue;

            data.liveCoord = coord;
            data.liveAltitudeFeet = altitudeFeet;
            data.liveHeadingDegrees = headingDegrees;
            aircraftSpawnIntentBuffer[i] = data;
            // Only the first matching live-position entry is updated.
            return;
        }
    }

    private void SpawnCheck()
    {
        StartCoroutine(SpawnCheckCoroutine());
    }

    private IEnumerator SpawnCheckCoroutine()
    {
        // Waiting one frame lets this check run after the Update call that started it, which is
        // why the dutyCycleInterval change below survives the reset that Update makes.
        yield return null;

        var shouldSpawn = true;

        // The buffer can shrink between scheduling and this frame; an index past its end ends the
        // check without changes, and Update later wraps the index to 0.
        if (aircraftSpawnIntentBuffer.Count == 0 || aircraftSpawnIntentBuffer.Count <= rotatingQueryIndex)
            yield break;

        var spawnIntent = aircraftSpawnIntentBuffer[rotatingQueryIndex];

        var aircraft = spawnIntent.aircraft;

        // Live-synced traffic is placed at its actual flight position; route-sourced traffic uses its route percent.
        if (spawnIntent.useLivePosition)
        {
            FlightController.PositionAircraftAtWorldCoord(aircraft, spawnIntent.flightSpline,
                spawnIntent.liveCoord, spawnIntent.liveAltitudeFeet, spawnIntent.liveHeadingDegrees, false);
        }
        else
        {
            // The new route percent is stored only in this local copy. The spawn callback below
            // captures the copy, so the buffer entry keeps its old value.
            spawnIntent.routePercent = aircraftManager.CalculateRoutePercent(aircraft);
            FlightController.PositionAircraftAtRoutePercent(aircraft, spawnIntent.flightSpline,
                spawnIntent.routePercent, false);
        }

        // Aircraft to delete after the checks, the reason that gets logged, and whether it may be blacklisted.
        Aircraft deleteCandidate = null;
        string deleteReason = null;
        bool allowBlacklist = true;

        // The checks run in order, and each later one runs only while shouldSpawn is still true.
        // The destination-distance check is the exception and runs regardless.
        if (!aircraft.HasLogicController && !aircraft.IsPlayer)
        {
            deleteCandidate = aircraft;
            deleteReason = "noLogicController";
            shouldSpawn = false;
        }

        var departureICAO = aircraft.FlightPlan.planDepartureIcao;
        var destinationICAO = aircraft.FlightPlan.planDestinationIcao;

        // Check for empty ICAO strings
        if (shouldSpawn && (string.IsNullOrEmpty(departureICAO) || string.IsNullOrEmpty(destinationICAO)))
        {
            deleteCandidate = aircraft;
            deleteReason = string.IsNullOrEmpty(departureICAO) ? "emptyDepartIcao" : "emptyDestIcao";
            shouldSpawn = false;
        }

        // Check if airports exist
        if (shouldSpawn && !commonData.AirportData.AirportsByIcao.ContainsKey(departureICAO))
        {
            deleteCandidate = aircraft;
            deleteReason = "departAirportMissing(" + departureICAO + ")";
            shouldSpawn = false;
        }

        if (shouldSpawn && !commonData.AirportData.AirportsByIcao.ContainsKey(destinationICAO))
        {
            deleteCandidate = aircraft;
            deleteReason = "destAirportMissing(" + destinationICAO + ")";
            shouldSpawn = false;
        }

        // Use faster float-based calculation
        float distanceToPlayerMiles = 0;
        float playerAltitude = 0;
        float innerRadius = 0;
        float outerRadius = 0;
        if (shouldSpawn)
        {
            distanceToPlayerMiles = aircraftManager.AircraftDistanceToPlayerMilesFloat(aircraft);

            playerAltitude = commonData.PlayerData.altitude;
            // With the player above 19200 ft the ranges are 300 and 305, otherwise 145 and 150.
            // For example, a player at 10000 ft with traffic 148 away leaves the entry buffered
            // for a later pass. At 152 away the aircraft is deleted without blacklisting.
            innerRadius = playerAltitude > 19200f ? 300f : 145f;

            if (distanceToPlayerMiles > innerRadius)
            {
                shouldSpawn = false;

                outerRadius = playerAltitude > 19200f ? 305f : 150f;

                if (distanceToPlayerMiles > outerRadius)
                {
                    deleteCandidate = aircraft;
                    deleteReason = $"outsideOuterRadius({distanceToPlayerMiles:F0}nm>{outerRadius:F0}nm)";
                    allowBlacklist = false; // distance-out replacement is not a legit plan failure
                }
            }
            else if (distanceToPlayerMiles < 10f && !aircraft.CommonData.PlayerData.isOnGround)
            {
                shouldSpawn = false;
            }
        }

        // Prevent spawning if too close to destination. A negative distance is not read as "at the destination".
        // The intent's spline, placed above, holds the position until the aircraft spawns with it.
        float distToDestNm = aircraft.DistanceToDestinationNm(spawnIntent.flightSpline);
        // This check runs even after an earlier failure, so its reason replaces any earlier one
        // while allowBlacklist keeps any earlier false. For example, traffic 152 away from a low
        // player and 5 from its destination logs distanceToDestination with blacklist=false.
        if (distToDestNm >= 0f && distToDestNm <= 10f)
        {
            deleteCandidate = aircraft;
            deleteReason = $"distanceToDestination({distToDestNm:F1}<=10nm)";
            shouldSpawn = false;
        }

        // Check aircraft in range after initial checks
        if (shouldSpawn)
            shouldSpawn = aircraftManager.CountInAirTrafficWithinRange(aircraft, 8f) == 0;

        // Runway wake spacing only applies to traffic landing at the player's airport;
        // all other traffic skips the sequencer check.
        if (shouldSpawn && IsArrivalToPlayerAirport(aircraft))
        {
            float mDistNm = distToDestNm;
            // A negative destination distance is passed to the sequencer as 0.
            if (mDistNm < 0f)
                mDistNm = 0f;

            shouldSpawn = aircraftSequencer.CanFitArrival(
                aircraft.FlightPlan.planDestinationIcao,
                aircraft.AircraftStateFlags.assignedRunway,
                mDistNm,
                aircraft.AircraftData.AirframeWakeType,
                aircraft.transform.position,
                aircraft.WaypointPath,
                spawnIntent.flightSpline,
                aircraft.FlightPlan.planCallsign,
                false);
        }

        if (!shouldSpawn)
        {
            // This sets up a quicker retry, for example 0.5 s after the previous check instead of
            // 2 s.
            dutyCycleInterval = dutyCycleIntervalMin;
        }

        if (shouldSpawn)
        {
            // The destination runway is validated before the spline is built; the result itself is
            // discarded.
            aircraft.FlightPlan.GetAndValidateDestRunway(aircraft, commonData, out _, true);

            // The callback runs whenever the generator supplies spline data. The index reset and
            // any deletion below happen at once and do not wait for it.
            StartCoroutine(FlightSplineGenerator.GenerateFlightSplineCoroutine(aircraft, aircraft.AircraftData.Altitude, false, splineData =>
            {
                aircraft.AILogicController.UpdateFlightSpline(splineData);

                if (spawnIntent.useLivePosition)
                {
                    FlightController.PositionAircraftAtWorldCoord(spawnIntent.aircraft, spawnIntent.flightSpline,
                        spawnIntent.liveCoord, spawnIntent.liveAltitudeFeet, spawnIntent.liveHeadingDegrees, true);
                }
                else
                {
                    FlightController.PositionAircraftAtRoutePercent(spawnIntent.aircraft, spawnIntent.flightSpline,
                        spawnIntent.routePercent, true);
                }

                // The flight state is pushed before ProgressPath runs and before the aircraft
                // joins the active list.
                aircraft.AILogicController.PushFlightState(FlightState.Flight);
                aircraft.WaypointPath.ProgressPath(aircraft, aircraft.transform.position, aircraft.AircraftData.Altitude,
                    commonData.PlayerData);

                aircraftManager.AddAircraftToActiveList(aircraft);

                if (aircraft.AircraftData.IsEnrouteTraffic)
                    aircraftManager.insertTriedEnroute.Remove(aircraft.AircraftData.TrafficExternalId);
                else
                {
                    aircraftManager.insertTriedArrival.Remove(aircraft.AircraftData.TrafficExternalId);
                    // Airborne arrivals descending or landing at the player's airport are added to the
                    // runway controller's assigned list right away.
                    var mDest = aircraft.ReturnDestAirport();
                    // This needs all of the following: the aircraft is an arrival, its destination
                    // airport is the player's airport, its substate is descend or land, and it is
                    // not on the ground.
                    if (mDest != null && mDest.isPlayerAirport
                        && (aircraft.AILogicController.Substate == "DescendFlightState"
                            || aircraft.AILogicController.Substate == "LandFlightState"))
                    {
                        string mRwyId = aircraft.AircraftStateFlags.assignedRunway;
                        if (!aircraft.AircraftData.IsOnGround)
                            mDest.airportInstance.RunwayController.TryAddAircraftToAssigned(mRwyId, aircraft);
                    }
                }

                // The intent leaves the buffer only after activation, so until this callback runs
                // the aircraft is still buffered.
                RemoveTrafficSpawnIntent(aircraft);
            }));

            // A successful spawn restarts the rotation, so the next pass re-sorts and trims the
            // buffer.
            rotatingQueryIndex = 0;
        }
        else
        {
            rotatingQueryIndex++;
        }

        // When not activating the flight, means we are done with the flight plan, and delete
        if (deleteCandidate)
        {
            if (deleteCandidate.AircraftData.IsEnrouteTraffic)
                aircraftManager.insertTriedEnroute.Remove(deleteCandidate.AircraftData.TrafficExternalId);
            else
                aircraftManager.insertTriedArrival.Remove(deleteCandidate.AircraftData.TrafficExternalId);

            var reason = deleteReason ?? "unknown";
            EventLogger.Log($"[Traffic] {deleteCandidate.FlightPlan.planCallsign} deleted ({reason}, blacklist={allowBlacklist}). Cleaning up the spawn intent buffer.", false);

            // allowBlacklist stays true for every reason except the outer-radius case.
            deleteCandidate.Remove(allowBlacklist);
        }
    }

    /// <summary>True if this traffic lands at the player's airport via a standard runway approach.</summary>
    private static bool IsArrivalToPlayerAirport(Aircraft aircraft)
    {
        // Any one failed condition excludes the aircraft from the sequencer check.
        if (aircraft.AircraftData.IsOnGround)
            return false;
        if (aircraft.AircraftData.IsEnrouteTraffic)
            return false;
        if (!aircraft.AircraftData.TrafficDestinationIsPlayerAirport)
            return false;
        if (string.IsNullOrEmpty(aircraft.AircraftStateFlags.assignedRunway))
            return false;
        return true;
    }

    void Update()
    {
        // Check if the timer has reached the interval
        if (Time.time - dutyCycleTimer < dutyCycleInterval)
            return;

        dutyCycleTimer = Time.time;
        dutyCycleInterval = dutyCycleIntervalMax;

        if (aircraftSpawnIntentBuffer.Count == 0)
            return;
        
        // The index can point past the end after entries are removed or after failed checks reach
        // the end of the buffer.
        if (rotatingQueryIndex >= aircraftSpawnIntentBuffer.Count)
            rotatingQueryIndex = 0;
        
        // Only do these check if we are at the first query index
        if (rotatingQueryIndex == 0)
        {
            // Sort the list by DistanceToPlayer for best performance
            aircraftSpawnIntentBuffer.Sort((x, y) => x.DistanceToPlayer.CompareTo(y.DistanceToPlayer));

            // Keep our flight prep buffer
            while (aircraftSpawnIntentBuffer.Count > maxSpawnIntentBuffer)
            {
                // After the ascending sort the last entry is the aircraft farthest from the
                // player.
                var removalCandidate = aircraftSpawnIntentBuffer[aircraftSpawnIntentBuffer.Count-1].aircraft;
                
                if (!removalCandidate) // Safety check 
                {
                    aircraftSpawnIntentBuffer.RemoveAt(aircraftSpawnIntentBuffer.Count-1);
                    continue;
                }
                
                removalCandidate.Remove(false); // Aircraft removes itself from the Spawner buffer list
            }
        }

        // At most one entry is examined per pass, one frame later, in the coroutine.
        SpawnCheck();
    }

    private void Start()
    {
        // Starting the timer here makes the first check wait a full interval after Start.
        dutyCycleTimer = Time.time;
    }
}
}
