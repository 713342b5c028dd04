/*
 * Keeps the roster of AI traffic aircraft. It creates them from traffic flight records or debug
 * requests, loads the airports they need, builds each flight plan (SID, route, STAR, approach) and
 * then parks them at a gate, starts a departure, or hands airborne flights to the spawner as
 * buffered spawn intents. A ground flight runs OnInjectAircraftFromTrafficFlight, then
 * OnInjectAircraftFromTrafficFlightAsync, then gate assignment and optionally
 * SetupTrafficDepartAsync; an airborne flight continues through OnInAirPlanAircraft and
 * InAirTrafficPlanAsync to spline generation. aircraftRefs (keyed by external id), the active list
 * with its runtime set and live-flight-id index, the blacklist and the insert-try sets are shared
 * by all of these. RemoveAircraft is the teardown path that undoes those registrations. Start must
 * run before any injection, because it creates the scene holders and the spline pool that new
 * aircraft are given.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Splines;
using ATC;

namespace TrafficAI
{
    /// <summary>
    /// A Unity component, so every coroutine started here with StartCoroutine runs on this object
    /// and ends when the object is destroyed or deactivated. Most flows below are coroutines that
    /// yield while airports load, and they re-check the aircraft after each wait.
    /// </summary>
    public class AIAircraftManager : MonoBehaviour
    {
        /// <summary>
        /// Source of the player position, the sim clock (day of week and zulu seconds), airport and
        /// runway data, aircraft type tables and airline code tables. Nearly every method reads it,
        /// so it must be assigned before any injection runs.
        /// </summary>
        [SerializeField]
        private CommonData commonData;
        /// <summary>
        /// Every traffic and debug aircraft is instantiated from this one prefab. What differs per
        /// flight is set afterwards through the AircraftData and FlightPlan setters.
        /// </summary>
        [SerializeField]
        private Aircraft aiAircraftPrefab;
        /// <summary>
        /// Each new aircraft receives this injector through DefineAircraftInjectorManager.
        /// RemoveAircraftFromSim uses it with the aircraft's SimObjectId to delete the sim object.
        /// </summary>
        [Space]
        [SerializeField]
        private SimInjector simInjector;
        /// <summary>
        /// Receives spawn intents for airborne traffic from the spline callback in
        /// InAirTrafficPlanAsync. RemoveAircraft cancels one intent and RemoveAllAircraft cancels
        /// them all, so a removed aircraft cannot be spawned later from a stale intent.
        /// </summary>
        [SerializeField]
        private AIAircraftSpawner aiAircraftSpawner;
        /// <summary>
        /// Holds map data keyed by callsign. It is deleted per aircraft in RemoveAircraft and
        /// wholesale in RemoveAllAircraft.
        /// </summary>
        [SerializeField]
        private TrafficMapHandler trafficMapHandler;
        /// <summary>
        /// Mirror of activeAircraft. AddActiveAircraft, RemoveActiveAircraft and
        /// ClearActiveAircraft each update both, so code that only sees the runtime set stays in
        /// step.
        /// </summary>
        [SerializeField]
        private ActiveAircraftRuntimeSet activeAircraftRuntimeSet;
        /// <summary>
        /// Raised with an ICAO code, a scenery code (empty when none) and three flags whenever a
        /// needed airport is not in AirportsByIcao. The coroutines then poll ReturnHasAirportLoaded
        /// each frame until the airport is loaded or AirportLoader reports it abandoned.
        /// </summary>
        [Space]
        [SerializeField]
        private LoadAirportEvent onLoadAirport;
        [SerializeField]
        public TrafficTurnaroundEvent onTrafficTurnaround;
        /// <summary>
        /// Subscribed in OnEnable to RemoveAircraftForAirport, so traffic tied to an airport is
        /// removed when that airport unloads.
        /// </summary>
        [SerializeField]
        private StringEvent onAirportUnloading;

        /// <summary>
        /// Aircraft counted as live traffic. Parked, live mid-taxi and debug aircraft are added as
        /// soon as they are set up. Departing in-air traffic is added only in its spline callback,
        /// and other code can add aircraft through AddAircraftToActiveList.
        /// </summary>
        private List<Aircraft> activeAircraft = new List<Aircraft>();
        /// <summary>
        /// External ids, and player callsigns added by RemovePlayerCallsignTraffic, that both
        /// injection coroutines refuse. RemoveAircraft adds to it by default. RemoveAllAircraft and
        /// ResetInsertTryLists empty it, which makes those flights eligible again.
        /// </summary>
        private HashSet<string> blacklistAircraftById = new HashSet<string>();
        /// <summary>
        /// Maps an external id to its aircraft from the moment the aircraft is instantiated, before
        /// any airport loading. A second request for the same id is therefore rejected while the
        /// first is still yielding. Each abort path in OnInjectAircraftFromTrafficFlightAsync
        /// removes its entry, and RemoveAircraft removes it by the aircraft's current
        /// TrafficExternalId.
        /// </summary>
        private Dictionary<string, Aircraft> aircraftRefs = new Dictionary<string, Aircraft>();
        // Secondary index: active aircraft keyed by LiveFlightId for O(1) lookups.
        // Kept in sync by AddActiveAircraft / RemoveActiveAircraft / SetLiveFlightId.
        private Dictionary<string, Aircraft> activeByLiveFlightId = new Dictionary<string, Aircraft>();
        /// <summary>
        /// Raised in RemoveAircraft after every registry has dropped the aircraft and before
        /// Destroy is called, so handlers still receive a live object.
        /// </summary>
        public event Action<Aircraft> OnAircraftRemoved;

        /// <summary>
        /// Static, so every instance of this component shares it. It is incremented after each
        /// successful ground, live mid-taxi, airborne or debug setup. Debug aircraft use its
        /// current value, as a string, for their external id.
        /// </summary>
        private static int aiAircraftCount = 0;
            
        /// <summary>
        /// The root "AITraffic" object, created in Start. ActiveTraffic, Splines and Tugs are
        /// parented under it so all traffic objects sit in one hierarchy.
        /// </summary>
        private Transform trafficHolderBase;
        /// <summary>
        /// Parent for every instantiated aircraft. Aircraft are attached with worldPositionStays
        /// true, so attaching does not move them.
        /// </summary>
        private Transform trafficHolderActive;
        /// <summary>
        /// Passed with the spline pool to InitializeTraffic, so each aircraft's spline containers
        /// are created under this holder.
        /// </summary>
        private Transform trafficSplineHolder;
        public Transform trafficTugHolder;

        /// <summary>
        /// Created in Start over trafficSplineHolder and cleared in OnDestroy. It is shared by
        /// every aircraft through InitializeTraffic.
        /// </summary>
        private SplineContainerPool splineContainerPool;

        //Blocked Aircraft
        public bool AircraftBlockRemovalUnderway = false;

        /// <summary>
        /// Number of samples CacheCompletePathSamples takes. Samples are evenly spaced in route
        /// fraction from 0 to 1 inclusive, so the step is 1/63.
        /// </summary>
        private const int completePathTimeSampleCount = 64;
        /// <summary>
        /// Largest turn, in degrees from the live heading, that TrimEnrouteRouteToHeadingAwareJoin
        /// accepts for a join fix. Example: heading 090 and a fix bearing 115 is a 25 degree turn
        /// and qualifies; a fix bearing 125 (35 degrees) does not.
        /// </summary>
        private const float kJoinMaxTurnDeg = 30f;
        /// <summary>
        /// How far along the route, measured from the first fix ahead, the join search may skip
        /// before it stops. It uses the distance unit WorldCoordDistanceMilesFloat returns. Fixes
        /// beyond it are never picked as the join point, not even by the minimum-turn fallback.
        /// </summary>
        private const float kJoinMaxSkipNm = 100f;
        /// <summary>
        /// A route fix counts as ahead when its bearing from the live position is within plus or
        /// minus 90 degrees of the live heading. The first such fix is where the join search
        /// starts.
        /// </summary>
        private const float kJoinAheadMaxDeg = 90f;
        /// <summary>
        /// The corridor is as wide as this fraction of the live-to-destination distance, but never
        /// narrower than kCorridorFloorNm. Example: a 1000 nm spine gives 150 nm; a 200 nm spine
        /// gives 30 nm, so the 60 nm floor is used.
        /// </summary>
        private const float kCorridorFractionOfSpine = 0.15f;
        private const float kCorridorFloorNm = 60f;
        /// <summary>
        /// Corridor pruning happens only when the farthest route fix lies more than this
        /// cross-track distance from the live-to-destination line. Routes that stay closer are
        /// never pruned.
        /// </summary>
        private const float kCorridorInterventionNm = 90f;
        private const double kMaxRouteDetourRatio = 2d;

        #region Insert Try Lists
        /// <summary>
        /// The four insert-try sets record callsigns whose injection has been requested, split by
        /// kind: ground, arrival, enroute or taxi. OnInjectAircraftFromTrafficFlight adds to them
        /// before the coroutine starts, and success or abort paths take entries out again. They are
        /// public, so callers can see which flights are already in progress.
        /// </summary>
        public HashSet<string> insertTriedGround = new HashSet<string>();
        public HashSet<string> insertTriedArrival = new HashSet<string>();
        public HashSet<string> insertTriedEnroute = new HashSet<string>();
        public HashSet<string> insertTriedTaxi = new HashSet<string>();

        // Callsigns whose AI was removed because MidTaxiInjector could not
        // find a spot. Prevents the live traffic updater from re-trying.
        public HashSet<string> midTaxiInjectionSkipped = new HashSet<string>();
        /// <summary>
        /// Builds a new read-only wrapper on each call over the live list, not a copy. Removing
        /// aircraft while enumerating it would change the list underneath, which is why
        /// RemoveAllAircraft and RemoveAircraftForAirport copy it with ToList first.
        /// </summary>
        public ReadOnlyCollection<Aircraft> ActiveAircraft
        {
            get { return new ReadOnlyCollection<Aircraft>(activeAircraft); }
        }
        /// <summary>
        /// Counts every entry in activeAircraft, parked, taxiing and airborne alike.
        /// </summary>
        public int ActiveAircraftCount
        {
            get
            {
                return activeAircraft.Count;
            }
        }
        /// <summary>
        /// Counts aircraft flagged on the ground, whatever their flight state, so parked aircraft
        /// are included; ActiveGroundTaxiingAircraftCount below excludes them.
        /// </summary>
        public int ActiveGroundAircraftCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < activeAircraft.Count; i++)
                {
                    if(activeAircraft[i].AircraftData.IsOnGround) { count++; }
                }
                return count;
            }
        }
        public int ActiveGroundTaxiingAircraftCount
        {
            // Aircraft on the ground that are not parked at the gate.
            get
            {
                int count = 0;
                for (int i = 0; i < activeAircraft.Count; i++)
                {
                    Aircraft ac = activeAircraft[i];
                    if (ac.AircraftData.IsOnGround
                        && ac.AILogicController.CurrentFlightState != FlightState.Parked)
                    {
                        count++;
                    }
                }
                return count;
            }
        }
        /// <summary>
        /// Counts airborne, non-enroute aircraft that are in the Flight state, bound for a player
        /// airport and in the descend or land substate. Substates are matched as exact strings, so
        /// a renamed substate class would drop out of this count.
        /// </summary>
        public int ActiveAirbouneArrivalAircraftCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < activeAircraft.Count; i++)
                {
                    Aircraft ac = activeAircraft[i];
                    if (!ac.AircraftData.IsOnGround
                        && !ac.AircraftData.IsEnrouteTraffic
                        && ac.AILogicController.CurrentFlightState == FlightState.Flight
                        && ac.AircraftData.TrafficDestinationIsPlayerAirport
                        && (ac.AILogicController.Substate == "DescendFlightState"
                            || ac.AILogicController.Substate == "LandFlightState"
                            )
                       )
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Counts only airborne aircraft flagged as enroute traffic. Flight state and destination
        /// are not checked here.
        /// </summary>
        public int ActiveAirbouneEnrouteAircraftCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < activeAircraft.Count; i++)
                {
                    Aircraft ac = activeAircraft[i];
                    if (!ac.AircraftData.IsOnGround
                        && ac.AircraftData.IsEnrouteTraffic
                       )
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        // Remove the aircraft identified by the given id from all Insert Try lists.
        public void CleanUpInsertTryLists(string aircraftID)
        {
            // Clears only the four insert-try sets. midTaxiInjectionSkipped and the blacklist keep
            // their entries, so a flight dropped for those reasons stays excluded.
            insertTriedArrival.Remove(aircraftID);
            insertTriedEnroute.Remove(aircraftID);
            insertTriedGround.Remove(aircraftID);
            insertTriedTaxi.Remove(aircraftID);
        }

        // Clear the Insert Try lists. This is for when a full flight plan route is
        // updated.
        public void ResetInsertTryLists()
        {
            // Unlike CleanUpInsertTryLists, this also empties midTaxiInjectionSkipped and the
            // blacklist. After it, flights that were removed, duplicated or skipped mid-taxi can
            // be injected again.
            insertTriedArrival.Clear();
            insertTriedEnroute.Clear();
            insertTriedGround.Clear();
            insertTriedTaxi.Clear();
            midTaxiInjectionSkipped.Clear();
            blacklistAircraftById.Clear();
        }
        #endregion

        /// <summary>
        /// Cancels spawn intents and map data first, then removes each active aircraft without
        /// blacklisting, working on a copy because RemoveAircraft shrinks activeAircraft. It then
        /// clears the blacklist, aircraftRefs and the active collections. This also drops refs for
        /// aircraft that were still loading and never became active. Passing deleteFromSim false
        /// leaves the sim objects in place.
        /// </summary>
        public void RemoveAllAircraft(bool deleteFromSim = true)
        {
            aiAircraftSpawner.RemoveAllTrafficSpawnIntent();
            trafficMapHandler.DeleteAllDataFromApiSync();
            List<Aircraft> listToDelete = ActiveAircraft.ToList<Aircraft>();
            foreach (Aircraft aircraft in listToDelete)
            {
                RemoveAircraft(aircraft, false, deleteFromSim);
            }
            blacklistAircraftById.Clear();
            aircraftRefs.Clear();
            ClearActiveAircraft();
        }

        /// <summary>
        /// Returns at once when the aircraft is not in the sim. Afterwards InSim is false and
        /// SimObjectId is -1, so a repeated call does nothing. Any jetway is evicted first, while
        /// the sim object still exists.
        /// </summary>
        public void RemoveAircraftFromSim(Aircraft aircraft)
        {
            if (!aircraft.AircraftData.InSim) { return; }
            // Release any boarding bridge tied to this aircraft BEFORE the
            // sim object disappears.
            JetwayDockingController.Instance?.TryEvict(aircraft);
            aircraft.AircraftData.SetIsJetwayDockRequested(false);
            simInjector.RemoveAircraft(aircraft.AircraftData.SimObjectId);
            aircraft.AircraftData.SetInSim(false);
            aircraft.AircraftData.SetSimObjectId(-1);
        }

        // Walk the chain of aircraft holding for each other and remove the one blocking it
        public void ActionBlockedAircraftRemoval(Aircraft aircraft)
        {
            // Re-entrancy guard: while a removal is in progress any further call returns
            // immediately. The finally block clears the flag on every return path and on
            // exceptions. Example chain: A holds for B, B for C, C for nobody and C has not
            // requested takeoff, so C is removed and blacklisted. If C had requested takeoff, the
            // walk moves on to C, finds no blocker, and only logs "could not resolve" with
            // departing=true.
            if (AircraftBlockRemovalUnderway) { return; }
            AircraftBlockRemovalUnderway = true;
            try
            {
                Aircraft nextAircraft = aircraft.AircraftStateFlags.holdingForTaxiAircraft;
                // No identified blocker. Remove the aircraft itself if it has
                // been stuck for too long, otherwise just log.
                if (nextAircraft == null)
                {
                    // The limit is 10 minutes expressed in seconds (600) and compared with
                    // waitingForTaxiAircraftTime. A player aircraft is never removed here, however
                    // long it has waited.
                    if (!aircraft.IsPlayer
                        && aircraft.AircraftStateFlags.waitingForTaxiAircraftTime > TimeSpan.FromMinutes(10).TotalSeconds)
                    {
                        EventLogger.Log(
                            $"[Blocked] {aircraft.FlightPlan.planCallsign} removed — stuck for " +
                            $"{aircraft.AircraftStateFlags.waitingForTaxiAircraftTime:F0}s with no identified blocker");
                        RemoveAircraft(aircraft, true, true);
                    }
                    else
                    {
                        EventLogger.Log($"[Blocked] {aircraft.FlightPlan.planCallsign} has no blocking chain (holdingForTaxiAircraft is null, wait={aircraft.AircraftStateFlags.waitingForTaxiAircraftTime:F0}s)");
                    }
                    return;
                }

                Aircraft headAircraft = aircraft;
                int safety = 10;
                // The starting aircraft is seeded into visited, so a chain that loops back to it
                // is detected as a cycle on its first repeat.
                HashSet<Aircraft> visited = new HashSet<Aircraft> { aircraft };

                // Walks at most 10 links. If the limit runs out without a removal, control falls
                // through to the "could not resolve" log naming the last aircraft reached.
                while (headAircraft != null && safety-- > 0)
                {
                    nextAircraft = headAircraft.AircraftStateFlags.holdingForTaxiAircraft;

                    // A null link or a player aircraft ends the walk without any removal, because
                    // the player must never be removed.
                    if (nextAircraft == null || nextAircraft.IsPlayer)
                    {
                        break; // normal end of chain
                    }

                    // Cycle detected — nextAircraft was already visited, meaning we're
                    // going around a loop. Walk the loop and find the first
                    // non-player, non-departing aircraft to kick out.
                    if (!visited.Add(nextAircraft))
                    {
                        Aircraft cycleVictim = null;
                        Aircraft check = nextAircraft;
                        // The loop walk is bounded by the number of aircraft visited plus one. It
                        // stops early at a null link or when it returns to the aircraft where the
                        // cycle was found.
                        int checkSafety = visited.Count + 1;
                        while (checkSafety-- > 0)
                        {
                            if (check == null) { break; }
                            // A loop member is picked only if it is neither the player nor has
                            // takeoffRequestSubmitted set. The first such member in walk order
                            // becomes the victim and is removed and blacklisted.
                            if (!check.IsPlayer && !check.AircraftStateFlags.takeoffRequestSubmitted)
                            {
                                cycleVictim = check;
                                break;
                            }
                            check = check.AircraftStateFlags.holdingForTaxiAircraft;
                            if (check == nextAircraft) { break; } // cycled back to start
                        }

                        if (cycleVictim != null)
                        {
                            EventLogger.Log($"[Blocked] {cycleVictim.FlightPlan.planCallsign} removed — circular deadlock detected in chain from {aircraft.FlightPlan.planCallsign}");
                            RemoveAircraft(cycleVictim, true, true);
                        }
                        else
                        {
                            EventLogger.Log($"[Blocked] Circular deadlock detected from {aircraft.FlightPlan.planCallsign} but all participants are player or departing — cannot resolve");
                        }
                        return;
                    }

                    // Remove the aircraft at the head of the chain: it is not
                    // held for another aircraft and is not departing.
                    if (nextAircraft.AircraftStateFlags.holdingForTaxiAircraft == null
                        && !nextAircraft.AircraftStateFlags.takeoffRequestSubmitted)
                    {
                        // The log text names a duration, but this method does not check one; the
                        // head of the chain is removed whenever it has no blocker and has not
                        // requested takeoff. It is blacklisted, so the same external id is not
                        // injected again.
                        EventLogger.Log($"[Blocked] {nextAircraft.FlightPlan.planCallsign} removed as blocking other aircraft for over 5 minutes");
                        RemoveAircraft(nextAircraft, true, true);
                        return;
                    }

                    headAircraft = nextAircraft;
                }

                // Reached when the chain ended at a null link or the player, or when the 10-step
                // limit ran out. The log reports the last aircraft walked to and whether it is
                // departing or the player, which explains why nothing was removed.
                string reason = headAircraft?.FlightPlan?.planCallsign ?? "unknown";
                bool departing = headAircraft?.AircraftStateFlags?.takeoffRequestSubmitted ?? false;
                bool playerAircraft = headAircraft?.IsPlayer ?? false;
                EventLogger.Log($"[Blocked] Could not resolve chain for {aircraft.FlightPlan.planCallsign} — terminal={reason} departing={departing} player={playerAircraft}");
            }
            finally
            {
                AircraftBlockRemovalUnderway = false;
            }
        }

        public float CalculateRoutePercent(Aircraft aircraft)
        {
            // Both scheduled times must exist; otherwise the percentage is 0.
            bool isValidDepDest = aircraft.AircraftData.HasZuluDepartTime && aircraft.AircraftData.HasZuluArrivalTime;

            if (!isValidDepDest)
            {
                return 0f;
            }

            const int secondsInWeek = 7 * 24 * 60 * 60; // 604800

            // Current sim time as seconds into the week. Example: day 2 at 03:00 zulu gives
            // 2*86400 + 10800 = 183600.
            float simDayOffset = (commonData.PlayerData.simDayOfWeekNum * 24 * 60 * 60) + commonData.PlayerData.simZuluSecondsOfDay;
            // Elapsed time is taken modulo one week, and a negative remainder has a week added,
            // because C# % keeps the sign of the dividend. Example: departure at 604000 (late on
            // the last day) and now 1000 gives -603000, which becomes 1800 after the correction.
            float timeIntoFlight = (simDayOffset - aircraft.AircraftData.zuluDepartTimeSeconds) % secondsInWeek;
            if (timeIntoFlight < 0) timeIntoFlight += secondsInWeek;

            // Duration uses the same wrap. With arrival 3400 and departure 604000: -600600 becomes
            // 4200, so the example above returns 1800/4200, about 0.43. A zero duration returns 0
            // rather than dividing by zero.
            float totalFlightDuration = (aircraft.AircraftData.zuluArrivalTimeSeconds - aircraft.AircraftData.zuluDepartTimeSeconds) % secondsInWeek;
            if (totalFlightDuration < 0) totalFlightDuration += secondsInWeek;
            if (totalFlightDuration <= 0f) { return 0f; }

            // The ratio is not clamped to 0 to 1. Callers receive whatever elapsed divided by
            // duration gives.
            float routePercentage = timeIntoFlight / totalFlightDuration;

            return routePercentage;
        }

        /// <summary>
        /// Counts airborne aircraft with the same assigned runway within rangeMiles of this
        /// aircraft. The aircraft itself is included when it is airborne and has that runway, at
        /// distance 0. An aircraft with no assigned runway returns 0.
        /// </summary>
        public int CountInAirTrafficWithinRange(Aircraft aircraft, float rangeMiles)
        {
            string runwayId = aircraft.AircraftStateFlags.assignedRunway;
            if (string.IsNullOrEmpty(runwayId)) { return 0; }

            WorldCoordinate arrivingCoord = aircraft.WorldPosition.worldCoord;
            int count = 0;

            for (int i = 0; i < activeAircraft.Count; i++)
            {
                Aircraft ac = activeAircraft[i];
                if (ac.AircraftData.IsOnGround) { continue; }
                if (ac.AircraftStateFlags.assignedRunway != runwayId) { continue; }

                float dist = TransformUtilities.WorldCoordDistanceMilesFloat(
                    arrivingCoord, ac.WorldPosition.worldCoord);

                if (dist <= rangeMiles) { count++; }
            }

            return count;
        }

        public float AircraftDistanceToPlayerMilesFloat(Aircraft aircraft)
        {
            return TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, commonData.PlayerData.PlayerWorldCoord);
        }

        public void RemoveAircraft(Aircraft aircraft, bool addToBlacklist = true, bool deleteFromSim = true)
        {
            // Teardown runs in dependency order: controllers, taxi map, flight spline and tug
            // first; then airport registrations, spawn intent and insert-try entries; then the sim
            // object, while SimObjectId is still set; then the refs and active collections, the
            // squawk code and map data. Blacklisting and the OnAircraftRemoved event come last,
            // and Destroy runs at the end.
            if (aircraft.TunedControllerAI)
            {
                aircraft.TunedControllerAI.UnregisterAircraft(aircraft);
            }

            if (aircraft.AILogicController)
            {
                aircraft.AILogicController.UnregisterAircraftTaxiMap();
                aircraft.AILogicController.ClearFlightSpline();

                if (aircraft.AILogicController.PushbackTugController)
                {
                    aircraft.AILogicController.PushbackTugController.RemoveTug();
                }
            }

            if (aircraft.HasRegisteredAirport)
            {
                aircraft.UnRegisterWithAirport();
            }

            // Every loaded airport instance is asked to unregister the aircraft, not only the one
            // recorded by HasRegisteredAirport, so registrations made elsewhere are also cleared.
            UnregisterAircaftFromAirportInstances(aircraft);

            aiAircraftSpawner.RemoveTrafficSpawnIntent(aircraft);
            CleanUpInsertTryLists(aircraft.AircraftData.TrafficExternalId);

            // With deleteFromSim false the sim object is left alone. This is how
            // RemoveAllAircraft(false) clears local state without touching the sim.
            if (aircraft.AircraftData.InSim && deleteFromSim)
            {
                RemoveAircraftFromSim(aircraft);
            }
            // Keyed by the aircraft's current external id, so after RekeyTrafficReference the new
            // key is the one removed.
            aircraftRefs.Remove(aircraft.AircraftData.TrafficExternalId);
            RemoveActiveAircraft(aircraft);
            FlightPlanningUtilities.ReleaseSquawkCode(aircraft.FlightPlan.squawkCode);
            trafficMapHandler.DeleteDataFromApiSync(aircraft.FlightPlan.planCallsign);
            if (addToBlacklist)
            {
                blacklistAircraftById.Add(aircraft.AircraftData.TrafficExternalId);
            }
            OnAircraftRemoved?.Invoke(aircraft);
            // Unity's overloaded null check also catches an aircraft that an OnAircraftRemoved
            // handler has already destroyed. Destroy itself takes effect at the end of the frame.
            if (aircraft != null && aircraft.gameObject != null) {
                Destroy(aircraft.gameObject);
            }
        }

        public void RemovePlayerCallsignTraffic(string callsign)
        {
            // The callsign is blacklisted before the scan, so an injection request for this flight
            // that arrives later is also refused. The loop runs backwards because RemoveAircraft
            // removes from activeAircraft while the loop is running.
            if (string.IsNullOrEmpty(callsign)) { return; }

            blacklistAircraftById.Add(callsign);

            for (int i = activeAircraft.Count - 1; i >= 0; i--)
            {
                Aircraft ac = activeAircraft[i];
                if (ac == null || ac.IsPlayer) { continue; }

                // Matches either the plan callsign or the external id, ignoring case, so "abc123"
                // matches "ABC123". Each match is removed with the default blacklisting of its own
                // external id.
                bool matches = string.Equals(ac.FlightPlan?.planCallsign, callsign, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(ac.AircraftData?.TrafficExternalId, callsign, StringComparison.OrdinalIgnoreCase);
                if (matches)
                {
                    EventLogger.Log($"[Turnaround] Removed AI {ac.FlightPlan?.planCallsign} ({ac.AircraftData?.TailNumber}) — matches new player callsign {callsign}", true);
                    RemoveAircraft(ac);
                }
            }
        }

        /// <summary>
        /// Aircraft are unregistered from every airport that has a live instance. Airports without
        /// an instance are skipped.
        /// </summary>
        public void UnregisterAircaftFromAirportInstances(Aircraft aircraft)
        {
            foreach(Airport airport in commonData.AirportData.Airports)
            {
                if (airport.airportInstance != null) 
                { 
                    airport.airportInstance.UnregisterAircraft(aircraft);
                }
            }
        }

        /// <summary>
        /// Handler for the airport-unloading event. ICAO codes are compared exactly
        /// (case-sensitive) against both ends of each plan. The player, null entries and aircraft
        /// without a plan are kept. Removed aircraft are not blacklisted, so the same flights can
        /// be injected again once the airport reloads.
        /// </summary>
        public void RemoveAircraftForAirport(string icao)
        {
            if (string.IsNullOrEmpty(icao)) { return; }
            List<Aircraft> listToDelete = ActiveAircraft.ToList<Aircraft>();
            foreach (Aircraft aircraft in listToDelete)
            {
                if (aircraft == null) { continue; }
                if (aircraft.IsPlayer) { continue; }
                FlightPlan fp = aircraft.FlightPlan;
                if (fp == null) { continue; }
                if (fp.planDepartureIcao != icao && fp.planDestinationIcao != icao) { continue; }
                RemoveAircraft(aircraft, false);
            }
        }

        /// <summary>
        /// Public entry to AddActiveAircraft, so the list, runtime set and live-flight-id index are
        /// updated together. The departing spline callback in InAirTrafficPlanAsync uses it.
        /// </summary>
        public void AddAircraftToActiveList(Aircraft aircraft)
        {
            AddActiveAircraft(aircraft);
        }

        // Pushes a fresh live position into the spawner's buffered spawn
        // intent for the given flight.
        public void RefreshBufferedLiveFix(
            string flightId,
            WorldCoordinate coord,
            int altitudeFeet,
            int headingDegrees)
        {
            // Without a spawner there is no buffered intent to refresh, so the call does nothing.
            if (aiAircraftSpawner == null) { return; }
            aiAircraftSpawner.RefreshBufferedLiveFix(
                flightId, coord, altitudeFeet, headingDegrees);
        }

        /// <summary>
        /// Fills the caller's set with the flight ids of buffered spawn intents. Nothing happens
        /// without a spawner.
        /// </summary>
        public void CollectBufferedLiveFlightIds(HashSet<string> into)
        {
            if (aiAircraftSpawner == null) { return; }
            aiAircraftSpawner.CollectBufferedLiveFlightIds(into);
        }

        /// <summary>
        /// Returns null for an unknown id or an empty dictionary. A null id returns null while the
        /// dictionary is empty, but Dictionary.ContainsKey throws ArgumentNullException for null
        /// once it holds entries.
        /// </summary>
        public Aircraft GetAircraftByExternalId(string externalId)
        {
            if (aircraftRefs == null) { return null; }
            if (aircraftRefs.Count == 0) { return null; }
            if (!aircraftRefs.ContainsKey(externalId)) { return null; }
            return aircraftRefs[externalId];
        }

        // Re-key an aircraft in the external id → aircraft dictionary, so that
        // GetAircraftByExternalId finds it under its new id. Also clears any
        // InsertTry entry the original id accumulated.
        public void RekeyTrafficReference(Aircraft aircraft, string newExternalId)
        {
            // A null aircraft, an empty new id or an id equal to the current one leaves everything
            // unchanged. The old key and its insert-try entries are dropped before the new id is
            // written, so the aircraft is never reachable under both keys. Any blacklist entry for
            // the old id is left in place.
            if (aircraft == null || string.IsNullOrEmpty(newExternalId)) { return; }
            string oldExternalId = aircraft.AircraftData.TrafficExternalId;
            if (oldExternalId == newExternalId) { return; }

            if (!string.IsNullOrEmpty(oldExternalId))
            {
                aircraftRefs.Remove(oldExternalId);
                CleanUpInsertTryLists(oldExternalId);
            }

            aircraft.AircraftData.SetTrafficExternalId(newExternalId);
            if (aircraftRefs.TryGetValue(newExternalId, out Aircraft existingAtNewKey)
                && existingAtNewKey != null
                && existingAtNewKey != aircraft)
            {
                // Two distinct aircraft now claim the same external id. Log it;
                // the assignment below overwrites the older entry.
                UnityEngine.Debug.LogWarning(
                    "[AIAircraftManager] Rekey collision on '" + newExternalId + "': "
                    + "already held by " + existingAtNewKey.FlightPlan?.planCallsign
                    + "; overwriting with repointed " + aircraft.FlightPlan?.planCallsign + ".");
            }
            // After an overwrite, the displaced aircraft can no longer be found through
            // GetAircraftByExternalId, but it stays in activeAircraft until it is removed by
            // reference.
            aircraftRefs[newExternalId] = aircraft;
        }

        /// <summary>
        /// Creates one aircraft at a scene position for testing. The route comes from a debug JSON
        /// file, or failing that from the player's plan. The requested flight state decides the
        /// tug, taxi path or runway placement. The aircraft is injected into the sim only when the
        /// server link is connected, and it is registered with the departure airport.
        /// </summary>
        public Aircraft OnInjectDebugAircraft(Vector3 injectPos, FlightState flightState, bool debugIgnoreComms)
        {
            Aircraft debugAircraft = Instantiate(aiAircraftPrefab);
            debugAircraft.transform.SetParent(trafficHolderActive, true);
            debugAircraft.transform.position = injectPos;
            WorldCoordinate posWorldCoord = TransformUtilities.InverseTransformCoord(injectPos, commonData.PlayerData);
            // The first assignment places the object at the raw scene point. The second snaps it
            // to the position computed from the world coordinate of that point, so the transform
            // and WorldPosition agree.
            debugAircraft.transform.position = debugAircraft.WorldPosition.SetPositionToWorldCoord(posWorldCoord);

            // The departure airport is the airport nearest the inject point, so the debug aircraft
            // departs from wherever it is dropped.
            Airport departureAirport = debugAircraft.ReturnClosestAirport();

            // insert aircraft from flight path json file
            List<string> airlines = new List<string> { "DAL", "EZY" };
            // Random.Range with ints excludes the upper bound, so the airline index is 0 or 1, and
            // the flight number below ranges from 100 to 9998.
            string airline = airlines[UnityEngine.Random.Range(0, airlines.Count)];
            string flightNumber = UnityEngine.Random.Range(100, 9999).ToString();
            // The dictionary indexer throws KeyNotFoundException if the chosen airline code is
            // missing from CallsignsByIcao.
            string callsign = commonData.AirlineCodes.CallsignsByIcao[airline];


            // Load a debug flight plan for the departure airport
            string filePath = FlightPlanDebugLoader.LoadFlightPathJson(departureAirport.icaoId);

            bool hasLoadedRouteData = true;
            // When the route file cannot be parsed, the plan is copied from the player if the
            // player has one. Departure and destination runways are then chosen directly.
            if (!FlightPlanParser.LoadRouteData(filePath, debugAircraft, commonData))
            {
                hasLoadedRouteData = false;
                PlayerAircraft playerAircraft = FindObjectOfType<PlayerAircraft>();
                if (playerAircraft && playerAircraft.AircraftStateFlags.hasFlightPlan)
                {
                    debugAircraft.CopyFlightPlan(playerAircraft.FlightPlan);
                }
                string departureRunway = departureAirport.GetDepartureRunwayForAircraft(debugAircraft, commonData.PlayerData);
                debugAircraft.FlightPlan.planDepartRunway = departureRunway;
                Airport destAirport = commonData.AirportData.ReturnAirportByIcao(debugAircraft.FlightPlan.planDestinationIcao);
                // Destination runway fallback: the destination airport's first runway, or the
                // departure runway when the destination is unknown or has no runways.
                debugAircraft.FlightPlan.planDestRunway = destAirport != null && destAirport.runways.Count > 0
                    ? destAirport.runways[0].runwayIdentifier : departureRunway;
            }

            // Parked and Pushback states need a tug present, so one is spawned before the state is
            // pushed.
            if (flightState == FlightState.Parked || flightState == FlightState.Pushback)
            {
                debugAircraft.AILogicController.PushbackTugController.SpawnTug();
            }
            if (flightState == FlightState.Pushback || flightState == FlightState.Taxi)
            {
                // Pushback builds a taxi path without the depart flag; Taxi sets it.
                bool shouldDepart = flightState == FlightState.Taxi;
                debugAircraft.AILogicController.GenerateTaxiPathToRunway(debugAircraft.FlightPlan.planDepartRunway, shouldDepart, false);
            }
            else if (flightState == FlightState.Takeoff && hasLoadedRouteData)
            {
                string departureRunway = debugAircraft.FlightPlan.planDepartRunway;
                // An unknown departure runway aborts with null before the external id or counter
                // is used, so the counter is not advanced. The instantiated object is left where
                // it is.
                if (!departureAirport.runwaysById.TryGetValue(departureRunway, out RunwayDetails runwayToDepartFrom))
                {
                    return null;
                }
                // Takeoff places the aircraft at the runway start for its assigned extended
                // threshold. WorldPosition is updated separately so both positions match.
                Vector3 posFromRunway = runwayToDepartFrom.ReturnStartPos(commonData.PlayerData, debugAircraft.AircraftStateFlags.assignedExtendedThreshold);
                debugAircraft.transform.position = posFromRunway;
                WorldCoordinate posFromRunwayCoord = TransformUtilities.InverseTransformCoord(posFromRunway, commonData.PlayerData);
                debugAircraft.WorldPosition.SetPositionToWorldCoord(posFromRunwayCoord);
            }

            debugAircraft.AircraftData.SetCallsignIcao(airline);
            debugAircraft.AircraftData.SetCallsign(callsign, commonData);
            debugAircraft.AircraftData.SetFlightNumber(flightNumber);
            debugAircraft.AircraftData.SetIsOnGround(true);
            debugAircraft.AircraftData.SetTrafficTitle("JustFlight_AI_CRJ-1000_White");
            debugAircraft.gameObject.name = "AIAircraft_" + airline + flightNumber;
            string performanceProfile = commonData.AircraftTypes.ReturnPerformanceProfile(debugAircraft.AircraftData.IcaoType);
            debugAircraft.SetAircraftPerformanceData(commonData.AircraftPerformance.AircraftPerformanceList.Find(aProfile => aProfile.configId == performanceProfile));
            // The external id is the shared counter's current value as a string, for example "0",
            // then "1". The counter advances only at the end of a successful call.
            debugAircraft.AircraftData.SetTrafficExternalId(string.Format("{0}", aiAircraftCount));
            debugAircraft.AircraftData.SetInSim(false);
            debugAircraft.AircraftStateFlags.hasFlightPlan = true;
            debugAircraft.AircraftData.DefineAircraftInjectorManager(this, simInjector);
            debugAircraft.InitializeTraffic(trafficSplineHolder, splineContainerPool);
            debugAircraft.AILogicController.SetDebugIgnoreCommsState(debugIgnoreComms);
            debugAircraft.AILogicController.PushFlightState(flightState);

            // Sim injection requires a live server link. Without one the aircraft stays local with
            // InSim false.
            if (Singleton<ServerCommunicator>.exists && Singleton<ServerCommunicator>.main.IsSimConnected)
            {
                simInjector.TryInjectAircraftFromFeeder(
                    debugAircraft,
                    commonData.PlayerData.simIs2024, null);
            }
            AddActiveAircraft(debugAircraft);
            departureAirport.airportInstance.RegisterAircraft(debugAircraft);
            aiAircraftCount++;

            return debugAircraft;
        }
        private class debugAircraftType
        {
            string icao;
            string livery;
            private debugAircraftType[] possibleDebugAircraft = {
                new debugAircraftType("DAL", "FSLTL A319 DAL Delta"),
                new debugAircraftType("AAL", "FSLTL_FAIB_A21N_American"),
                new debugAircraftType("ASA", "FSLTL A319 DAL Delta"),
                new debugAircraftType("UAL", "FSLTL A319 DAL Delta"),
            };
            private debugAircraftType(string icao, string livery)
            {
                this.icao = icao;
                this.livery = livery;
            }
        }

        /// <summary>
        /// Passes liveMidTaxi as both the mid-taxi and live flags. False gives a normal departure
        /// and true a live mid-taxi injection; the scheduled mid-taxi path starts from
        /// OnInjectAircraftFromTrafficFlightAsync instead.
        /// </summary>
        public void OnDepartAircraft(string aircraftId, bool withPushback = true, bool liveMidTaxi = false)
        {
            // liveMidTaxi runs the departure setup as a live mid-taxi injection.
            StartCoroutine(SetupTrafficDepartAsync(aircraftId, withPushback, liveMidTaxi, liveMidTaxi));
        }

        // Failure path of the departure setup. An aircraft still parked at the
        // gate is left where it is; one that has already pushed back or moved
        // is removed and blacklisted.
        private void HandleDepartSetupAbort(Aircraft aircraft)
        {
            // The parked case leaves the aircraft in aircraftRefs and activeAircraft. Where the
            // caller also set hasNoTaxiPath, later calls to SetupTrafficDepartAsync for it stop at
            // the hasNoTaxiPath check.
            if (aircraft == null) { return; }
            if (aircraft.AILogicController != null
                && aircraft.AILogicController.CurrentFlightState == FlightState.Parked)
            {
                // Aircraft is still AT the gate (never pushed, never moved).
                // Leave it exactly where it is.
                return;
            }
            // Pushback or mid-taxi: the aircraft is no longer at its spawn position.
            // Remove cleanly and blacklist its callsign so it is not re-injected.
            RemoveAircraft(aircraft, addToBlacklist: true, deleteFromSim: true);
        }

        /// <summary>
        /// Builds the departure plan for an aircraft already in aircraftRefs. It loads both
        /// airports, checks the aircraft is at its departure airport, picks runways, places
        /// TOC/TOD, generates SID, route, STAR and approach, and sets altitudes. It then either
        /// performs a mid-taxi injection or pushes IFRClearance. Each failure goes through
        /// HandleDepartSetupAbort, except the mid-taxi branch, which removes the aircraft itself.
        /// </summary>
        public IEnumerator SetupTrafficDepartAsync(string aircraftId, bool withPushback = true, bool isMidTaxiInjection = false, bool liveMidTaxi = false)
        {
            // The aircraft is looked up by external id. A missing entry ends the coroutine
            // silently.
            aircraftRefs.TryGetValue(aircraftId, out Aircraft aircraft);

            if (aircraft == null)
            {
                yield break;
            }

            // hasNoTaxiPath is set by earlier failures (no destination, no runway found), so a
            // retry for the same aircraft stops here.
            if(aircraft.AircraftStateFlags.hasNoTaxiPath == true)
            {
                yield break;
            }

            string aircraftName = aircraft.gameObject.name;

            // Abort departure if there is no destination: there would be no
            // runway to request and the aircraft would stall mid-taxi.
            if (string.IsNullOrEmpty(aircraft.FlightPlan.planDestinationIcao))
            {
                EventLogger.Log($"[Traffic] {aircraftName} has no destination ICAO - aborting departure (live feed gave no usable destination).");
                aircraft.AircraftStateFlags.hasNoTaxiPath = true;
                HandleDepartSetupAbort(aircraft);
                yield break;
            }

            // Both airports are claimed before loading. The destination, then the departure, is
            // loaded with a per-frame wait that has no time limit here; the wait ends only on load
            // or abandonment.
            commonData.AirportData.ClaimForTraffic(aircraft.FlightPlan.planDestinationIcao);
            commonData.AirportData.ClaimForTraffic(aircraft.FlightPlan.planDepartureIcao);
            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDestinationIcao))
            {
                onLoadAirport.Invoke(aircraft.FlightPlan.planDestinationIcao, true, string.IsNullOrEmpty(aircraft.FlightPlan.planDestinationSceneryCode) ? "" : aircraft.FlightPlan.planDestinationSceneryCode, true, false);
                while (!commonData.AirportData.ReturnHasAirportLoaded(aircraft.FlightPlan.planDestinationIcao)
                    && !AirportLoader.IsTrafficLoadAbandoned(aircraft.FlightPlan.planDestinationIcao))
                {
                    yield return null;
                }
                // Unity's null check is true if the aircraft was destroyed during the wait, for
                // example by the airport-unloading handler.
                if (aircraft == null)
                {
                    yield break;
                }
            }
            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDepartureIcao))
            {
                onLoadAirport.Invoke(aircraft.FlightPlan.planDepartureIcao, true, string.IsNullOrEmpty(aircraft.FlightPlan.planDepartureSceneryCode) ? "" : aircraft.FlightPlan.planDepartureSceneryCode, true, false);
                while (!commonData.AirportData.ReturnHasAirportLoaded(aircraft.FlightPlan.planDepartureIcao)
                    && !AirportLoader.IsTrafficLoadAbandoned(aircraft.FlightPlan.planDepartureIcao))
                {
                    yield return null;
                }
                if (aircraft == null)
                {
                    yield break;
                }
            }

            // An abandoned load leaves the airport absent from AirportsByIcao, so these checks
            // catch both the abandonment and any other failure to load.
            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDepartureIcao))
            {
                EventLogger.Log($"[Traffic] Aircraft {aircraftName} no departure airport data available! Aborting departure!");
                HandleDepartSetupAbort(aircraft);
                yield break;
            }

            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDestinationIcao))
            {
                EventLogger.Log($"[Traffic] Aircraft {aircraftName} no destination airport data available! Aborting departure!");
                HandleDepartSetupAbort(aircraft);
                yield break;
            }

            Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDepartureIcao);

            // The nearest airport to the aircraft must be its departure airport. An aircraft
            // standing at a neighbouring field aborts rather than taxiing from the wrong place.
            if (aircraft.ReturnClosestAirport().icaoId != aircraft.FlightPlan.planDepartureIcao)
            {
                EventLogger.Log($"[Traffic] Aircraft {aircraftName} is not at departure airport! Aborting departure!");
                HandleDepartSetupAbort(aircraft);
                yield break;
            }

            Airport destinationAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDestinationIcao);

            aircraft.FlightPlan.planOriginAirportAltitude = departureAirport.elevationFeet;
            aircraft.FlightPlan.planDestinationAirportAltitude = destinationAirport.elevationFeet;

            // Only an empty-string runway triggers selection here. The asynchronous pick writes
            // through the callback, and the aircraft is re-checked after the yield because it may
            // have been destroyed meanwhile.
            if (aircraft.FlightPlan.planDepartRunway == "")
            {
                string selectedRunway = null;
                yield return departureAirport.GetDepartureRunwayForAircraftAsync(
                    aircraft, commonData.PlayerData,
                    r => selectedRunway = r);
                if (aircraft == null) { yield break; }
                aircraft.FlightPlan.planDepartRunway = selectedRunway;
            }

            // A-C - B ratio to allow the plane to climb then descend when approaching the destination
            // Shift the value until contention falls to the level we want
            double AC = TransformUtilities.WorldCoordDistanceKilometers(departureAirport.WorldCoord, destinationAirport.WorldCoord);
            // The bearing is taken from the aircraft's own position. TOC is projected from the
            // aircraft toward the destination and TOD back from the destination along the reverse
            // bearing.
            float dirToDestination = TransformUtilities.WorldCoordBearingBetween(aircraft.WorldPosition.worldCoord, destinationAirport.WorldCoord);
            float dirToDeparture = (dirToDestination + 180) % 360;
            // Projection distance in metres from the km distance AC: 250000 at 500 km or more,
            // 150000 below 500, 50000 below 200, 10000 below 50. Each later line overrides when
            // the distance is smaller. Example: AC 300 km gives 150000, putting TOC 150 km out and
            // TOD 150 km before the destination.
            float height = 250000;
            height = AC < 500 ? 150000 : height;
            height = AC < 200 ? 50000 : height;
            height = AC < 50 ? 10000 : height;

            // A TOC or TOD supplied by the flight record wins. The projections are used only when
            // the plan holds invalidCoord.
            WorldCoordinate TOC = (aircraft.FlightPlan.TrafficTOCPosition).Equals(WorldCoordinate.invalidCoord) ?
                    TransformUtilities.WorldCoordProjectionByBearingMeters(aircraft.WorldPosition.worldCoord, dirToDestination, height) :
                    aircraft.FlightPlan.TrafficTOCPosition;
            WorldCoordinate TOD = (aircraft.FlightPlan.TrafficTODPosition).Equals(WorldCoordinate.invalidCoord) ?
                    TransformUtilities.WorldCoordProjectionByBearingMeters(destinationAirport.WorldCoord, dirToDeparture, height) :
                    aircraft.FlightPlan.TrafficTODPosition;
            aircraft.AircraftData.SetTrafficClimbPosition(TOC);
            aircraft.AircraftData.SetTrafficDescendPosition(TOD);
            // The arrival runway is chosen now because the STAR, approach and DestRunwayResolvable
            // all key on it.
            aircraft.FlightPlan.planDestRunway = destinationAirport.GetArrivalRunwayForAircraft(aircraft, false);

            if (string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                EventLogger.Log($"[Traffic] Aircraft {aircraftName} could not find arrival runway! Aborting departure.");
                HandleDepartSetupAbort(aircraft);
                yield break;
            }

            // Use route from live-update JSON if available, otherwise generate from position anchors
            bool hasRoute = aircraft.FlightPlan.planRouteRawWaypoints.Count > 0;

            // Anchors for procedure choice: the first and last parsed route waypoints when a route
            // exists, otherwise the TOC and TOD just computed. The SID exit nearest the departure
            // anchor and the STAR entry nearest the arrival anchor are selected.
            Waypoint routeDepartureFix = Waypoint.invalidWaypoint;
            Waypoint routeArrivalFix = Waypoint.invalidWaypoint;
            if (hasRoute)
            {
                FlightPlanParser.ExtractRouteData(aircraft.FlightPlan.planRouteRaw, aircraft, commonData);
                routeDepartureFix = aircraft.FlightPlan.route.ReturnFirstWaypointInPath();
                routeArrivalFix = aircraft.FlightPlan.route.ReturnLastWaypointInPath();
            }

            WorldCoordinate departureAnchor = (routeDepartureFix != Waypoint.invalidWaypoint) ?
                aircraft.FlightPlan.route.ReturnFirstWaypointInPath().worldPos.worldCoord : aircraft.AircraftData.TrafficClimbPosition;
            WorldCoordinate arrivalAnchor = (routeArrivalFix != Waypoint.invalidWaypoint) ?
                aircraft.FlightPlan.route.ReturnLastWaypointInPath().worldPos.worldCoord : aircraft.AircraftData.TrafficDescendPosition;

            // Catches a runway identifier that is not in the destination's runway list before any
            // procedure is generated for it.
            if (!DestRunwayResolvable(aircraft))
            {
                EventLogger.Log($"[Traffic] {aircraftName} arrival runway '{aircraft.FlightPlan.planDestRunway}' not found in {aircraft.FlightPlan.planDestinationIcao} runway data. Aborting departure.", true);
                HandleDepartSetupAbort(aircraft);
                yield break;
            }

            if (!string.IsNullOrEmpty(aircraft.FlightPlan.planDepartRunway))
            {
                GenerateSIDFromPosition(aircraft, departureAnchor);
            }

            if (!string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                GenerateSTARFromPosition(aircraft, arrivalAnchor);
            }

            if (!string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                ProcedureDataExtractor.GenerateApproachFromRunwayFacilities(
                    aircraft.FlightPlan.planDestRunway, aircraft.FlightPlan, destinationAirport, commonData);
            }

            // At least one of SID, route or STAR must exist, otherwise the aircraft would have no
            // path to fly.
            if (!(aircraft.FlightPlan.planHasSid || aircraft.FlightPlan.planHasRoute || aircraft.FlightPlan.planHasStar))
            {
                EventLogger.Log($"[Traffic] {aircraftName} has no SID, Route or STAR. Aborting injection.");
                HandleDepartSetupAbort(aircraft);
                yield break;
            }

            // Route waypoints are synthesised from TOC/TOD only when the feed gave no raw route.
            // Pruning, destination linking and the altitude passes then run in that order on
            // whichever route exists.
            if (!hasRoute)
            {
                FlightPlanningUtilities.main.CreateTrafficRouteWaypoints(aircraft.FlightPlan, TOC, TOD, destinationAirport);
            }
            FlightPlanningUtilities.main.PruneErroneousWaypoints(aircraft.FlightPlan, commonData);
            // If the destination cannot be linked to the last route fix, the setup aborts instead
            // of continuing with a path that cannot be completed.
            if (!FlightPlanningUtilities.main.ConnectDestAirportToLastFixInRoute(aircraft, destinationAirport, aircraft.FlightPlan))
            {
                EventLogger.Log($"[Traffic] Aircraft {aircraftName} would cause fatal in ConnectDestAirportToLastFixInRoute", true);
                HandleDepartSetupAbort(aircraft);
                yield break;
            }
            FlightPlanningUtilities.main.TrySetAltsAcrossAllFlightSegments(aircraft.FlightPlan, aircraft.IsPlayer);
            FlightPlanningUtilities.main.TryCopyAltsFromStartToEndFixes(aircraft.FlightPlan, aircraft.IsPlayer);
            FlightPlanningUtilities.main.CalculateSidAltitudes(aircraft.FlightPlan, departureAirport, aircraft.AircraftPerformanceData);
            FlightPlanningUtilities.main.AdjustTODWaypointRouteWaypoints(aircraft.FlightPlan, aircraft.TopOfDescent);

            // The departure runway is chosen again after the plan is built, and this result
            // overwrites any runway picked earlier. An empty result marks hasNoTaxiPath so later
            // attempts stop early.
            string runwayId = null;
            yield return commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDepartureIcao).GetDepartureRunwayForAircraftAsync(
                aircraft, commonData.PlayerData,
                r => runwayId = r);
            if (aircraft == null) { yield break; }

            if (string.IsNullOrEmpty(runwayId))
            {
                EventLogger.Log($"[Traffic] {aircraftName} failed to find a nearby runway! Aborting departure!");
                aircraft.AircraftStateFlags.hasNoTaxiPath = true;
                HandleDepartSetupAbort(aircraft);
                yield break;
            }

            aircraft.FlightPlan.planDepartRunway = runwayId;
            // With withPushback false the aircraft skips pushback and taxis directly from its
            // position.
            aircraft.AircraftStateFlags.skipPushback = !withPushback;
            aircraft.AircraftStateFlags.isIfr = true;
            aircraft.AircraftStateFlags.hasFlightPlan = true;
            aircraft.AircraftStateFlags.SetIfrType(aircraft.FlightPlan);
            // A negative transition level leaves the plan's transition altitude as it was.
            if (destinationAirport.transitionLevel >= 0)
            {
                aircraft.FlightPlan.planDestinationTransitionAltitude = destinationAirport.transitionLevel.ToString();
            }
            if (departureAirport.transitionLevel >= 0)
            {
                aircraft.FlightPlan.planOriginTransitionAltitude = departureAirport.transitionLevel.ToString();
            }

            aircraft.AircraftData.SetRegion(departureAirport.region, commonData);
            // InitializeFlightPlan runs after regions are set, and the squawk swap below assumes
            // it has already claimed a code.
            aircraft.FlightPlan.InitializeFlightPlan(aircraft.FlightPlan.planDepartureIcao, aircraft.FlightPlan.planDestinationIcao, departureAirport.region, destinationAirport.region, departureAirport);

            // Swap the squawk claimed during initialization for the
            // feed-supplied one, if the live feed gave us one.
            if (!string.IsNullOrEmpty(aircraft.FlightPlan.liveSquawkOverride))
            {
                FlightPlanningUtilities.ReleaseSquawkCode(aircraft.FlightPlan.squawkCode);
                aircraft.FlightPlan.squawkCode = FlightPlanningUtilities.ClaimSquawkCode(
                    aircraft.FlightPlan.liveSquawkOverride);
            }

            // Both injectors receive the current week-seconds (day*86400 + seconds of day). The
            // live variant places the aircraft at its present position; the scheduled variant uses
            // the planned departure time. On failure the flight goes into midTaxiInjectionSkipped
            // and is removed without blacklisting.
            if (isMidTaxiInjection)
            {
                int currentZuluSecs = commonData.PlayerData.simDayOfWeekNum * 86400 + commonData.PlayerData.simZuluSecondsOfDay;
                bool injected = liveMidTaxi
                    ? MidTaxiInjector.TryInjectAtPosition(
                        aircraft, departureAirport, aircraft.FlightPlan.planDepartRunway,
                        currentZuluSecs)
                    : MidTaxiInjector.TryInjectMidTaxi(
                        aircraft, departureAirport, aircraft.FlightPlan.planDepartRunway,
                        aircraft.AircraftData.zuluDepartTimeSeconds, currentZuluSecs);
                if (injected)
                {
                    // Successful mid-taxi injection: switch lights and engines
                    // on once the aircraft is in the sim.
                    insertTriedTaxi.Remove(aircraftId);
                    StartCoroutine(EnforceMidTaxiLightsAndEngines(aircraft));
                    yield break;
                }
                else
                {
                    // Recording the id here keeps the skip in force until ResetInsertTryLists
                    // clears it, even though the flight itself is not blacklisted.
                    midTaxiInjectionSkipped.Add(aircraftId);
                    RemoveAircraft(aircraft, addToBlacklist: false, deleteFromSim: true);
                    yield break;
                }
            }

            // With live traffic active, estimate the displayed arrival time
            // from off-block time, ground holding and route time.
            if (Singleton<Navigraph.NavigraphTrafficFeed>.exists
                && Singleton<Navigraph.NavigraphTrafficFeed>.main.IsLiveTrafficActive)
            {
                float routeSec = aircraft.FlightPlan.ReturnTotalRouteTimeSec(
                    aircraft.AircraftPerformanceData);
                if (routeSec > 0f)
                {
                    // Week-seconds for now. With no off-block time this is also the anchor, so the
                    // estimate counts from the moment of setup.
                    int currentZuluSecs = commonData.PlayerData.simDayOfWeekNum * 86400
                        + commonData.PlayerData.simZuluSecondsOfDay;
                    int anchorZuluSecs = aircraft.AircraftData.HasZuluOffBlock
                        ? aircraft.AircraftData.zuluOffBlockTimeSeconds
                        : currentZuluSecs;
                    const int kGroundHoldAssumeSec = 20 * 60; // 20 minutes ground holding
                    // Example: anchor 600000, plus 1200 for the ground hold and 7200 of route
                    // time, gives 608800, which wraps to 4000 early in the next week. The double
                    // modulo keeps negative sums inside 0 to 604799 as well.
                    int estimatedArrivalZuluSec = ((anchorZuluSecs + kGroundHoldAssumeSec + Mathf.RoundToInt(routeSec)) % 604800 + 604800) % 604800;
                    aircraft.AircraftData.SetZuluDisplayArrivalTime(estimatedArrivalZuluSec);
                }
            }

            // Reached only for non-mid-taxi departures; both mid-taxi outcomes have already left
            // the coroutine.
            aircraft.AILogicController.PushFlightState(FlightState.IFRClearance);
        }

        // Waits up to 60 s for the aircraft to appear in the sim, then applies
        // lights and engines once and again on each of the next 3 frames.
        // Aborts if the aircraft is destroyed or leaves the sim.
        private IEnumerator EnforceMidTaxiLightsAndEngines(Aircraft aircraft)
        {
            if (aircraft == null) { yield break; }

            const float kWaitForSimTimeoutSec = 60f;
            // Time.time is scaled time, so while the game runs with timeScale 0 the 60 second
            // limit does not advance.
            float waitStart = Time.time;
            while (aircraft != null
                && (!aircraft.AircraftData.InSim)
                && (Time.time - waitStart) < kWaitForSimTimeoutSec)
            {
                yield return null;
            }

            if (aircraft == null || !aircraft.AircraftData.InSim) { yield break; }
            SimInjector injector = aircraft.AircraftData.TrafficInjector;
            if (injector == null) { yield break; }
            // The injector and sim id are read once, after the aircraft appears. The three
            // follow-up frames reuse them and stop if the aircraft leaves the sim.
            int simId = aircraft.AircraftData.SimObjectId;

            ApplyMidTaxiLightsAndEngines(injector, aircraft, simId);

            const int kPrimeRetries = 3;
            for (int i = 0; i < kPrimeRetries; i++)
            {
                yield return null;
                if (aircraft == null || !aircraft.AircraftData.InSim) { yield break; }
                ApplyMidTaxiLightsAndEngines(injector, aircraft, simId);
            }
        }

        private void ApplyMidTaxiLightsAndEngines(SimInjector injector, Aircraft aircraft, int simId)
        {
            injector.UpdateAircraftBeaconLights(aircraft, true);
            injector.UpdateAircraftNavLights(aircraft, true);
            injector.UpdateAircraftTaxiLights(aircraft, true);
            // Start engines 1 to 4; requests for engines the aircraft lacks have no effect.
            injector.AircraftEngineStateChange(simId, 1, true);
            injector.AircraftEngineStateChange(simId, 2, true);
            injector.AircraftEngineStateChange(simId, 3, true);
            injector.AircraftEngineStateChange(simId, 4, true);
        }

        // Capture positions along the aircraft's routed path at 64 equal
        // fraction samples from 0 to 1 and store them on flightRecord.
        private void CacheCompletePathSamples(Aircraft aircraft, TrafficFlightDB flightRecord)
        {
            // A missing record, aircraft or plan leaves any existing samples untouched.
            if (flightRecord == null || aircraft == null || aircraft.FlightPlan == null) { return; }

            var perf = aircraft.AircraftPerformanceData;
            var samples = flightRecord.CompletePathTimeSamples;
            if (samples == null)
            {
                samples = new List<WorldCoordinate>(completePathTimeSampleCount);
                flightRecord.CompletePathTimeSamples = samples;
            }
            else
            {
                // An existing list is reused and emptied, so a record never mixes samples from two
                // routes.
                samples.Clear();
            }

            for (int i = 0; i < completePathTimeSampleCount; i++)
            {
                // Example: i 0 gives fraction 0, i 32 gives 32/63, about 0.508, and i 63 gives
                // exactly 1.
                float fraction = i / (float)(completePathTimeSampleCount - 1);
                WorldCoordinate coord = aircraft.FlightPlan.ReturnWorldCoordAtRouteFraction(perf, fraction, true);
                if (coord.Equals(WorldCoordinate.invalidCoord))
                {
                    // One invalid sample discards all of them, so the record holds either 64
                    // samples or none.
                    samples.Clear();
                    return;
                }
                samples.Add(coord);
            }
        }

        public void OnInAirPlanAircraft(string aircraftId, double routePercentage, bool isDeparting,
            WorldCoordinate? liveEnroutePosition = null, int liveAltitudeFeet = 0,
            int liveHeadingDegrees = -1, TrafficFlightDB flightRecord = null)
        {
            // The record is passed on only so CacheCompletePathSamples can store path samples on
            // it later.
            StartCoroutine(InAirTrafficPlanAsync(aircraftId, routePercentage, isDeparting,
                liveEnroutePosition, liveAltitudeFeet, liveHeadingDegrees, flightRecord));
        }

        public IEnumerator InAirTrafficPlanAsync(string aircraftId, double routePercentage, bool isDeparting,
            WorldCoordinate? liveEnroutePosition = null, int liveAltitudeFeet = 0,
            int liveHeadingDegrees = -1, TrafficFlightDB flightRecord = null)
        {
            // Each guard before airport loading only clears insert-try entries and ends. Nothing
            // is removed, so these exits leave any existing aircraft untouched. From the airport
            // checks onward, failures call RemoveAircraft, which also blacklists.
            if (blacklistAircraftById.Contains(aircraftId))
            {
                EventLogger.Log($"[Traffic] {aircraftId} on block list!");
                CleanUpInsertTryLists(aircraftId);
                yield break;
            }

            aircraftRefs.TryGetValue(aircraftId, out Aircraft aircraft);
            if (aircraft == null)
            {
                EventLogger.Log($"[Traffic] {aircraftId} object can't be found!");
                CleanUpInsertTryLists(aircraftId);
                yield break;
            }

            if (aircraft.FlightPlan == null)
            {
                EventLogger.Log($"[Traffic] {aircraftId} has no FlightPlan! Aborting.");
                CleanUpInsertTryLists(aircraftId);
                yield break;
            }

            if (aircraft.AILogicController == null)
            {
                EventLogger.Log($"[Traffic] {aircraftId} has no AILogicController!");
                CleanUpInsertTryLists(aircraftId);
                yield break;
            }

            if (aiAircraftSpawner == null)
            {
                EventLogger.Log($"[Traffic] {aircraftId} has no AIAircraftSpanwer!");
                CleanUpInsertTryLists(aircraftId);
                yield break;
            }

            var _ = aircraft.FlightPlan;
            string aircraftName = aircraft.gameObject.name;

            // Wait for airports to load (async-safe, no frame stalls)
            float timeout = 20f;
            // One start time is shared by both airport waits, so the 20 seconds is a combined
            // budget. Example: if the destination takes 15 s, the departure load gets only 5 s.
            float startTime = Time.time;

            commonData.AirportData.ClaimForTraffic(aircraft.FlightPlan.planDestinationIcao);
            commonData.AirportData.ClaimForTraffic(aircraft.FlightPlan.planDepartureIcao);
            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDestinationIcao))
            {
                onLoadAirport.Invoke(aircraft.FlightPlan.planDestinationIcao, true, string.IsNullOrEmpty(aircraft.FlightPlan.planDestinationSceneryCode) ? "" : aircraft.FlightPlan.planDestinationSceneryCode, true, false);
                // A wait that times out is not an error here. The AirportsByIcao checks further
                // down decide whether setup can continue.
                while (!commonData.AirportData.ReturnHasAirportLoaded(aircraft.FlightPlan.planDestinationIcao) && (Time.time - startTime < timeout)
                    && !AirportLoader.IsTrafficLoadAbandoned(aircraft.FlightPlan.planDestinationIcao))
                    yield return null;
                if (aircraft == null)
                {
                    yield break;
                }
            }

            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDepartureIcao))
            {
                onLoadAirport.Invoke(aircraft.FlightPlan.planDepartureIcao, true, string.IsNullOrEmpty(aircraft.FlightPlan.planDepartureSceneryCode) ? "" : aircraft.FlightPlan.planDepartureSceneryCode, true, false);
                while (!commonData.AirportData.ReturnHasAirportLoaded(aircraft.FlightPlan.planDepartureIcao) && (Time.time - startTime < timeout)
                    && !AirportLoader.IsTrafficLoadAbandoned(aircraft.FlightPlan.planDepartureIcao))
                    yield return null;
                if (aircraft == null)
                {
                    yield break;
                }
            }

            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDepartureIcao))
            {
                EventLogger.Log($"[Traffic] {aircraftName} no departure airport data available! Aborting departure!");
                RemoveAircraft(aircraft);
                yield break;
            }

            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDestinationIcao))
            {
                EventLogger.Log($"[Traffic] {aircraftName} no destination airport data available! Aborting departure!");
                RemoveAircraft(aircraft);
                yield break;
            }
            Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDepartureIcao);
            Airport destinationAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDestinationIcao);

            // Both airports are listed but the lookup returned null; the aircraft is removed
            // rather than planned against a missing airport.
            if (departureAirport == null || destinationAirport == null)
            {
                EventLogger.Log($"[Traffic] {aircraftName} airport object(s) could not be found after supposedly loading!");
                RemoveAircraft(aircraft);
                yield break;
            }

            aircraft.FlightPlan.planOriginAirportAltitude = departureAirport.elevationFeet;
            aircraft.FlightPlan.planDestinationAirportAltitude = destinationAirport.elevationFeet;

            // Traffic records may omit the departure runway, so one is picked directly for this
            // aircraft.
            if (string.IsNullOrEmpty(aircraft.FlightPlan.planDepartRunway))
            {
                // The traffic data may not have given a departure runway.
                aircraft.FlightPlan.planDepartRunway = departureAirport.GetDepartureRunwayForAircraft(aircraft, commonData.PlayerData);
            }

            // Start from the departure airport position.
            aircraft.transform.position = aircraft.WorldPosition.SetPositionToWorldCoord(departureAirport.WorldCoord);

            // A-C - B ratio to allow the plane to climb then descend when approaching the destination
            // Shift the value until contention falls to the level we want
            double AC = TransformUtilities.WorldCoordDistanceKilometers(departureAirport.WorldCoord, destinationAirport.WorldCoord);
            // The aircraft was just moved to the departure airport, so this bearing runs from the
            // airport and TOC is projected from there, unlike SetupTrafficDepartAsync, which
            // projects from the parked position.
            float dirToDestination = TransformUtilities.WorldCoordBearingBetween(aircraft.WorldPosition.worldCoord, destinationAirport.WorldCoord);
            float dirToDeparture = (dirToDestination + 180) % 360;
            float height = 250000;
            height = AC < 500 ? 150000 : height;
            height = AC < 200 ? 50000 : height;
            height = AC < 50 ? 10000 : height;

            WorldCoordinate TOC = (aircraft.FlightPlan.TrafficTOCPosition).Equals(WorldCoordinate.invalidCoord) ?
                    TransformUtilities.WorldCoordProjectionByBearingMeters(aircraft.WorldPosition.worldCoord, dirToDestination, height) :
                    aircraft.FlightPlan.TrafficTOCPosition;
            WorldCoordinate TOD = (aircraft.FlightPlan.TrafficTODPosition).Equals(WorldCoordinate.invalidCoord) ?
                    TransformUtilities.WorldCoordProjectionByBearingMeters(destinationAirport.WorldCoord, dirToDeparture, height) :
                    aircraft.FlightPlan.TrafficTODPosition;
            aircraft.AircraftData.SetTrafficClimbPosition(TOC);
            aircraft.AircraftData.SetTrafficDescendPosition(TOD);
            aircraft.FlightPlan.planDestRunway = destinationAirport.GetArrivalRunwayForAircraft(aircraft, false);

            if (string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                EventLogger.Log($"[Traffic] {aircraftName} could not find arrival runway! Aborting injection.");
                RemoveAircraft(aircraft);
                yield break;
            }
            // assignedRunway is what CountInAirTrafficWithinRange matches on, so airborne traffic
            // is counted against its landing runway.
            aircraft.AircraftStateFlags.assignedRunway = aircraft.FlightPlan.planDestRunway;

            // Use the raw route if available, otherwise create from TOC/TOD.
            bool hasRoute = (aircraft.FlightPlan.planRouteRawWaypoints?.Count ?? 0) > 0;
            // Parsing can leave the route empty; routeIsEmpty below covers that as well as no raw
            // route at all.
            if (hasRoute)
            {
                FlightPlanParser.ExtractRouteData(aircraft.FlightPlan.planRouteRaw, aircraft, commonData);
            }

            // Covers both no-route-raw and route-raw-that-parsed-to-nothing.
            bool routeIsEmpty = !hasRoute
                || aircraft.FlightPlan.route == null
                || aircraft.FlightPlan.route.Waypoints.Count == 0;

            // Anchors for SID/STAR derivation. TOC/TOD are always valid WorldCoordinates.
            WorldCoordinate departureAnchor = routeIsEmpty
                ? aircraft.AircraftData.TrafficClimbPosition
                : aircraft.FlightPlan.route.ReturnFirstWaypointInPath().worldPos.worldCoord;
            WorldCoordinate arrivalAnchor = routeIsEmpty
                ? aircraft.AircraftData.TrafficDescendPosition
                : aircraft.FlightPlan.route.ReturnLastWaypointInPath().worldPos.worldCoord;

            // If the destination runway can't be resolved, skip this injection
            // rather than generate a useless path.
            if (!DestRunwayResolvable(aircraft))
            {
                EventLogger.Log($"[Traffic] {aircraftName} arrival runway '{aircraft.FlightPlan.planDestRunway}' not found in {aircraft.FlightPlan.planDestinationIcao} runway data. Aborting injection.", true);
                RemoveAircraft(aircraft);
                yield break;
            }

            // Live airborne (non-departing) flights skip SID generation.
            bool liveBothAirports = liveEnroutePosition.HasValue && !isDeparting;

            // Live airborne flights that are not departing already have their departure behind
            // them, so no SID is generated for them.
            if (!string.IsNullOrEmpty(aircraft.FlightPlan.planDepartRunway) && !liveBothAirports)
            {
                GenerateSIDFromPosition(aircraft, departureAnchor);
            }

            if (!string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                // The live position anchors the STAR only when the flight is live airborne and has
                // no route. With a route, the route's last fix still decides.
                WorldCoordinate arrivalAnchorDirty = liveBothAirports&&routeIsEmpty ? liveEnroutePosition.Value : arrivalAnchor;
                GenerateSTARFromPosition(aircraft, arrivalAnchorDirty);
            }

            if (!string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                ProcedureDataExtractor.GenerateApproachFromRunwayFacilities(
                    aircraft.FlightPlan.planDestRunway, aircraft.FlightPlan, destinationAirport, commonData);
            }

            // Generate flight route waypoints if no route from JSON
            if (!hasRoute)
            {
                // Only flights without a raw route get waypoints synthesised from TOC/TOD.
                FlightPlanningUtilities.main.CreateTrafficRouteWaypoints(aircraft.FlightPlan, TOC, TOD, destinationAirport);
            }

            if (!(aircraft.FlightPlan.planHasSid || aircraft.FlightPlan.planHasRoute || aircraft.FlightPlan.planHasStar))
            {
                EventLogger.Log($"[Traffic] {aircraftName} has no SID, Route or STAR. Aborting injection.");
                RemoveAircraft(aircraft);
                yield break;
            }

            // Live airborne flights: start the route at the live position.
            if (liveEnroutePosition.HasValue && !isDeparting)
            {
                // No usable route but a STAR: the route becomes one LIVE_START fix. Its altitude
                // is the live altitude when above zero, otherwise the parsed cruise level, or the
                // live altitude again if the cruise level does not parse. Example: live altitude 0
                // and cruise "35000" give 35000.
                if (routeIsEmpty && aircraft.FlightPlan.planHasStar)
                {
                    int parsedLiveAlt = int.TryParse(aircraft.FlightPlan.planCruiseLevelFeet, out int ca) ? ca : liveAltitudeFeet;
                    EventLogger.Log($"[LiveRouteJoin] {aircraft.FlightPlan.planCallsign} {aircraft.FlightPlan.planDepartureIcao}->{aircraft.FlightPlan.planDestinationIcao} | outcome=LIVE_START_ONLY(no-usable-route) | rawWps={aircraft.FlightPlan.planRouteRawWaypoints?.Count ?? 0} | routeWps={aircraft.FlightPlan.route?.Waypoints?.Count ?? 0} | rawRoute='{aircraft.FlightPlan.planRouteRaw}'");
                    TrimRouteToLiveStartOnly(aircraft.FlightPlan, liveEnroutePosition.Value, liveAltitudeFeet, parsedLiveAlt);
                }
                else
                {
                    // Every other live airborne case re-anchors the existing route to the live
                    // position and heading.
                    TrimEnrouteRouteToHeadingAwareJoin(aircraft, liveEnroutePosition.Value, liveHeadingDegrees, liveAltitudeFeet);
                }
            }

            // Pruning runs after the live trim, so the LIVE_START fix and the fixes joined after
            // it go through the same filter as the rest of the route.
            FlightPlanningUtilities.main.PruneErroneousWaypoints(aircraft.FlightPlan, commonData);

            // Re-run the runway approach now that pruning has changed the path.
            if (!string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                ProcedureDataExtractor.GenerateApproachFromRunwayFacilities(
                    aircraft.FlightPlan.planDestRunway, aircraft.FlightPlan, destinationAirport, commonData);
            }

            if (!FlightPlanningUtilities.main.ConnectDestAirportToLastFixInRoute(aircraft, destinationAirport, aircraft.FlightPlan))
            {
                EventLogger.Log($"[Traffic] Aircraft {aircraftName} would cause fatal in ConnectDestAirportToLastFixInRoute", true);
                RemoveAircraft(aircraft);
                yield break;
            }
            // Altitudes are assigned after the destination is linked, so the linking legs also
            // receive altitudes.
            FlightPlanningUtilities.main.TrySetAltsAcrossAllFlightSegments(aircraft.FlightPlan, aircraft.IsPlayer);
            // Runway-aligned initial vectors from the departure airport.
            // Skipped for live airborne flights, whose route starts at their live position.
            if (!liveBothAirports) {
                FlightPlanningUtilities.main.TryBuildDepartureVectors(aircraft.FlightPlan, departureAirport, commonData, aircraft.AircraftStateFlags.assignedExtendedThreshold, aircraft.AircraftPerformanceData);
            }
            // The SID altitude and TOD passes run after the departure vectors, so they apply to
            // the vectored legs as well.
            FlightPlanningUtilities.main.TryCopyAltsFromStartToEndFixes(aircraft.FlightPlan, aircraft.IsPlayer);
            FlightPlanningUtilities.main.CalculateSidAltitudes(aircraft.FlightPlan, departureAirport, aircraft.AircraftPerformanceData);
            FlightPlanningUtilities.main.AdjustTODWaypointRouteWaypoints(aircraft.FlightPlan, aircraft.TopOfDescent);

            // Cache the complete route path samples on the flight record.
            if (!liveEnroutePosition.HasValue)
            {
                // Live flights skip sampling because their route now starts at the live position
                // rather than at departure.
                CacheCompletePathSamples(aircraft, flightRecord);
            }

            // Set initial track position (route already created, no need to recreate)
            if (aircraft.WaypointPath != null)
            {
                // Sets the current track position on the existing path from the aircraft's present
                // transform and altitude.
                aircraft.WaypointPath.ProgressPath(aircraft, aircraft.transform.position,
                    aircraft.AircraftData.Altitude, commonData.PlayerData);
            }

            aircraft.AircraftStateFlags.isIfr = true;
            aircraft.AircraftStateFlags.hasFlightPlan = true;
            aircraft.AircraftStateFlags.SetIfrType(aircraft.FlightPlan);
            // A level of zero or less means none is known: "18000" is used for the FAA region and
            // "10000" otherwise. Both ends are handled the same way.
            if (destinationAirport.transitionLevel > 0)
            {
                aircraft.FlightPlan.planDestinationTransitionAltitude = destinationAirport.transitionLevel.ToString();
            }
            else
            {
                aircraft.FlightPlan.planDestinationTransitionAltitude =
                    (int)destinationAirport.region == (int)Phraseology.FAA ? "18000" : "10000";
            }
            if (departureAirport.transitionLevel > 0)
            {
                aircraft.FlightPlan.planOriginTransitionAltitude = departureAirport.transitionLevel.ToString();
            }
            else
            {
                aircraft.FlightPlan.planOriginTransitionAltitude =
                    (int)departureAirport.region == (int)Phraseology.FAA ? "18000" : "10000";
            }

            aircraft.AircraftData.SetRegion(departureAirport.region, commonData);
            aircraft.FlightPlan.InitializeFlightPlan(aircraft.FlightPlan.planDepartureIcao, aircraft.FlightPlan.planDestinationIcao, departureAirport.region, destinationAirport.region, departureAirport);

            if (!string.IsNullOrEmpty(aircraft.FlightPlan.liveSquawkOverride))
            {
                FlightPlanningUtilities.ReleaseSquawkCode(aircraft.FlightPlan.squawkCode);
                aircraft.FlightPlan.squawkCode = FlightPlanningUtilities.ClaimSquawkCode(
                    aircraft.FlightPlan.liveSquawkOverride);
                // The live squawk is also copied to assignedSquawk, so the assigned value matches
                // the claimed code.
                aircraft.AircraftStateFlags.assignedSquawk = aircraft.FlightPlan.squawkCode;
            }

            // A departing airborne record spawns on its runway instead. It is placed at the runway
            // centre, or stays at the airport position if the runway is not found. It is then
            // marked on ground at field elevation plus CG height, and becomes active only when the
            // spline callback runs.
            if (isDeparting)
            {
                // Snap to runway center AND mark as on-ground.
                RunwayDetails departureRunway = departureAirport.runways.Find(runway => runway.runwayIdentifier == aircraft.FlightPlan.planDepartRunway);
                if (departureRunway != null)
                {
                    aircraft.transform.position = aircraft.WorldPosition.SetPositionToWorldCoord(departureRunway.ReturnCenterCoord());
                }

                aircraft.AircraftData.SetIsOnGround(true);
                aircraft.AircraftData.SetAltitude(departureAirport.elevationFeet + aircraft.AircraftData.CGHeightFeet);
                aircraft.AircraftStateFlags.spawnedOnRunwayForDeparture = true;

                // Generate the flight spline, then start the takeoff.
                IEnumerator splineAsync = FlightSplineGenerator.GenerateFlightSplineCoroutine(aircraft, aircraft.AircraftData.Altitude, false, (splineData) =>
                {
                    // The callback places the aircraft at 0 percent of the new spline, pushes
                    // Takeoff, adds it to the active list and clears its insert-try entries, in
                    // that order.
                    aircraft.AILogicController.UpdateFlightSpline(splineData);
                    FlightController.PositionAircraftAtPercentage(aircraft, aircraft.AILogicController.FlightSpline, 0, false);
                    aircraft.AILogicController.PushFlightState(FlightState.Takeoff);
                    AddAircraftToActiveList(aircraft);
                    CleanUpInsertTryLists(aircraft.AircraftData.TrafficExternalId);
                });
                StartCoroutine(splineAsync);
            }
            else
            {
                // Dropped without blacklisting, so a later feed update may try this flight again.
                if (liveEnroutePosition.HasValue && !LiveAirborneHasForwardPath(aircraft, liveEnroutePosition.Value))
                {
                    EventLogger.Log($"[Traffic] {aircraft.FlightPlan.planCallsign} live {(aircraft.AircraftData.TrafficDestinationIsPlayerAirport ? "arrival" : "enroute")} injected past its entire path (no waypoint ahead of the live position) - dropping injection.", true);
                    // addToBlacklist is false here, unlike the other failures in this coroutine.
                    RemoveAircraft(aircraft, addToBlacklist: false);
                    yield break;
                }

                // Starts from the caller's percentage. Only a live position with valid route times
                // replaces it.
                double spawnRoutePercentage = routePercentage;
                if (liveEnroutePosition.HasValue)
                {
                    // Override spawn position with the live position
                    aircraft.transform.position = aircraft.WorldPosition.SetPositionToWorldCoord(liveEnroutePosition.Value);

                    // Override altitude with the live altitude.
                    if (liveAltitudeFeet > 0)
                    {
                        // A live altitude of zero or below is taken as not reported, and the
                        // current altitude is kept.
                        aircraft.AircraftData.SetAltitude(liveAltitudeFeet);
                    }

                    // A live heading of -1 means not reported. A reported heading is written as
                    // both true and magnetic heading.
                    if (liveHeadingDegrees >= 0)
                    {
                        aircraft.AircraftData.SetHeadingTrue(liveHeadingDegrees);
                        aircraft.AircraftData.SetHeadingMagnetic(liveHeadingDegrees);
                    }

                    // Override route percentage so the plane is placed along
                    // its remaining spline at the live position instead of at the start.
                    float totalSec = aircraft.FlightPlan.ReturnTotalRouteTimeSec(aircraft.AircraftPerformanceData);
                    // Both times come from the plan and performance data; progress is the elapsed
                    // share. Example: total 3600 s and remaining 900 s give 0.75.
                    float remainingSec = aircraft.FlightPlan.RemainingRouteTimeFromCurrentPosition(aircraft);
                    if (totalSec > 0f && remainingSec >= 0f)
                    {
                        spawnRoutePercentage = Mathf.Clamp01((totalSec - remainingSec) / totalSec);

                        // Shift departure/arrival times to match the live progress.
                        int nowZulu = commonData.PlayerData.simDayOfWeekNum * 86400
                            + commonData.PlayerData.simZuluSecondsOfDay;
                        // At least 1 second, so a zero-length route still gives valid departure
                        // and arrival times.
                        int totalRouteSec = Mathf.Max(1, Mathf.RoundToInt(totalSec));
                        // Continuing the example with now at 100000: departure 100000 - 2700 =
                        // 97300, arrival 100900, and off-block 1200 s earlier at 96100. The wrap
                        // keeps times inside the week.
                        int newDepartZulu = nowZulu - Mathf.RoundToInt((float)spawnRoutePercentage * totalRouteSec);
                        newDepartZulu = ((newDepartZulu % 604800) + 604800) % 604800;
                        int newArrivalZulu = (newDepartZulu + totalRouteSec) % 604800;
                        int priorArrivalZulu = aircraft.AircraftData.HasZuluArrivalTime
                            ? aircraft.AircraftData.zuluArrivalTimeSeconds
                            : -1;
                        aircraft.AircraftData.SetZuluDepartTime(newDepartZulu);
                        aircraft.AircraftData.SetZuluArrivalTime(newArrivalZulu);
                        int syntheticOffBlockZulu = ((newDepartZulu - 1200) % 604800 + 604800) % 604800;
                        aircraft.AircraftData.SetZuluOffBlockTime(syntheticOffBlockZulu);
                        // The scheduled arrival from before the shift is kept as the displayed
                        // arrival, so the shown time does not jump to the one derived from route
                        // progress.
                        if (priorArrivalZulu != -1)
                        {
                            aircraft.AircraftData.SetZuluDisplayArrivalTime(priorArrivalZulu);
                        }
                    }
                }

                IEnumerator splineInAirAsync = FlightSplineGenerator.GenerateFlightSplineCoroutine(aircraft, aircraft.AircraftData.Altitude, false, (splineData) =>
                {
                    // The callback wraps the spline data, puts the aircraft into WaitingForSpawn
                    // and buffers a spawn intent at the computed percentage. Live position,
                    // altitude and heading overrides are attached when they exist. The aircraft
                    // does not enter activeAircraft here.
                    FlightSpline flightSpline = new FlightSpline(splineData);
                    aircraft.AILogicController.PushFlightState(FlightState.WaitingForSpawn);
                    float distance = AircraftDistanceToPlayerMilesFloat(aircraft);
                    AIAircraftSpawner.AircraftSpawnData aircraftSpawnIntent = new AIAircraftSpawner.AircraftSpawnData(aircraft, flightSpline, spawnRoutePercentage);
                    if (liveEnroutePosition.HasValue)
                    {
                        aircraftSpawnIntent.useLivePosition = true;
                        aircraftSpawnIntent.liveCoord = liveEnroutePosition.Value;
                        // If no live altitude was given, the intent carries the current altitude
                        // rounded to whole feet.
                        aircraftSpawnIntent.liveAltitudeFeet = liveAltitudeFeet > 0 ? liveAltitudeFeet : Mathf.RoundToInt(aircraft.AircraftData.Altitude);
                        aircraftSpawnIntent.liveHeadingDegrees = liveHeadingDegrees;
                    }
                    aiAircraftSpawner.CreateTrafficSpawnIntent(aircraftSpawnIntent);
                });
                StartCoroutine(splineInAirAsync);
            }
        }
        public void OnInjectAircraftFromTrafficFlight(TrafficFlightDB aircraftDefinition, Livery livery, double routePercentage, bool atDestination = false, bool isParked = false, bool isDeparting = false, bool isMidTaxiInjection = false, bool liveMidTaxi = false, WorldCoordinate? liveEnroutePosition = null, bool departImmediately = false, int liveAltitudeFeet = 0, int liveHeadingDegrees = -1)
        {
            // Parked requests go into the ground set, and mid-taxi ones into the taxi set as well.
            // Other requests count as arrivals when either airport matches either end of the
            // player's plan, and as enroute otherwise. This reads the player's plan, so the player
            // aircraft must exist.
            if (isParked)
            {
                insertTriedGround.Add(aircraftDefinition.Callsign);
                if (isMidTaxiInjection) { insertTriedTaxi.Add(aircraftDefinition.Callsign); }
            }
            else
            {
                FlightPlan planPlayer = commonData.PlayerData.playerAircraft.FlightPlan;
                if (aircraftDefinition.OrigIcao == planPlayer.planDepartureIcao
                    || aircraftDefinition.OrigIcao == planPlayer.planDestinationIcao
                    || aircraftDefinition.DestIcao == planPlayer.planDepartureIcao
                    || aircraftDefinition.DestIcao == planPlayer.planDestinationIcao)
                {
                    insertTriedArrival.Add(aircraftDefinition.Callsign);
                }
                else
                {
                    insertTriedEnroute.Add(aircraftDefinition.Callsign);
                }
            }
            StartCoroutine(OnInjectAircraftFromTrafficFlightAsync(aircraftDefinition, livery, routePercentage, atDestination, isParked, isDeparting, isMidTaxiInjection, liveMidTaxi, liveEnroutePosition, departImmediately, liveAltitudeFeet, liveHeadingDegrees));
        }


        /// <summary>
        /// Creates and configures one aircraft from a flight record. It rejects duplicates by
        /// external id, blacklist or tail number, loads both airports within a 20 s budget,
        /// resolves park positions and the route, and then branches: live mid-taxi, gate parking
        /// with an optional departure, or airborne planning. Every failure after instantiation
        /// destroys the object, removes its aircraftRefs entry and clears insert-try entries,
        /// without blacklisting.
        /// </summary>
        public IEnumerator OnInjectAircraftFromTrafficFlightAsync(TrafficFlightDB aircraftDefinition, Livery livery, double routePercentage, bool atDestination, bool isParked, bool isDeparting, bool isMidTaxiInjection = false, bool liveMidTaxi = false, WorldCoordinate? liveEnroutePosition = null, bool departImmediately = false, int liveAltitudeFeet = 0, int liveHeadingDegrees = -1)
        {
            // The injection can be requested more than once for the same
            // flight. The external id is unique, so use it to skip duplicates.
            string externalIdKey = aircraftDefinition.Callsign;

            // The key is the record's callsign as it arrives. The callsign rewrite below does not
            // change the key, so the external id keeps the original form.
            if (aircraftRefs.ContainsKey(externalIdKey))
            {
                EventLogger.Log($"[Traffic] Aircraft {externalIdKey} found in aircraftRefs!");
                CleanUpInsertTryLists(externalIdKey);
                yield break;
            }

            // Skip blacklisted aircraft
            if (blacklistAircraftById.Contains(externalIdKey))
            {
                EventLogger.Log($"[Traffic] Aircraft {externalIdKey} on block list!");
                CleanUpInsertTryLists(externalIdKey);
                yield break;
            }

            // Also check that the registration isn't already in the
            // active list.
            if (ActiveAircraft.Any(a => a.AircraftData.TailNumber == aircraftDefinition.Registration?.Replace("-", "")))
            {
                // A tail-number match (hyphens stripped) means the same airframe is already
                // flying, so this flight id is blacklisted and is not retried.
                EventLogger.Log($"[Traffic] Duplicate Aircraft {externalIdKey} {aircraftDefinition.Registration} added to block list!");
                CleanUpInsertTryLists(externalIdKey);
                blacklistAircraftById.Add(externalIdKey);
                yield break;
            }

            Aircraft aircraftPrefab = aiAircraftPrefab;

            // Create a single aircraft.
            Aircraft aircraft = Instantiate(aircraftPrefab);
            // Registered before anything can yield, so a second request for the same id arriving
            // during airport loading is rejected by the check above.
            aircraftRefs.Add(externalIdKey, aircraft);
            aircraft.transform.SetParent(trafficHolderActive, true);

            aircraft.AircraftData.SetIsOnGround(isParked);
            aircraft.AircraftData.SetIsGearDown(isParked);
            aircraft.AircraftData.SetTrafficExternalId(externalIdKey);
            aircraft.AircraftData.SetTrafficTitle(livery.title);
            aircraft.AircraftData.SetTrafficModelAuthor(livery.modelAuthor);
            aircraft.AircraftData.SetTaxiUsesLandingLight(livery.taxiUsesLandingLight);
            // A livery string is set only for the newer sim version; otherwise the title alone
            // identifies the model.
            if (commonData.PlayerData.simIs2024)
            {
                aircraft.AircraftData.SetTrafficLivery(livery.livery2024);
            }
            aircraft.AircraftData.SetParkingOffsetX(livery.parkingX);
            aircraft.AircraftData.SetCGHeight(livery.staticCG);
            aircraft.AircraftData.SetStaticPitch(livery.staticPitch);
            aircraft.AircraftData.SetParkingOffsetZ(0);
            // A length of zero or below from the type table means unknown. The fallback is keyed
            // by performance profile, so an unknown type still gets a plausible model size.
            float debugAircraftLength = commonData.AircraftTypes.ReturnLengthByIcao(aircraftDefinition.Type);
            // Fallback for unknown types: derive the length from the
            // aircraft's performance profile.
            if (debugAircraftLength <= 0f)
            {
                debugAircraftLength = ReturnFallbackLengthByProfile(
                    commonData.AircraftTypes.ReturnPerformanceProfile(aircraftDefinition.Type));
            }
            aircraft.AircraftData.SetAircraftLength(debugAircraftLength);
            aircraft.ScaleDebugModelToAircraftLength();
            aircraft.AircraftData.SetWakeTurbulenceDesignation(commonData.AircraftTypes.ReturnWakebyIcao(aircraftDefinition.Type));
            aircraft.FlightPlan.planDepartureIcao = aircraftDefinition.OrigIcao;
            aircraft.FlightPlan.planDestinationIcao = aircraftDefinition.DestIcao;
            // Each flag is true when that end matches either end of the player's plan. The arrival
            // checks and the spawn-at-destination choice further down depend on them.
            aircraft.AircraftData.SetTrafficDepartureIsPlayerAirport(
                aircraft.FlightPlan.planDepartureIcao == commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao ||
                aircraft.FlightPlan.planDepartureIcao == commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao);
            aircraft.AircraftData.SetTrafficDestinationIsPlayerAirport(
                aircraft.FlightPlan.planDestinationIcao == commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao ||
                aircraft.FlightPlan.planDestinationIcao == commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao);
            
            // The object is named type_callsign_origin_destination using the record's callsign
            // before any rewrite.
            string planId =
                aircraftDefinition.Type + "_" +
                aircraftDefinition.Callsign + "_" +
                aircraftDefinition.OrigIcao + "_" +
                aircraftDefinition.DestIcao;
            aircraft.gameObject.name = planId;

            aircraft.AircraftData.DefineAircraftInjectorManager(this, simInjector);
            // Hyphens are removed on the record itself as well as on the aircraft, so later
            // lookups on the record see the normalised registration.
            aircraftDefinition.Registration = aircraftDefinition.Registration.Replace("-", "");
            aircraft.AircraftData.SetTailNumber(aircraftDefinition.Registration);
            // Rewrites a callsign that uses the flight's two-letter prefix into the operator
            // prefix. Example: operator "QQQ", flight "QZ123", callsign "QZ123" becomes "QQQ123".
            // Callsigns that already start with the operator, or whose prefix is not followed by a
            // digit, are left as they are.
            if (
                !string.IsNullOrEmpty(aircraftDefinition.Callsign) &&
                !string.IsNullOrEmpty(aircraftDefinition.Operator) &&
                aircraftDefinition.Flight != null &&
                aircraftDefinition.Flight.Length >= 2 &&
                !aircraftDefinition.Callsign.StartsWith(aircraftDefinition.Operator, StringComparison.OrdinalIgnoreCase))
            {
                string possibleIcao = aircraftDefinition.Flight.Substring(0, 2);
                if (possibleIcao.Any(char.IsLetter) &&
                    aircraftDefinition.Callsign.Length > possibleIcao.Length &&
                    aircraftDefinition.Callsign.StartsWith(possibleIcao, StringComparison.OrdinalIgnoreCase) &&
                    char.IsDigit(aircraftDefinition.Callsign[possibleIcao.Length]))
                {
                    aircraftDefinition.Callsign =
                        aircraftDefinition.Operator +
                        aircraftDefinition.Callsign.Substring(possibleIcao.Length);
                }
            }

            aircraft.FlightPlan.planCallsign = aircraftDefinition.Callsign;

            // A record carrying the player's own callsign is discarded, so the player is never
            // duplicated as traffic.
            if (aircraft.FlightPlan.planCallsign == commonData.PlayerData.playerAircraft.FlightPlan.planCallsign)
            {
                EventLogger.Log($"[Traffic] Traffic aircraft {aircraft.FlightPlan.planCallsign} matches player aircraft - ignore!");
                Destroy(aircraft.gameObject);
                aircraftRefs.Remove(externalIdKey);
                CleanUpInsertTryLists(externalIdKey);
                yield break;
            }

            aircraft.FlightPlan.planFlightNumber = aircraftDefinition.Flight;
            // Stash the feed-supplied squawk and live flight id. Empty string
            // means no live value.
            aircraft.FlightPlan.liveSquawkOverride = aircraftDefinition.Squawk ?? string.Empty;
            // An empty string stands for "no live id". AddActiveAircraft indexes only non-empty
            // ids.
            aircraft.FlightPlan.liveFlightId = aircraftDefinition.LiveFlightId ?? string.Empty;

            // Construct Airline ICAO
            if (string.IsNullOrEmpty(aircraftDefinition.Operator) && !string.IsNullOrEmpty(aircraftDefinition.Callsign))
            {
                // A missing operator is derived from the callsign and registration, so the checks
                // below have an airline to work with.
                aircraftDefinition.Operator = commonData.AirlineCodes.ReturnAirlineIcaoFromCallsign(aircraftDefinition.Callsign, aircraftDefinition.Registration, commonData.PlayerData);
            }

            // Construct the flight number 
            if (!string.IsNullOrEmpty(aircraftDefinition.Callsign) && !string.IsNullOrEmpty(aircraftDefinition.Operator) && aircraftDefinition.Callsign.Length > 3)
            {
                // The flight number is everything after the first three characters. Example:
                // "QQQ123" gives "123". It is set only when the callsign is longer than three
                // characters.
                aircraft.AircraftData.SetFlightNumber(aircraftDefinition.Callsign.Substring(3, aircraftDefinition.Callsign.Length - 3));
            }
            // The airline code is looked up from the callsign again, and the operator is used when
            // the lookup is empty. An empty result stores "" rather than null.
            string airlineCode = commonData.AirlineCodes.ReturnAirlineIcaoFromCallsign(aircraftDefinition.Callsign, aircraftDefinition.Registration, commonData.PlayerData);
            if (string.IsNullOrEmpty(airlineCode))
            {
                airlineCode = aircraftDefinition.Operator;
            }
            aircraft.AircraftData.SetCallsignIcao(string.IsNullOrEmpty(airlineCode) ? "" : airlineCode);
            aircraft.AircraftData.SetIcaoType(aircraftDefinition.Type);
            aircraft.AircraftData.SetAirframeName(commonData.AircraftTypes.ReturnNameByIcao(aircraftDefinition.Type));

            // Without an airline code or flight number, the spoken callsign is the registration
            // without hyphens.
            if (string.IsNullOrEmpty(aircraft.AircraftData.CallsignIcao) || string.IsNullOrEmpty(aircraft.AircraftData.FlightNumber))
            {
                string tailNumber = aircraft.AircraftData.TailNumber;
                string trafficCallsign = tailNumber.Replace("-", "");
                if (tailNumber.StartsWith("VH-"))
                {
                    trafficCallsign = tailNumber.Replace("VH-", "");
                }
                aircraft.AircraftData.SetCallsign(trafficCallsign, commonData);
            }
            else
            {
                // Otherwise the spoken callsign comes from the airline table. If that is empty,
                // the registration form is used.
                aircraft.AircraftData.SetCallsign(commonData.AirlineCodes.ReturnTrafficCallsignByIcao(aircraft.AircraftData.CallsignIcao, commonData.PlayerData), commonData);
                if (string.IsNullOrEmpty(aircraft.AircraftData.Callsign))
                {
                    string tailNumber = aircraft.AircraftData.TailNumber;
                    string trafficCallsign = tailNumber.Replace("-", "");
                    if (tailNumber.StartsWith("VH-"))
                    {
                        trafficCallsign = tailNumber.Replace("VH-", "");
                    }
                    aircraft.AircraftData.SetCallsign(trafficCallsign, commonData);
                }
            }

            aircraft.AircraftData.setParkingRadius(commonData, 15);
            aircraft.AircraftData.SetMinRunwayLengthTakeoff(commonData.AircraftTypes.ReturnMinRunwayLengthTakeoff(aircraft.AircraftData.IcaoType ?? ""));
            aircraft.AircraftData.SetMinRunwayLengthLanding(commonData.AircraftTypes.ReturnMinRunwayLengthLanding(aircraft.AircraftData.IcaoType ?? ""));
            aircraft.AircraftData.SetIsCargo(commonData.AirlineCodes.ReturnIsCargoByIcao(aircraft.AircraftData.CallsignIcao, aircraft.AircraftData.TailNumber));

            // Wait for airports to load (async-safe, no frame stalls)
            commonData.AirportData.ClaimForTraffic(aircraft.FlightPlan.planDestinationIcao);
            commonData.AirportData.ClaimForTraffic(aircraft.FlightPlan.planDepartureIcao);
            // One 20 s budget covers both airport loads, as in InAirTrafficPlanAsync.
            float startTime = Time.time;
            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDestinationIcao))
            {
                onLoadAirport.Invoke(aircraft.FlightPlan.planDestinationIcao, true, string.IsNullOrEmpty(aircraft.FlightPlan.planDestinationSceneryCode) ? "" : aircraft.FlightPlan.planDestinationSceneryCode, true, false);
                while (!commonData.AirportData.ReturnHasAirportLoaded(aircraft.FlightPlan.planDestinationIcao) && Time.time - startTime < 20f
                    && !AirportLoader.IsTrafficLoadAbandoned(aircraft.FlightPlan.planDestinationIcao))
                    yield return null;
                if (aircraft == null)
                {
                    yield break;
                }
            }

            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDepartureIcao))
            {
                onLoadAirport.Invoke(aircraft.FlightPlan.planDepartureIcao, true, string.IsNullOrEmpty(aircraft.FlightPlan.planDepartureSceneryCode) ? "" : aircraft.FlightPlan.planDepartureSceneryCode, true, false);
                while (!commonData.AirportData.ReturnHasAirportLoaded(aircraft.FlightPlan.planDepartureIcao) && Time.time - startTime < 20f
                    && !AirportLoader.IsTrafficLoadAbandoned(aircraft.FlightPlan.planDepartureIcao))
                    yield return null;
                if (aircraft == null)
                {
                    yield break;
                }
            }

            // A load that timed out or was abandoned aborts without blacklisting, so the flight
            // can be requested again later.
            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDestinationIcao)
                || !commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDepartureIcao))
            {
                EventLogger.Log($"[Traffic] Aircraft {aircraft.FlightPlan.planCallsign} airport load timed out ({aircraft.FlightPlan.planDepartureIcao}->{aircraft.FlightPlan.planDestinationIcao}). Aborting injection.");
                Destroy(aircraft.gameObject);
                aircraftRefs.Remove(externalIdKey);
                CleanUpInsertTryLists(externalIdKey);
                yield break;
            }

            // When the destination is the player's airport, the aircraft spawns there, flagged as
            // already at its destination; otherwise it spawns at the departure airport.
            string airportToSpawnAt = aircraft.FlightPlan.planDepartureIcao;
            if (commonData.PlayerData.IsAirportSameAsPlayer(aircraft.FlightPlan.planDestinationIcao))
            {
                airportToSpawnAt = aircraft.FlightPlan.planDestinationIcao;
                aircraft.AircraftData.SetTrafficAtDestination(true);
            }

            Airport airport = commonData.AirportData.ReturnAirportByIcao(airportToSpawnAt);
            if(airport == null)
            {
                EventLogger.Log($"[Traffic] Aircraft {aircraft.FlightPlan.planCallsign} can't find nearest airport!");
                Destroy(aircraft.gameObject);
                aircraftRefs.Remove(externalIdKey);
                CleanUpInsertTryLists(externalIdKey);
                yield break;
            }

            // Ground traffic may only be placed at a player airport; other airports get no parked
            // aircraft.
            if (aircraft.AircraftData.IsOnGround && !airport.isPlayerAirport)
            {
                EventLogger.Log($"[Traffic] Aircraft {aircraft.FlightPlan.planCallsign} can't park at non player airport!");
                Destroy(aircraft.gameObject);
                aircraftRefs.Remove(externalIdKey);
                CleanUpInsertTryLists(externalIdKey);
                yield break;
            }

            aircraft.AircraftData.SetRegion(airport.region, commonData);

            string performanceProfile = commonData.AircraftTypes.ReturnPerformanceProfile(aircraft.AircraftData.IcaoType);
            aircraft.SetAircraftPerformanceData(commonData.AircraftPerformance.AircraftPerformanceList.Find(aProfile => aProfile.configId == performanceProfile));

            // The cruise level is stored as a string of feet from the type table, which also
            // receives the record's own cruise altitude.
            aircraft.FlightPlan.planCruiseLevelFeet = commonData.AircraftTypes.ReturnCruiseAltbyIcao(aircraftDefinition.Type, aircraftDefinition.CruiseAlt).ToString();
            aircraft.FlightPlan.planMaxCeilingFeet = commonData.AircraftTypes.ReturnMaxAltbyIcao(aircraftDefinition.Type);

            aircraft.AircraftData.SetZuluDepartTime(aircraftDefinition.OrigZuluSecs);
            aircraft.AircraftData.SetZuluArrivalTime(aircraftDefinition.DestZuluSecs);

            // Traffic without a live flight id takes its route from the route table.
            if (string.IsNullOrEmpty(aircraftDefinition.LiveFlightId))
            {
                // Records without a live flight id get their route from the route table before the
                // record's Route is read below.
                TrafficRouteUtilities.ApplyTableRoute(aircraftDefinition, commonData);
            }

            // Parse the route into planRouteRawWaypoints and planRouteRaw.
            if (!string.IsNullOrEmpty(aircraftDefinition.Route))
            {
                aircraft.FlightPlan.planRouteRaw = aircraftDefinition.Route;

                double depLat = aircraftDefinition.OrigLat;
                double depLon = aircraftDefinition.OrigLon;
                double destLat = aircraftDefinition.DestLat;
                double destLon = aircraftDefinition.DestLon;

                // A zero latitude and longitude together mean not given, and the airport
                // coordinates are used instead. They only anchor the route resolution.
                if (depLat == 0 && depLon == 0)
                {
                    Airport depAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDepartureIcao);
                    if (depAirport != null)
                    {
                        depLat = depAirport.WorldCoord.latitude;
                        depLon = depAirport.WorldCoord.longitude;
                    }
                }
                if (destLat == 0 && destLon == 0)
                {
                    Airport destAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDestinationIcao);
                    if (destAirport != null)
                    {
                        destLat = destAirport.WorldCoord.latitude;
                        destLon = destAirport.WorldCoord.longitude;
                    }
                }

                // Each route ident is resolved to the candidate position that keeps the path
                // toward the destination shortest.
                aircraft.FlightPlan.planRouteRawWaypoints = GetWaypointsForRoute(
                    aircraftDefinition.Route, depLat, depLon, destLat, destLon);

                // The record's midpoint coordinates are stored only when a route string exists.
                aircraft.SetMidPointPosition(new WorldCoordinate(aircraftDefinition.MIDLat, aircraftDefinition.MIDLon));
            }
            // Set the park positions from the data file when present
            if (aircraftDefinition.OrigLat != 0 && aircraftDefinition.OrigLon != 0)
            {
                // A park position more than 11 km from the airport, or any position at an airport
                // with ForceGates set, is treated as unusable. A null airport gives distance 0, so
                // the record's own position is kept.
                WorldCoordinate departurePosition = new WorldCoordinate(aircraftDefinition.OrigLat, aircraftDefinition.OrigLon);
                Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDepartureIcao);
                double departureDistance = departureAirport == null ? 0 : TransformUtilities.WorldCoordDistanceKilometers(departurePosition, departureAirport.WorldCoord);
                if (departureAirport != null && departureAirport.ForceGates == true)
                {
                    departureDistance = double.MaxValue;
                }
                if (departureDistance > 11)
                {
                    // The replacement is borrowed from an active aircraft of the same type that
                    // uses this airport, preferring one from the same operator. One of its two
                    // park positions is copied, chosen by whether its destination is this airport.
                    // The result is marked inaccurate.
                    List<Aircraft> similarDepartureAircraft = activeAircraft.FindAll(
                        activeAircraft => activeAircraft.AircraftData.IcaoType == aircraftDefinition.Type &&
                        (activeAircraft.FlightPlan.planDestinationIcao == departureAirport.icaoId
                        || activeAircraft.FlightPlan.planDepartureIcao == departureAirport.icaoId));
                    List<Aircraft> similarDepartureAircraftOperator = similarDepartureAircraft.FindAll(
                        possibleAircraft => possibleAircraft.AircraftData.CallsignIcao == aircraftDefinition.Operator);


                    // Aircraft has been filed
                    if (similarDepartureAircraftOperator.Count > 0)
                    {
                        if (similarDepartureAircraftOperator[0].FlightPlan.planDestinationIcao == departureAirport.icaoId)
                        {
                            aircraft.FlightPlan.TrafficDepartureParkPosition = similarDepartureAircraftOperator[0].FlightPlan.TrafficDepartureParkPosition;
                        }
                        else
                        {
                            aircraft.FlightPlan.TrafficDepartureParkPosition = similarDepartureAircraftOperator[0].FlightPlan.TrafficDestinationParkPosition;
                        }
                    }
                    else if (similarDepartureAircraft.Count > 0)
                    {
                        if (similarDepartureAircraft[0].FlightPlan.planDestinationIcao == departureAirport.icaoId)
                        {
                            aircraft.FlightPlan.TrafficDepartureParkPosition = similarDepartureAircraft[0].FlightPlan.TrafficDepartureParkPosition;
                        }
                        else
                        {
                            aircraft.FlightPlan.TrafficDepartureParkPosition = similarDepartureAircraft[0].FlightPlan.TrafficDestinationParkPosition;
                        }
                    }
                    else
                    {
                        // With no similar aircraft the airport's reference point is used, also
                        // marked inaccurate, so gate assignment searches around it.
                        aircraft.FlightPlan.TrafficDepartureParkPosition = departureAirport.WorldCoord;
                    }

                    aircraft.FlightPlan.TrafficDepartureParkPositionAccurate = false;
                }
                else
                {
                    aircraft.FlightPlan.TrafficDepartureParkPosition = departurePosition;
                }
            }

            if(aircraftDefinition.DestLat != 0 && aircraftDefinition.DestLon != 0)
            {
                WorldCoordinate destinationPosition = new WorldCoordinate(aircraftDefinition.DestLat, aircraftDefinition.DestLon);
                Airport destinationAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDestinationIcao);
                double destinationDistance = destinationAirport == null ? 0 : TransformUtilities.WorldCoordDistanceKilometers(destinationPosition, destinationAirport.WorldCoord);
                if (destinationAirport != null && destinationAirport.ForceGates == true)
                {
                    destinationDistance = double.MaxValue;
                }
                // The far case is overwritten by the branch below. Both cases end with either a
                // borrowed or airport position marked inaccurate, or the record's own position.
                aircraft.FlightPlan.TrafficDestinationParkPosition = destinationDistance > 11 ? destinationAirport.WorldCoord : destinationPosition;
                if (destinationDistance > 11)
                {
                    List<Aircraft> similarDepartureAircraft = activeAircraft.FindAll(
                        activeAircraft => activeAircraft.AircraftData.IcaoType == aircraftDefinition.Type &&
                        (activeAircraft.FlightPlan.planDestinationIcao == destinationAirport.icaoId
                        || activeAircraft.FlightPlan.planDepartureIcao == destinationAirport.icaoId));
                    List<Aircraft> similarDepartureAircraftOperator = similarDepartureAircraft.FindAll(
                        possibleAircraft => possibleAircraft.AircraftData.CallsignIcao == aircraftDefinition.Operator);

                    // Aircraft has been filed
                    if (similarDepartureAircraftOperator.Count > 0)
                    {
                        if (similarDepartureAircraftOperator[0].FlightPlan.planDestinationIcao == destinationAirport.icaoId)
                        {
                            aircraft.FlightPlan.TrafficDestinationParkPosition = similarDepartureAircraftOperator[0].FlightPlan.TrafficDestinationParkPosition;
                        }
                        else
                        {
                            aircraft.FlightPlan.TrafficDestinationParkPosition = similarDepartureAircraftOperator[0].FlightPlan.TrafficDepartureParkPosition;
                        }
                    }
                    else if (similarDepartureAircraft.Count > 0)
                    {
                        if (similarDepartureAircraft[0].FlightPlan.planDestinationIcao == destinationAirport.icaoId)
                        {
                            aircraft.FlightPlan.TrafficDestinationParkPosition = similarDepartureAircraft[0].FlightPlan.TrafficDestinationParkPosition;
                        }
                        else
                        {
                            aircraft.FlightPlan.TrafficDestinationParkPosition = similarDepartureAircraft[0].FlightPlan.TrafficDepartureParkPosition;
                        }
                    }
                    else
                    {
                        aircraft.FlightPlan.TrafficDestinationParkPosition = destinationAirport.WorldCoord;
                    }

                    aircraft.FlightPlan.TrafficDestinationParkPositionAccurate = false;
                }
                else
                {
                    aircraft.FlightPlan.TrafficDestinationParkPosition = destinationPosition;
                }
            }
            // TOC and TOD from the record are kept only when both coordinates are non-zero.
            // Otherwise the planners project their own from the airport distance.
            if (aircraftDefinition.TOCLat != 0 && aircraftDefinition.TOCLon != 0)
            {
                var projectedTrafficTOCPosition = new WorldCoordinate(aircraftDefinition.TOCLat, aircraftDefinition.TOCLon);
                aircraft.FlightPlan.TrafficTOCPosition = projectedTrafficTOCPosition;
            }
            if (aircraftDefinition.TODLat != 0 && aircraftDefinition.TODLon != 0)
            {
                var projectedTrafficTODPosition = new WorldCoordinate(aircraftDefinition.TODLat, aircraftDefinition.TODLon);
                aircraft.FlightPlan.TrafficTODPosition = projectedTrafficTODPosition;
            }

            // Starts at the destination coordinates when flagged at destination, otherwise at the
            // origin coordinates.
            WorldCoordinate initialPosition = new WorldCoordinate(aircraft.AircraftData.TrafficAtDestination ? aircraftDefinition.DestLat : aircraftDefinition.OrigLat, aircraft.AircraftData.TrafficAtDestination ? aircraftDefinition.DestLon : aircraftDefinition.OrigLon);
            aircraft.transform.position = aircraft.WorldPosition.SetPositionToWorldCoord(initialPosition);
            aircraft.AircraftData.SetHeadingMagnetic(aircraft.AircraftData.HeadingTrue);
            aircraft.AircraftStateFlags.hasFlightPlan = true;

            if (aircraft.AircraftData.IsOnGround)
            {
                // Live mid-taxi skips gate assignment. The aircraft is registered and activated at
                // its live ground position, then handed to the departure setup in live mid-taxi
                // mode.
                if (liveMidTaxi)
                {
                    // Live mid-taxi: no gate assignment, hand straight over to
                    // the departure setup at the live position.
                    aircraft.AircraftData.SetAltitude(airport.elevationFeet + aircraft.AircraftData.CGHeightFeet);
                    aiAircraftCount++;
                    insertTriedGround.Remove(externalIdKey);
                    insertTriedTaxi.Remove(externalIdKey);
                    AddActiveAircraft(aircraft);
                    airport.airportInstance.RegisterAircraft(aircraft);
                    aircraft.InitializeTraffic(trafficSplineHolder, splineContainerPool);
                    StartCoroutine(SetupTrafficDepartAsync(externalIdKey, true, isMidTaxiInjection: true, liveMidTaxi: true));
                    yield break;
                }

                Vector3 posFromPark = aircraft.transform.position;
                // Assign a gate near the park position
                AirportInstance airportInstanceDest = airport.airportInstance;
                // The gate is searched around the park position for whichever end the aircraft is
                // at, with that end's accuracy flag. A null result means no gate fits, and the
                // aircraft is discarded.
                GateDetails gateIsAssigned = airportInstanceDest.GateController.AssignGateByPositionTraffic(aircraft, commonData, true, false, aircraft.AircraftData.TrafficAtDestination ? aircraft.FlightPlan.TrafficDestinationParkPosition : aircraft.FlightPlan.TrafficDepartureParkPosition, false, false, aircraft.AircraftData.TrafficAtDestination ? aircraft.FlightPlan.TrafficDestinationParkPositionAccurate : aircraft.FlightPlan.TrafficDepartureParkPositionAccurate);
                if (gateIsAssigned == null)
                {
                    EventLogger.Log($"[Traffic] Aircraft {aircraft.FlightPlan.planCallsign} can't get a gate!");

                    Destroy(aircraft.gameObject);
                    aircraftRefs.Remove(externalIdKey);
                    CleanUpInsertTryLists(externalIdKey);
                    yield break;
                }
                // Parked is pushed before the aircraft becomes active and registers with the
                // airport, so others see it parked from the start.
                aircraft.AILogicController.PushFlightState(FlightState.Parked);
                aircraft.AircraftData.SetAltitude(airport.elevationFeet + aircraft.AircraftData.CGHeightFeet);
                aiAircraftCount++;
                insertTriedGround.Remove(externalIdKey);
                AddActiveAircraft(aircraft);
                airportInstanceDest.RegisterAircraft(aircraft);
                aircraft.InitializeTraffic(trafficSplineHolder, splineContainerPool);

                // With live traffic active, parked traffic without a live flight
                // id (and not at its destination) keeps no destination, route or
                // times.
                bool liveTrafficActive = Singleton<Navigraph.NavigraphTrafficFeed>.exists
                    && Singleton<Navigraph.NavigraphTrafficFeed>.main.IsLiveTrafficActive;
                bool noLiveFlightId = string.IsNullOrEmpty(aircraftDefinition.LiveFlightId);
                // With the live feed active, a parked aircraft that has no live flight id, is not
                // set to depart or mid-taxi, and is not at its destination keeps no destination,
                // route or times. Its name ends in "????" to show the missing destination.
                if (liveTrafficActive && noLiveFlightId
                    && !isMidTaxiInjection
                    && !departImmediately
                    && !aircraft.AircraftData.TrafficAtDestination)
                {
                    aircraft.FlightPlan.planDestinationIcao = string.Empty;
                    aircraft.FlightPlan.planRouteRaw = string.Empty;
                    aircraft.FlightPlan.planRouteRawWaypoints = new List<RouteRawWaypoint>();
                    if (aircraft.FlightPlan.route != null)
                    {
                        aircraft.FlightPlan.route.PopulatePath(new List<Waypoint>(), true);
                    }
                    aircraft.FlightPlan.InvalidateCompletePath();
                    aircraft.AircraftData.SetZuluDepartTime(-1);
                    aircraft.AircraftData.SetZuluArrivalTime(-1);
                    aircraft.gameObject.name =
                        aircraftDefinition.Type + "_" +
                        aircraftDefinition.Callsign + "_" +
                        aircraftDefinition.OrigIcao + "_????";
                }

                // Static-parked-only traffic has no real clock; clear its times.
                if (TrafficDataFeeder.IsStaticParkedOnly(aircraftDefinition))
                {
                    // A departure and arrival time of -1 clear the schedule, so HasZulu checks on
                    // these aircraft report no times.
                    aircraft.AircraftData.SetZuluDepartTime(-1);
                    aircraft.AircraftData.SetZuluArrivalTime(-1);
                }

                // The scheduled mid-taxi path, as opposed to the live one above, hands over to the
                // departure setup with liveMidTaxi false.
                if (isMidTaxiInjection)
                {
                    StartCoroutine(SetupTrafficDepartAsync(externalIdKey, true, isMidTaxiInjection: true, liveMidTaxi: false));
                }
                else if (departImmediately)
                {
                    // Spawn the tug before the departure setup starts the pushback.
                    if (aircraft.AILogicController != null
                        && aircraft.AILogicController.PushbackTugController != null
                        && !aircraft.AILogicController.PushbackTugController.tugSpawnedFlag)
                    {
                        // The tug is spawned only if none exists yet, so a second request does not
                        // create another.
                        aircraft.AILogicController.PushbackTugController.SpawnTug();
                    }
                    StartCoroutine(SetupTrafficDepartAsync(externalIdKey, true, isMidTaxiInjection: false));
                }
            }
            else
            {
                // Flag this as initial call.
                aircraft.AircraftData.SetTrafficInitialCall(true);
                // Airborne records get InitializeTraffic before planning because
                // InAirTrafficPlanAsync works on the initialised route data. The record goes along
                // for path sampling.
                aiAircraftCount++;

                // Initialize traffic to get route data
                aircraft.InitializeTraffic(trafficSplineHolder, splineContainerPool);

                OnInAirPlanAircraft(aircraft.AircraftData.TrafficExternalId, routePercentage, isDeparting, liveEnroutePosition, liveAltitudeFeet, liveHeadingDegrees, aircraftDefinition);
            }

        }

        // Replace the route with a single waypoint at the live position.
        private void TrimRouteToLiveStartOnly(FlightPlan fp, WorldCoordinate liveCoord, int liveAltFeet, int fallbackAlt)
        {
            // The single fix is flagged as an in-plan route and tracking waypoint named
            // LIVE_START. Its altitude is the live altitude when positive, otherwise fallbackAlt.
            // The cached complete path is invalidated so it is rebuilt from the new route.
            Waypoint liveStart = new Waypoint(new WorldPosition(liveCoord, commonData.PlayerData), true);
            liveStart.isInFlightPlan = true;
            liveStart.isRoute = true;
            liveStart.plannedAlt = liveAltFeet > 0 ? liveAltFeet : fallbackAlt;
            liveStart.isTrafficTrackingWaypoint = true;
            liveStart.SetName("LIVE_START", "Live Start", commonData);
            fp.route.PopulatePath(new List<Waypoint> { liveStart }, true);
            fp.InvalidateCompletePath();
        }

        // True when the path waypoint nearest to the live position belongs to
        // the STAR, approach or final segment.
        private bool LiveArrivalNearestStageIsArrival(Aircraft aircraft, WorldCoordinate liveCoord)
        {
            // Uses the complete path, not just the route, so SID, STAR and approach fixes are
            // included. Fewer than two waypoints, or no nearest one, gives false.
            List<Waypoint> path = aircraft.FlightPlan.ReturnCompletePath(false, false, false, false).Waypoints;
            if (path == null || path.Count < 2) { return false; }

            Vector3 livePos = TransformUtilities.TransformCoord(liveCoord, commonData.PlayerData);
            Waypoint nearest = WaypointPath.ReturnCurrentWaypointFromPath(path, livePos);
            if (nearest.Equals(Waypoint.invalidWaypoint)) { return false; }

            return nearest.isStar || nearest.isApproach || nearest.isPastIfOrIaf || nearest.isFinal;
        }

        // Cross-track distance of a point from the line spineStart -> spineEnd.
        private static float CorridorCrossTrackNm(WorldCoordinate spineStart, WorldCoordinate spineEnd, WorldCoordinate point)
        {
            // Cross-track distance is the distance to the point times the sine of its bearing
            // offset from the spine. Example: 100 away at 30 degrees off gives 50. It measures
            // against the infinite line, so a point behind the start at 150 degrees off also gives
            // 50.
            float distance = TransformUtilities.WorldCoordDistanceMilesFloat(spineStart, point);
            if (distance <= 0f) { return 0f; }
            float bearingToPoint = TransformUtilities.WorldCoordBearingBetween(spineStart, point);
            float offsetRad = Mathf.DeltaAngle(TransformUtilities.WorldCoordBearingBetween(spineStart, spineEnd), bearingToPoint) * Mathf.Deg2Rad;
            return Mathf.Abs(distance * Mathf.Sin(offsetRad));
        }

        // Destination airport position, else the last route waypoint.
        private WorldCoordinate ResolveCorridorDestination(Aircraft aircraft)
        {
            // Returns invalidCoord when neither the destination airport nor any route waypoint is
            // known. Corridor pruning is then skipped.
            FlightPlan fp = aircraft.FlightPlan;
            if (commonData != null && commonData.AirportData != null && !string.IsNullOrEmpty(fp.planDestinationIcao))
            {
                Airport destAirport = commonData.AirportData.ReturnAirportByIcao(fp.planDestinationIcao);
                if (destAirport != null)
                {
                    return destAirport.WorldCoord;
                }
            }
            if (fp.route != null && fp.route.Waypoints != null && fp.route.Waypoints.Count > 0)
            {
                return fp.route.Waypoints[fp.route.Waypoints.Count - 1].worldPos.worldCoord;
            }
            return WorldCoordinate.invalidCoord;
        }

        /// <summary>
        /// Any missing data yields false. TrimEnrouteRouteToHeadingAwareJoin reads false as "not
        /// near origin", which leads to the live-start-only outcome when no fix is ahead.
        /// </summary>
        private bool LiveCoordIsNearerOrigin(Aircraft aircraft, WorldCoordinate liveCoord, WorldCoordinate destCoord)
        {
            FlightPlan fp = aircraft.FlightPlan;
            if (fp == null || commonData == null || commonData.AirportData == null) { return false; }
            if (string.IsNullOrEmpty(fp.planDepartureIcao)) { return false; }
            if (destCoord.Equals(WorldCoordinate.invalidCoord)) { return false; }

            Airport originAirport = commonData.AirportData.ReturnAirportByIcao(fp.planDepartureIcao);
            if (originAirport == null) { return false; }

            float distToOrigin = TransformUtilities.WorldCoordDistanceMilesFloat(liveCoord, originAirport.WorldCoord);
            float distToDest = TransformUtilities.WorldCoordDistanceMilesFloat(liveCoord, destCoord);
            return distToOrigin < distToDest;
        }

        /// <summary>
        /// Public entry for re-anchoring an aircraft that already exists; a null aircraft is
        /// ignored.
        /// </summary>
        public void ReanchorLiveRouteToPosition(Aircraft aircraft, WorldCoordinate liveCoord, int liveHeadingDeg, int liveAltFeet)
        {
            if (aircraft == null) { return; }
            TrimEnrouteRouteToHeadingAwareJoin(aircraft, liveCoord, liveHeadingDeg, liveAltFeet);
        }

        // Rebuild the route so it starts at the live position and joins the
        // first route fix ahead that needs only a small turn from the live heading.
        // Fixes far off the live-position-to-destination corridor are dropped first.
        private void TrimEnrouteRouteToHeadingAwareJoin(Aircraft aircraft, WorldCoordinate liveCoord, int liveHeadingDeg, int liveAltFeet)
        {
            FlightPlan fp = aircraft.FlightPlan;
            if (fp == null || fp.route == null) { return; }

            List<Waypoint> routeFixes = fp.route.Waypoints;
            // Fewer than two route fixes leaves the route as it is; only a log entry is written.
            if (routeFixes == null || routeFixes.Count < 2)
            {
                EventLogger.Log($"[LiveRouteJoin] {fp.planCallsign} {fp.planDepartureIcao}->{fp.planDestinationIcao} | outcome=NO_JOIN(route too short) | routeFixes={routeFixes?.Count ?? 0} | hdg={liveHeadingDeg}");
                return;
            }

            int originalCount = routeFixes.Count;
            float spineNm = -1f;
            float maxCrossTrackNm = -1f;
            float corridorNm = -1f;
            int corridorDropped = 0;

            // A non-enroute aircraft already in its STAR or approach drops the route entirely and
            // flies the arrival procedures from where it is.
            if (!aircraft.AircraftData.IsEnrouteTraffic && LiveArrivalNearestStageIsArrival(aircraft, liveCoord))
            {
                EventLogger.Log($"[LiveRouteJoin] {fp.planCallsign} {fp.planDepartureIcao}->{fp.planDestinationIcao} | outcome=ROUTE_DROPPED(terminal-arrival) | routeFixes={originalCount} | hdg={liveHeadingDeg}");
                fp.route.ClearPath();
                fp.planHasRoute = false;
                fp.InvalidateCompletePath();
                return;
            }

            WorldCoordinate destCoord = ResolveCorridorDestination(aircraft);
            if (!destCoord.Equals(WorldCoordinate.invalidCoord))
            {
                float spine = TransformUtilities.WorldCoordDistanceMilesFloat(liveCoord, destCoord);
                spineNm = spine;
                // The corridor is applied only when the spine is longer than 1 and some fix lies
                // outside the intervention distance.
                if (spine > 1f)
                {
                    float maxXtk = 0f;
                    for (int i = 0; i < routeFixes.Count; i++)
                    {
                        maxXtk = Mathf.Max(maxXtk, CorridorCrossTrackNm(liveCoord, destCoord, routeFixes[i].worldPos.worldCoord));
                    }
                    maxCrossTrackNm = maxXtk;

                    if (maxXtk > kCorridorInterventionNm)
                    {
                        float corridor = Mathf.Max(kCorridorFloorNm, kCorridorFractionOfSpine * spine);
                        corridorNm = corridor;
                        // Filtering keeps the original order of the fixes. Only the far-off ones
                        // are removed.
                        List<Waypoint> inCorridor = new List<Waypoint>(routeFixes.Count);
                        for (int i = 0; i < routeFixes.Count; i++)
                        {
                            if (CorridorCrossTrackNm(liveCoord, destCoord, routeFixes[i].worldPos.worldCoord) <= corridor)
                            {
                                inCorridor.Add(routeFixes[i]);
                            }
                        }
                        corridorDropped = routeFixes.Count - inCorridor.Count;

                        if (inCorridor.Count == 0)
                        {
                            EventLogger.Log($"[LiveRouteJoin] {fp.planCallsign} {fp.planDepartureIcao}->{fp.planDestinationIcao} | outcome=LIVE_START_ONLY(corridor-all-off) | routeFixes={originalCount} | spine={spineNm:F0}nm | maxXtk={maxCrossTrackNm:F0}nm | corridor={corridorNm:F0}nm | dropped={corridorDropped} | hdg={liveHeadingDeg}");
                            // When every fix is outside the corridor, the last fix's planned
                            // altitude is the fallback for LIVE_START.
                            TrimRouteToLiveStartOnly(fp, liveCoord, liveAltFeet, routeFixes[routeFixes.Count - 1].plannedAlt);
                            return;
                        }
                        routeFixes = inCorridor;
                    }
                }
            }

            bool hasHeading = liveHeadingDeg >= 0;
            int firstAheadIndex = -1;
            // Without a heading (-1) no fix is tested for being ahead, and the search starts at
            // index 0.
            if (hasHeading)
            {
                for (int i = 0; i < routeFixes.Count; i++)
                {
                    float bearing = TransformUtilities.WorldCoordBearingBetween(liveCoord, routeFixes[i].worldPos.worldCoord);
                    if (Mathf.Abs(Mathf.DeltaAngle(liveHeadingDeg, bearing)) <= kJoinAheadMaxDeg)
                    {
                        firstAheadIndex = i;
                        break;
                    }
                }
            }

            if (firstAheadIndex < 0)
            {
                // A known heading with no fix ahead, and the aircraft not nearer its origin, means
                // the route is behind it: only LIVE_START remains. Near the origin, the route is
                // kept from its first fix.
                if (hasHeading && !LiveCoordIsNearerOrigin(aircraft, liveCoord, destCoord))
                {
                    EventLogger.Log($"[LiveRouteJoin] {fp.planCallsign} {fp.planDepartureIcao}->{fp.planDestinationIcao} | outcome=LIVE_START_ONLY(all-fixes-behind) | routeFixes={originalCount} | postCorridor={routeFixes.Count} | spine={spineNm:F0}nm | maxXtk={maxCrossTrackNm:F0}nm | corridor={corridorNm:F0}nm | corridorDropped={corridorDropped} | hdg={liveHeadingDeg}");
                    TrimRouteToLiveStartOnly(fp, liveCoord, liveAltFeet, routeFixes[routeFixes.Count - 1].plannedAlt);
                    return;
                }
                firstAheadIndex = 0;
            }

            int joinIndex = -1;
            int minTurnIndex = -1;
            float minTurnDeg = float.MaxValue;
            float alongNm = 0f;
            float bypassedNm = 0f;
            float minTurnBypassedNm = 0f;
            // Along-route distance accumulates from the first ahead fix, and the search stops once
            // it passes kJoinMaxSkipNm. The first fix within kJoinMaxTurnDeg becomes the join,
            // while the smallest turn seen is remembered. Example with heading 090: fixes at
            // bearings 150, 125 and 105, at 0, 40 and 80 along, give turns 60, 35 and 15, so the
            // join is the third with 80 bypassed.
            for (int i = firstAheadIndex; i < routeFixes.Count; i++)
            {
                if (i > firstAheadIndex)
                {
                    alongNm += TransformUtilities.WorldCoordDistanceMilesFloat(routeFixes[i - 1].worldPos.worldCoord, routeFixes[i].worldPos.worldCoord);
                }
                if (alongNm > kJoinMaxSkipNm) { break; }

                float bearing = TransformUtilities.WorldCoordBearingBetween(liveCoord, routeFixes[i].worldPos.worldCoord);
                // Without a heading each turn is 0, so the first ahead fix is accepted at once.
                float turnDeg = hasHeading ? Mathf.Abs(Mathf.DeltaAngle(liveHeadingDeg, bearing)) : 0f;
                if (turnDeg < minTurnDeg)
                {
                    minTurnDeg = turnDeg;
                    minTurnIndex = i;
                    minTurnBypassedNm = alongNm;
                }
                if (turnDeg <= kJoinMaxTurnDeg)
                {
                    joinIndex = i;
                    bypassedNm = alongNm;
                    break;
                }
            }

            bool usedMinTurnFallback = false;
            if (joinIndex < 0)
            {
                // No fix within the turn limit: the smallest-turn fix found before the skip limit
                // is used. In the example, if the third fix lay 120 along, the join would be the
                // second (35 degrees).
                joinIndex = minTurnIndex >= 0 ? minTurnIndex : firstAheadIndex;
                bypassedNm = minTurnBypassedNm;
                usedMinTurnFallback = true;
            }

            float joinDistNm = TransformUtilities.WorldCoordDistanceMilesFloat(liveCoord, routeFixes[joinIndex].worldPos.worldCoord);
            float joinTurnDeg = hasHeading
                ? Mathf.Abs(Mathf.DeltaAngle(liveHeadingDeg, TransformUtilities.WorldCoordBearingBetween(liveCoord, routeFixes[joinIndex].worldPos.worldCoord)))
                : 0f;

            Waypoint liveStart = new Waypoint(new WorldPosition(liveCoord, commonData.PlayerData), true);
            liveStart.isInFlightPlan = true;
            liveStart.isRoute = true;
            // Falls back to the join fix's planned altitude when no live altitude was reported.
            liveStart.plannedAlt = liveAltFeet > 0 ? liveAltFeet : routeFixes[joinIndex].plannedAlt;
            liveStart.isTrafficTrackingWaypoint = true;
            liveStart.SetName("LIVE_START", "Live Start", commonData);

            // Fixes before the join index are dropped. The route becomes LIVE_START followed by
            // the join fix and every fix after it.
            List<Waypoint> newRoute = new List<Waypoint>(routeFixes.Count - joinIndex + 1);
            newRoute.Add(liveStart);
            for (int i = joinIndex; i < routeFixes.Count; i++)
            {
                newRoute.Add(routeFixes[i]);
            }
            fp.route.PopulatePath(newRoute, true);
            fp.InvalidateCompletePath();

            EventLogger.Log($"[LiveRouteJoin] {fp.planCallsign} {fp.planDepartureIcao}->{fp.planDestinationIcao} | outcome=JOIN{(usedMinTurnFallback ? "(min-turn fallback)" : "")} at {routeFixes[joinIndex].nameId} | newRouteCount={newRoute.Count} | routeFixes={originalCount} | postCorridor={routeFixes.Count} | joinDist={joinDistNm:F0}nm | turn={joinTurnDeg:F0}deg | bypassed={bypassedNm:F0}nm | spine={spineNm:F0}nm | maxXtk={maxCrossTrackNm:F0}nm | corridor={corridorNm:F0}nm | corridorDropped={corridorDropped} | hdg={liveHeadingDeg}");
        }

        // True when some waypoint of the path (before the last) is nearer the
        // path end than the live position is.
        private bool LiveAirborneHasForwardPath(Aircraft aircraft, WorldCoordinate liveCoord)
        {
            // Example: live position 50 from the path end. If any earlier waypoint lies closer
            // than 50 to the end, some path is still ahead; if all lie farther, the aircraft is
            // past its whole path.
            List<Waypoint> path = aircraft.FlightPlan.ReturnCompletePath(false, false, false, false).Waypoints;
            if (path == null || path.Count < 2) { return false; }

            WorldCoordinate pathEnd = path[path.Count - 1].worldPos.worldCoord;
            float liveToEnd = TransformUtilities.WorldCoordDistanceMilesFloat(liveCoord, pathEnd);
            for (int i = 0; i < path.Count - 1; i++)
            {
                if (TransformUtilities.WorldCoordDistanceMilesFloat(path[i].worldPos.worldCoord, pathEnd) < liveToEnd)
                {
                    return true;
                }
            }
            return false;
        }

        // Generate SID using position-based anchor and runway
        private void GenerateSIDFromPosition(Aircraft aircraft, WorldCoordinate depCoord)
        {
            string departureRunway = aircraft.FlightPlan.planDepartRunway;
            string departureAirportIcao = aircraft.FlightPlan.planDepartureIcao;

            string exitName = "";
            Sid departureSid = null;
            // The starting distance is large, so the nearest exit wins. An exit farther than
            // 999999 is never chosen.
            double distanceToAltClimb = 999999;

            Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(departureAirportIcao);
            if (departureAirport == null || departureAirport.sids == null || departureAirport.sids.Count == 0)
            {
                return;
            }

            // Only SIDs with a runway transition for the departure runway are candidates at first.
            List<Sid> candidateSids = departureAirport.sids.FindAll(aSid => aSid.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == departureRunway));

            if (candidateSids.Count > 0)
            {
                // Find closest candidate SID to position
                foreach (Sid selectedDepartureSid in candidateSids)
                {
                    // Distance to the last fix of each enroute transition
                    foreach (EnrouteTransition selectedEnrouteTransition in selectedDepartureSid.enrouteTransitions)
                    {
                        // For each candidate, both the enroute transition ends and the runway
                        // transition ends are compared with the anchor. An enroute match stores
                        // the transition name as the exit; a runway-transition match stores its
                        // final fix.
                        if (selectedEnrouteTransition.legs.Count == 0) { continue; }
                        WorldCoordinate enroutePosition = new WorldCoordinate(selectedEnrouteTransition.legs.Last().fixLatitude, selectedEnrouteTransition.legs.Last().fixLongitude);
                        double distanceToEnroute = TransformUtilities.WorldCoordDistanceMiles(depCoord, enroutePosition);
                        if (distanceToEnroute < distanceToAltClimb)
                        {
                            distanceToAltClimb = distanceToEnroute;
                            departureSid = selectedDepartureSid;
                            exitName = selectedEnrouteTransition.name;
                        }
                    }

                    // Check runway transitions too (handles SIDs without enroute transitions)
                    foreach (RunwayTransition selectedRunwayTransition in selectedDepartureSid.runwayTransitions)
                    {
                        if (selectedRunwayTransition.legs.Count == 0) { continue; }
                        WorldCoordinate runwayPosition = new WorldCoordinate(selectedRunwayTransition.legs.Last().fixLatitude, selectedRunwayTransition.legs.Last().fixLongitude);
                        double distanceToRunway = TransformUtilities.WorldCoordDistanceMiles(depCoord, runwayPosition);
                        if (distanceToRunway < distanceToAltClimb)
                        {
                            distanceToAltClimb = distanceToRunway;
                            departureSid = selectedDepartureSid;
                            exitName = selectedRunwayTransition.legs.Last().fixICAO;
                        }
                    }
                }
            }
            else
            {
                // Runway transition doesn't exist, find closest SIDs without a Runway Transition
                List<Sid> sidWithoutRunwayTransistion = departureAirport.sids.FindAll(aSid => aSid.numberRunwayTransitions == 0);
                // With no SID serving the runway, SIDs without runway transitions are ranked by
                // their enroute transition ends.
                foreach (Sid selectedDepartureSid in sidWithoutRunwayTransistion)
                {
                    foreach (EnrouteTransition selectedEnrouteTransition in selectedDepartureSid.enrouteTransitions)
                    {
                        if (selectedEnrouteTransition.legs.Count == 0) { continue; }
                        WorldCoordinate enroutePosition = new WorldCoordinate(selectedEnrouteTransition.legs.Last().fixLatitude, selectedEnrouteTransition.legs.Last().fixLongitude);
                        double distanceToEnroute = TransformUtilities.WorldCoordDistanceMiles(depCoord, enroutePosition);
                        if (distanceToEnroute < distanceToAltClimb)
                        {
                            distanceToAltClimb = distanceToEnroute;
                            departureSid = selectedDepartureSid;
                            exitName = selectedEnrouteTransition.name;
                        }
                    }
                }
            }

            if (departureSid == null)
            {
                // Last resort: a SID with a runway transition for the runway that contains a leg
                // whose fix name equals the runway identifier. In that case the exit name stays
                // empty.
                departureSid = departureAirport.sids.Find(aSid => aSid.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == departureRunway && aRunwayTransistion.legs.Exists(anApproachLeg => anApproachLeg.fixICAO == departureRunway)));
            }

            if (departureSid == null)
            {
                return;
            }

            aircraft.FlightPlan.plannedSid = departureSid.name;
            // A SID with an empty name does not count as a SID, and no SID is generated.
            aircraft.FlightPlan.planHasSid = departureSid.name != "";
            aircraft.FlightPlan.plannedSidX = exitName;
            if (aircraft.FlightPlan.planHasSid)
            {
                ProcedureDataExtractor.GenerateSidBasedOnFlightPlan(aircraft.FlightPlan, commonData, aircraft.AircraftPerformanceData, false);
            }
        }

        private bool DestRunwayResolvable(Aircraft aircraft)
        {
            // An empty destination runway counts as resolvable, since there is nothing to check.
            if (string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway)) { return true; }
            Airport destAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDestinationIcao);
            return destAirport != null &&
                destAirport.runways != null &&
                destAirport.runways.Exists(aRunway => aRunway.runwayIdentifier == aircraft.FlightPlan.planDestRunway);
        }

        // Re-picks the STAR from the aircraft's current position and the
        // destination runway already on the plan. Returns whether a STAR is set.
        public bool ReselectStarFromLivePosition(Aircraft aircraft)
        {
            if (aircraft?.FlightPlan == null) { return false; }
            if (string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway)) { return false; }

            // The STAR names before and after are compared only to decide whether to log. The
            // return value reflects whether any STAR is set afterwards.
            string priorStar = aircraft.FlightPlan.planHasStar ? aircraft.FlightPlan.plannedStar : "(none)";

            // The aircraft's current position replaces the route end as the anchor, and the
            // route-end matching is skipped.
            GenerateSTARFromPosition(aircraft, aircraft.WorldPosition.worldCoord, preferPositionOverRoute: true);

            string newStar = aircraft.FlightPlan.planHasStar ? aircraft.FlightPlan.plannedStar : "(none)";
            if (newStar != priorStar)
            {
                EventLogger.Log($"[LiveFollow] {aircraft.FlightPlan.planCallsign} STAR re-selected from live position | {priorStar} -> {newStar} | rwy={aircraft.FlightPlan.planDestRunway} | dest={aircraft.FlightPlan.planDestinationIcao}", true);
            }
            return newStar != "(none)";
        }

        // Generate STAR using position-based anchor and runway
        private void GenerateSTARFromPosition(Aircraft aircraft, WorldCoordinate arrCoord, bool preferPositionOverRoute = false)
        {
            string destinationRunway = aircraft.FlightPlan.planDestRunway;
            string destinationAirportIcao = aircraft.FlightPlan.planDestinationIcao;

            Airport destinationAirport = commonData.AirportData.ReturnAirportByIcao(destinationAirportIcao);
            if (destinationAirport == null || destinationAirport.runways == null) { return; }

            // A runway missing from the airport's list ends generation without changing the plan.
            RunwayDetails runwayToLandAt = destinationAirport.runways.Find(aRunway => aRunway.runwayIdentifier == destinationRunway);
            if (runwayToLandAt == null) { return; }

            string exitName = "";
            Star arrivalStar = null;
            double distanceToDownAlt = double.MaxValue;

            Waypoint lastRouteWaypoint = aircraft.FlightPlan.route.ReturnLastWaypointInPath();
            // Route-end matching, tried first unless position is preferred: by enroute transition
            // name, then by the first leg of an enroute transition, then by an IF or IAF approach
            // leg at the route end fix. Each level runs only if the previous one found nothing.
            if (!preferPositionOverRoute && lastRouteWaypoint != Waypoint.invalidWaypoint)
            {
                string routeEndFix = lastRouteWaypoint.nameId;
                // A STAR can feed the runway via runway transitions or straight
                // through its approach legs.
                System.Func<Star, bool> usableForRunway = (aStar) =>
                {
                    // A STAR with runway transitions must serve the destination runway; one
                    // without them qualifies only through its approach legs.
                    if (aStar.runwayTransitions.Count > 0)
                        return aStar.runwayTransitions.Exists(aRwy => aRwy.runwayIdentifier == destinationRunway);
                    return aStar.numberApproachLegs > 0;
                };
                // Match by enroute transition name first.
                List<Star> possibleArrivalStar = destinationAirport.stars.FindAll(aStar =>
                    usableForRunway(aStar) &&
                    aStar.enrouteTransitions.Exists(aEnr => aEnr.name == routeEndFix));
                // Fall back to the enroute entry-leg match.
                if (possibleArrivalStar.Count == 0)
                    possibleArrivalStar = destinationAirport.stars.FindAll(aStar =>
                        usableForRunway(aStar) &&
                        aStar.enrouteTransitions.Exists(aEnr => aEnr.legs.Count > 0 && aEnr.legs.First().fixICAO == routeEndFix));
                // Final fallback: STARs whose approach legs start (IF/IAF) at the route end fix.
                if (possibleArrivalStar.Count == 0)
                {
                    possibleArrivalStar = destinationAirport.stars.FindAll(aStar =>
                        usableForRunway(aStar) &&
                        aStar.numberApproachLegs > 0 &&
                        aStar.approachLegs.Exists(aLeg => aLeg.fixICAO == routeEndFix && (aLeg.legType == "IF" || aLeg.legType == "IAF")));
                }
                // A single match is taken directly, with the route end fix as the transition name.
                if (possibleArrivalStar.Count == 1)
                {
                    arrivalStar = possibleArrivalStar[0];
                    exitName = routeEndFix;
                }
                else if (possibleArrivalStar.Count > 1)
                {
                    // Several STARs share the route end fix: rank them by the
                    // alignment of their final fix with the runway, with a bonus
                    // when the final fix lies on the same side of the airport as
                    // the runway threshold.
                    Vector3 runwayThresholdPos = TransformUtilities.TransformCoord(
                        runwayToLandAt.ReturnLandCoord(), commonData.PlayerData);
                    Vector3 runwayCenterPos = TransformUtilities.TransformCoord(
                        runwayToLandAt.ReturnCenterCoord(), commonData.PlayerData);
                    // The direction from runway centre to threshold, flattened to the horizontal
                    // plane. Forward is used when the threshold and centre coincide.
                    Vector3 approachExtended = runwayThresholdPos - runwayCenterPos;
                    approachExtended.y = 0f;
                    if (approachExtended.sqrMagnitude < 0.0001f) { approachExtended = Vector3.forward; }
                    else { approachExtended.Normalize(); }

                    // The centroid is the mean of every runway's landing coordinate in scene
                    // space.
                    Vector3 airportCentroid = Vector3.zero;
                    int runwayCount = 0;
                    foreach (RunwayDetails aRunway in destinationAirport.runways)
                    {
                        airportCentroid += TransformUtilities.TransformCoord(aRunway.ReturnLandCoord(), commonData.PlayerData);
                        runwayCount++;
                    }
                    if (runwayCount > 0)
                    {
                        airportCentroid /= runwayCount;
                    }

                    // sideNormal points to one side of the approach direction. thresholdSide is
                    // the threshold's signed offset from the centroid along it, and the side bonus
                    // applies only when that offset is more than 30 in scene units.
                    Vector3 sideNormal = Vector3.Cross(Vector3.up, approachExtended).normalized;
                    float thresholdSide = Vector3.Dot(runwayThresholdPos - airportCentroid, sideNormal);
                    bool sideActive = Mathf.Abs(thresholdSide) > 30f;
                    float bestScore = float.NegativeInfinity;
                    foreach (Star aStar in possibleArrivalStar)
                    {
                        Vector3 leadPos;
                        if (aStar.numberApproachLegs > 0)
                        {
                            ApproachLeg finalLeg = aStar.approachLegs.Last();
                            leadPos = TransformUtilities.TransformCoord(
                                new WorldCoordinate(finalLeg.fixLatitude, finalLeg.fixLongitude),
                                commonData.PlayerData);
                        }
                        else
                        {
                            RunwayTransition finalRunwayTransition = aStar.runwayTransitions.Find(
                                t => t.runwayIdentifier == destinationRunway && t.legs.Count > 0);
                            if (finalRunwayTransition == null) { continue; }
                            ApproachLeg finalLeg = finalRunwayTransition.legs.Last();
                            leadPos = TransformUtilities.TransformCoord(
                                new WorldCoordinate(finalLeg.fixLatitude, finalLeg.fixLongitude),
                                commonData.PlayerData);
                        }
                        float alignment = ProcedureDataExtractor.RunwayAlignmentScore(
                            runwayThresholdPos, approachExtended, leadPos);
                        // A negative-infinity alignment excludes that STAR from ranking.
                        if (alignment == float.NegativeInfinity) { continue; }
                        float score = alignment;
                        // A STAR whose final fix lies on the same side of the centroid as the
                        // threshold gains 10 over its alignment score.
                        if (sideActive
                            && Mathf.Sign(Vector3.Dot(leadPos - airportCentroid, sideNormal)) == Mathf.Sign(thresholdSide))
                        {
                            score += 10f;
                        }
                        if (score > bestScore)
                        {
                            bestScore = score;
                            arrivalStar = aStar;
                        }
                    }
                    // If no candidate could be scored, the first match is used. Either way the
                    // transition name is the route end fix.
                    if (arrivalStar == null) { arrivalStar = possibleArrivalStar[0]; }
                    exitName = routeEndFix;
                }
            }

            if (!preferPositionOverRoute && arrivalStar == null && lastRouteWaypoint != Waypoint.invalidWaypoint)
            {
                // An approach transition named after the route's last fix reaches the runway
                // without a STAR. Generation stops and planHasStar keeps its previous value.
                Approach routeApproach = destinationAirport.approaches.Find(aApproach => aApproach.runwayIdentifier == destinationRunway && aApproach.approachTransitions.Exists(anApproachTrans => anApproachTrans.name == lastRouteWaypoint.nameId));
                if (routeApproach != null)
                {
                    return;
                }
            }

            if (arrivalStar == null)
            {
                // Position-based selection: only STARs with a runway transition for the
                // destination runway are considered first.
                List<Star> validArrivalStars = destinationAirport.stars.FindAll(aStar => aStar.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == destinationRunway));
                if (validArrivalStars.Count > 0)
                {
                    List<Star> possibleArrivalStar = new List<Star>();

                    // First do the distances to all ENROUTE routes
                    foreach (Star validArrivalStar in validArrivalStars)
                    {
                        foreach (EnrouteTransition selectedEnrouteTransition in validArrivalStar.enrouteTransitions)
                        {
                            if (selectedEnrouteTransition.legs.Count == 0) { continue; }
                            WorldCoordinate enroutePosition = new WorldCoordinate(selectedEnrouteTransition.legs.First().fixLatitude, selectedEnrouteTransition.legs.First().fixLongitude);
                            double distanceToEnroute = TransformUtilities.WorldCoordDistanceMiles(arrCoord, enroutePosition);
                            // Enroute transitions are ranked by the distance from the anchor to
                            // their first fix. Ties are accepted with <=, so STARs sharing the
                            // nearest entry accumulate as candidates. A new entry name clears the
                            // candidates.
                            if (distanceToEnroute <= distanceToDownAlt)
                            {
                                distanceToDownAlt = distanceToEnroute;
                                if (exitName != selectedEnrouteTransition.name)
                                {
                                    exitName = selectedEnrouteTransition.name;
                                    possibleArrivalStar.Clear(); // Entry point changed, restart candidates
                                }
                                possibleArrivalStar.Add(validArrivalStar);
                            }
                        }

                        // Check runway transitions too (handles STARs without enroute transitions)
                        foreach (RunwayTransition selectedRunwayTransition in validArrivalStar.runwayTransitions)
                        {
                            if (selectedRunwayTransition.legs.Count == 0) { continue; }
                            if (selectedRunwayTransition.runwayIdentifier != destinationRunway) { continue; }
                            var firstLeg = selectedRunwayTransition.legs.First();
                            WorldCoordinate runwayPosition = new WorldCoordinate(firstLeg.fixLatitude, firstLeg.fixLongitude);
                            double distanceToRunway = TransformUtilities.WorldCoordDistanceMiles(arrCoord, runwayPosition);
                            string rwLegName = selectedRunwayTransition.legs.First().fixICAO;

                            // Runway transitions enter the candidates when their first fix is the
                            // current entry or is closer. Both kinds compete on the same running
                            // distance.
                            if (rwLegName == exitName || distanceToRunway < distanceToDownAlt)
                            {
                                distanceToDownAlt = distanceToRunway;
                                if (exitName != rwLegName)
                                {
                                    exitName = rwLegName;
                                    possibleArrivalStar.Clear();
                                }
                                possibleArrivalStar.Add(validArrivalStar);
                            }
                        }
                    }

                    distanceToDownAlt = double.MaxValue;

                    // Among the candidates, pick the STAR whose final fix is best
                    // aligned with the runway.
                    float maxApproachAlignment = float.NegativeInfinity;
                    Vector3 runwayThresholdPos = TransformUtilities.TransformCoord(
                        runwayToLandAt.ReturnLandCoord(), commonData.PlayerData);
                    Vector3 runwayCenterPos = TransformUtilities.TransformCoord(
                        runwayToLandAt.ReturnCenterCoord(), commonData.PlayerData);
                    Vector3 approachDir = runwayThresholdPos - runwayCenterPos;
                    approachDir.y = 0f;
                    if (approachDir.sqrMagnitude < 0.0001f) { approachDir = Vector3.forward; }
                    else { approachDir.Normalize(); }

                    // Candidates are ranked by how well their final fix (last approach leg, or
                    // last leg of the matching runway transition) aligns with the runway.
                    foreach (Star aStar in possibleArrivalStar)
                    {
                        if (aStar.numberApproachLegs > 0)
                        {
                            ApproachLeg finalLeg = aStar.approachLegs.Last();
                            Vector3 leadPos = TransformUtilities.TransformCoord(
                                new WorldCoordinate(finalLeg.fixLatitude, finalLeg.fixLongitude),
                                commonData.PlayerData);
                            float score = ProcedureDataExtractor.RunwayAlignmentScore(
                                runwayThresholdPos, approachDir, leadPos);
                            if (score > maxApproachAlignment)
                            {
                                maxApproachAlignment = score;
                                arrivalStar = aStar;
                            }
                        }
                        else
                        {
                            foreach (RunwayTransition aTransition in aStar.runwayTransitions)
                            {
                                if (aTransition.legs.Count == 0 || aTransition.runwayIdentifier != destinationRunway) { continue; }
                                ApproachLeg finalLeg = aTransition.legs.Last();
                                Vector3 leadPos = TransformUtilities.TransformCoord(
                                    new WorldCoordinate(finalLeg.fixLatitude, finalLeg.fixLongitude),
                                    commonData.PlayerData);
                                float score = ProcedureDataExtractor.RunwayAlignmentScore(
                                    runwayThresholdPos, approachDir, leadPos);
                                if (score > maxApproachAlignment)
                                {
                                    maxApproachAlignment = score;
                                    arrivalStar = aStar;
                                }
                            }
                        }
                    }

                    // No alignment score: take the candidate whose final fix is
                    // nearest to the runway threshold.
                    if (arrivalStar == null && possibleArrivalStar.Count > 0)
                    {
                        // Used only when no candidate could be scored: the candidate whose final
                        // fix is nearest the landing threshold.
                        double nearestToThreshold = double.MaxValue;
                        foreach (Star aStar in possibleArrivalStar)
                        {
                            if (aStar.numberApproachLegs > 0)
                            {
                                ApproachLeg finalLeg = aStar.approachLegs.Last();
                                WorldCoordinate finalCoord = new WorldCoordinate(finalLeg.fixLatitude, finalLeg.fixLongitude);
                                double distance = TransformUtilities.WorldCoordDistanceMiles(runwayToLandAt.ReturnLandCoord(), finalCoord);
                                if (distance < nearestToThreshold)
                                {
                                    nearestToThreshold = distance;
                                    arrivalStar = aStar;
                                }
                            }
                            else
                            {
                                foreach (RunwayTransition aTransition in aStar.runwayTransitions)
                                {
                                    if (aTransition.legs.Count == 0 || aTransition.runwayIdentifier != destinationRunway) { continue; }
                                    ApproachLeg finalLeg = aTransition.legs.Last();
                                    WorldCoordinate finalCoord = new WorldCoordinate(finalLeg.fixLatitude, finalLeg.fixLongitude);
                                    double distance = TransformUtilities.WorldCoordDistanceMiles(runwayToLandAt.ReturnLandCoord(), finalCoord);
                                    if (distance < nearestToThreshold)
                                    {
                                        nearestToThreshold = distance;
                                        arrivalStar = aStar;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // No STAR has a transition for this runway: use STARs without runway transitions
                    List<Star> starsWithoutRunwayTransition = destinationAirport.stars.FindAll(aStar => aStar.numberRunwayTransitions == 0);
                    float bestBearingScore = float.NegativeInfinity;
                    // STARs with enroute transitions compete by the distance from the anchor to
                    // the first fix of their transitions. The others compete only by bearing
                    // score; the two groups do not compare against each other.
                    foreach (Star aStar in starsWithoutRunwayTransition)
                    {
                        if (aStar.enrouteTransitions.Count > 0)
                        {
                            foreach (EnrouteTransition selectedEnrouteTransition in aStar.enrouteTransitions)
                            {
                                if (selectedEnrouteTransition.legs.Count == 0) { continue; }
                                WorldCoordinate enroutePosition = new WorldCoordinate(selectedEnrouteTransition.legs.First().fixLatitude, selectedEnrouteTransition.legs.First().fixLongitude);
                                double distanceToEnroute = TransformUtilities.WorldCoordDistanceMiles(arrCoord, enroutePosition);
                                if (distanceToEnroute < distanceToDownAlt)
                                {
                                    distanceToDownAlt = distanceToEnroute;
                                    arrivalStar = aStar;
                                    exitName = selectedEnrouteTransition.name;
                                }
                            }
                            continue;
                        }

                        // No enroute transitions: prefer the STAR whose first leg lies
                        // in the same direction from the airport as the arrival position.
                        if (aStar.approachLegs.Count == 0) { continue; }
                        ApproachLeg firstApproachLeg = aStar.approachLegs.First();
                        WorldCoordinate firstLegCoord = new WorldCoordinate(firstApproachLeg.fixLatitude, firstApproachLeg.fixLongitude);
                        float bearingToArrival = TransformUtilities.WorldCoordBearingBetween(destinationAirport.WorldCoord, arrCoord);
                        float bearingToLeg = TransformUtilities.WorldCoordBearingBetween(destinationAirport.WorldCoord, firstLegCoord);
                        // The score is the negated angle between the airport-to-anchor and
                        // airport-to-first-leg bearings. Example: bearings 010 and 350 differ by
                        // 20, giving -20, which beats a 45 degree difference.
                        float bearingScore = -Mathf.Abs(Mathf.DeltaAngle(bearingToArrival, bearingToLeg));
                        if (bearingScore > bestBearingScore)
                        {
                            bestBearingScore = bearingScore;
                            arrivalStar = aStar;
                            exitName = firstApproachLeg.fixICAO;
                        }
                    }

                    // Several STARs share the chosen transition: take the one ending nearest to the runway start.
                    List<Star> matchingStars = starsWithoutRunwayTransition.FindAll(aStar => aStar.enrouteTransitions.Exists(aEnroute => aEnroute.name == exitName));
                    // Several STARs sharing the chosen transition name: the one whose transition
                    // ends nearest the runway start wins.
                    if (matchingStars.Count > 1)
                    {
                        RunwayDetails landingRunway = destinationAirport.runways.Find(aRunway => aRunway.runwayIdentifier == destinationRunway);
                        WorldCoordinate runwayStart = new WorldCoordinate(landingRunway.latitudeStart, landingRunway.longitudeStart);
                        double closestToRunway = double.MaxValue;
                        foreach (Star aStar in matchingStars)
                        {
                            EnrouteTransition matchingTransition = aStar.enrouteTransitions.Find(aEnroute => aEnroute.name == exitName);
                            WorldCoordinate transitionEnd = new WorldCoordinate(matchingTransition.legs.Last().fixLatitude, matchingTransition.legs.Last().fixLongitude);
                            double distanceToRunway = TransformUtilities.WorldCoordDistanceMiles(runwayStart, transitionEnd);
                            if (distanceToRunway < closestToRunway)
                            {
                                closestToRunway = distanceToRunway;
                                arrivalStar = aStar;
                                exitName = matchingTransition.name;
                            }
                        }
                    }
                }

                if (arrivalStar == null)
                {
                    // Final fallback: a STAR whose runway transition for this runway has a leg
                    // named after the runway itself.
                    arrivalStar = destinationAirport.stars.Find(aStar => aStar.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == destinationRunway && aRunwayTransistion.legs.Exists(anApproachLeg => anApproachLeg.fixICAO == destinationRunway)));
                }
            }

            if (arrivalStar == null)
            {
                // With no STAR the aircraft is vectored. A log is written only for active arrival
                // runways, throttled under a key per airport and runway.
                if (runwayToLandAt.isActiveArrival)
                {
                    EventLogger.LogThrottled("nostar_" + destinationAirportIcao + "_" + destinationRunway,
                        $"[Procedures] No STAR available | airport={destinationAirportIcao} | runway={destinationRunway} | callsign={aircraft.FlightPlan.planCallsign} | aircraft will be vectored", 300, false);
                }
                return;
            }

            // The route already ends at the STAR's final fix: keep it.
            if (arrivalStar.approachLegs.Count > 0
                && lastRouteWaypoint != Waypoint.invalidWaypoint
                && arrivalStar.approachLegs.LastOrDefault().fixICAO == lastRouteWaypoint.nameId)
            {
                // A route that already ends at the STAR's final fix needs no STAR, so the plan is
                // left unchanged.
                return;
            }
            if (arrivalStar.approachLegs.Count == 0
                && arrivalStar.runwayTransitions.Count > 0
                && lastRouteWaypoint != Waypoint.invalidWaypoint
                && arrivalStar.runwayTransitions.Exists(aTransition =>
                    aTransition.runwayIdentifier == destinationRunway
                    && aTransition.legs.Count > 0
                    && aTransition.legs.LastOrDefault().fixICAO == lastRouteWaypoint.nameId))
            {
                // The same check for a STAR without approach legs, using the last leg of its
                // runway transition for this runway.
                return;
            }

            aircraft.FlightPlan.plannedStar = arrivalStar.name;
            // An empty STAR name counts as no STAR, and no STAR is generated.
            aircraft.FlightPlan.planHasStar = arrivalStar.name != "";
            aircraft.FlightPlan.plannedStarX = exitName;
            if (aircraft.FlightPlan.planHasStar)
            {
                ProcedureDataExtractor.GenerateStarBasedOnFlightPlan(aircraft.FlightPlan, commonData, false);
            }
        }

        // Resolve the route idents to positions. For each ident, pick the
        // candidate that keeps the total path previous → candidate → destination
        // shortest.
        private struct ResolvedRouteFix
        {
            /// <summary>
            /// One resolved route ident with its chosen position, in route order.
            /// </summary>
            public string ident;
            public double lat;
            public double lon;
        }

        /// <summary>
        /// Splits the route on spaces. Idents are quoted for an IN clause, with single quotes
        /// doubled. Candidates are gathered from the waypoint and VOR tables; an ident in neither
        /// is parsed as an ARINC 424 lat/lon if valid and skipped otherwise. The chosen position of
        /// each resolved fix becomes the previous point for the next ident.
        /// </summary>
        private System.Collections.Generic.List<ResolvedRouteFix> ResolveRouteWaypointsSequential(string route, double depLat, double depLon, double destLat, double destLon)
        {
            var resolved = new System.Collections.Generic.List<ResolvedRouteFix>();
            if (string.IsNullOrWhiteSpace(route)) { return resolved; }
            string[] raw = route.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (raw.Length == 0) { return resolved; }

            string inClause = string.Join(",", raw.Select(i => "'" + i.Replace("'", "''") + "'"));
            var candidates = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<WorldCoordinate>>();
            if (!string.IsNullOrEmpty(inClause))
            {
                using (var db = new DatabaseConnection())
                {
                    db.ExecuteQuery($"SELECT ident, laty, lonx FROM waypoint WHERE ident IN ({inClause})", r =>
                    {
                        string id = r[0].ToString();
                        double lat = System.Convert.ToDouble(r[1]);
                        double lon = System.Convert.ToDouble(r[2]);
                        // An ident can have several positions. All of them are kept in query
                        // order, waypoints before VORs.
                        if (!candidates.TryGetValue(id, out var list)) { list = new System.Collections.Generic.List<WorldCoordinate>(); candidates[id] = list; }
                        list.Add(new WorldCoordinate(lat, lon));
                    });
                    db.ExecuteQuery($"SELECT ident, laty, lonx FROM vor WHERE ident IN ({inClause})", r =>
                    {
                        string id = r[0].ToString();
                        double lat = System.Convert.ToDouble(r[1]);
                        double lon = System.Convert.ToDouble(r[2]);
                        if (!candidates.TryGetValue(id, out var list)) { list = new System.Collections.Generic.List<WorldCoordinate>(); candidates[id] = list; }
                        list.Add(new WorldCoordinate(lat, lon));
                    });
                }
            }

            var destCoord = new WorldCoordinate(destLat, destLon);
            var previous = new WorldCoordinate(depLat, depLon);
            // A destination of zero latitude and longitude counts as absent. Candidates are then
            // scored only by distance from the previous point, and the detour check is skipped.
            bool haveDest = destLat != 0.0 || destLon != 0.0;

            foreach (string ident in raw)
            {
                if (!candidates.TryGetValue(ident, out var list) || list.Count == 0)
                {
                    if (PositionUtilities.IsValidArinc424LatLon(ident))
                    {
                        list = new System.Collections.Generic.List<WorldCoordinate> { PositionUtilities.ParseAIRNC424toWorldcoord(ident) };
                    }
                    else
                    {
                        continue;
                    }
                }
                // Example with destination known: candidate A is 50 from the previous point and
                // 400 from the destination (score 450); B is 300 and 100 (score 400), so B is
                // chosen.
                WorldCoordinate selected = list[0];
                double bestScore = double.MaxValue;
                foreach (var c in list)
                {
                    // Total path distance: previous → candidate → destination.
                    double score = haveDest
                        ? TransformUtilities.WorldCoordDistanceMiles(previous, c) + TransformUtilities.WorldCoordDistanceMiles(c, destCoord)
                        : TransformUtilities.WorldCoordDistanceMiles(previous, c);
                    if (score < bestScore)
                    {
                        bestScore = score;
                        selected = c;
                    }
                }

                // Skip a fix whose detour exceeds the allowed ratio of the
                // straight line from the previous fix to the destination.
                if (haveDest)
                {
                    double straightLine = TransformUtilities.WorldCoordDistanceMiles(previous, destCoord);
                    // Continuing the example: a straight line of 200 gives 400/200 = 2.0, not
                    // above the limit, so B is kept. A skipped fix leaves the previous point
                    // unchanged for the next ident.
                    if (straightLine > 1.0 && bestScore / straightLine > kMaxRouteDetourRatio)
                    {
                        continue;
                    }
                }

                resolved.Add(new ResolvedRouteFix { ident = ident, lat = selected.latitude, lon = selected.longitude });
                previous = selected;
            }
            return resolved;
        }

        /// <summary>
        /// Wraps the resolved fixes as raw route waypoints. Coordinates are formatted with
        /// double.ToString, which uses the current culture. Altitude is "0" and the SID/STAR flag
        /// is false.
        /// </summary>
        public List<RouteRawWaypoint> GetWaypointsForRoute(string route, double depLat, double depLon, double destLat, double destLon)
        {
            System.Collections.Generic.List<ResolvedRouteFix> resolved = ResolveRouteWaypointsSequential(route, depLat, depLon, destLat, destLon);
            var waypoints = new List<RouteRawWaypoint>(resolved.Count);
            foreach (var r in resolved)
            {
                waypoints.Add(new RouteRawWaypoint
                {
                    fixId = r.ident,
                    fixName = r.ident,
                    fixType = "",
                    lat = r.lat.ToString(),
                    lon = r.lon.ToString(),
                    planAltitude = "0",
                    isSidStar = false
                });
            }
            return waypoints;
        }

        /// <summary>
        /// Same resolution as GetWaypointsForRoute, returning coordinates only.
        /// </summary>
        public List<WorldCoordinate> GetWorldCoordsForRoute(string route, double depLat, double depLon, double destLat, double destLon)
        {
            System.Collections.Generic.List<ResolvedRouteFix> resolved = ResolveRouteWaypointsSequential(route, depLat, depLon, destLat, destLon);
            var coords = new List<WorldCoordinate>(resolved.Count);
            foreach (var r in resolved)
            {
                coords.Add(new WorldCoordinate(r.lat, r.lon));
            }
            return coords;
        }


        /// <summary>
        /// Builds the holder hierarchy and the spline pool. Every injection path parents objects
        /// under these holders or passes the pool on.
        /// </summary>
        private void Start()
        {
            trafficHolderBase = new GameObject("AITraffic").transform;
            trafficHolderActive = new GameObject("ActiveTraffic").transform;
            trafficSplineHolder = new GameObject("Splines").transform;
            trafficTugHolder = new GameObject("Tugs").transform;
            trafficHolderActive.SetParent(trafficHolderBase);
            trafficSplineHolder.SetParent(trafficHolderBase);
            trafficTugHolder.SetParent(trafficHolderBase);

            splineContainerPool = new SplineContainerPool(trafficSplineHolder, commonData);
        }

        private void OnEnable()
        {
            // Subscribing in OnEnable and unsubscribing in OnDisable keeps the handler attached
            // only while the component is enabled.
            onAirportUnloading.OnEvent += RemoveAircraftForAirport;
        }
        private void OnDisable()
        {
            onAirportUnloading.OnEvent -= RemoveAircraftForAirport;
        }

        private void OnDestroy()
        {
            // The null check covers destruction before Start ever ran.
            splineContainerPool?.ClearAll();
        }


        public void StartMapServerUpdater()
        {
            trafficMapHandler.StartMapServerUpdater();
        }

        private void AddActiveAircraft(Aircraft aircraft)
        {
            activeAircraft.Add(aircraft);
            activeAircraftRuntimeSet.Add(aircraft);
            // Only a non-empty live id is indexed, and a later aircraft with the same id replaces
            // the earlier entry.
            string liveFlightId = aircraft.FlightPlan?.liveFlightId;
            if (!string.IsNullOrEmpty(liveFlightId))
            {
                activeByLiveFlightId[liveFlightId] = aircraft;
                // Seed the live fixes from the feed when both the feed and the
                // aircraft are airborne.
                if (Singleton<Navigraph.NavigraphTrafficFeed>.exists
                    && Singleton<Navigraph.NavigraphTrafficFeed>.main.ByFlightId
                        .TryGetValue(liveFlightId, out Navigraph.NavigraphRealTrafficAircraft wire)
                    && wire != null
                    && !wire.isOnGround
                    && !aircraft.AircraftData.IsOnGround)
                {
                    // The seed is built from the feed's current data for this flight, only when
                    // both the feed entry and the aircraft are airborne. It is pushed twice, so
                    // the live-fix history starts with two identical entries.
                    var seed = new LiveFix
                    {
                        coord = new WorldCoordinate(wire.latitude, wire.longitude),
                        altitudeFeet = wire.altitudeFeet,
                        headingDegrees = wire.headingDegrees,
                        groundSpeedKnots = wire.groundSpeedKnots,
                        verticalRateFpm = wire.verticalRateFpm,
                        receivedRealtime = Time.realtimeSinceStartup,
                    };
                    aircraft.AircraftData.PushLiveFix(seed);
                    aircraft.AircraftData.PushLiveFix(seed);
                }
            }
        }

        private void RemoveActiveAircraft(Aircraft aircraft)
        {
            activeAircraft.Remove(aircraft);
            activeAircraftRuntimeSet.Remove(aircraft);
            // The index entry is removed only if it still points to this aircraft, so another
            // aircraft that took over the same id stays indexed.
            string liveFlightId = aircraft.FlightPlan?.liveFlightId;
            if (!string.IsNullOrEmpty(liveFlightId)
                && activeByLiveFlightId.TryGetValue(liveFlightId, out Aircraft tracked)
                && ReferenceEquals(tracked, aircraft))
            {
                activeByLiveFlightId.Remove(liveFlightId);
            }
        }

        private void ClearActiveAircraft()
        {
            // The list, the runtime set and the index are cleared together so they stay
            // consistent.
            activeAircraft.Clear();
            activeAircraftRuntimeSet.Clear();
            activeByLiveFlightId.Clear();
        }

        // O(1) lookup of an active aircraft by its live flight id. Returns
        // false if no active aircraft has that id.
        public bool TryGetActiveAircraftByLiveFlightId(string liveFlightId, out Aircraft aircraft)
        {
            aircraft = null;
            if (string.IsNullOrEmpty(liveFlightId)) { return false; }
            if (!activeByLiveFlightId.TryGetValue(liveFlightId, out aircraft)) { return false; }
            // Unity's null check catches a destroyed aircraft that was never removed through
            // RemoveActiveAircraft. The stale entry is dropped on lookup.
            if (aircraft == null)
            {
                // Drop a stale entry for a destroyed aircraft.
                activeByLiveFlightId.Remove(liveFlightId);
                return false;
            }
            return true;
        }

        // Single choke point for mutating FlightPlan.liveFlightId post-spawn.
        // Keeps the secondary index consistent.
        public void SetLiveFlightId(Aircraft aircraft, string liveFlightId)
        {
            if (aircraft == null || aircraft.FlightPlan == null) { return; }
            string oldId = aircraft.FlightPlan.liveFlightId;
            // The old id is unindexed only if it points to this aircraft. The new id is indexed
            // only while the aircraft is active; otherwise AddActiveAircraft indexes it later. A
            // null id is stored as empty.
            if (!string.IsNullOrEmpty(oldId)
                && activeByLiveFlightId.TryGetValue(oldId, out Aircraft tracked)
                && ReferenceEquals(tracked, aircraft))
            {
                activeByLiveFlightId.Remove(oldId);
            }
            aircraft.FlightPlan.liveFlightId = liveFlightId ?? string.Empty;
            if (!string.IsNullOrEmpty(liveFlightId)
                && activeAircraft.Contains(aircraft))
            {
                activeByLiveFlightId[liveFlightId] = aircraft;
            }
        }

        public int CountActiveAircaftWithCallsign(string callsign)
        {
            int count = 0;
            foreach (Aircraft aircraft in activeAircraft)
            {
                // Exact, case-sensitive callsign match across all active aircraft, parked ones
                // included.
                if (aircraft.FlightPlan.planCallsign == callsign)
                {
                    count++;
                }
            }
            return count;
        }

        // Has an active aircraft that is no longer parked got this live flight
        // id or registration? Either match suffices.
        public bool HasActiveDepartedAircraftForLiveFlight(string normalizedRegistration, string liveFlightId)
        {
            // Parked aircraft are skipped, so only aircraft that have left the gate count. The
            // live id must match exactly; the registration matches ignoring case.
            bool hasReg = !string.IsNullOrEmpty(normalizedRegistration);
            bool hasLfi = !string.IsNullOrEmpty(liveFlightId);
            if (!hasReg && !hasLfi) { return false; }
            foreach (Aircraft aircraft in activeAircraft)
            {
                if (aircraft == null) { continue; }
                if (aircraft.FlightPlan == null) { continue; }
                if (aircraft.AILogicController == null) { continue; }
                if (aircraft.AILogicController.CurrentFlightState == FlightState.Parked) { continue; }
                if (hasLfi && aircraft.FlightPlan.liveFlightId == liveFlightId) { return true; }
                if (hasReg && string.Equals(aircraft.AircraftData.TailNumber, normalizedRegistration, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }

        // Fallback aircraft length by performance profile, used when the
        // type lookup returns no length.
        private static float ReturnFallbackLengthByProfile(string profile)
        {
            // Length by profile name. Any other profile, including null, gets 20.
            switch (profile)
            {
                case "light_prop":       return 8f;
                case "medium_prop":      return 12f;
                case "heavy_prop":       return 15f;
                case "light_turboprop":  return 14f;
                case "medium_turboprop": return 20f;
                case "heavy_turboprop":  return 30f;
                case "light_jet":        return 15f;
                case "medium_jet":       return 39f;
                case "heavy_jet":        return 63f;
                case "super_jet":        return 73f;
                default:                 return 20f;
            }
        }

        private void OnApplicationQuit()
        {
            // When ApplicationQuitGuard blocks the quit, the coroutines keep running. Otherwise
            // every coroutine on this component is stopped.
            if (ApplicationQuitGuard.QuitBlocked) { return; }
            StopAllCoroutines();
        }
    }
}
