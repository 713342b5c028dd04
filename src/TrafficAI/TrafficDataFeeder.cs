/*
 * Loads a week-long schedule of flights from a remote range service and turns it into AI traffic
 * around the player. Each load is cut into windows of seconds-into-the-week, split where a window
 * crosses the week boundary, then grouped by registration and reduced to the groups that touch the
 * player's airports or cross the player's route. Every 20 seconds (5 on the first cycle)
 * worker-thread scans pick one current leg per group and push it into a ground, arrival, enroute
 * or departure priority queue. Every 0.1 seconds the main thread takes at most one item from each
 * queue, as long as the density limit allows. The queues and their parallel id sets are shared
 * between threads under trafficQueueLock. Initialize must run first; update cycles stay idle until
 * a data load has finished and set isInitialized.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Navigraph;
using Newtonsoft.Json;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Networking;

#endregion

namespace TrafficAI
{
    public class TrafficDataFeeder : MonoBehaviour
    {
        /// <summary>
        /// Supplies the session id written into every range request body.
        /// </summary>
        [SerializeField] private SessionInformationAsset sessionAsset;
        [SerializeField] private CommonData commonData;
        [SerializeField] private AirportData airportData;

        /// <summary>
        /// Event channels wired in OnEnable: initialize runs Initialize, reset runs
        /// ResetTrafficNewFlight, depart pushes an aircraft id onto the departure queue, and
        /// turnaround gives a landed aircraft its next leg.
        /// </summary>
        [SerializeField] private VoidEvent onInitializeTrafficDataFeeder;
        [SerializeField] private VoidEvent onResetTraffic;
        [SerializeField] private StringEvent onDepartTrafficAircraft;
        [SerializeField] private TrafficTurnaroundEvent onTrafficTurnaround;

        [Space] [SerializeField] private AIAircraftManager aiAircraftManager;
        [SerializeField] private TrafficModelManager trafficModelManager;

        /// <summary>
        /// Read once in Initialize; later changes arrive through ToggleTrafficOnState, which resets
        /// all traffic on any change.
        /// </summary>
        [Space] [SerializeField] private BoolValue activeTrafficEnabledSetting;

        [SerializeField] private BoolValue liveTrafficEnabledSetting;

        /// <summary>
        /// Returned when no live feed singleton exists, so callers of LiveTrafficByFlightId never
        /// receive null and no dictionary is allocated per call.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, NavigraphRealTrafficAircraft> EmptyLiveTraffic
            = new Dictionary<string, NavigraphRealTrafficAircraft>();

        /// <summary>
        /// Exposes the live feed's flights keyed by flight id, or the shared empty map when the
        /// feed singleton has not been created.
        /// </summary>
        public IReadOnlyDictionary<string, NavigraphRealTrafficAircraft> LiveTrafficByFlightId
            => Singleton<NavigraphTrafficFeed>.exists
                   ? Singleton<NavigraphTrafficFeed>.main.ByFlightId
                   : EmptyLiveTraffic;

        /// <summary>
        /// When true, the schedule-driven arrival, enroute, runway-departure, mid-taxi and
        /// departure-promotion paths stand down, and the non-player time window is left out of
        /// range requests.
        /// </summary>
        private bool LiveTrafficActive =>
            Singleton<NavigraphTrafficFeed>.exists && Singleton<NavigraphTrafficFeed>.main.IsLiveTrafficActive;

        /// <summary>
        /// These four flags test the raw slider index, not the derived limit; index 0 maps to a
        /// limit of 0 in every allocation table, so both readings agree on "off".
        /// </summary>
        public bool IsParkedTrafficEnabled =>
            activeTrafficGroundDensitySetting != null && activeTrafficGroundDensitySetting.Value > 0;

        public bool IsDepartureTrafficEnabled =>
            activeTrafficDepartureDensitySetting != null && activeTrafficDepartureDensitySetting.Value > 0;

        public bool IsArrivalTrafficEnabled =>
            activeTrafficArrivalDensitySetting != null && activeTrafficArrivalDensitySetting.Value > 0;

        public bool IsEnrouteTrafficEnabled =>
            activeTrafficEnrouteDensitySetting != null && activeTrafficEnrouteDensitySetting.Value > 0;

        // VFR rotations are parked only and never spawn via the normal queue paths.
        public static bool IsStaticParkedOnly(TrafficFlightDB f)
        {
            return f != null && f.IsVFR;
        }

        /// <summary>
        /// Debug helper: re-runs matching setup with both sim flags false, matches the inspector
        /// debug fields, and writes the matched livery title, or "No Match", into liveryOutput.
        /// </summary>
        public void CheckModels()
        {
            trafficModelManager.MatchingInitialize(false, false, commonData);
            var matchedLivery = trafficModelManager.MatchLiveries(airlineop, aircrafttype, aircraftreg, iataFlightNumber,
                commonData.AirlineCodes.ReturnIsCargoByIcao(airlineop, aircraftreg), commonData);
            if (matchedLivery == null)
            {
                liveryOutput = "No Match";
                return;
            }

            liveryOutput = matchedLivery.title;
        }

        /// <summary>
        /// Logs one line per active AI aircraft with its ICAO callsign, type and traffic livery
        /// title.
        /// </summary>
        public void DisplayAllAircraftLiveries()
        {
            foreach (var anAircraft in aiAircraftManager.ActiveAircraft)
            {
                EventLogger.Log("[Traffic] " + anAircraft.AircraftData.CallsignIcao + " " + anAircraft.AircraftData.IcaoType + " : " + anAircraft.AircraftData.TrafficTitle, false);
            }
        }

        /// <summary>
        /// Answers from the four id sets instead of scanning the queues. An id counts as queued
        /// from its Enqueue until ProcessQueuesAsync dequeues it. The departure set holds aircraft
        /// external ids rather than flight callsigns.
        /// </summary>
        public bool IsLiveFlightQueued(string liveFlightId)
        {
            if (string.IsNullOrEmpty(liveFlightId))
                return false;

            return queuedEnrouteFlightIds.Contains(liveFlightId) || queuedArrivalFlightIds.Contains(liveFlightId) ||
                   queuedGroundFlightIds.Contains(liveFlightId) || queuedDepartureFlightIds.Contains(liveFlightId);
        }

        /// <summary>
        /// Slider indexes from 0 to 10; Initialize and the density-change handlers use them to
        /// index the allocation tables, so a value outside that range throws.
        /// </summary>
        [SerializeField] private IntValue activeTrafficGroundDensitySetting;
        [SerializeField] private IntValue activeTrafficDepartureDensitySetting;
        [SerializeField] private IntValue activeTrafficArrivalDensitySetting;
        [SerializeField] private IntValue activeTrafficEnrouteDensitySetting;

        /// <summary>
        /// Must be true before UpdateTrafficAsync does any work.
        /// </summary>
        [SerializeField] private BoolValue trafficReadyForSpawning;
        [SerializeField] private BoolValue IsSimconnectEnababled;

        /// <summary>
        /// Inputs and output used only by CheckModels.
        /// </summary>
        [Header("Traffic Model Mapping Debug")]
        [SerializeField] private string airlineop;
        [SerializeField] private string aircrafttype;
        [SerializeField] private string aircraftreg;
        [SerializeField] private string iataFlightNumber;
        [SerializeField] private string liveryOutput;

        /// <summary>
        /// Flat list of every loaded leg. A reload either replaces it or appends to it, and it is
        /// the source for grouping, ExcludeCallsign and CountScheduledMovements.
        /// </summary>
        private List<TrafficFlightDB> trafficFlights = new List<TrafficFlightDB>();
        /// <summary>
        /// One entry per normalised registration, each with its legs in time order. After every
        /// load it is replaced by the FilterCrossingPlans result. IgnoreFlightGroup on an entry
        /// marks the group as taken until it is released or rebuilt.
        /// </summary>
        private List<TrafficFlightByRegistration> trafficFlightByRegistrations = new List<TrafficFlightByRegistration>();
        private List<TrafficExclusion> trafficExclusions = new List<TrafficExclusion>();
        /// <summary>
        /// ICAO codes whose flights are dropped at load time. It is filled for the running sim
        /// version only and is never cleared, so repeated exclusion loads only add to it.
        /// </summary>
        private List<string> trafficExclusionsIcaos = new List<string>();

        /// <summary>
        /// The key is the wrapped number of seconds until the leg's relevant time (arrival time for
        /// landed aircraft, departure time otherwise), so the soonest events are injected first.
        /// </summary>
        private PriorityQueue<QueuedTrafficFlight, int> queuedTrafficFlightsGround =
            new PriorityQueue<QueuedTrafficFlight, int>();

        /// <summary>
        /// Holds aircraft external ids. Promotions in UpdateTrafficAsync use seconds-to-takeoff (0
        /// to 19) as the key, while AddToDepartureQueue uses the absolute week second, so promoted
        /// entries sort ahead of event-driven ones.
        /// </summary>
        private PriorityQueue<string, int> queuedTrafficFlightsDeparture = new PriorityQueue<string, int>();

        // Arrivals/enroute queues use float priority = distance (nm) to player.
        private PriorityQueue<QueuedTrafficFlight, float> queuedTrafficFlightsArrivals
            = new PriorityQueue<QueuedTrafficFlight, float>();

        private PriorityQueue<QueuedTrafficFlight, float> queuedTrafficFlightsEnroute
            = new PriorityQueue<QueuedTrafficFlight, float>();

        // Parallel flightId index for each queue, giving O(1) duplicate probes.
        // Always maintained alongside Enqueue / EnqueueLive* / Dequeue, cleared in ResetTraffic.
        private HashSet<string> queuedGroundFlightIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Every Enqueue and Dequeue on a queue updates the matching set under trafficQueueLock, so
        /// a queue and its set never disagree while the lock is held.
        /// </summary>
        private HashSet<string> queuedDepartureFlightIds = new HashSet<string>(StringComparer.Ordinal);
        private HashSet<string> queuedArrivalFlightIds = new HashSet<string>(StringComparer.Ordinal);
        private HashSet<string> queuedEnrouteFlightIds = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Reused by FilterCrossingPlans, which returns a copy. The list stored in
        /// trafficFlightByRegistrations is therefore never this buffer, which is cleared on the
        /// next call.
        /// </summary>
        private List<TrafficFlightByRegistration> crossingPlansBuffer = new List<TrafficFlightByRegistration>();

        /// <summary>
        /// Guards the four queues and four id sets. The Request* scans write them from thread-pool
        /// tasks, while ProcessQueuesAsync and UpdateTrafficAsync use them on the main thread.
        /// </summary>
        private readonly object trafficQueueLock = new object();

        /// <summary>
        /// Index is the density slider (0 to 10, 11 entries) and the value is the most aircraft
        /// allowed in that category. For example, ground slider 4 allows 30 parked or inserting
        /// aircraft, and slider 10 allows 200.
        /// </summary>
        private static readonly int[] queueAllocationPerDensityBlockGround =
            {0, 5, 10, 20, 30, 40, 55, 70, 85, 105, 200};

        private static readonly int[] queueAllocationPerDensityBlockDeparture =
            {0, 1, 2, 5, 7, 10, 14, 18, 22, 25, 30};

        private static readonly int[] queueAllocationPerDensityBlockArrival =
            {0, 1, 2, 5, 7, 10, 14, 18, 22, 25, 30};

        private static readonly int[] queueAllocationPerDensityBlockEnroute =
            {0, 5, 10, 20, 30, 40, 55, 70, 85, 105, 200};

        /// <summary>
        /// Interval between full traffic scans; while firstTrafficInjectionCycle is true, Update
        /// uses 5 seconds instead.
        /// </summary>
        private const float cycleTrafficUpdateSeconds = 20f;
        /// <summary>
        /// Queue drain interval. Each tick removes at most one item per queue, so a queue injects
        /// at most 10 aircraft per second.
        /// </summary>
        private const float cycleProcessQueueSeconds = 0.1f;

        /// <summary>
        /// Parked aircraft closer than this many seconds to departure are not docked to a jetway,
        /// and their re-verification is suppressed.
        /// </summary>
        private const int jetwayDockMinLeadSeconds = 120;

        /// <summary>
        /// Limits looked up from the allocation tables; a limit of 0 disables that category's scan
        /// and its drain.
        /// </summary>
        private int activeTrafficGroundDensityLimit = 0;
        private int activeTrafficDepartureDensityLimit = 0;
        private int activeTrafficArrivalDensityLimit = 0;
        private int activeTrafficEnrouteDensityLimit = 0;

        /// <summary>
        /// A leg whose scheduled departure is 1 to 960 seconds (16 minutes) in the past is injected
        /// as mid-taxi instead of parked or flying.
        /// </summary>
        private const int midTaxiInjectionWindowSeconds = 960;

        /// <summary>
        /// Stays true until the first UpdateTrafficAsync passes its gate. It drives the 5-second
        /// first cadence and IsInitialPopulation, and ResetTraffic sets it back to true.
        /// </summary>
        private bool firstTrafficInjectionCycle = true;
        private bool isTrafficActive = false;
        /// <summary>
        /// Week second at which the last load started; UpdateTrafficAsync reloads once more than
        /// 3600 wrapped seconds have passed since then, or when this is -1.
        /// </summary>
        private int lastTrafficDataLoad = -1;
        /// <summary>
        /// Upper bound, modulo a week, of the windows already requested for non-player and player
        /// traffic. -1 marks that nothing is loaded, which makes the next LoadTrafficData use the
        /// wide initial windows.
        /// </summary>
        private int secondsOfLoadedData = -1;
        private int secondsOfLoadedDataPlayer = -1;
        /// <summary>
        /// Ensures the load-failure error dialog is raised only once per component lifetime.
        /// </summary>
        private bool shownTrafficErrorMessage = false;

        /// <summary>
        /// Set after the first LoadTrafficData finishes, whether or not the fetch succeeded.
        /// isTrafficDataLoaded and isTrafficDataFailed are both cleared while a load is in flight.
        /// </summary>
        public bool isInitialized { get; private set; } = false;
        public bool isTrafficDataLoaded { get; private set; } = false;
        public bool isTrafficDataFailed { get; private set; } = false;

        public bool IsInitialPopulation => firstTrafficInjectionCycle;

        /// <summary>
        /// Compared with Time.time in Update, so both cadences follow scaled game time.
        /// </summary>
        private float nextUpdateTime;
        private float nextQueueProcessTime;

        // Shared HttpClient reused across every range call so DNS + TCP +
        // TLS handshakes are paid once, not per window.
        private static readonly HttpClient s_httpClient = CreateHttpClient();

        /// <summary>
        /// Builds the client with gzip and deflate decompression done by the handler and a 5-minute
        /// timeout. A timeout surfaces as TaskCanceledException, which PostTrafficRequestAsync
        /// turns into a null result.
        /// </summary>
        private static HttpClient CreateHttpClient()
        {
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip
                                         | System.Net.DecompressionMethods.Deflate
            };
            var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) };
            client.DefaultRequestHeaders.AcceptEncoding.ParseAdd("gzip, deflate");
            return client;
        }

        // Sim seconds around origin scheduled time during which a runway-departure
        // follower is eligible for queue entry.
        private const int kRunwayDepartureWindowSeconds = 30;

        /// <summary>
        /// Chooses at most one leg per registration group that touches this airport and queues it
        /// as a mid-taxi, parked or inbound aircraft. Each chosen group is flagged
        /// IgnoreFlightGroup so later cycles skip it. UpdateTrafficAsync runs this on a worker
        /// thread for the origin and then the destination airport.
        /// </summary>
        public void RequestAirportTraffic(Airport anAirport)
        {
            // Skips the airport while another scan of it has set the underway flag.
            if (anAirport.isTrafficInjectionUnderway)
                return;

            anAirport.isTrafficInjectionUnderway = true;

            var airportIcao = anAirport.icaoId;

            // With both ground and arrival limits at 0, nothing at an airport could be queued.
            if (activeTrafficGroundDensityLimit == 0 && activeTrafficArrivalDensityLimit == 0)
                return;

            // Seconds into the sim week. For example, day number 2 at 01:00 Zulu gives
            // 2*86400+3600 = 176400.
            var simZuluSeconds = commonData.PlayerData.simDayOfWeekNum * 86400
                                 + commonData.PlayerData.simZuluSecondsOfDay;

            // Computed once and used as the distance for every ground candidate, and for marking
            // the airport as populated at the end.
            float playerMilesToAirport = TransformUtilities.WorldCoordDistanceMilesFloat(commonData.PlayerData.PlayerWorldCoord, anAirport.WorldCoord);

            // Returns the fraction of the scheduled block time that has elapsed, across the week
            // boundary. Example: departure 604000, arrival 2000 gives a duration of
            // 604800-604000+2000 = 2800. At now=800, elapsed is (800-604000)%604800 = -603200,
            // plus 604800 = 1600, so progress is about 0.571. A zero or negative duration gives
            // false and progress 0.
            bool TryGetFlightProgress(TrafficFlightDB f, out float progress)
            {
                float duration = f.DestZuluSecs < f.OrigZuluSecs
                    ? 604800 - f.OrigZuluSecs + f.DestZuluSecs
                    : f.DestZuluSecs - f.OrigZuluSecs;
                if (duration <= 0f)
                {
                    progress = 0f;
                    return false;
                }

                float elapsed = (simZuluSeconds - f.OrigZuluSecs) % 604800;
                if (elapsed < 0f)
                    elapsed += 604800f;

                progress = elapsed / duration;
                return true;
            }

            // Works on a snapshot, so the group list can be replaced by a reload or edited by
            // ExcludeCallsign while this worker-thread loop runs; only group and leg fields are
            // changed here.
            foreach (var thisFlight in trafficFlightByRegistrations
            .ToList()) // Iterate over flights in time order to process conflicts in correct order
            {
                // If one of the flights in the group visits the PLAYERS airport then check all of the flights
                // Another method sets this visit at airport flag when loading data
                if (thisFlight.VisitsPlayerAirport && !thisFlight.IgnoreFlightGroup)
                {
                    // VisitsPlayerAirport covers either player airport; this narrows the group to
                    // legs that start or end at the airport being scanned.
                    if (thisFlight.Flights.Exists(aFlight => aFlight.OrigIcao == airportIcao ||
                                                             aFlight.DestIcao ==
                                                             airportIcao)) // This flight group involves the current airport if true
                    {
                        // Find the index of the aircraft currently flying (may not exist)
                        var flightIndexCurrentlyFlying = thisFlight.Flights.FindIndex(f =>
                                                             !IsStaticParkedOnly(f) &&
                                                             !IsZuluInFuture(f.OrigZuluSecs, simZuluSeconds) &&
                                                             IsZuluInFuture(f.DestZuluSecs, simZuluSeconds));
                        var isFlying = flightIndexCurrentlyFlying > -1;

                        TrafficFlightDB activeFlightAtAirport = null;

                        // Mid-taxi injection path: a non-parked flight from this airport whose
                        // takeoff time is within the last midTaxiInjectionWindowSeconds.
                        bool midTaxiPresent = false;
                        // Mid-taxi injection applies only to schedule traffic, only with ground
                        // traffic on, and only before the airport's initial population is
                        // complete.
                        if (!LiveTrafficActive
                            && activeTrafficGroundDensityLimit > 0
                            && !anAirport.isInitialTrafficInserted)
                        {
                            // Scans from the end of the list, so the most recently departed
                            // qualifying leg wins. A hit replaces any flying state, because the
                            // aircraft is treated as still on the ground. Example: a leg that left
                            // this airport 600 seconds ago (600 <= 960) qualifies; one that left
                            // 1000 seconds ago does not.
                            for (int scan = thisFlight.Flights.Count - 1; scan >= 0; scan--)
                            {
                                var candidate = thisFlight.Flights[scan];
                                if (candidate.OrigIcao != airportIcao) continue;
                                if (candidate.DestIcao == airportIcao) continue;
                                if (IsStaticParkedOnly(candidate)) continue;
                                // Callsigns the aircraft manager has marked as mid-taxi-skipped
                                // are left to the other paths.
                                if (aiAircraftManager.midTaxiInjectionSkipped.Contains(candidate.Callsign)) continue;
                                if (!IsZuluPastWithin(candidate.OrigZuluSecs, simZuluSeconds, midTaxiInjectionWindowSeconds))
                                    continue;

                                activeFlightAtAirport = candidate;
                                midTaxiPresent = true;
                                isFlying = false;
                                flightIndexCurrentlyFlying = -1;
                                break;
                            }
                        }

                        // Flying path: only legs inbound to this airport with arrival traffic
                        // enabled are queued. Other airborne groups are skipped without being
                        // flagged, so they are looked at again next cycle.
                        if (!midTaxiPresent && isFlying)
                        {
                            activeFlightAtAirport = thisFlight.Flights[flightIndexCurrentlyFlying];
                            if (activeFlightAtAirport.DestIcao != airportIcao || activeTrafficArrivalDensityLimit == 0 ||
                                LiveTrafficActive)
                                continue;

                            // When the leg before the flying one left this airport, its origin
                            // coordinates replace the flying leg's destination coordinates, so the
                            // arrival ends at the position the aircraft was parked at. This
                            // changes the shared leg object.
                            if (flightIndexCurrentlyFlying > 0)
                            {
                                var previousFlight = thisFlight.Flights[flightIndexCurrentlyFlying - 1];
                                if (previousFlight.OrigIcao == airportIcao)
                                {
                                    activeFlightAtAirport.DestLat = previousFlight.OrigLat;
                                    activeFlightAtAirport.DestLon = previousFlight.OrigLon;
                                }
                            }
                        }

                        // Parked path: only before the airport's first population, and only with
                        // ground traffic on.
                        if (!midTaxiPresent && !isFlying)
                        {
                            if (activeTrafficGroundDensityLimit == 0 || anAirport.isInitialTrafficInserted || thisFlight.Flights.Count == 0)
                                continue; // Skip this Aircraft from parking at this airport

                            var firstFlight = thisFlight.Flights[0];

                            // The group's first leg departs here later. The aircraft is queued as
                            // parked at its origin, and the second leg's origin coordinates are
                            // copied into this leg's destination fields, changing the shared
                            // object.
                            if (firstFlight.OrigIcao == airportIcao && IsZuluInFuture(firstFlight.OrigZuluSecs, simZuluSeconds))
                            {
                                activeFlightAtAirport = firstFlight;
                                if (thisFlight.Flights.Count > 1)
                                {
                                    activeFlightAtAirport.DestLat = thisFlight.Flights[1].OrigLat;
                                    activeFlightAtAirport.DestLon = thisFlight.Flights[1].OrigLon;
                                }
                            }
                            else
                            {
                                // Iterate backwards
                                for (int i = thisFlight.Flights.Count - 1; i >= 0; i--)
                                {
                                    var flight = thisFlight.Flights[i];
                                    if (flight.DestIcao == airportIcao &&
                                        !IsZuluInFuture(flight.DestZuluSecs, simZuluSeconds) &&
                                        flight.OrigIcao != flight.DestIcao)
                                    {
                                        activeFlightAtAirport = flight;
                                        break;
                                    }
                                }
                            }
                        }

                        if (activeFlightAtAirport != null)
                        {
                            // True when the chosen leg has already landed here. It selects the log
                            // wording, the arrival-versus-departure time used for the ground
                            // priority, and the landed flag passed to the queue entry.
                            var thisFlightAtDestCheck = activeFlightAtAirport.DestIcao == airportIcao &&
                                                        activeFlightAtAirport.DestIcao !=
                                                        activeFlightAtAirport.OrigIcao &&
                                                        !IsZuluInFuture(activeFlightAtAirport.DestZuluSecs, simZuluSeconds);
                            var callsign = activeFlightAtAirport.Callsign;

                            // Checks the id set of the queue this entry would go to. The check is
                            // made under the lock because other cycles and live-feed calls write
                            // these sets.
                            bool alreadyQueued;
                            lock (trafficQueueLock)
                            {
                                alreadyQueued = isFlying
                                    ? queuedArrivalFlightIds.Contains(callsign)
                                    : queuedGroundFlightIds.Contains(callsign);
                            }

                            // An aircraft already spawned with this callsign as its external id
                            // means this group is already in the sim.
                            if (aiAircraftManager.GetAircraftByExternalId(callsign) != null)
                                continue;

                            // The tried-insert lists hold callsigns whose injection has already
                            // been attempted; the list is chosen to match the target category.
                            if (isFlying
                                    ? aiAircraftManager.insertTriedArrival.Contains(callsign) || alreadyQueued
                                    : aiAircraftManager.insertTriedGround.Contains(callsign) || alreadyQueued)
                                continue;

                            float milesToPlayer;
                            float maximumMilesFromPlayerToSpawn;
                            var inboundPosition = WorldCoordinate.invalidCoord;
                            float progress = 0f;

                            // For an inbound leg, the position comes from the time fraction, then
                            // the waypoint track, then the coarse estimate. The spawn radius grows
                            // from 145 to 300 when the player is above 19,200 ft; for example, at
                            // 25,000 ft an inbound 200 miles away still qualifies.
                            if (isFlying)
                            {
                                TryGetFlightProgress(activeFlightAtAirport, out progress);
                                inboundPosition = activeFlightAtAirport.ReturnPositionAtTimeFraction(progress);

                                if (inboundPosition.Equals(WorldCoordinate.invalidCoord))
                                {
                                    inboundPosition = activeFlightAtAirport.RawWaypointList.Count > 0
                                        ? activeFlightAtAirport.ReturnPositionAtPercentageTrack(progress)
                                        : ReturnCoarsePositionEstimate(activeFlightAtAirport, progress);
                                }

                                milesToPlayer =
                                    TransformUtilities.WorldCoordDistanceMilesFloat(inboundPosition,
                                        commonData.PlayerData.PlayerWorldCoord);
                                maximumMilesFromPlayerToSpawn = commonData.PlayerData.altitude > 19200 ? 300f : 145f;
                            }
                            else
                            {
                                // Parked and mid-taxi aircraft use the player-to-airport distance
                                // with the low-altitude radius, whatever the player's altitude.
                                maximumMilesFromPlayerToSpawn = 145f;
                                milesToPlayer = playerMilesToAirport;
                            }

                            if (milesToPlayer > maximumMilesFromPlayerToSpawn)
                                continue;

                            // The resolved operator is stored on the shared leg, so later passes
                            // skip the lookup. An empty result stays empty and turns off the alias
                            // fallback below.
                            if (string.IsNullOrEmpty(activeFlightAtAirport.Operator))
                            {
                                // TrafficFeeder flight Group is still in grouping order, so we set airline Op on the flight here (not in the group).
                                activeFlightAtAirport.Operator =
                                    commonData.AirlineCodes.ReturnAirlineIcaoFromCallsign(
                                        activeFlightAtAirport.Callsign, activeFlightAtAirport.Registration,
                                        commonData.PlayerData);
                            }

                            // Skip ground traffic whose operator matches a configured airline exclusion.
                            if (LiveTrafficActive
                               && !isFlying
                               && !string.IsNullOrEmpty(activeFlightAtAirport.Operator)
                               && commonData.AirlineExclusions != null
                               && commonData.AirlineExclusions.IsExcluded(activeFlightAtAirport.Operator))
                            {
                                // Flagging the group keeps later cycles from re-testing an
                                // excluded operator; ReleaseRegistrationOnAircraftRemoved or a
                                // rebuild can clear it.
                                thisFlight.IgnoreFlightGroup = true;
                                continue;
                            }

                            // The cargo flag is looked up from the operator and registration and
                            // passed to livery matching along with type, registration and flight
                            // number.
                            var isCargo = commonData.AirlineCodes.ReturnIsCargoByIcao(
                                activeFlightAtAirport.Operator, activeFlightAtAirport.Registration);
                            var matchedLivery = trafficModelManager.MatchLiveries(
                                activeFlightAtAirport.Operator, activeFlightAtAirport.Type,
                                activeFlightAtAirport.Registration, activeFlightAtAirport.Flight, isCargo, commonData);
                            // The fallback runs only when the callsign does not already contain
                            // the operator code. It then uses the callsign's first three
                            // characters; for example, operator "ABC" with callsign "XYZ123"
                            // retries with "XYZ".
                            if (matchedLivery == null && !string.IsNullOrEmpty(activeFlightAtAirport.Operator))
                            {
                                // Backup attempt using the callsign prefix as a livery alias.
                                if ((activeFlightAtAirport.Callsign?.IndexOf(activeFlightAtAirport.Operator,
                                        StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
                                {
                                    var aliasIcao = activeFlightAtAirport.Callsign.Length >= 3
                                        ? activeFlightAtAirport.Callsign.Substring(0, 3)
                                        : activeFlightAtAirport.Callsign;
                                    matchedLivery = trafficModelManager.MatchLiveries(
                                        aliasIcao, activeFlightAtAirport.Type,
                                        activeFlightAtAirport.Registration, activeFlightAtAirport.Flight,
                                        commonData.AirlineCodes.ReturnIsCargoByIcao(aliasIcao,
                                            activeFlightAtAirport.Registration),
                                        commonData);
                                }
                            }

                            // A group with no livery is flagged, so the warning is logged once
                            // rather than every 20 seconds.
                            if (matchedLivery == null)
                            {
                                var direction = thisFlightAtDestCheck ? "arrival" : "departure";
                                var airport = thisFlightAtDestCheck
                                    ? activeFlightAtAirport.DestIcao
                                    : activeFlightAtAirport.OrigIcao;
                                EventLogger.Log(
                                    $"[Traffic] No livery found for {direction} {activeFlightAtAirport.Callsign} ({activeFlightAtAirport.Type}) at {airport}",
                                    true);
                                thisFlight.IgnoreFlightGroup = true;
                                continue;
                            }

                            // Arrivals are keyed by distance to the player, so the nearest inbound
                            // is injected first; the time fraction is carried so injection can
                            // place the aircraft along its track.
                            if (isFlying)
                            {
                                EventLogger.Log(
                                    $"[Traffic] {activeFlightAtAirport.Callsign} arrival with livery {matchedLivery.title} -> {activeFlightAtAirport.DestIcao} : {progress * 100f:0.0}% complete - {(int)TransformUtilities.WorldCoordDistanceMilesFloat(inboundPosition, new WorldCoordinate(activeFlightAtAirport.DestLat, activeFlightAtAirport.DestLon))}nm remaining",
                                    false);
                                lock (trafficQueueLock)
                                {
                                    queuedTrafficFlightsArrivals.Enqueue(new QueuedTrafficFlight(callsign, activeFlightAtAirport, matchedLivery, progress, false, false, false, false),
                                        milesToPlayer);
                                    queuedArrivalFlightIds.Add(callsign);
                                }

                                thisFlight.IgnoreFlightGroup = true;
                            }
                            else
                            {
                                EventLogger.Log(
                                    $"[Traffic] {activeFlightAtAirport.Callsign} {(midTaxiPresent ? "mid-taxi" : "parked")} with {matchedLivery.title} at its {(thisFlightAtDestCheck ? "destination" : "origin")} {(thisFlightAtDestCheck ? activeFlightAtAirport.DestIcao : activeFlightAtAirport.OrigIcao)}",
                                    false);
                                // Arrival-parked aircraft have already landed — use DestZuluSecs, not OrigZuluSecs.
                                var relevantTimeSecs = thisFlightAtDestCheck
                                                       ? activeFlightAtAirport.DestZuluSecs
                                                       : activeFlightAtAirport.OrigZuluSecs;
                                // Forward distance from now to the relevant time. A departure 600
                                // seconds ahead gets key 600, while an aircraft that landed 600
                                // seconds ago gets 604200, so upcoming departures inject before
                                // aircraft that have already landed.
                                int queueTimeWrapped = WrapKey(relevantTimeSecs, simZuluSeconds);
                                lock (trafficQueueLock)
                                {
                                    // The fourth argument is 1 for an aircraft that has already
                                    // landed and 0 otherwise; the mid-taxi flag travels with the
                                    // entry.
                                    queuedTrafficFlightsGround.Enqueue(new QueuedTrafficFlight(callsign, activeFlightAtAirport, matchedLivery,
                                            thisFlightAtDestCheck ? 1 : 0,
                                            thisFlightAtDestCheck,
                                            true, false, midTaxiPresent),
                                        queueTimeWrapped);
                                    queuedGroundFlightIds.Add(callsign);
                                }

                                thisFlight.IgnoreFlightGroup = true;
                            }
                        }
                    }
                }
            }

            // Once the player is close to the airport we mark the airport static traffic as loaded
            if (isTrafficDataLoaded && playerMilesToAirport <= 40f)
                anAirport.isInitialTrafficInserted = true;

            // Clears the underway flag so the next cycle can scan this airport again.
            anAirport.isTrafficInjectionUnderway = false;
        }

        // Coarse position: lerp origin → MID for the first half of the flight and MID → destination
        // for the second half, or origin → destination when no MID point is known.
        private static WorldCoordinate ReturnCoarsePositionEstimate(TrafficFlightDB flight, double timeElapsedPercent)
        {
            if (flight.MIDLat == 0 && flight.MIDLon == 0)
            {
                return TransformUtilities.LerpWorldCoordsDouble(
                    new WorldCoordinate(flight.OrigLat, flight.OrigLon),
                    new WorldCoordinate(flight.DestLat, flight.DestLon),
                    timeElapsedPercent);
            }

            if (timeElapsedPercent >= 0.5)
            {
                var secondHalfFraction = Math.Min((timeElapsedPercent - 0.5) * 2, 1);
                return TransformUtilities.LerpWorldCoordsDouble(
                    new WorldCoordinate(flight.MIDLat, flight.MIDLon),
                    new WorldCoordinate(flight.DestLat, flight.DestLon),
                    secondHalfFraction);
            }

            var firstHalfFraction = Math.Max(timeElapsedPercent * 2, 0);
            return TransformUtilities.LerpWorldCoordsDouble(
                new WorldCoordinate(flight.OrigLat, flight.OrigLon),
                new WorldCoordinate(flight.MIDLat, flight.MIDLon),
                firstHalfFraction);
        }


        /// <summary>
        /// Queues airborne legs of groups that do not visit the player's airports, keyed by
        /// distance to the player. It also refreshes the distance key of legs that are already
        /// queued. It runs on a worker thread after RequestAirportTraffic.
        /// </summary>
        public void RequestEnrouteAircraft()
        {
            if (activeTrafficEnrouteDensityLimit == 0)
                return;

            if (LiveTrafficActive)
                return; // Lookup-table enroute traffic retires while live data is active

            var simZuluSeconds = commonData.PlayerData.simDayOfWeekNum * 86400
                                 + commonData.PlayerData.simZuluSecondsOfDay;

            var playerDepartureIcao = commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao;
            var playerDestinationIcao = commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao;

            foreach (var thisFlight in trafficFlightByRegistrations
            .ToList()) // Iterate over flights in time order to process conflicts in correct order
            {
                // Groups visiting a player airport are left to RequestAirportTraffic; flagged
                // groups have already been taken.
                if(thisFlight.VisitsPlayerAirport == false && !thisFlight.IgnoreFlightGroup)
                {
                    // Takes the first non-VFR leg in stored order that has departed and has not
                    // yet arrived.
                    var incomingFlight = thisFlight.Flights.FirstOrDefault(f => !IsStaticParkedOnly(f) && !IsZuluInFuture(f.OrigZuluSecs, simZuluSeconds) && IsZuluInFuture(f.DestZuluSecs, simZuluSeconds));
                    
                    if (incomingFlight != null)
                    {
                        // Block time across the week boundary; for example, 604000 to 2000 is 2800
                        // seconds.
                        double totalFlightDurationSeconds = incomingFlight.DestZuluSecs < incomingFlight.OrigZuluSecs 
                                                            ? 604800 - incomingFlight.OrigZuluSecs + incomingFlight.DestZuluSecs
                                                            : incomingFlight.DestZuluSecs - incomingFlight.OrigZuluSecs;
                        
                        if (totalFlightDurationSeconds <= 0) continue;

                        // Callsign enters the queue only once the flight is past 5% of its
                        // duration and still in the air (progress < 1).
                        double liveElapsedSeconds = (simZuluSeconds - incomingFlight.OrigZuluSecs) % 604800;
                        if (liveElapsedSeconds < 0) liveElapsedSeconds += 604800;
                        if (liveElapsedSeconds <= 0) continue;
                        var liveTimeElapsedPercent = liveElapsedSeconds / totalFlightDurationSeconds;
                        // Example: for a 7200-second flight, 300 seconds in gives 0.042 and is
                        // skipped, while 600 seconds in gives 0.083 and is eligible.
                        if (liveTimeElapsedPercent <= 0.05 || liveTimeElapsedPercent >= 1) continue;

                        string callsign = incomingFlight.Callsign;

                        bool alreadyQueued;
                        lock (trafficQueueLock) { alreadyQueued = queuedEnrouteFlightIds.Contains(callsign); }
                        // Only new legs are queued: not spawned, not already attempted, not
                        // already in the enroute queue. Any of those sends the leg to the
                        // reprioritise branch instead.
                        if (aiAircraftManager.GetAircraftByExternalId(callsign) == null &&
                            !aiAircraftManager.insertTriedEnroute.Contains(callsign) &&
                            !alreadyQueued)
                        {
                            var currentPosition = ReturnCoarsePositionEstimate(
                                incomingFlight, liveTimeElapsedPercent);
                            
                            float milesToCurrentPosition =
                                TransformUtilities.WorldCoordDistanceMilesFloat(currentPosition,
                                    commonData.PlayerData.PlayerWorldCoord);

                            bool highAltitudeUser = commonData.PlayerData.altitude > 19200;

                            // The radius is 300 above 19,200 ft and 145 otherwise. The coarse
                            // guard below allows five times that (1500 or 725), because the
                            // straight-line estimate can sit far from the routed track.
                            float maximumMilesFromPlayerToSpawn = highAltitudeUser ? 300f : 145f;

                            // Coarse guard: the coarse estimate may be far off the routed track.
                            if (milesToCurrentPosition > maximumMilesFromPlayerToSpawn * 5d)
                                continue;

                            // Ensure route waypoints are loaded for projection
                            if (incomingFlight.Route != "" && incomingFlight.RawWaypointList.Count == 0)
                            {
                                // Waypoints are resolved once and cached on the shared leg, so
                                // later cycles and the track fallback reuse them.
                                incomingFlight.RawWaypointList =
                                    aiAircraftManager.GetWorldCoordsForRoute(incomingFlight.Route, incomingFlight.OrigLat, incomingFlight.OrigLon, incomingFlight.DestLat, incomingFlight.DestLon);
                            }

                            // Precise pass: position from the time fraction first, then the
                            // waypoint track, else the coarse estimate.
                            WorldCoordinate currentPositionPrecise = incomingFlight.ReturnPositionAtTimeFraction(liveTimeElapsedPercent);                              
                            // When the time fraction yields a position, that distance replaces the
                            // coarse one and becomes the queue key.
                            if (!currentPositionPrecise.Equals(WorldCoordinate.invalidCoord))
                            {
                                milesToCurrentPosition = TransformUtilities.WorldCoordDistanceMilesFloat(currentPositionPrecise, commonData.PlayerData.PlayerWorldCoord);
                                if (milesToCurrentPosition > maximumMilesFromPlayerToSpawn)
                                    continue;
                            }
                            else if (incomingFlight.RawWaypointList.Count > 0)
                            {
                                var trackPositionPrecise = incomingFlight.ReturnPositionAtPercentageTrack(liveTimeElapsedPercent);
                                milesToCurrentPosition = TransformUtilities.WorldCoordDistanceMilesFloat(trackPositionPrecise, commonData.PlayerData.PlayerWorldCoord);
                                if (milesToCurrentPosition > maximumMilesFromPlayerToSpawn)
                                    continue;                                  
                            }
                            else
                            {
                                // With neither a time-based nor a track position, the coarse
                                // distance is held to the normal radius, so every branch applies
                                // the same spawn limit.
                                if (milesToCurrentPosition > maximumMilesFromPlayerToSpawn)
                                    continue;
                            }

                            if (string.IsNullOrEmpty(incomingFlight.Operator))
                            {
                                // TrafficFeeder flight Group is still in grouping order, so we set the airline operator on the flight, not the group
                                incomingFlight.Operator =
                                       commonData.AirlineCodes.ReturnAirlineIcaoFromCallsign(incomingFlight.Callsign, incomingFlight.Registration,
                                           commonData.PlayerData);
                            }

                            // Livery matching follows the same operator, cargo and alias-retry
                            // steps as the airport path.
                            var isCargo = commonData.AirlineCodes.ReturnIsCargoByIcao(incomingFlight.Operator, incomingFlight.Registration);
                            var matchedLivery = trafficModelManager.MatchLiveries(incomingFlight.Operator, incomingFlight.Type, incomingFlight.Registration,
                                incomingFlight.Flight, isCargo, commonData);
                            if (matchedLivery == null && !string.IsNullOrEmpty(incomingFlight.Operator))
                            {
                                // Backup attempt using the callsign prefix as a livery alias.
                                if ((incomingFlight.Callsign?.IndexOf(incomingFlight.Operator,
                                        StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
                                {
                                    var aliasIcao = incomingFlight.Callsign.Length >= 3
                                        ? incomingFlight.Callsign.Substring(0, 3)
                                        : incomingFlight.Callsign;
                                    matchedLivery = trafficModelManager.MatchLiveries(
                                        aliasIcao, incomingFlight.Type, incomingFlight.Registration,
                                        incomingFlight.Flight,
                                        commonData.AirlineCodes.ReturnIsCargoByIcao(aliasIcao,
                                            incomingFlight.Registration),
                                        commonData);
                                }
                            }
                            // A group with no livery is flagged, so its warning is not repeated
                            // each cycle.
                            if (matchedLivery == null)
                            {
                                EventLogger.Log(
                                    $"[Traffic] No livery found for enroute traffic {incomingFlight.Callsign} of type {incomingFlight.Type} from {incomingFlight.OrigIcao} to {incomingFlight.DestIcao}",
                                    true);
                                thisFlight.IgnoreFlightGroup = true;
                                continue;
                            }

                            EventLogger.Log($"[Traffic] Enroute traffic {incomingFlight.Callsign} with livery {matchedLivery.title} from {incomingFlight.OrigIcao} to {incomingFlight.DestIcao}", false);
                            lock (trafficQueueLock)
                            {
                                // Keyed by distance to the player; the time fraction lets
                                // injection place the aircraft part-way along its route.
                                queuedTrafficFlightsEnroute.Enqueue(new QueuedTrafficFlight(callsign, incomingFlight, matchedLivery, liveTimeElapsedPercent, false, false, false, false),
                                    milesToCurrentPosition);
                                queuedEnrouteFlightIds.Add(callsign);
                            }
                            thisFlight.IgnoreFlightGroup = true;
                        }
                        else
                        {
                            // Reprioritise existing flight in queue if it's already queued
                            lock (trafficQueueLock)
                            {
                                if (queuedEnrouteFlightIds.Contains(callsign))
                                {
                                    // The refreshed key uses a straight origin-to-destination
                                    // interpolation rather than the precise methods, so it can
                                    // differ from the distance used when the leg was enqueued.
                                    var milesToCurrentPosition =
                                        TransformUtilities.WorldCoordDistanceMilesFloat(
                                            TransformUtilities.LerpWorldCoordsDouble(new WorldCoordinate(incomingFlight.OrigLat, incomingFlight.OrigLon),
                                                new WorldCoordinate(incomingFlight.DestLat, incomingFlight.DestLon),
                                                liveTimeElapsedPercent), commonData.PlayerData.PlayerWorldCoord);
                                  
                                    // Finds the queued entry by flight id and moves it to the new
                                    // distance, so flights closing on the player move up the
                                    // queue.
                                    queuedTrafficFlightsEnroute.ChangePriority(
                                        f => f.FlightId == callsign, milesToCurrentPosition);
                                }
                            }
                        }
                    }
                }
            }
        }
        
        
        /// <summary>
        /// Queues legs that take off right now from non-player airports within the spawn radius,
        /// using the enroute queue and enroute limit. It runs after RequestEnrouteAircraft on the
        /// same worker sequence.
        /// </summary>
        public void RequestRunwayDepartureAircraft()
        {
            if (activeTrafficEnrouteDensityLimit == 0)
                return;

            if (LiveTrafficActive)
                return; // Lookup-table runway-departure traffic retires while live data is active

            var simZuluSeconds = commonData.PlayerData.simDayOfWeekNum * 86400
                                 + commonData.PlayerData.simZuluSecondsOfDay;

            // x30NmMax is the spawn radius: 300 above 19,200 ft, 145 otherwise.
            var x30NmMax = commonData.PlayerData.altitude > 19200f ? 300f : 145f;

            foreach (var thisFlight in trafficFlightByRegistrations.ToList())
            {
                if (thisFlight.VisitsPlayerAirport || thisFlight.IgnoreFlightGroup)
                    continue;

                // A leg qualifies when its departure is 0 to 30 seconds ahead (WrapKey) or 1 to 30
                // seconds behind. Example at now=100000: departure 100020 gives 20 and passes,
                // 99975 is 25 behind and passes, and 100040 gives 40 and fails.
                var incomingFlight = thisFlight.Flights.FirstOrDefault(f =>
                                         f.OrigIcao != f.DestIcao && !IsStaticParkedOnly(f)
                                                                  && (WrapKey(f.OrigZuluSecs, simZuluSeconds) <= kRunwayDepartureWindowSeconds
                                                                      || IsZuluPastWithin(f.OrigZuluSecs, simZuluSeconds, kRunwayDepartureWindowSeconds)));

                if (incomingFlight == null)
                    continue;

                var origin = commonData.AirportData.ReturnAirportByIcao(incomingFlight.OrigIcao);
                
                // Unknown origins and player airports are skipped; the latter belong to
                // RequestAirportTraffic.
                if (origin == null || origin.isPlayerAirport)
                    continue;

                var milesToOrigin = TransformUtilities.WorldCoordDistanceMilesFloat(
                    origin.WorldCoord, commonData.PlayerData.PlayerWorldCoord);

                if (milesToOrigin > x30NmMax)
                    continue;

                // Builds a missing callsign from the operator plus the digits of the flight number
                // and writes it back to the leg. For example, operator "ABC" and flight "AB 123"
                // give "ABC123".
                if (string.IsNullOrEmpty(incomingFlight.Callsign)
                    && !string.IsNullOrEmpty(incomingFlight.Operator)
                    && !string.IsNullOrEmpty(incomingFlight.Flight))
                {
                    incomingFlight.Callsign = incomingFlight.Operator +
                                                 new string(incomingFlight.Flight.Where(char.IsDigit).ToArray());
                }

                // Without a callsign there is no queue id, and without a type no livery can match,
                // so the group is flagged and dropped.
                if (string.IsNullOrEmpty(incomingFlight.Callsign) ||
                    string.IsNullOrEmpty(incomingFlight.Type))
                {
                    thisFlight.IgnoreFlightGroup = true;
                    continue;
                }

                var callsign = incomingFlight.Callsign;

                bool alreadyQueued;
                lock (trafficQueueLock) { alreadyQueued = queuedEnrouteFlightIds.Contains(callsign); }
                // The same duplicate rules as enroute: spawned, attempted or already queued under
                // this callsign.
                if (aiAircraftManager.GetAircraftByExternalId(callsign) != null ||
                    aiAircraftManager.insertTriedEnroute.Contains(callsign) ||
                    alreadyQueued)
                    continue;

                if (string.IsNullOrEmpty(incomingFlight.Operator))
                {
                    incomingFlight.Operator = commonData.AirlineCodes.ReturnAirlineIcaoFromCallsign(
                        incomingFlight.Callsign, incomingFlight.Registration, commonData.PlayerData);
                }

                var isCargo = commonData.AirlineCodes.ReturnIsCargoByIcao(incomingFlight.Operator, incomingFlight.Registration);
                var matchedLivery = trafficModelManager.MatchLiveries(
                    incomingFlight.Operator, incomingFlight.Type, incomingFlight.Registration,
                    incomingFlight.Flight, isCargo, commonData);
                if (matchedLivery == null && !string.IsNullOrEmpty(incomingFlight.Operator))
                {
                    // Backup attempt using the callsign prefix as a livery alias.
                    if ((incomingFlight.Callsign?.IndexOf(incomingFlight.Operator,
                            StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
                    {
                        var aliasIcao = incomingFlight.Callsign.Length >= 3
                            ? incomingFlight.Callsign.Substring(0, 3)
                            : incomingFlight.Callsign;
                        matchedLivery = trafficModelManager.MatchLiveries(
                            aliasIcao, incomingFlight.Type, incomingFlight.Registration,
                            incomingFlight.Flight,
                            commonData.AirlineCodes.ReturnIsCargoByIcao(aliasIcao,
                                incomingFlight.Registration),
                            commonData);
                    }
                }
                if (matchedLivery == null)
                {
                    EventLogger.Log(
                        $"[Traffic] No livery found for runway-departure {incomingFlight.Callsign} of type {incomingFlight.Type} from {incomingFlight.OrigIcao} to {incomingFlight.DestIcao}",
                        true);
                    thisFlight.IgnoreFlightGroup = true;
                    continue;
                }

                EventLogger.Log(
                    $"[Traffic] Runway-departure {incomingFlight.Callsign} with livery {matchedLivery.title} from {incomingFlight.OrigIcao} to {incomingFlight.DestIcao}",
                    false);

                lock (trafficQueueLock)
                {
                    // Keyed by distance to the origin airport with time fraction 0, and one flag
                    // set that the enroute path leaves false, so injection can tell a runway
                    // departure from a mid-route spawn.
                    queuedTrafficFlightsEnroute.Enqueue(
                        new QueuedTrafficFlight(callsign, incomingFlight, matchedLivery, 0d,
                            false, false, true, false),
                        milesToOrigin);
                    queuedEnrouteFlightIds.Add(callsign);
                }
                thisFlight.IgnoreFlightGroup = true;
            }
        }

        /// <summary>
        /// Reads settings, converts slider indexes to limits and starts livery matching setup, then
        /// continues in a coroutine. When traffic is off, loading is only reported complete early;
        /// setup still continues and data is still requested.
        /// </summary>
        public void Initialize()
        {
            isTrafficActive = activeTrafficEnabledSetting.Value;

            if (!isTrafficActive)
                commonData.TrafficLoadingComplete.SetValue(true); // Skip traffic feed if traffic not enabled

            // Each slider value must be 0 to 10 to index its table.
            activeTrafficGroundDensityLimit = queueAllocationPerDensityBlockGround[activeTrafficGroundDensitySetting.Value];
            activeTrafficDepartureDensityLimit = queueAllocationPerDensityBlockDeparture[activeTrafficDepartureDensitySetting.Value];
            activeTrafficArrivalDensityLimit = queueAllocationPerDensityBlockArrival[activeTrafficArrivalDensitySetting.Value];
            activeTrafficEnrouteDensityLimit = queueAllocationPerDensityBlockEnroute[activeTrafficEnrouteDensitySetting.Value];

            trafficModelManager.MatchingInitialize(IsSimconnectEnababled.Value, commonData.PlayerData.simIs2024, commonData);

            // Continue once the model probe has had a chance to settle.
            StartCoroutine(InitializeContinueAfterModelProbe());
        }

        /// <summary>
        /// Counts installed liveries per model author. When there are none and simIs2024 is set, it
        /// waits, one frame per check and up to 18 real-time seconds, for the extra model probe to
        /// settle. With still no liveries it warns and stops before any data load, so isInitialized
        /// stays false and update cycles never start.
        /// </summary>
        private System.Collections.IEnumerator InitializeContinueAfterModelProbe()
        {
            int fsltlModels = trafficModelManager.CountLiveriesOfType(ModelAuthor.FSLTL);
            int aigModels = trafficModelManager.CountLiveriesOfType(ModelAuthor.AIG);
            int fstrafficlModels = trafficModelManager.CountLiveriesOfType(ModelAuthor.JF);
            int communityCount = fsltlModels + aigModels + fstrafficlModels;

            // The BravoATG probe is only waited for when no community liveries are installed.
            if (communityCount == 0 && commonData.PlayerData.simIs2024)
            {
                float deadline = Time.realtimeSinceStartup + 18f;
                while (trafficModelManager.BravoATGStatus == TrafficModelManager.BravoATGProbeStatus.NotProbed
                       || trafficModelManager.BravoATGStatus == TrafficModelManager.BravoATGProbeStatus.Probing)
                {
                    if (Time.realtimeSinceStartup > deadline)
                    {
                        EventLogger.Log("[Traffic] BravoATG probe didn't settle within 18s — proceeding without it", true);
                        break;
                    }
                    yield return null;
                }
            }

            // Author counts for that extra probe are read only when simIs2024 is set, after the
            // wait above.
            bool probeRan = commonData.PlayerData.simIs2024;
            int bravoATGModels = probeRan ? trafficModelManager.CountLiveriesOfType(ModelAuthor.BravoATG) : 0;

            if (communityCount == 0 && bravoATGModels == 0)
            {
                EventLogger.Log("[Traffic] No traffic liveries found, traffic will not be displayed.", true);
                commonData.TrafficLoadingComplete.SetValue(true);
                commonData.OnDisplayWarning.Invoke(probeRan
                    ? "No traffic liveries found, traffic will not be displayed.\nYou must have at least one of FSLTL, AIG, FS Traffic or BravoATG models installed."
                    : "No traffic liveries found, traffic will not be displayed.\nYou must have at least one of FSLTL, AIG or FS Traffic models installed.");
                yield break;
            }

            // Logging runs in its own coroutine so its separate 15-second wait does not delay the
            // data load.
            StartCoroutine(LogAvailableLiveriesWhenProbeSettles(fsltlModels, aigModels, fstrafficlModels, probeRan));

            EventLogger.Log(
                $"[Traffic] Settings: Parked-{activeTrafficGroundDensitySetting.Value} Departure-{activeTrafficDepartureDensitySetting.Value} Arrival-{activeTrafficArrivalDensitySetting.Value} Enroute-{activeTrafficEnrouteDensitySetting.Value}",
                true);

            // Both loads start without waiting for each other; the data load filters by whatever
            // exclusion ICAOs are present when its response is processed.
            LoadAirportExclusions();

            // The catch sees only exceptions thrown before the first await inside LoadTrafficData;
            // exceptions after that point are not caught here.
            try
            {
                LoadTrafficData(commonData.PlayerData.simDayOfWeekNum * 86400
                                + commonData.PlayerData.simZuluSecondsOfDay);
            }
            catch (Exception e)
            {
                EventLogger.Log($"[Traffic] Load Traffic Data failed: {e}", false);
            }
        }

        /// <summary>
        /// Logs per-author livery counts, first waiting up to 15 real-time seconds for the extra
        /// probe when simIs2024 is set; the other counts were captured before the wait.
        /// </summary>
        private System.Collections.IEnumerator LogAvailableLiveriesWhenProbeSettles(
            int fsltlModels, int aigModels, int fstrafficlModels, bool is2024)
        {
            if (is2024)
            {
                // Wait for the BravoATG probe so its livery count is accurate.
                float deadline = Time.realtimeSinceStartup + 15f;
                while (trafficModelManager.BravoATGStatus == TrafficModelManager.BravoATGProbeStatus.NotProbed
                       || trafficModelManager.BravoATGStatus == TrafficModelManager.BravoATGProbeStatus.Probing)
                {
                    if (Time.realtimeSinceStartup > deadline)
                        break;
                    yield return null;
                }
                int bravoATGModels = trafficModelManager.CountLiveriesOfType(ModelAuthor.BravoATG);
                EventLogger.Log($"[Traffic] Available liveries {fsltlModels} FSLTL, {aigModels} AIG, {fstrafficlModels} FS Traffic and {bravoATGModels} BravoATG",
                    true);
            }
            else
            {
                EventLogger.Log($"[Traffic] Available liveries {fsltlModels} FSLTL, {aigModels} AIG, {fstrafficlModels} FS Traffic",
                    true);
            }
        }

        public void LoadAirportExclusions()
        {
            StartCoroutine(LoadAirportExclusionsAsync());
        }

        /// <summary>
        /// GETs the exclusion list, checking isDone once per frame. On failure it logs the response
        /// code and keeps the existing list. On success it keeps each non-empty ICAO flagged for
        /// the running sim version, skipping ICAOs already present.
        /// </summary>
        private IEnumerator LoadAirportExclusionsAsync()
        {
            var url = $"https://traffic-data.example/ds/api/v2/exclusions";

            var request = new UnityWebRequest(url, "GET");
            request.downloadHandler = new DownloadHandlerBuffer();

            request.SendWebRequest();

            while (!request.isDone)
                yield return null;

            if (request.result != UnityWebRequest.Result.Success)
            {
                EventLogger.Log($"[Traffic] Could not load traffic exclusion data : {request.responseCode}", false);
                yield break;
            }

            var json = request.downloadHandler.text;

            trafficExclusions = JsonConvert.DeserializeObject<List<TrafficExclusion>>(json);
            var exclusionSummaries = trafficExclusions.Select(e => $"{e.Icao} (2020: {e.Msfs2020}, 2024: {e.Msfs2024})");
            EventLogger.Log($"[Exclusions] {string.Join(", ", exclusionSummaries)}", false);
            trafficExclusions.ForEach(exclusion =>
            {
                if (!string.IsNullOrEmpty(exclusion.Icao) && !trafficExclusionsIcaos.Contains(exclusion.Icao))
                {
                    if (commonData.PlayerData.simIs2024)
                    {
                        if (exclusion.Msfs2024) trafficExclusionsIcaos.Add(exclusion.Icao);
                    }
                    else
                    {
                        if (exclusion.Msfs2020) trafficExclusionsIcaos.Add(exclusion.Icao);
                    }
                }
            });
            yield return null;
        }

        /// <summary>
        /// Picks the time windows for this load, awaits the fetch, then records where the next
        /// window must start. The first load covers 2 hours back to 4 hours ahead for other
        /// airports, and 3 hours back to 18 hours ahead for the player's airports. Later loads
        /// request the next 3600 seconds after the stored bounds.
        /// </summary>
        private async void LoadTrafficData(int simSecondsInWeek)
        {
            // Track whether this is the initial (not-yet-populated) load
            bool isInitialLoad = (secondsOfLoadedData == -1);
            if (isInitialLoad)
            {
                secondsOfLoadedData = simSecondsInWeek;
                secondsOfLoadedDataPlayer = secondsOfLoadedData;
            }

            var departureIcao = commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao;
            var destinationIcao = commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao;

            // The initial load covers a wider window around the current time, with a larger one for the player's airports.
            int lowerwindow = secondsOfLoadedData;
            int lowerwindowPlayer = secondsOfLoadedDataPlayer;
            // Example first load at now=100000: non-player window 92800 to 114400, player window
            // 89200 to 164800. The stored bounds become 114400 and 164800, so the next load asks
            // for 114400 to 118000 and 164800 to 168400.
            if (isInitialLoad)
            {
                lowerwindow = secondsOfLoadedData - 7200;
                lowerwindowPlayer = secondsOfLoadedDataPlayer - 10800;
            }
            int upperSimZuluSeconds = lowerwindow + 3600;
            int upperSimZuluSecondsPlayer = lowerwindowPlayer + 3600;

            if (isInitialLoad)
            {
                upperSimZuluSeconds = secondsOfLoadedData + 14400;
                upperSimZuluSecondsPlayer = secondsOfLoadedDataPlayer + 64800;
            }

            // Clearing both flags makes UpdateTrafficAsync skip later cycles until this load
            // succeeds or fails.
            isTrafficDataFailed = false;
            isTrafficDataLoaded = false;

            await LoadTrafficDataAsync(simSecondsInWeek, lowerwindow, upperSimZuluSeconds, departureIcao, destinationIcao, lowerwindowPlayer, upperSimZuluSecondsPlayer, !isInitialLoad);

            // The upper bounds are stored modulo a week whether or not the fetch succeeded, so the
            // next window starts where this one ended.
            secondsOfLoadedData = upperSimZuluSeconds % 604800;
            secondsOfLoadedDataPlayer = upperSimZuluSecondsPlayer % 604800;

            if (isTrafficDataFailed)
            {
                EventLogger.Log("[Traffic] Traffic data failed to load!", true);
            }
            
            // isInitialized is set on failure too; UpdateTrafficAsync then runs with
            // isTrafficDataFailed and shows the error once.
            isInitialized = true;
            lastTrafficDataLoad = simSecondsInWeek;
        }
        
        /// <summary>
        /// Sends one range request, plus one more for each side that crosses the week boundary.
        /// Example: upper bound 610000 gives a first query ending at 604800 and a second covering 0
        /// to 5200. Lower bound -7200 gives a first query starting at 0 and a third covering 597600
        /// to 604800. A window sent as -1 to -1 is switched off.
        /// </summary>
        private async Task LoadTrafficDataAsync(int simSecondsInWeek, long lowerSimZuluSeconds,  long upperSimZuluSeconds, string orig, string dest, long lowerSimZuluSecondsPlayer, long upperSimZuluSecondsPlayer, bool append = false)
        {
            // Build url so upper limit can go over 604800 seconds into the new week as a separate query
            bool doAppendUpper = upperSimZuluSeconds > 604800;
            bool doAppendLower = lowerSimZuluSeconds < 0;

            bool doAppendUpperPlayer= upperSimZuluSecondsPlayer > 604800;
            bool doAppendLowerPlayer = lowerSimZuluSecondsPlayer < 0;

            var startFlightCount = trafficFlights.Count;

            // The non-player window is dropped when the enroute slider is 0 or live traffic is
            // running.
            if (activeTrafficEnrouteDensitySetting.Value == 0 || LiveTrafficActive)
            {
                lowerSimZuluSeconds = -1;
                upperSimZuluSeconds = -1;
                doAppendUpper = false;
                doAppendLower = false;
            }

            // Player airport traffic is only requested when parked or arrival traffic is enabled.
            if (activeTrafficGroundDensitySetting.Value == 0
                && activeTrafficArrivalDensitySetting.Value == 0)
            {
                lowerSimZuluSecondsPlayer = -1;
                upperSimZuluSecondsPlayer = -1;
                doAppendUpperPlayer = false;
                doAppendLowerPlayer = false;
            }

            var sessionId = sessionAsset.SessionId;
            
            // The body is built by hand as JSON with keys session_id, low_end, high_end, orig,
            // dest, low_end_player and high_end_player.
            var sb = new StringBuilder("{\"session_id\":\"");
            sb.Append(sessionId + "\",\"low_end\":" +  (doAppendLower ? 0 : lowerSimZuluSeconds));
            sb.Append(",\"high_end\":" + (doAppendUpper ? 604800 : upperSimZuluSeconds));
            sb.Append(",\"orig\":\"" + orig + "\"");
            sb.Append(",\"dest\":\"" + dest + "\"");
            sb.Append(",\"low_end_player\":" + (doAppendLowerPlayer ? 0 : lowerSimZuluSecondsPlayer));
            sb.Append(",\"high_end_player\":" + (doAppendUpperPlayer ? 604800 : upperSimZuluSecondsPlayer) );
            sb.Append("}");
            
            // The base address comes from the TRAFFIC_DATA_URL environment variable when it is
            // set, otherwise from the built-in default; the range path is appended.
            var dsUrl = (Environment.GetEnvironmentVariable("TRAFFIC_DATA_URL") ?? "https://traffic-data.example") + "/ds/api/v4/range";

            EventLogger.Log($"[Traffic] Data load Player Airports - {lowerSimZuluSecondsPlayer} to {upperSimZuluSecondsPlayer}");
            EventLogger.Log($"[Traffic] Data load Non-Player Airports - {lowerSimZuluSeconds} to {upperSimZuluSeconds}");

            // A null result means an HTTP failure, empty JSON, timeout or exception. The method
            // returns with the failed flag set and leaves trafficFlights and the groups unchanged.
            var result = await PostTrafficRequestAsync(dsUrl, sb.ToString());
            
            if (result == null)
            {
                isTrafficDataFailed = true;
                EventLogger.Log("[Traffic] Traffic data could not be loaded, traffic will not be displayed.", true);
                return;
            }

            // Reloads append, so trafficFlights grows across the session; the first load replaces
            // the list outright.
            if (append)
                trafficFlights.AddRange(result);
            else
                trafficFlights = result;

            // === UPPER END AFTER WRAP ===
            if (doAppendUpper || doAppendUpperPlayer)
            {
                // Second request for the part after the week boundary; a side that does not wrap
                // is sent as 0 to 0.
                sb = new StringBuilder("{\"session_id\":\"");
                sb.Append(sessionId + "\",\"low_end\":0");
                sb.Append(",\"high_end\":" +  (doAppendUpper ? upperSimZuluSeconds - 604800 : 0));
                sb.Append(",\"orig\":\"" + orig + "\"");
                sb.Append(",\"dest\":\"" + dest + "\"");
                sb.Append($",\"low_end_player\":0");
                sb.Append(",\"high_end_player\":" +  (doAppendUpperPlayer ? upperSimZuluSecondsPlayer - 604800 : 0) );
                sb.Append("}");
                
                var upperResult = await PostTrafficRequestAsync(dsUrl, sb.ToString());
                
                // A failure here returns after the main results were already added, so those
                // flights sit in trafficFlights without being regrouped.
                if (upperResult == null)
                {
                    isTrafficDataFailed = true;
                    EventLogger.Log("[Traffic] Traffic data could not be loaded (upper end past wrap), traffic will not be displayed.", true);
                    return;
                }
                trafficFlights.AddRange(upperResult);
            }
            
            // === LOWER END BEFORE WRAP ===
            if (doAppendLower || doAppendLowerPlayer)
            {
                // Third request for the part before the boundary; a side that does not wrap is
                // sent as 604800 to 604800.
                sb = new StringBuilder("{\"session_id\":\"");
                sb.Append(sessionId + "\",\"low_end\":" + (doAppendLower ? 604800 + lowerSimZuluSeconds : 604800));
                sb.Append(",\"high_end\":" + 604800);
                sb.Append(",\"orig\":\"" + orig + "\"");
                sb.Append(",\"dest\":\"" + dest + "\"");
                sb.Append(",\"low_end_player\":" + (doAppendLowerPlayer ? 604800 + lowerSimZuluSecondsPlayer : 604800));
                sb.Append(",\"high_end_player\":" + 604800 );
                sb.Append("}");
                
                var lowerResult = await PostTrafficRequestAsync(dsUrl, sb.ToString());
                
                if (lowerResult == null)
                {
                    isTrafficDataFailed = true;
                    EventLogger.Log("[Traffic] Traffic data could not be loaded (lower end past wrap), traffic will not be displayed.", true);
                    return;
                }
                trafficFlights.AddRange(lowerResult);
            }
            // Exclude the player's own flight plan callsign from loaded traffic
            if (commonData.PlayerData.playerAircraft != null)
            {
                // Removes the player's own callsign and callsigns the player has already
                // completed, so AI never duplicates the player.
                trafficFlights.RemoveAll(aFlight =>
                    aFlight.Callsign == commonData.PlayerData.playerAircraft.FlightPlan.planCallsign);

                // Exclude callsigns of aircraft already completed in the current session
                trafficFlights.RemoveAll(aFlight =>
                    commonData.PlayerData.retiredPlayerCallsigns.Contains(aFlight.Callsign));
            }

            // === SPECIFIC WRAP CHECK ===
            List<TrafficFlightDB> otherWrapFlights = new List<TrafficFlightDB>();
            foreach(var trafficFlightDB in trafficFlights)
            {
                // Despite the variable name, this is the seconds from the arrival time forward to
                // now, meaning how long ago the flight arrived. Flights that arrived 1 to 2 days
                // ago are removed. Example: now 200000, arrival 100000 gives 100000, which is
                // removed.
                var departTimeAdjusted = WrapKey(simSecondsInWeek, trafficFlightDB.DestZuluSecs);
                if (departTimeAdjusted > 86400 && departTimeAdjusted < 172800)
                    otherWrapFlights.Add(trafficFlightDB);

                // Fix departure time overrun - Don't include the flight in the current week
                if (trafficFlightDB.OrigZuluSecs > trafficFlightDB.DestZuluSecs + 86400 &&
                    simSecondsInWeek < 86400)
                {
                    // It's from last week
                    trafficFlightDB.OrigZuluSecs = trafficFlightDB.OrigZuluSecs - 604800;
                }
            }

            foreach (var flight in otherWrapFlights)
            {
                trafficFlights.Remove(flight);
            }
            
            var preExclusionCount = trafficFlights.Count;
            // Drops every flight starting or ending at an excluded ICAO; the count difference is
            // reported in the load log.
            trafficFlights.RemoveAll(trafficFlights => trafficExclusionsIcaos.Contains(trafficFlights.OrigIcao)
                                                                   || trafficExclusionsIcaos.Contains(trafficFlights.DestIcao));
            var filteredCountCurrent = trafficFlights.Count;
            var crlFiltered = preExclusionCount - filteredCountCurrent;

            // Regrouping creates new group objects, so every IgnoreFlightGroup flag is cleared on
            // each successful load.
            GroupFlightsByRegistration(simSecondsInWeek);
            
            // Keeps only groups that visit a player airport or cross the player's route.
            trafficFlightByRegistrations = FilterCrossingPlans();
            
            EventLogger.Log($"[Traffic] Data load - {(append ? "Appended" : "Loaded")} {filteredCountCurrent - startFlightCount}" +
                            $" flights and filtered to {trafficFlightByRegistrations.Count} by reg flight groups for traffic {(crlFiltered > 0 ? $" (CTD excluding {crlFiltered} flight)" : "")}", true);
            
            // Marks the data loaded and reports loading complete.
            isTrafficDataLoaded = true;
            commonData.TrafficLoadingComplete.SetValue(true);
        }
        
        /// <summary>
        /// Removes every leg with this callsign, ignoring case, from the flat list and from each
        /// group, and deletes groups left empty. It walks backwards so RemoveAt does not shift
        /// unvisited entries. Queued entries are not touched.
        /// </summary>
        public void ExcludeCallsign(string callsign)
        {
            if (string.IsNullOrEmpty(callsign))
                return;

            var scheduleRemoved = trafficFlights.RemoveAll(aFlight =>
                string.Equals(aFlight.Callsign, callsign, StringComparison.OrdinalIgnoreCase));

            int flightByRegRemoved = 0;
            for (int i = trafficFlightByRegistrations.Count - 1; i >= 0; i--)
            {
                var group = trafficFlightByRegistrations[i];
                if (group?.Flights == null) continue;
                flightByRegRemoved += group.Flights.RemoveAll(aFlight =>
                    string.Equals(aFlight.Callsign, callsign, StringComparison.OrdinalIgnoreCase));
                if (group.Flights.Count == 0) trafficFlightByRegistrations.RemoveAt(i);
            }

            if (scheduleRemoved > 0 || flightByRegRemoved > 0)
                EventLogger.Log($"[Turnaround] Removed {scheduleRemoved} schedule flight(s) + {flightByRegRemoved} registration-group flight(s) matching new player callsign {callsign}", true);
        }

        /// <summary>
        /// Posts a JSON body and deserialises the reply into flights. It returns null on a
        /// non-success status, a JSON null, a timeout or any exception, and callers treat null as a
        /// failed load. The VFR count is only logged.
        /// </summary>
        private async Task<List<TrafficFlightDB>> PostTrafficRequestAsync(string url, string jsonBody)
        {
            var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

            try
            {
                using (var response = await s_httpClient.PostAsync(url, content))
                {
                    if (!response.IsSuccessStatusCode) return null;

                    var result = JsonConvert.DeserializeObject<List<TrafficFlightDB>>(await response.Content.ReadAsStringAsync());
                    if (result == null) return null;

                    // VFR rotations are parked only.
                    int vfrCount = 0;
                    for (int vfrIdx = 0; vfrIdx < result.Count; vfrIdx++)
                        if (result[vfrIdx].IsVFR) vfrCount++;
                    if (vfrCount > 0)
                        EventLogger.Log($"[Traffic] {vfrCount} VFR flight(s) of {result.Count} - parked only, no departures");
                    return result;
                }
            }
            catch (TaskCanceledException)
            {
                // 5-minute HttpClient timeout
                EventLogger.Log("[Traffic] Traffic request timed out after 5 minutes", true);
                return null;
            }
            catch (Exception e)
            {
                EventLogger.Log("[Traffic] Exception during traffic data request: " + e.Message, true);
                return null;
            }
        }
        
        /// <summary>
        /// Keeps groups that visit a player airport, plus groups with any leg passing near the
        /// player's departure-to-middle-to-destination path, measured in the local horizontal
        /// plane. The padding is the spawn radius times 1852 times 6; for example, 145 gives
        /// 1,611,240.
        /// </summary>
        public List<TrafficFlightByRegistration> FilterCrossingPlans()
        {
            crossingPlansBuffer.Clear();

            var depAirport = airportData.Airports.FirstOrDefault(anAirport =>
                anAirport.icaoId == commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao);
            var destAirport = airportData.Airports.FirstOrDefault(anAirport =>
                anAirport.icaoId == commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao);

            // Without both plan airports, the current list is returned as is, with no filtering.
            if (depAirport == null || destAirport == null)
                return trafficFlightByRegistrations;

            var d = TransformUtilities.TransformCoord(depAirport.WorldCoord, commonData.PlayerData);
            var dep = new Vector2(d.x, d.z);
            var e = TransformUtilities.TransformCoord(destAirport.WorldCoord, commonData.PlayerData);
            var dest = new Vector2(e.x, e.z);

            // Use actual flight plan MID point for better accuracy
            var pathComplete = commonData.PlayerData.playerAircraft.FlightPlan.ReturnCompletePath(false, false, false, false);
            // The midpoint is the waypoint at half the path count. When that waypoint is invalid,
            // the destination is used, so both segments end at the destination.
            var midIndex = pathComplete.Waypoints.Count / 2;
            var midWp = pathComplete.ReturnWaypointAtIndex(midIndex);

            var midAp = midWp.Equals(Waypoint.invalidWaypoint) ? e : TransformUtilities.TransformCoord(midWp.worldPos.worldCoord, commonData.PlayerData);           
            var mid = new Vector2(midAp.x, midAp.z);

            var planAltitude = commonData.PlayerData.altitude > 19200 ? 300f : 145f;
            var padding = planAltitude * 1852f * 6f;

            foreach (var flightPlan in trafficFlightByRegistrations)
            {
                if (flightPlan.VisitsPlayerAirport)
                {
                    crossingPlansBuffer.Add(flightPlan);
                    continue;
                }

                // A leg with no route or MID point is tested as one straight segment; otherwise
                // origin-to-MID and MID-to-destination are each tested against both player
                // segments. The first hit keeps the group.
                foreach (var flight in flightPlan.Flights)
                {
                    // Check origin to destination directly when no route or MID exists
                    if (string.IsNullOrEmpty(flight.Route) || (flight.MIDLat == 0 && flight.MIDLon == 0))
                    {
                        var o = TransformUtilities.TransformCoord(new WorldCoordinate(flight.OrigLat, flight.OrigLon), commonData.PlayerData);
                        var ov2 = new Vector2(o.x, o.z);
                        var ta = TransformUtilities.TransformCoord(new WorldCoordinate(flight.DestLat, flight.DestLon), commonData.PlayerData);
                        var tav2 = new Vector2(ta.x, ta.z);

                        if (MathUtilities.ReturnLinesIntersectOrClose(dep, mid, ov2, tav2, padding) ||
                            MathUtilities.ReturnLinesIntersectOrClose(mid, dest, ov2, tav2, padding))
                        {
                            crossingPlansBuffer.Add(flightPlan);
                            break;
                        }
                    }
                    else
                    {
                        var o = TransformUtilities.TransformCoord(new WorldCoordinate(flight.OrigLat, flight.OrigLon), commonData.PlayerData);
                        var ov2 = new Vector2(o.x, o.z);
                        var ta = TransformUtilities.TransformCoord(new WorldCoordinate(flight.MIDLat, flight.MIDLon), commonData.PlayerData);
                        var tav2 = new Vector2(ta.x, ta.z);
                        var tad = TransformUtilities.TransformCoord(new WorldCoordinate(flight.DestLat, flight.DestLon), commonData.PlayerData);
                        var tad2 = new Vector2(tad.x, tad.z);

                        if (MathUtilities.ReturnLinesIntersectOrClose(dep, mid, ov2, tav2, padding) ||
                            MathUtilities.ReturnLinesIntersectOrClose(dep, mid, tav2, tad2, padding) ||
                            MathUtilities.ReturnLinesIntersectOrClose(mid, dest, ov2, tav2, padding) ||
                            MathUtilities.ReturnLinesIntersectOrClose(mid, dest, tav2, tad2, padding))
                        {
                            crossingPlansBuffer.Add(flightPlan);
                            break;
                        }
                    }

                }
            }

            // Empty registration could never be claimed — exclude regardless.
            crossingPlansBuffer.RemoveAll(aPlan => string.IsNullOrEmpty(aPlan.Registration));
            // A copy is returned because the buffer is cleared on the next call.
            return crossingPlansBuffer.ToList(); // Caller assigns to trafficFlightByRegistrations
        }

        /// <summary>
        /// True when any leg starts or ends, ignoring case, at the player's departure or
        /// destination. It returns false for null input or when neither player ICAO is set.
        /// </summary>
        private bool CheckPlayerAirportInFlights(IEnumerable<TrafficFlightDB> flights)
        {
            if (flights == null)
                return false;

            string playerDepartureIcao = commonData?.PlayerData?.playerAircraft?.FlightPlan?.planDepartureIcao;
            string playerDestinationIcao = commonData?.PlayerData?.playerAircraft?.FlightPlan?.planDestinationIcao;

            // Without player ICAOs we can't detect a match.
            if (string.IsNullOrEmpty(playerDepartureIcao) && string.IsNullOrEmpty(playerDestinationIcao))
                return false;

            foreach (var flight in flights)
            {
                if (flight == null)
                    continue;

                if(!String.IsNullOrEmpty(playerDepartureIcao))
                {
                    if (string.Equals(flight.OrigIcao, playerDepartureIcao, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(flight.DestIcao, playerDepartureIcao, StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                if (!String.IsNullOrEmpty(playerDestinationIcao))
                {
                    if (string.Equals(flight.OrigIcao, playerDestinationIcao, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(flight.DestIcao, playerDestinationIcao, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Set in OnEnable to the most recently enabled instance.
        /// </summary>
        public static TrafficDataFeeder Main { get; private set; }

        /// <summary>
        /// Counts flights in our traffic cache that involve the given airport
        /// (either as origin or as destination) and whose scheduled
        /// Zulu arrival/departure time falls within <paramref name="horizonSeconds"/>
        /// seconds of the current sim time.
        /// </summary>
        public int CountScheduledMovements(string icao, int horizonSeconds)
        {
            if (string.IsNullOrEmpty(icao) || trafficFlights == null || trafficFlights.Count == 0)
                return 0;

            var nowZulu = commonData.PlayerData.simDayOfWeekNum * 86400
                          + commonData.PlayerData.simZuluSecondsOfDay;

            int count = 0;
            for (int i = 0; i < trafficFlights.Count; i++)
            {
                var flight = trafficFlights[i];
                if (flight == null) continue;

                // Each leg is counted at most once, with the arrival test taking precedence.
                // Example with a horizon of 3600: an arrival here 1800 seconds from now counts;
                // one that is exactly now does not, because IsZuluInFuture needs a positive gap.
                if (string.Equals(flight.DestIcao, icao, StringComparison.OrdinalIgnoreCase)
                    && IsZuluInFuture(flight.DestZuluSecs, nowZulu)
                    && WrapKey(flight.DestZuluSecs, nowZulu) <= horizonSeconds)
                {
                    count++;
                }
                else if (string.Equals(flight.OrigIcao, icao, StringComparison.OrdinalIgnoreCase)
                    && IsZuluInFuture(flight.OrigZuluSecs, nowZulu)
                    && WrapKey(flight.OrigZuluSecs, nowZulu) <= horizonSeconds)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// "Future" means 1 to 302399 seconds ahead, half a week, measured forward across the
        /// boundary. Example: now 600000, time 1000 gives -599000 plus 604800 = 5800, which is in
        /// the future. With now 0, 310000 counts as past.
        /// </summary>
        private bool IsZuluInFuture(int zuluSecs, int nowZuluSecs)
        {
            int diff = (zuluSecs - nowZuluSecs) % 604800;
            if (diff < 0) diff += 604800;
            return diff > 0 && diff < 302400;
        }

        /// <summary>Past-side complement of <see cref="IsZuluInFuture"/>. True when zuluSecs is
        /// 1..windowSecs seconds BEFORE now (wrap-aware).</summary>
        private bool IsZuluPastWithin(int zuluSecs, int nowZuluSecs, int windowSecs)
        {
            int diff = (nowZuluSecs - zuluSecs) % 604800;
            if (diff < 0) diff += 604800;
            return diff > 0 && diff <= windowSecs;
        }

        /// <summary>
        /// Forward seconds from pivot to time, in [0, 604800). Example: WrapKey(100, 604700) gives
        /// -604600, plus 604800 = 200. A time just behind the pivot yields nearly 604800.
        /// </summary>
        private int WrapKey(int zuluSecs, int pivotZuluSecs)
        {
            int diff = zuluSecs - pivotZuluSecs;
            diff %= 604800;
            if (diff < 0) diff += 604800;
            return diff;
        }

        /// <summary>
        /// Orders legs by how far ahead of the given moment they depart, so the next departure
        /// comes first and legs already departed go to the end, the most recently departed last.
        /// Groups are sorted only at load time, so this order reflects the load moment.
        /// </summary>
        private IOrderedEnumerable<TrafficFlightDB> OrderFlightsByTime(IEnumerable<TrafficFlightDB> flights, int currentZuluSecs)
        {
            return flights
                .OrderBy(f => WrapKey(f.OrigZuluSecs, currentZuluSecs))
                .ThenBy(f => WrapKey(f.DestZuluSecs, currentZuluSecs))
                .ThenBy(f => f.Callsign ?? string.Empty);
        }

        /// <summary>
        /// Groups legs by normalised registration, ignoring case, and skips legs whose registration
        /// normalises to empty. For each group it records whether any leg touches a player airport
        /// and sorts the legs by time. Groups are listed in ordinal registration order.
        /// </summary>
        public void GroupFlightsByRegistration(int simSecondsInWeek)
        {
            trafficFlightByRegistrations.Clear();
            var groups = new Dictionary<string, TrafficFlightByRegistration>(StringComparer.OrdinalIgnoreCase);

            foreach (var tf in trafficFlights)
            {
                var reg = StringUtilities.NormalizeRegistration(tf.Registration);
                if (string.IsNullOrEmpty(reg)) continue;

                if (!groups.TryGetValue(reg, out var group))
                {
                    group = new TrafficFlightByRegistration
                    {
                        Registration = reg,
                        Flights = new List<TrafficFlightDB>(),
                        IgnoreFlightGroup = false,
                        VisitsPlayerAirport = false
                    };
                    groups.Add(reg, group);
                }

                group.Flights.Add(tf);
            }

            foreach (var kvp in groups)
            {
                var visitsPlayerAirport = CheckPlayerAirportInFlights(kvp.Value.Flights);
                var ordered = OrderFlightsByTime(kvp.Value.Flights, simSecondsInWeek).ToList();

                kvp.Value.VisitsPlayerAirport = visitsPlayerAirport;
                kvp.Value.Flights = ordered;

            }

            trafficFlightByRegistrations.AddRange(groups.Values
                .OrderBy(g => g.Registration, StringComparer.Ordinal));
        }
        
        /// <summary>
        /// Gives a landed aircraft its next leg: the first non-VFR leg in its group that leaves its
        /// current destination in the future. It rewrites the plan, identity, times and park
        /// positions in place, then parks the aircraft to wait for departure. Groups with fewer
        /// than two legs are ignored.
        /// </summary>
        public void CheckTurnaround(Aircraft anAircraft)
        {
            var tailNumber = anAircraft.AircraftData.TailNumber;
            var currentDestIcao = anAircraft.FlightPlan.planDestinationIcao;

            var simZuluSeconds = commonData.PlayerData.simDayOfWeekNum * 86400
                                 + commonData.PlayerData.simZuluSecondsOfDay;

            var flightsForReg = trafficFlightByRegistrations.FirstOrDefault(f => f.Registration == tailNumber);
            if (flightsForReg == null) return;

            if (flightsForReg.Flights.Count <= 1) return;

            TrafficFlightDB nextFlight = null;
            for (int i = 0; i < flightsForReg.Flights.Count; i++)
            {
                var checkingFlight = flightsForReg.Flights[i];
                if (checkingFlight.OrigIcao == currentDestIcao && IsZuluInFuture(checkingFlight.OrigZuluSecs, simZuluSeconds) &&
                    checkingFlight.OrigIcao != checkingFlight.DestIcao && !IsStaticParkedOnly(checkingFlight))
                {
                    nextFlight = checkingFlight;
                    break;
                }
            }

            if (nextFlight == null) return;

            // Legs from the live feed carry a live flight id and keep their own route; schedule
            // legs get a route from the route table.
            if (string.IsNullOrEmpty(nextFlight.LiveFlightId))
            {
                TrafficRouteUtilities.ApplyTableRoute(nextFlight, commonData);
            }

            // Clears aircraft state and every plan section before writing the new leg, so no
            // procedure or path from the finished flight carries over.
            anAircraft.AircraftData.SetTrafficAtDestination(false);

            anAircraft.ResetAircraftState();
            anAircraft.FlightPlan.ResetFlightPlan();

            anAircraft.FlightPlan.route.ClearPath();
            anAircraft.FlightPlan.assignedApproach.ClearPath();
            anAircraft.FlightPlan.assignedSid.Clear();
            anAircraft.FlightPlan.assignedStar.Clear();
            anAircraft.FlightPlan.ClearGoAround();

            anAircraft.FlightPlan.planDepartureIcao = nextFlight.OrigIcao;
            anAircraft.FlightPlan.planDestinationIcao = nextFlight.DestIcao;

            // The player-airport flags decide whether parked-aircraft handling in
            // UpdateTrafficAsync (tug, nav lights, jetway docking) applies on this leg.
            var playerFpForSetFlags = commonData.PlayerData.playerAircraft.FlightPlan;
            anAircraft.AircraftData.SetTrafficDepartureIsPlayerAirport(
                anAircraft.FlightPlan.planDepartureIcao == playerFpForSetFlags.planDepartureIcao ||
                anAircraft.FlightPlan.planDepartureIcao == playerFpForSetFlags.planDestinationIcao);
            anAircraft.AircraftData.SetTrafficDestinationIsPlayerAirport(
                anAircraft.FlightPlan.planDestinationIcao == playerFpForSetFlags.planDepartureIcao ||
                anAircraft.FlightPlan.planDestinationIcao == playerFpForSetFlags.planDestinationIcao);

            var newGameObjectName = nextFlight.Type + "_" + nextFlight.Callsign + "_" + nextFlight.OrigIcao + "_" + nextFlight.DestIcao;
            anAircraft.gameObject.name = newGameObjectName;
            anAircraft.FlightPlan.planCallsign = nextFlight.Callsign;
            // Re-keys the aircraft under the new callsign, which is what GetAircraftByExternalId
            // and the duplicate checks look up from now on.
            aiAircraftManager.RekeyTrafficReference(anAircraft, nextFlight.Callsign);
            anAircraft.FlightPlan.planFlightNumber = nextFlight.Flight;

            anAircraft.AircraftData.SetCallsignIcao(string.IsNullOrEmpty(nextFlight.Operator) ? "" : nextFlight.Operator);
            // The flight number is everything after the first three callsign characters; for
            // example, "ABC123" gives "123".
            if (!string.IsNullOrEmpty(nextFlight.Callsign) && nextFlight.Callsign.Length > 3 && !string.IsNullOrEmpty(nextFlight.Operator))
            {
                anAircraft.AircraftData.SetFlightNumber(nextFlight.Callsign.Substring(3, nextFlight.Callsign.Length - 3));
            }

            anAircraft.FlightPlan.planCruiseLevelFeet = commonData.AircraftTypes.ReturnCruiseAltbyIcao(nextFlight.Type, nextFlight.CruiseAlt).ToString();
            anAircraft.FlightPlan.planMaxCeilingFeet = commonData.AircraftTypes.ReturnMaxAltbyIcao(nextFlight.Type);

            anAircraft.AircraftData.SetZuluDepartTime(nextFlight.OrigZuluSecs);
            anAircraft.AircraftData.SetZuluArrivalTime(nextFlight.DestZuluSecs);

            // Park positions further than 11 km from their airport fall back to the airport itself.
            if (nextFlight.OrigLat != 0 && nextFlight.OrigLon != 0)
            {
                var turnaroundPlaneOrigWc = new WorldCoordinate(nextFlight.OrigLat, nextFlight.OrigLon);
                var turnaroundOrigin = commonData.AirportData.ReturnAirportByIcao(anAircraft.FlightPlan.planDepartureIcao);
                // An unknown airport gives distance 0, so the leg's own coordinates are kept.
                // Example: a stand 12 km from the airport reference falls back to the airport
                // point and is marked inaccurate.
                var origDist = turnaroundOrigin == null
                    ? 0
                    : TransformUtilities.WorldCoordDistanceKilometers(turnaroundPlaneOrigWc, turnaroundOrigin.WorldCoord);
                anAircraft.FlightPlan.TrafficDepartureParkPosition = origDist > 11 ? turnaroundOrigin.WorldCoord : turnaroundPlaneOrigWc;
                if (origDist > 11)
                    anAircraft.FlightPlan.TrafficDepartureParkPositionAccurate = false;
            }

            if (nextFlight.DestLat != 0 && nextFlight.DestLon != 0)
            {
                var turnaroundPlaneDestWc =
                    new WorldCoordinate(nextFlight.DestLat, nextFlight.DestLon);
                var turnaroundDestination = commonData.AirportData.ReturnAirportByIcao(anAircraft.FlightPlan.planDestinationIcao);
                var destDist = turnaroundDestination == null
                    ? 0
                    : TransformUtilities.WorldCoordDistanceKilometers(turnaroundPlaneDestWc, turnaroundDestination.WorldCoord);
                anAircraft.FlightPlan.TrafficDestinationParkPosition = destDist > 11 ? turnaroundDestination.WorldCoord : turnaroundPlaneDestWc;
                if (destDist > 11)
                    anAircraft.FlightPlan.TrafficDestinationParkPositionAccurate = false;
            }

            // Climb and descent markers from the previous leg are reset, and top-of-climb and
            // top-of-descent are set only when the new leg supplies non-zero coordinates.
            anAircraft.AircraftData.SetTrafficClimbPosition(WorldCoordinate.invalidCoord);
            anAircraft.AircraftData.SetTrafficDescendPosition(WorldCoordinate.invalidCoord);
            
            if (nextFlight.TOCLat != 0 && nextFlight.TOCLon != 0)
            {
                anAircraft.FlightPlan.TrafficTOCPosition = new WorldCoordinate(nextFlight.TOCLat, nextFlight.TOCLon);
            }
        
            if (nextFlight.TODLat != 0 && nextFlight.TODLon != 0)
            {
                anAircraft.FlightPlan.TrafficTODPosition = new WorldCoordinate(nextFlight.TODLat, nextFlight.TODLon);
            }
            
            // Without an operator code, the tail number becomes the spoken callsign.
            if (string.IsNullOrEmpty(anAircraft.AircraftData.CallsignIcao))
            {
                anAircraft.AircraftData.SetCallsign(anAircraft.AircraftData.TailNumber, commonData);
            }
            else
            {
                anAircraft.AircraftData.SetCallsign(commonData.AirlineCodes.ReturnTrafficCallsignByIcao(anAircraft.AircraftData.CallsignIcao, commonData.PlayerData)
                    , commonData);
            }
            
            if (!String.IsNullOrEmpty(nextFlight.Route))
            {
                anAircraft.FlightPlan.planRouteRaw = nextFlight.Route;
                // Endpoints for the turnaround-leg route expansion, falling back to airport coordinates
                var turnaroundOrigLat = nextFlight.OrigLat;
                var turnaroundOrigLon = nextFlight.OrigLon;
                var turnaroundDestLat = nextFlight.DestLat;
                var turnaroundDestLon = nextFlight.DestLon;
                if (turnaroundOrigLat == 0 && turnaroundOrigLon == 0)
                {
                    var turnaroundOriginAirport = commonData.AirportData.ReturnAirportByIcao(anAircraft.FlightPlan.planDepartureIcao);
                    if (turnaroundOriginAirport != null)
                    {
                        turnaroundOrigLat = turnaroundOriginAirport.WorldCoord.latitude;
                        turnaroundOrigLon = turnaroundOriginAirport.WorldCoord.longitude;
                    }
                }
                if (turnaroundDestLat == 0 && turnaroundDestLon == 0)
                {
                    var turnaroundDestAirport = commonData.AirportData.ReturnAirportByIcao(anAircraft.FlightPlan.planDestinationIcao);
                    if (turnaroundDestAirport != null)
                    {
                        turnaroundDestLat = turnaroundDestAirport.WorldCoord.latitude;
                        turnaroundDestLon = turnaroundDestAirport.WorldCoord.longitude;
                    }
                }
                anAircraft.FlightPlan.planRouteRawWaypoints = aiAircraftManager.GetWaypointsForRoute(nextFlight.Route,
                                                  turnaroundOrigLat, turnaroundOrigLon, turnaroundDestLat, turnaroundDestLon);
                anAircraft.SetMidPointPosition(new WorldCoordinate(nextFlight.MIDLat, nextFlight.MIDLon));
            }

            anAircraft.AircraftStateFlags.hasFlightPlan = true;

            anAircraft.AILogicController.PushFlightState(FlightState.Parked);
            anAircraft.AircraftStateFlags.turnaroundCount++;

            // Logs the wrapped time from now until the new departure.
            var midTimeToRespawn = TimeSpan.FromSeconds(WrapKey(anAircraft.AircraftData.zuluDepartTimeSeconds, simZuluSeconds));
            EventLogger.Log($"[TrafficTurnaround]: {anAircraft.FlightPlan.planCallsign} departs to {anAircraft.FlightPlan.planDestinationIcao} in {midTimeToRespawn.Hours:D2}h:{midTimeToRespawn.Minutes:D2}m:{midTimeToRespawn.Seconds:D2}s", true);

            // More than one active aircraft with this callsign after re-keying is logged but not
            // removed.
            int afterTurnaroundTotal = aiAircraftManager.CountActiveAircaftWithCallsign(anAircraft.FlightPlan.planCallsign);
            if (afterTurnaroundTotal > 1)
            {
                EventLogger.Log($"[TrafficTurnaround]: Duplicate aircraft after turnaround - {anAircraft.FlightPlan.planCallsign}");
            }
        }

        /// <summary>
        /// Any on or off change removes all traffic and empties the queues.
        /// </summary>
        public void ToggleTrafficOnState(bool state)
        {
            if (isTrafficActive == state) return;

            isTrafficActive = state;
            ResetTraffic();
        }
        
        /// <summary>
        /// Compares the looked-up limits, not the indexes; each table strictly increases, so a
        /// different index always causes a reset.
        /// </summary>
        public void OnTrafficGroundDensityChange(int density)
        {
            if (activeTrafficGroundDensityLimit == queueAllocationPerDensityBlockGround[density]) return;
            ResetTraffic();

            activeTrafficGroundDensityLimit = queueAllocationPerDensityBlockGround[density];
        }

        public void OnTrafficDepartureDensityChange(int density)
        {
            if (activeTrafficDepartureDensityLimit == queueAllocationPerDensityBlockDeparture[density]) return;
            ResetTraffic();
            
            activeTrafficDepartureDensityLimit = queueAllocationPerDensityBlockDeparture[density];
        }
        
        public void OnTrafficArrivalDensityChange(int density)
        {
            if (activeTrafficArrivalDensityLimit == queueAllocationPerDensityBlockArrival[density]) return;
            ResetTraffic();
            
            activeTrafficArrivalDensityLimit = queueAllocationPerDensityBlockArrival[density];
        }
        
        public void OnTrafficEnrouteDensityChange(int density)
        {
            if (activeTrafficEnrouteDensityLimit == queueAllocationPerDensityBlockEnroute[density]) return;
            ResetTraffic();
            
            activeTrafficEnrouteDensityLimit = queueAllocationPerDensityBlockEnroute[density];
        }

        /// <summary>
        /// Removes all AI aircraft, clears the tried-insert lists, re-arms the player airports for
        /// initial population and releases every group. It then empties each queue together with
        /// its id set under the lock and restores first-cycle behaviour, so the next scan follows
        /// within 5 seconds. Loaded flight data is kept.
        /// </summary>
        private void ResetTraffic()
        {
            aiAircraftManager.RemoveAllAircraft(true);
            aiAircraftManager.ResetInsertTryLists();
            
            foreach (var anAirport in airportData.Airports.Where(anAirport => anAirport.isPlayerAirport)
                                                          .ToList())
                                                          
            {
                anAirport.isInitialTrafficInserted = false;
                anAirport.isTrafficInjectionUnderway = false;
            }

            foreach (var flightPlan in trafficFlightByRegistrations)
            {
                flightPlan.IgnoreFlightGroup = false;
            }
            
            lock (trafficQueueLock)
            {
                queuedTrafficFlightsGround.EmptyQueue();
                queuedTrafficFlightsDeparture.EmptyQueue();
                queuedTrafficFlightsArrivals.EmptyQueue();
                queuedTrafficFlightsEnroute.EmptyQueue();
                queuedGroundFlightIds.Clear();
                queuedDepartureFlightIds.Clear();
                queuedArrivalFlightIds.Clear();
                queuedEnrouteFlightIds.Clear();
            }

            firstTrafficInjectionCycle = true;

            // Reset the live traffic state too.
            if (Singleton<NavigraphTrafficFeed>.exists)
                Singleton<NavigraphTrafficFeed>.main.ResetLiveTrafficState("(reset)");
        }

        /// <summary>
        /// Also drops all loaded flights and load bookkeeping, so the next Initialize requests the
        /// wide initial windows again, and reports loading as incomplete.
        /// </summary>
        private void ResetTrafficNewFlight()
        {
            // Flight plan change means we are presumably waiting to spawn with new flight plan so we need everything empty
            ResetTraffic();

            isTrafficDataFailed = false;
            isTrafficDataLoaded = false;
            isInitialized = false;
            firstTrafficInjectionCycle = true;

            trafficFlights.Clear();
            trafficFlightByRegistrations.Clear();
            secondsOfLoadedData = -1;
            secondsOfLoadedDataPlayer = -1;
            lastTrafficDataLoad = -1;
            
            commonData.TrafficLoadingComplete.SetValue(false);
            
            aiAircraftManager.RemoveAllAircraft(true);
            aiAircraftManager.ResetInsertTryLists();
        }
        
        /// <summary>
        /// Event-driven departures use the absolute week second as their key, so they sort after
        /// promotions keyed by seconds-to-takeoff; duplicates are ignored.
        /// </summary>
        private void AddToDepartureQueue(string id)
        {
            lock (trafficQueueLock)
            {
                if (queuedDepartureFlightIds.Contains(id)) return;
                queuedTrafficFlightsDeparture.Enqueue(id, commonData.PlayerData.simDayOfWeekNum * 86400 + commonData.PlayerData.simZuluSecondsOfDay);
                queuedDepartureFlightIds.Add(id);
            }
        }

        /// <summary>
        /// Every subscription here has a matching removal in OnDisable, so a disabled feeder
        /// receives no events.
        /// </summary>
        private void OnEnable()
        {
            Main = this;
            activeTrafficEnabledSetting.OnValueChanged += ToggleTrafficOnState;
            activeTrafficGroundDensitySetting.OnValueChanged += OnTrafficGroundDensityChange;
            activeTrafficDepartureDensitySetting.OnValueChanged += OnTrafficDepartureDensityChange;
            activeTrafficArrivalDensitySetting.OnValueChanged += OnTrafficArrivalDensityChange;
            activeTrafficEnrouteDensitySetting.OnValueChanged += OnTrafficEnrouteDensityChange;

            onInitializeTrafficDataFeeder.OnEvent += Initialize;
            onDepartTrafficAircraft.OnEvent += AddToDepartureQueue;
            onResetTraffic.OnEvent += ResetTrafficNewFlight;
            onTrafficTurnaround.OnEvent += CheckTurnaround;

            // Release the registration group on aircraft removal.
            if (aiAircraftManager != null)
                aiAircraftManager.OnAircraftRemoved += ReleaseRegistrationOnAircraftRemoved;
        }

        private void OnDisable()
        {
            activeTrafficEnabledSetting.OnValueChanged -= ToggleTrafficOnState;
            activeTrafficGroundDensitySetting.OnValueChanged -= OnTrafficGroundDensityChange;
            activeTrafficDepartureDensitySetting.OnValueChanged -= OnTrafficDepartureDensityChange;
            activeTrafficArrivalDensitySetting.OnValueChanged -= OnTrafficArrivalDensityChange;
            activeTrafficEnrouteDensitySetting.OnValueChanged -= OnTrafficEnrouteDensityChange;

            onInitializeTrafficDataFeeder.OnEvent -= Initialize;
            onDepartTrafficAircraft.OnEvent -= AddToDepartureQueue;
            onResetTraffic.OnEvent -= ResetTrafficNewFlight;
            onTrafficTurnaround.OnEvent -= CheckTurnaround;

            if (aiAircraftManager != null)
                aiAircraftManager.OnAircraftRemoved -= ReleaseRegistrationOnAircraftRemoved;
        }

        // Frees the registration group so its flights can be queued again.
        private void ReleaseRegistrationOnAircraftRemoved(Aircraft aircraft)
        {
            if (aircraft == null || aircraft.AircraftData == null)
                return;

            var reg = aircraft.AircraftData.TailNumber;
            if (string.IsNullOrEmpty(reg))
                return;

            for (int i = 0; i < trafficFlightByRegistrations.Count; i++)
            {
                var g = trafficFlightByRegistrations[i];
                if (g == null) continue;
                if (g.Registration == reg)
                {
                    g.IgnoreFlightGroup = false;
                    return;
                }
            }
        }

        /// <summary>
        /// The update task is started without awaiting and runs every 20 seconds (5 on the first
        /// cycle), while queue draining runs every 0.1 seconds regardless of load state.
        /// </summary>
        private void Update()
        {
            if (Time.time >= nextUpdateTime)
            {
                _ = UpdateTrafficAsync();
                nextUpdateTime = Time.time + (firstTrafficInjectionCycle ? 5 : cycleTrafficUpdateSeconds);
            }
            
            if (Time.time >= nextQueueProcessTime)
            {
                ProcessQueuesAsync();
                nextQueueProcessTime = Time.time + cycleProcessQueueSeconds;
            }
            
        }

        /// <summary>
        /// Runs one traffic cycle: reload when due, airport, enroute and runway-departure scans,
        /// then per-aircraft distance, lights, docking and spawn upkeep, and departure promotion.
        /// It does nothing until initialised, active, past a finished load and cleared for
        /// spawning.
        /// </summary>
        private async Task UpdateTrafficAsync()
        {
            if (!isInitialized || !isTrafficActive || ((!isTrafficDataLoaded && !isTrafficDataFailed)) || !trafficReadyForSpawning.Value)
                return;

            var simSecondsInWeek = commonData.PlayerData.simDayOfWeekNum * 86400 + commonData.PlayerData.simZuluSecondsOfDay;

            // The map server updater starts only on the first cycle that passes the gate.
            if (firstTrafficInjectionCycle)
            {
                firstTrafficInjectionCycle = false;
                aiAircraftManager.StartMapServerUpdater();
            }

            if (isTrafficDataLoaded)
            {
                EventLogger.Log($"[Traffic] Counts - Flights: {trafficFlights.Count} - By Reg: {trafficFlightByRegistrations.Count}");
                commonData.PlayerData.playerAircraft.ReturnClosestAirport();

                try
                {
                    // Example: last load at 100000, now 103700, gives 3700 > 3600, so a reload
                    // starts. It runs concurrently with the rest of this cycle because
                    // LoadTrafficData is not awaited.
                    if (lastTrafficDataLoad == -1 || WrapKey(simSecondsInWeek, lastTrafficDataLoad) > 3600)
                    {
                        LoadTrafficData(simSecondsInWeek);
                    }
                }
                catch (Exception e)
                {
                    EventLogger.Log($"[Traffic] Load Traffic Data Async task failed: {e}");
                }

                EventLogger.Log($"[Traffic] Ground traffic queue: Count: {queuedTrafficFlightsGround.Count} - active: {aiAircraftManager.ActiveGroundAircraftCount} - pending active: {aiAircraftManager.insertTriedGround.Count} - limt: {activeTrafficGroundDensityLimit}");
                EventLogger.Log($"[Traffic] Departure traffic queue: Count: {queuedTrafficFlightsDeparture.Count} - active: {aiAircraftManager.ActiveGroundTaxiingAircraftCount} - pending active: {aiAircraftManager.insertTriedGround.Count} - limt: {activeTrafficDepartureDensityLimit}");
                EventLogger.Log($"[Traffic] Arrival traffic queue: Count: {queuedTrafficFlightsArrivals.Count} - active: {aiAircraftManager.ActiveAirbouneArrivalAircraftCount} - pending active: {aiAircraftManager.insertTriedArrival.Count} - limt: {activeTrafficArrivalDensityLimit}");
                EventLogger.Log($"[Traffic] Enroute traffic queue: Count: {queuedTrafficFlightsEnroute.Count} - active: {aiAircraftManager.ActiveAirbouneEnrouteAircraftCount} - pending active: {aiAircraftManager.insertTriedEnroute.Count} - limt: {activeTrafficEnrouteDensityLimit}");

                var orignAirport = commonData.PlayerData.playerAircraft.ReturnOriginAirport();
                var destAirport = commonData.PlayerData.playerAircraft.ReturnDestinationAirport();

                try
                {
                    // Each scan stage is awaited before the next, so the scans never overlap each
                    // other but all run off the main thread. Each stage has its own catch, so one
                    // failure does not skip the rest.
                    await Task.Run(() =>
                    {
                        RequestAirportTraffic(orignAirport);
                        RequestAirportTraffic(destAirport);
                    });
                }
                catch (Exception e)
                {
                    EventLogger.Log($"[Traffic] RequestAirportTraffic Async tasks failed: {e}");
                }

                try
                {
                    await Task.Run(() =>
                    {
                        RequestEnrouteAircraft();
                    });
                }
                catch (Exception e)
                {
                    EventLogger.Log($"[Traffic] RequestEnrouteAircraft Async task failed: {e}");
                }

                try
                {
                    await Task.Run(() =>
                    {
                        RequestRunwayDepartureAircraft();
                    });
                }
                catch (Exception e)
                {
                    EventLogger.Log($"[Traffic] RequestRunwayDepartureAircraft Async task failed: {e}");
                }

                var jetwayDockingEnabled = commonData?.VersionMaster?.BuildVersion?.EnableJetwayDocking ?? false;
                if (jetwayDockingEnabled)
                    JetwayDockingController.Instance?.TickReverify(commonData);

                // Per-aircraft upkeep uses the distance from the player to the aircraft's last
                // inferred position.
                for (int i = 0; i < aiAircraftManager.ActiveAircraft.Count; i++)
                {
                    Aircraft anAircraft = aiAircraftManager.ActiveAircraft[i];

                    float milesToLastInferedPosition = TransformUtilities.WorldCoordDistanceMilesFloat(anAircraft.WorldPosition.worldCoord, commonData.PlayerData.PlayerWorldCoord);

                    // Force an update for any aircraft less that 10 miles so to prevent any problems with old position being palced too close to parked or landed player aircraft.
                    
                    if (!commonData.PlayerData.isOnGround &&  (commonData.PlayerData.playerAircraft.AircraftStateFlags.isLandingPhase || commonData.PlayerData.playerAircraft.AircraftStateFlags.isOnApproach))
                    {
                        if (milesToLastInferedPosition < 10) // Miles
                        {
                            if (anAircraft.AILogicController.CurrentFlightState.Equals(FlightState.Parked) && !anAircraft.AircraftData.isArrival10UpdateDone)
                            {
                                anAircraft.AircraftData.SetIsArrival10UpdateDone(true);
                                EventLogger.Log($"[Traffic] Force update parked position at 10nm for {anAircraft.FlightPlan.planCallsign}");
                                if (anAircraft.AircraftData.InSim)
                                {
                                    anAircraft.AircraftData.TrafficInjector.UpdateAircraft(anAircraft.AircraftData.SimObjectId, anAircraft, true, -1f);
                                }
                            }
                        }
                    }
                    
                    if (!commonData.PlayerData.isOnGround &&  (commonData.PlayerData.playerAircraft.AircraftStateFlags.isLandingPhase || commonData.PlayerData.playerAircraft.AircraftStateFlags.isOnApproach))
                    {
                        if (milesToLastInferedPosition < 5) // Miles
                        {
                            if (anAircraft.AILogicController.CurrentFlightState.Equals(FlightState.Parked) && !anAircraft.AircraftData.isArrival5UpdateDone)
                            {
                                anAircraft.AircraftData.SetIsArrival5UpdateDone(true);
                                EventLogger.Log($"[Traffic] Force update parked position at 5nm for {anAircraft.FlightPlan.planCallsign}");
                                if (anAircraft.AircraftData.InSim)
                                {
                                    anAircraft.AircraftData.TrafficInjector.UpdateAircraft(anAircraft.AircraftData.SimObjectId, anAircraft, true, -1f);
                                }
                            }
                        }
                    }
                    
                    // Nav, beacon and strobe lights are switched on once when airborne and off
                    // once when parked on the ground; the parked reset also clears the
                    // pre-departure and docking flags.
                    if (anAircraft.AircraftData.InSim)
                    {
                        if (!anAircraft.AircraftData.IsOnGround)
                        {
                            if (!anAircraft.AircraftData.isPrimaryLightOn)
                            {
                                anAircraft.AircraftData.TrafficInjector.UpdateAircraftNavLights(anAircraft, true);     
                                anAircraft.AircraftData.TrafficInjector.UpdateAircraftBeaconLights(anAircraft, true);
                                anAircraft.AircraftData.TrafficInjector.UpdateAircraftStrobeLights(anAircraft, true);
                                anAircraft.AircraftData.SetIsPrimaryLightOn(true);
                            }
                        }
                        else
                        {
                            // Reset parked flight state            
                            if (anAircraft.AILogicController.CurrentFlightState == FlightState.Parked && anAircraft.AircraftData.isPrimaryLightOn)
                            {
                                anAircraft.AircraftData.TrafficInjector.UpdateAircraftNavLights(anAircraft, false); 
                                anAircraft.AircraftData.TrafficInjector.UpdateAircraftBeaconLights(anAircraft, false);
                                anAircraft.AircraftData.TrafficInjector.UpdateAircraftStrobeLights(anAircraft, false);
                                anAircraft.AircraftData.SetIsPrimaryLightOn(false);
                                anAircraft.AircraftData.SetIsPreDepartureNavOn(false);
                                anAircraft.AircraftData.SetIsJetwayDockRequested(false);
                            }

                            if (jetwayDockingEnabled
                                && anAircraft.AircraftData.isJetwayDockRequested
                                && anAircraft.AircraftData.AtGate != null)
                            {
                                // A reported dock failure clears the request, so the next cycle
                                // may try to dock again.
                                if (JetwayDockingController.Instance?.ConsumeDockFailure(anAircraft.AircraftData.SimObjectId) == true)
                                    anAircraft.AircraftData.SetIsJetwayDockRequested(false);
                            }

                            // Dock parked aircraft at the player's airports unless departure is imminent.
                            if (jetwayDockingEnabled
                                && !anAircraft.AircraftData.isJetwayDockRequested
                                && anAircraft.AILogicController.CurrentFlightState == FlightState.Parked)
                            {
                                if (anAircraft.AircraftData.TrafficDepartureIsPlayerAirport
                                    || anAircraft.AircraftData.TrafficDestinationIsPlayerAirport)
                                {
                                    // With no departure time the lead time is int.MaxValue, so
                                    // docking is always allowed. Example: 90 seconds to departure
                                    // is below the 120-second minimum, so re-verification is
                                    // suppressed and no dock is attempted.
                                    var secondsToDeparture = anAircraft.AircraftData.HasZuluDepartTime
                                        ? WrapKey(anAircraft.AircraftData.zuluDepartTimeSeconds, simSecondsInWeek)
                                        : int.MaxValue;
                                    bool enoughLeadTime = secondsToDeparture >= jetwayDockMinLeadSeconds;

                                    if (!enoughLeadTime)
                                        JetwayDockingController.Instance?.SuppressReverify(anAircraft.AircraftData.SimObjectId);

                                    if (enoughLeadTime && JetwayDockingController.Instance?.TryDock(anAircraft) == true)
                                        anAircraft.AircraftData.SetIsJetwayDockRequested(true);
                                }
                            }
                        }
                    }

                    // Removal from the sim happens beyond 55 miles airborne (105 above 19,200 ft)
                    // or 45 miles on the ground. Injection happens within 50 (100) airborne or 40
                    // on the ground. The 5-mile gap keeps an aircraft from being removed and
                    // injected again on alternate cycles.
                    float maximumMilesFromPlayerToSpawn = commonData.PlayerData.altitude > 19200 ? 105 : 55;

                    if (milesToLastInferedPosition > (anAircraft.AircraftData.IsOnGround ? 45 : maximumMilesFromPlayerToSpawn) && anAircraft.AircraftData.InSim)
                    {
                        aiAircraftManager.RemoveAircraftFromSim(anAircraft);
                    }

                    float minimumMilesFromPlayerToSpawn = commonData.PlayerData.altitude > 19200 ? 100 : 50;

                    // Injection also needs a live sim connection and an aircraft that is not
                    // already in or entering the sim, or waiting to spawn.
                    if (milesToLastInferedPosition < (anAircraft.AircraftData.IsOnGround ? 40 : minimumMilesFromPlayerToSpawn) &&
                        !anAircraft.AircraftData.InSim && !anAircraft.AircraftData.InjectingSim &&
                        Singleton<ServerCommunicator>.exists && Singleton<ServerCommunicator>.main.IsSimConnected &&
                        anAircraft.AILogicController != null &&
                        !(anAircraft.AILogicController.CurrentLogicState is TrafficWaitingForSpawnState))
                    {
                        anAircraft.AircraftData.TrafficInjector.TryInjectAircraftFromFeeder(anAircraft,
                            commonData.PlayerData.simIs2024, null);
                    }

                    // Aircraft still waiting to spawn are not removed.
                    float maxMilesJettison = commonData.PlayerData.altitude > 19200 ? 305 : 150;
                    if (!(anAircraft.AILogicController.CurrentLogicState is TrafficWaitingForSpawnState))
                    {
                        if (milesToLastInferedPosition > (anAircraft.AircraftData.IsOnGround ? 150 : maxMilesJettison))
                            aiAircraftManager.RemoveAircraft(anAircraft, false, true);
                    }
                }

                // Departure promotion applies only to schedule traffic with both ground and
                // departure limits on.
                if (!LiveTrafficActive && activeTrafficGroundDensityLimit > 0 &&
                    activeTrafficDepartureDensityLimit > 0)
                {
                    for (int i = 0; i < aiAircraftManager.ActiveAircraft.Count; i++)
                    {
                        Aircraft anAircraft = aiAircraftManager.ActiveAircraft[i];
                        bool alreadyInDepartureQueue;
                        lock (trafficQueueLock)
                        {
                            alreadyInDepartureQueue = queuedDepartureFlightIds.Contains(anAircraft.AircraftData.TrafficExternalId);
                        }

                        if (anAircraft.AircraftData.IsOnGround && !anAircraft.AircraftData.TrafficAtDestination &&
                            !anAircraft.AircraftStateFlags.hasNoTaxiPath)
                        {
                            if (anAircraft.AILogicController.CurrentFlightState.Equals(FlightState.Parked) &&
                                anAircraft.AircraftData.HasZuluDepartTime && !alreadyInDepartureQueue)
                            {
                                // Forward seconds to scheduled takeoff. A takeoff time already
                                // passed wraps to nearly a week, so that aircraft is not promoted
                                // here.
                                int secondstilltakeoff = WrapKey(anAircraft.AircraftData.zuluDepartTimeSeconds, simSecondsInWeek);

                                // Within 20 minutes of departure at the player's airport: spawn the tug and switch on nav lights.
                                if (secondstilltakeoff < 1200 && anAircraft.AircraftData.TrafficDepartureIsPlayerAirport)
                                {
                                    if (!anAircraft.AILogicController.PushbackTugController.tugSpawnedFlag)
                                        anAircraft.AILogicController.PushbackTugController.SpawnTug();

                                    if (anAircraft.AircraftData.InSim && !anAircraft.AircraftData.isPreDepartureNavOn)
                                    {
                                        anAircraft.AircraftData.TrafficInjector.UpdateAircraftNavLights(anAircraft, true);
                                        anAircraft.AircraftData.SetIsPreDepartureNavOn(true);
                                    }
                                }

                                // Within 20 seconds of takeoff the aircraft enters the departure
                                // queue, keyed by the remaining seconds so the earliest leaves
                                // first.
                                if (secondstilltakeoff < 20)
                                {
                                    lock (trafficQueueLock)
                                    {
                                        queuedTrafficFlightsDeparture.Enqueue(anAircraft.AircraftData.TrafficExternalId,
                                            secondstilltakeoff);
                                        queuedDepartureFlightIds.Add(anAircraft.AircraftData.TrafficExternalId);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The failure dialog is raised once, on the first cycle after a failed load.
            if (isTrafficDataFailed && !shownTrafficErrorMessage)
            {
                commonData.OnDisplayError.Invoke(
                    "Traffic data failed to load and will not be displayed for this flight.", false, false);
                shownTrafficErrorMessage = true;
            }

            // Loading is reported complete after any finished load, success or failure.
            if (isTrafficDataLoaded || isTrafficDataFailed)
                commonData.TrafficLoadingComplete.SetValue(true);

            if (Application.isEditor)
            {
                // Editor-only guard: for each tail number held by more than one active aircraft,
                // the first is kept and the rest are removed.
                var dupes = aiAircraftManager.ActiveAircraft
                    .GroupBy(a => a.AircraftData.TailNumber)
                    .Where(g => g.Count() > 1)
                    .ToList();

                if (dupes.Count > 0)
                {
                    EventLogger.Log($"[Traffic] Duplicate aircraft exist {string.Join(",", dupes.Select(g => g.Key).ToList())}");
                    foreach (var dupe in dupes)
                    {
                        foreach (var dupeAircraft in dupe.Skip(1))
                            aiAircraftManager.RemoveAircraft(dupeAircraft, false, true);
                    }
                }
            }
        }

        /// <summary>
        /// Runs synchronously under the lock and takes at most one item from each queue per call.
        /// Ground, arrival and enroute capacity counts pending inserts too; for example, with a
        /// ground limit of 30, 25 active plus 4 pending gives 29, so one more may inject.
        /// Departures compare only against taxiing aircraft.
        /// </summary>
        private void ProcessQueuesAsync()
        {
            lock (trafficQueueLock)
            {
                if (queuedTrafficFlightsDeparture.Count > 0 &&
                    aiAircraftManager.ActiveGroundTaxiingAircraftCount < activeTrafficDepartureDensityLimit)
                {
                    // The id leaves its set on dequeue even if the aircraft has gone or is no
                    // longer parked, so such a departure is simply dropped.
                    var anAircraftDataTrafficDepartureExtId = queuedTrafficFlightsDeparture.Dequeue();
                    queuedDepartureFlightIds.Remove(anAircraftDataTrafficDepartureExtId);

                    var anAircraft = aiAircraftManager.GetAircraftByExternalId(anAircraftDataTrafficDepartureExtId);
                    
                    if (anAircraft != null && anAircraft.AILogicController != null && 
                          anAircraft.AILogicController.CurrentLogicState is TrafficParkedState)
                    {
                        aiAircraftManager.OnDepartAircraft(anAircraftDataTrafficDepartureExtId, true, false);
                    }
                }

                if (queuedTrafficFlightsGround.Count > 0 &&
                    aiAircraftManager.ActiveGroundAircraftCount + aiAircraftManager.insertTriedGround.Count < activeTrafficGroundDensityLimit)
                {
                    var aTrafficFlight = queuedTrafficFlightsGround.Dequeue();
                    queuedGroundFlightIds.Remove(aTrafficFlight.FlightId);

                    aiAircraftManager.OnInjectAircraftFromTrafficFlight(aTrafficFlight.TrafficFlight,
                        aTrafficFlight.Livery, aTrafficFlight.TimeElapsedPercent, aTrafficFlight.IsAtDestination,
                        aTrafficFlight.IsParked, aTrafficFlight.IsDeparting,
                        aTrafficFlight.IsMidTaxiInjection, aTrafficFlight.LiveMidTaxi, aTrafficFlight.LiveEnroutePosition,
                        aTrafficFlight.DepartImmediately,
                        aTrafficFlight.LiveAltitudeFeet, aTrafficFlight.LiveHeadingDegrees);
                }

                if (queuedTrafficFlightsArrivals.Count > 0 &&
                    aiAircraftManager.ActiveAirbouneArrivalAircraftCount + aiAircraftManager.insertTriedArrival.Count <
                    activeTrafficArrivalDensityLimit)
                {
                    var aTrafficFlight = queuedTrafficFlightsArrivals.Dequeue();
                    queuedArrivalFlightIds.Remove(aTrafficFlight.FlightId);

                    aiAircraftManager.OnInjectAircraftFromTrafficFlight(aTrafficFlight.TrafficFlight,
                        aTrafficFlight.Livery,
                        aTrafficFlight.TimeElapsedPercent, aTrafficFlight.IsAtDestination, aTrafficFlight.IsParked,
                        aTrafficFlight.IsDeparting,
                        aTrafficFlight.IsMidTaxiInjection, aTrafficFlight.LiveMidTaxi, aTrafficFlight.LiveEnroutePosition,
                        aTrafficFlight.DepartImmediately,
                        aTrafficFlight.LiveAltitudeFeet, aTrafficFlight.LiveHeadingDegrees);
                }

                if (queuedTrafficFlightsEnroute.Count > 0 &&
                    aiAircraftManager.ActiveAirbouneEnrouteAircraftCount + aiAircraftManager.insertTriedEnroute.Count <
                    activeTrafficEnrouteDensityLimit)
                {
                    var aTrafficFlight = queuedTrafficFlightsEnroute.Dequeue();
                    queuedEnrouteFlightIds.Remove(aTrafficFlight.FlightId);

                    aiAircraftManager.OnInjectAircraftFromTrafficFlight(aTrafficFlight.TrafficFlight,
                        aTrafficFlight.Livery,
                        aTrafficFlight.TimeElapsedPercent, aTrafficFlight.IsAtDestination, aTrafficFlight.IsParked,
                        aTrafficFlight.IsDeparting,
                        aTrafficFlight.IsMidTaxiInjection, aTrafficFlight.LiveMidTaxi, aTrafficFlight.LiveEnroutePosition,
                        aTrafficFlight.DepartImmediately,
                        aTrafficFlight.LiveAltitudeFeet, aTrafficFlight.LiveHeadingDegrees);
                }
            }
        }

        // ===== Live-data injection API =================================================
        // These methods append flights to the same queues the lookup-table path uses,
        // skipping ids that are already queued.
        // ================================================================================

        public void EnqueueLiveGround(QueuedTrafficFlight flight, int priority)
        {
            lock (trafficQueueLock)
            {
                // Duplicate ids are ignored under the same lock the schedule scans use, so live
                // and schedule entries share one de-duplication index per queue.
                if (queuedGroundFlightIds.Contains(flight.FlightId)) return;
                queuedTrafficFlightsGround.Enqueue(flight, priority);
                queuedGroundFlightIds.Add(flight.FlightId);
            }
        }

        public void EnqueueLiveArrival(QueuedTrafficFlight flight, float priorityDistanceNm)
        {
            lock (trafficQueueLock)
            {
                if (queuedArrivalFlightIds.Contains(flight.FlightId)) return;
                queuedTrafficFlightsArrivals.Enqueue(flight, priorityDistanceNm);
                queuedArrivalFlightIds.Add(flight.FlightId);
            }
        }

        public void EnqueueLiveEnroute(QueuedTrafficFlight flight, float priorityDistanceNm)
        {
            lock (trafficQueueLock)
            {
                if (queuedEnrouteFlightIds.Contains(flight.FlightId)) return;
                queuedTrafficFlightsEnroute.Enqueue(flight, priorityDistanceNm);
                queuedEnrouteFlightIds.Add(flight.FlightId);
            }
        }

        public void EnqueueLiveDeparture(string aircraftId, int priority)
        {
            lock (trafficQueueLock)
            {
                // Departures also reject an empty aircraft id before touching the queue.
                if (string.IsNullOrEmpty(aircraftId) || queuedDepartureFlightIds.Contains(aircraftId)) return;
                queuedTrafficFlightsDeparture.Enqueue(aircraftId, priority);
                queuedDepartureFlightIds.Add(aircraftId);
            }
        }

        /// <summary>
        /// Stops this component's coroutines on quit unless the quit guard is blocking it; HTTP
        /// posts already in flight are not coroutines and are not stopped.
        /// </summary>
        private void OnApplicationQuit()
        {
            if (ApplicationQuitGuard.QuitBlocked) return;

            StopAllCoroutines();
        }
    }
}
