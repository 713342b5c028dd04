/*
 * Polls a nearby-traffic endpoint on a timed coroutine, decodes the MessagePack reply and keeps
 * one row per live flight id, then turns changes between polls into AI traffic actions. PollLoop
 * picks a radius and cadence from the player's state and drives DoPollOnce. DoPollOnce merges
 * rows, sweeps stale ones, runs the per-flight phase detector, pushes positions and callsigns to
 * aircraft already in the sim, and counts stranded triggered flights, in that order. The detector
 * either repoints a matching parked AI aircraft or builds a TrafficFlightDB and queues it on
 * TrafficDataFeeder as a ground, enroute, arrival or runway-departure injection. byFlightId and
 * phaseByFlightId are shared by every step, and entries leave both together.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using TrafficAI;
using UnityEngine;
using UnityEngine.Networking;

namespace Navigraph
{
    // Polls Navigraph's live traffic feed (/v1/real-traffic/positions/nearby) and detects real-world
    // flights departing an actual airport the player is standing at. The feed can't say whether an
    // aircraft is boarding/taxiing/pushing back - it reports a raw state vector only - so this is a
    // best-effort heuristic over the poll stream, not a direct reading of the pilots' actions.
    public class NavigraphTrafficFeed : Singleton<NavigraphTrafficFeed>
    {
        /// <summary>
        /// Scene data that every step reads: player position, altitude and flight plan, plus the
        /// airport, airline, aircraft-type and route tables. Many methods return early when it or
        /// its PlayerData is null.
        /// </summary>
        [SerializeField] private CommonData commonData;
        /// <summary>
        /// Setting observed through OnValueChanged while the component is enabled; turning it off
        /// wipes the tracked state via HandleToggleChanged.
        /// </summary>
        [SerializeField] private BoolValue liveTrafficEnabledSetting;

        // Injection helpers, looked up lazily from the scene.
        private AIAircraftManager cachedAiAircraftManager;
        private TrafficDataFeeder cachedTrafficDataFeeder;
        private TrafficModelManager cachedTrafficModelManager;

        /// <summary>
        /// Figures for the debug panel only; nothing in the polling or detection path reads them.
        /// </summary>
        private int lastPollAircraftCount;
        private int lastPollBytes;
        private int pollsCompleted;
        /// <summary>
        /// Handle from StartCoroutine, kept so OnDisable can stop the loop that OnEnable started.
        /// </summary>
        private Coroutine pollLoopCoroutine;
        /// <summary>
        /// Stops two polls from overlapping. PollLoop checks it before starting a poll, and
        /// DoPollOnce refuses to run while it is set. Every return path of DoPollOnce after it sets
        /// the flag clears it again, as does PollLoop's exception handler.
        /// </summary>
        private bool pollInFlight;
        /// <summary>
        /// Unscaled realtime before which PollLoop won't start another poll. Setting it to 0 lets
        /// the next one-second loop tick poll at once.
        /// </summary>
        private float nextPollAllowedRealtime;
        /// <summary>
        /// Set by DoPollOnce when it stops before sending a request, on a token failure or an empty
        /// token. PollLoop reads and clears it to shorten the wait to
        /// kPollRetryAfterAuthFailSeconds.
        /// </summary>
        private bool pollAbortedBeforeRequest;
        private const float kPollRetryAfterAuthFailSeconds = 5f;
        /// <summary>
        /// One-shot flag armed by DebugDumpFeedSchema and consumed by the next poll that decodes an
        /// aircraft list.
        /// </summary>
        private bool dumpFeedSchemaNextPoll;

        /// <summary>
        /// Tracked live rows keyed by the feed's flight id. MergeFresh updates them in place;
        /// SweepStale, the player-callsign filters and PurgeTrackedCallsign remove them.
        /// </summary>
        private readonly Dictionary<string, NavigraphRealTrafficAircraft> byFlightId = new Dictionary<string, NavigraphRealTrafficAircraft>();
        /// <summary>
        /// Flight ids whose callsign change was refused because another active aircraft holds the
        /// new callsign. Membership makes the refusal log once per flight, until a later change
        /// goes through and the id is removed.
        /// </summary>
        private readonly HashSet<string> driftBlockedFlightIds = new HashSet<string>();
        /// <summary>
        /// DateTime.MinValue means no poll has started yet; DebugLastPollAgo reports that as never.
        /// </summary>
        private DateTime lastPollStartedUtc = DateTime.MinValue;
        private string lastPollStatus = "(no poll yet)";
        private string lastError = string.Empty;
        /// <summary>
        /// Written by PollLoop from the chosen radius, and read through CurrentIntervalSeconds and
        /// FeedGraceSeconds.
        /// </summary>
        private float currentPollIntervalSeconds = 20f;
        /// <summary>
        /// Used only while the player is on the ground. It starts true, so the first ground poll
        /// uses the wider 280 km ring.
        /// </summary>
        private bool nextPollUsesExtendedRadius = true;
        /// <summary>
        /// Detector state per flight id. A missing id reads as DetectorPhase.Unknown, because that
        /// member is the enum's zero value.
        /// </summary>
        private readonly Dictionary<string, DetectorPhase> phaseByFlightId = new Dictionary<string, DetectorPhase>();
        /// <summary>
        /// Bounded list of detector messages, capped at kRecentEventsCapacity, shown through
        /// DebugRecentEvents.
        /// </summary>
        private readonly Queue<string> recentEvents = new Queue<string>();
        /// <summary>
        /// Reusable set filled by CollectBufferedLiveFlightIds in both the orphan scan and
        /// re-injection, so neither allocates a new set per poll.
        /// </summary>
        private readonly HashSet<string> bufferedLiveIdScratch = new HashSet<string>();
        /// <summary>
        /// Counts consecutive polls in which a Triggered airborne flight was missing from the sim.
        /// An entry is removed as soon as one scan doesn't find that flight orphaned.
        /// </summary>
        private readonly Dictionary<string, int> orphanMissPolls = new Dictionary<string, int>();
        /// <summary>
        /// Ids found orphaned in the current scan; afterwards, any orphanMissPolls key not in here
        /// is removed.
        /// </summary>
        private readonly HashSet<string> orphanSeenThisPoll = new HashSet<string>();
        /// <summary>
        /// Ids already logged as orphans, so each unbroken orphan run logs once.
        /// </summary>
        private readonly HashSet<string> orphanReportedFlightIds = new HashSet<string>();

        /// <summary>
        /// Each of these three properties searches the scene only while its cache is null. A
        /// manager created after this component, or destroyed and recreated, is therefore picked up
        /// on a later access.
        /// </summary>
        private AIAircraftManager AiAircraftManager
        {
            get
            {
                if (cachedAiAircraftManager == null)
                    cachedAiAircraftManager = FindFirstObjectByType<AIAircraftManager>();
                return cachedAiAircraftManager;
            }
        }

        private TrafficDataFeeder TrafficDataFeeder_
        {
            get
            {
                if (cachedTrafficDataFeeder == null)
                    cachedTrafficDataFeeder = FindFirstObjectByType<TrafficDataFeeder>();
                return cachedTrafficDataFeeder;
            }
        }

        private TrafficModelManager TrafficModelManager_
        {
            get
            {
                if (cachedTrafficModelManager == null)
                    cachedTrafficModelManager = FindFirstObjectByType<TrafficModelManager>();
                return cachedTrafficModelManager;
            }
        }

        /// <summary>
        /// Read-only view of the live tracked set. Rows change in place between polls rather than
        /// being replaced.
        /// </summary>
        public IReadOnlyDictionary<string, NavigraphRealTrafficAircraft> ByFlightId => byFlightId;

        /// <summary>
        /// Raised after each successful poll and from ResetLiveTrafficState; failed polls don't
        /// raise it.
        /// </summary>
        public event Action OnFeedUpdated;

        // True when the player has enabled Live Traffic AND is signed in to Navigraph — i.e. the
        // feed is actually running.
        public bool IsLiveTrafficActive =>
            liveTrafficEnabledSetting != null
            && liveTrafficEnabledSetting.Value
            && Singleton<NavigraphAuthManager>.exists
            && Singleton<NavigraphAuthManager>.main.IsLinked;

        // True the moment the setting is on, independent of whether a poll is in flight this exact second.
        public bool IsLiveTrafficEnabled =>
            liveTrafficEnabledSetting != null && liveTrafficEnabledSetting.Value;

        // Single chokepoint for any code path that needs the feed to stop.
        public void DisableLiveTraffic()
        {
            // Only flips the setting to false; no tracked state is touched here.
            liveTrafficEnabledSetting?.SetValue(false);
        }

        // True only while a poll request is actually in flight - distinct from IsLiveTrafficActive,
        // which stays true between polls for the whole time the feed is supposed to be running.
        public bool IsPolling { get; private set; }

        // Interval of the current poll cadence; 20s when no feed exists.
        public static float CurrentIntervalSeconds =>
            Singleton<NavigraphTrafficFeed>.exists ? Singleton<NavigraphTrafficFeed>.main.currentPollIntervalSeconds : 20f;
        /// <summary>
        /// Rows not seen for two and a half poll intervals are dropped by SweepStale: 50 s at the
        /// 20 s cadence, 100 s at 40 s, and 150 s at 60 s.
        /// </summary>
        public static float FeedGraceSeconds => CurrentIntervalSeconds * 2.5f;

        // --- departure-detection knobs ---
        private const int kStationarySpeedKnotsMax = 2;             // <=2 kt on ground => stopped/parked
        private const int kMovingSpeedKnotsMin = 3;                 // >=3 kt on ground (next poll) => rolling out
        private const float kAirportProximityNauticalMiles = 5f;    // matching an "I'm at this airport" feel
        private const int kFirstObservationTaxiSpeedMax = 30;       // a first-ever sighting moving below this is far
                                                                    // more likely to be pushback/taxi than an
                                                                    // arrival/overflight.
        private const int kCruiseVerticalRateThresholdFpm = 500;    // within this = level flight, live altitude usable as cruise
        private const int kFreshDepartureMinClimbFpm = 300;         // climbing at least this fast = fresh departure
        private const int kFreshDepartureMaxAglFeet = 4000;         // still this low above the origin's elevation
        private const float kFreshDepartureMaxDistToOriginNm = 15f; // and still this close to the origin

        // Diagnostic counters - watch live-injection decisions/outcomes on the Debug panel.
        private int totalTriggers;       // detector said "this aircraft just left the gate"
        private int totalMatches;         // reposition actually succeeded
        private int totalNoMatches;       // reposition found no parked aircraft
        private int totalParkedInjected;  // fresh aircraft spawned at gate for a scheduled departure
        private int totalMidTaxiInjected; // fresh aircraft spawned mid-taxi (first seen moving) to depart
        private int totalEnrouteInjected; // fresh aircraft spawned already airborne
        private int totalArrivalInjected; // fresh aircraft spawned airborne, inbound TO the player's airports
        private int totalRunwayDepartureInjected; // fresh aircraft spawned at the runway as a fresh departure
        private int totalInjectSkipped;   // no type / no destination / no livery match - couldn't inject

        /// <summary>
        /// False until ProcessDepartureDetection completes its first pass. That pass is the only
        /// one in which TryHandleFirstRunMover is tried.
        /// </summary>
        private bool firstFeedPollProcessed;
        private const int kRecentEventsCapacity = 30;
        /// <summary>
        /// Makes the waiting-for-initial-injection message print once for the component's lifetime.
        /// </summary>
        private bool loggedWaitingForInitialInjection;
        /// <summary>
        /// Shared by ScanTriggeredOrphans, which uses it to decide when to count and log, and by
        /// TryReinjectStrandedTriggered, which uses it to decide when to re-inject.
        /// </summary>
        private const int kOrphanConsecutivePollsToCount = 3;

        /// <summary>
        /// Forgets every tracked row and detector phase, and re-arms first-poll handling and the
        /// wide ground ring. Counters, the event log and the orphan bookkeeping are left as they
        /// are. Listeners are notified, so anything built from ByFlightId empties out.
        /// </summary>
        public void ResetLiveTrafficState(string statusLabel = "(reset)")
        {
            byFlightId.Clear();
            phaseByFlightId.Clear();
            driftBlockedFlightIds.Clear();
            firstFeedPollProcessed = false;
            nextPollUsesExtendedRadius = true;
            nextPollAllowedRealtime = 0f; // let the loop poll again the moment the setting is back on
            lastPollStatus = statusLabel;
            lastPollAircraftCount = 0;
            OnFeedUpdated?.Invoke();
        }

        // --- MonoBehaviour lifecycle ---
        protected override void OnEnable()
        {
            // Base call first, then the toggle subscription, then the loop. The loop's own opening
            // wait means the first poll comes seconds later, not this frame.
            base.OnEnable();
            if (liveTrafficEnabledSetting != null)
                liveTrafficEnabledSetting.OnValueChanged += HandleToggleChanged;
            pollLoopCoroutine = StartCoroutine(PollLoop());
        }

        protected override void OnDisable()
        {
            if (liveTrafficEnabledSetting != null)
                liveTrafficEnabledSetting.OnValueChanged -= HandleToggleChanged;
            // Stopping the coroutine can cut a poll off mid-request, so the in-flight flags are
            // cleared here. Otherwise a restarted loop would still see pollInFlight set and never
            // poll.
            if (pollLoopCoroutine != null)
            {
                StopCoroutine(pollLoopCoroutine);
                pollLoopCoroutine = null;
                pollInFlight = false;
                IsPolling = false;
            }
            base.OnDisable();
        }

        /// <summary>
        /// Turning the setting on re-arms the cadence, so polling resumes within about a second.
        /// Turning it off drops all tracked state.
        /// </summary>
        private void HandleToggleChanged(bool newValue)
        {
            if (newValue)
            {
                nextPollAllowedRealtime = 0f;
            }
            else
            {
                ResetLiveTrafficState("(toggled off)");
            }
        }

        /// <summary>
        /// Runs for as long as the component is enabled. Every second it checks ShouldPoll, the
        /// in-flight flag and the cadence timestamp. When all three pass, it picks a radius, sets
        /// the next allowed time from that radius, then steps DoPollOnce to completion.
        /// </summary>
        private IEnumerator PollLoop()
        {
            // Initial grace window: no traffic pool exists at scene start, so there's nothing to feed yet.
            yield return new WaitForSeconds(Mathf.Min(5f, 20f));

            while (true)
            {
                if (ShouldPoll() && !pollInFlight && Time.realtimeSinceStartup >= nextPollAllowedRealtime)
                {
                    int radius;
                    // Radius and cadence by player state. On the ground the rings go 280 km, then
                    // 150 km, then 280 km, with the next poll allowed after 40 s, 20 s, 40 s.
                    // Airborne above 19,200 ft it is 550 km every 60 s; airborne lower, 280 km
                    // every 40 s.
                    if (commonData.PlayerData.isOnGround)
                    {
                        // On the ground, alternate between the wide and the close ring.
                        radius = nextPollUsesExtendedRadius ? 280 : 150;
                        nextPollUsesExtendedRadius = !nextPollUsesExtendedRadius;
                    }
                    else if (commonData.PlayerData.altitude > 19200f)
                    {
                        radius = 550;
                    }
                    else
                    {
                        radius = 280;
                    }
                    currentPollIntervalSeconds = IntervalForRadiusSeconds(radius);
                    // The next allowed time counts from the start of this poll, so a slow request
                    // eats into the interval instead of extending it.
                    nextPollAllowedRealtime = Time.realtimeSinceStartup + currentPollIntervalSeconds;
                    var poll = DoPollOnce(radius);
                    // C# doesn't allow yield return inside a try block that has a catch. So the
                    // inner iterator is advanced by hand: MoveNext runs inside the try, and the
                    // yield happens outside it.
                    while (true)
                    {
                        object current;
                        try
                        {
                            if (!poll.MoveNext()) break;
                            current = poll.Current;
                        }
                        catch (Exception ex)
                        {
                            // Without this the loop dies silently, leaving pollInFlight stuck true forever.
                            // Log it, reset the poll state, and keep going rather than dying.
                            pollInFlight = false;
                            IsPolling = false;
                            lastError = $"{ex.GetType().Name}: {ex.Message}";
                            lastPollStatus = $"exception: {ex.GetType().Name}";
                            EventLogger.Log($"[NavigraphTrafficFeed] Poll threw {ex.GetType().Name}: {ex.Message} | loop CONTINUES, next poll in {currentPollIntervalSeconds:F0}s | {ex.StackTrace}", true);
                            break;
                        }
                        // Hands each wait from DoPollOnce up to Unity, so the token wait and the
                        // web request still suspend this coroutine frame by frame.
                        yield return current;
                    }
                    // pollAbortedBeforeRequest (no usable access token) already advanced
                    // nextPollAllowedRealtime past the whole configured interval - roll that back to
                    // the short retry window.
                    if (pollAbortedBeforeRequest)
                    {
                        pollAbortedBeforeRequest = false;
                        nextPollAllowedRealtime = Time.realtimeSinceStartup + kPollRetryAfterAuthFailSeconds;
                    }
                }
                // One-second tick between checks, independent of the poll interval.
                yield return new WaitForSeconds(1f);
            }
        }

        // Wider rings are polled less often.
        private static float IntervalForRadiusSeconds(int radiusKm)
        {
            if (radiusKm > 300) return 60f;
            if (radiusKm > 150) return 40f;
            return 20f;
        }

        /// <summary>
        /// Stricter than IsLiveTrafficActive. It also needs player data with a position other than
        /// exactly 0,0, and a TrafficDataFeeder that exists and has finished its initial
        /// population.
        /// </summary>
        private bool ShouldPoll()
        {
            if (liveTrafficEnabledSetting == null || !liveTrafficEnabledSetting.Value) return false;
            if (!Singleton<NavigraphAuthManager>.exists || !Singleton<NavigraphAuthManager>.main.IsLinked) return false;
            if (commonData == null || commonData.PlayerData == null) return false;
            if (commonData.PlayerData.playerLatitude == 0d && commonData.PlayerData.playerLongitude == 0d) return false;
            // Wait for the bulk initial injection to fully finish before polling.
            var feederForIntro = TrafficDataFeeder_;
            if (feederForIntro == null || feederForIntro.IsInitialPopulation)
            {
                if (!loggedWaitingForInitialInjection)
                {
                    Debug.Log("[NavigraphTrafficFeed] Waiting for initial traffic injection to complete before polling.");
                    loggedWaitingForInitialInjection = true;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs one poll end to end: token, HTTP request, MessagePack decode, then merge and
        /// detection. Each failing stage records lastError and lastPollStatus, clears the in-flight
        /// flags and ends without touching the tracked rows. The previous data therefore stays
        /// until SweepStale ages it out.
        /// </summary>
        private IEnumerator DoPollOnce(int radiusKm)
        {
            if (pollInFlight) yield break;
            pollInFlight = true;
            IsPolling = true;
            lastPollStartedUtc = DateTime.UtcNow;

            // The token call is a Task. WaitUntil checks IsCompleted every frame, so the main
            // thread isn't blocked while the task runs.
            var tokenTask = Singleton<NavigraphAuthManager>.main.GetAccessTokenAsync();
            yield return new WaitUntil(() => tokenTask.IsCompleted);
            if (tokenTask.IsFaulted)
            {
                // Transient - the next run retries.
                lastError = tokenTask.Exception?.GetBaseException().Message ?? "(unknown)";
                lastPollStatus = $"token error: {lastError}";
                EventLogger.LogThrottled("navigraph_token_acquire_fail",
                    $"[NavigraphTrafficFeed] Could not get access token (will retry shortly): {lastError}",
                    minIntervalSeconds: 60.0);
                // Marks the abort so PollLoop retries after kPollRetryAfterAuthFailSeconds instead
                // of waiting a full interval.
                pollAbortedBeforeRequest = true;
                pollInFlight = false;
                IsPolling = false;
                yield break;
            }
            string accessToken = tokenTask.Result;
            // An empty token is handled like a failed one: no request is sent, and the short retry
            // applies.
            if (string.IsNullOrEmpty(accessToken))
            {
                lastPollStatus = "no token";
                pollAbortedBeforeRequest = true;
                pollInFlight = false;
                IsPolling = false;
                yield break;
            }

            double lat = commonData.PlayerData.playerLatitude;
            double lon = commonData.PlayerData.playerLongitude;
            // Coordinates are formatted with G17 in the invariant culture. The query therefore
            // always gets a dot as decimal separator and the full double precision, whatever the
            // system locale.
            string url = $"https://api.navigraph.com/v1/real-traffic/positions/nearby" +
                         $"?lat={lat.ToString("G17", System.Globalization.CultureInfo.InvariantCulture)}" +
                         $"&lon={lon.ToString("G17", System.Globalization.CultureInfo.InvariantCulture)}" +
                         $"&radiusKm={radiusKm}";

            // UnityWebRequest - deliberately NOT HttpClient.
            byte[] rawBytes = null;

            int responseCode = 0;
            // The using block disposes the request when it exits, so the response bytes and the
            // error body are read inside it.
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                request.SetRequestHeader("Authorization", $"Bearer {accessToken}");
                request.SetRequestHeader("Accept", "application/msgpack, application/x-msgpack, */*");
                // A 15-second timeout; a timed-out request comes back as a non-success result and
                // takes the failure branch below.
                request.timeout = 15;
                yield return request.SendWebRequest();

                responseCode = (int)request.responseCode;
                // HTTP failures don't set pollAbortedBeforeRequest, so the next attempt waits the
                // full interval that PollLoop chose.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    string body = request.downloadHandler?.text ?? string.Empty;
                    lastError = $"HTTP {responseCode} {request.error}";
                    lastPollStatus = $"failed: {lastError}";
                    EventLogger.Log($"[NavigraphTrafficFeed] Poll failed. {lastError}. Body: {(!string.IsNullOrEmpty(body) ? body : "(empty)")}", false);
                    pollInFlight = false;
                    IsPolling = false;
                    yield break;
                }
                // A null payload becomes an empty array, so both Length and the decoder get a
                // non-null buffer.
                rawBytes = request.downloadHandler.data ?? Array.Empty<byte>();
            }

            lastPollBytes = rawBytes.Length;

            object decoded;
            try
            {
                decoded = NavigraphMessagePackReader.Read(rawBytes);
            }
            catch (Exception ex)
            {
                lastError = "decode failed: " + ex.Message;
                lastPollStatus = lastError;
                Debug.LogError("[NavigraphTrafficFeed] MessagePack decode failed: " + ex.Message);
                pollInFlight = false;
                IsPolling = false;
                yield break;
            }

            string shapeNoun;
            var aircraftList = NavigraphMessagePackReader.ExtractAircraftList(decoded, out shapeNoun);
            if (aircraftList == null)
            {
                lastError = "no aircraft array in response";
                lastPollStatus = lastError;
                EventLogger.Log("[NavigraphTrafficFeed] No aircraft array in response. Top-level type: " + (decoded?.GetType().Name ?? "null"), true);
                pollInFlight = false;
                IsPolling = false;
                yield break;
            }

            // The dump sees the raw maps before MergeFresh filters out player rows.
            if (dumpFeedSchemaNextPoll)
            {
                dumpFeedSchemaNextPoll = false;
                DumpFeedSchema(aircraftList);
            }

            // MergeFresh runs first so later steps see this poll's values. SweepStale runs before
            // detection so dropped flights lose their phases first. ScanTriggeredOrphans runs last
            // so it sees what this same poll queued or activated.
            MergeFresh(aircraftList);
            SweepStale();
            ProcessDepartureDetection();
            // Order matters: repositions/new injections earlier so the scan sees them as accounted for.
            RefreshBufferedLivePositions();
            RefreshActiveLiveFixes();
            RefreshActiveLiveCallsigns();
            ScanTriggeredOrphans();

            // The status shows payload size against tracked count. These can differ, because
            // filtered rows are removed and rows from earlier polls stay until they go stale.
            lastPollAircraftCount = byFlightId.Count;
            lastPollStatus = $"OK ({aircraftList.Count} in payload, {byFlightId.Count} tracked)";
            lastError = string.Empty;
            pollsCompleted++;

            OnFeedUpdated?.Invoke();
            pollInFlight = false;
            IsPolling = false;
        }

        // Diagnostic: logs every distinct key name seen anywhere across the feed's payload, plus one
        // example value with its runtime type.
        private void DumpFeedSchema(List<Dictionary<string, object>> rawList)
        {
            if (rawList == null || rawList.Count == 0)
            {
                Debug.Log("[NavigraphFeedSchema] empty payload - nothing to dump.");
                return;
            }

            // Maps each key to its first non-null example, written as the value followed by its
            // runtime type name. The whole result is logged as one line with entries separated by
            // a vertical bar.
            var keyToExample = new Dictionary<string, string>();
            foreach (var ac in rawList)
            {
                if (ac == null) continue;
                foreach (var kv in ac)
                {
                    if (keyToExample.ContainsKey(kv.Key)) continue;
                    if (kv.Value == null) continue;
                    keyToExample[kv.Key] = $"{kv.Value} ({kv.Value.GetType().Name})";
                }
                // Also note keys that exist but are null in every aircraft seen so far this pass.
                foreach (var key in ac.Keys)
                {
                    if (!keyToExample.ContainsKey(key)) keyToExample[key] = "null";
                }
            }

            var sb = new StringBuilder();
            sb.Append($"[NavigraphFeedSchema] {keyToExample.Count} keys across {rawList.Count} aircraft: ");
            bool first = true;
            foreach (var kv in keyToExample)
            {
                if (!first) sb.Append("  |  ");
                sb.Append($"{kv.Key}={kv.Value}");
                first = false;
            }
            Debug.Log(sb.ToString());
        }

        // Pushes each airborne tracked flight's latest position to the manager's buffered live fix for it.
        private void RefreshBufferedLivePositions()
        {
            if (AiAircraftManager == null) return;
            foreach (var kv in byFlightId)
            {
                var live = kv.Value;
                // Ground rows are skipped, so only airborne position, altitude and heading reach
                // buffered flights.
                if (live == null || live.isOnGround) continue;
                AiAircraftManager.RefreshBufferedLiveFix(kv.Key, new WorldCoordinate(live.latitude, live.longitude), live.altitudeFeet, live.headingDegrees);
            }
        }

        /// <summary>
        /// Orphan counts from the latest scan, with the first two reset at the start of each scan,
        /// plus the highest count seen. TriggeredOrphanPeak only ever rises.
        /// </summary>
        public int TriggeredOrphanCount { get; private set; }
        public int TriggeredOrphanInRangeCount { get; private set; }
        public int TriggeredOrphanPeak { get; private set; }

        // Counts airborne flights the detector marked Triggered that are neither active, buffered nor queued
        // for several polls in a row.
        private void ScanTriggeredOrphans()
        {
            TriggeredOrphanCount = 0;
            TriggeredOrphanInRangeCount = 0;
            var manager = AiAircraftManager;
            var feeder = TrafficDataFeeder_;
            if (manager == null || feeder == null || commonData == null || commonData.PlayerData == null) return;

            bufferedLiveIdScratch.Clear();
            manager.CollectBufferedLiveFlightIds(bufferedLiveIdScratch);
            orphanSeenThisPoll.Clear();
            // Same range rule as the detector: 305 above 19,200 ft, 150 otherwise. Here it only
            // affects the in-range count.
            float rangeNm = commonData.PlayerData.altitude > 19200f ? 305f : 150f;

            foreach (var kv in phaseByFlightId)
            {
                if (kv.Value != DetectorPhase.Triggered) continue;
                if (!byFlightId.TryGetValue(kv.Key, out var live) || live == null || live.isOnGround) continue;
                if (manager.TryGetActiveAircraftByLiveFlightId(kv.Key, out Aircraft _)) continue;
                if (bufferedLiveIdScratch.Contains(kv.Key) || feeder.IsLiveFlightQueued(kv.Key)) continue;

                orphanSeenThisPoll.Add(kv.Key);
                // TryGetValue leaves misses at 0 for a new id, so the first orphan poll stores 1.
                orphanMissPolls.TryGetValue(kv.Key, out int misses);
                misses++;
                orphanMissPolls[kv.Key] = misses;
                if (misses < kOrphanConsecutivePollsToCount) continue;

                TriggeredOrphanCount++;
                float dist = DistanceToPlayerNm(live.latitude, live.longitude);
                bool inRange = dist <= rangeNm;
                if (inRange) TriggeredOrphanInRangeCount++;
                if (orphanReportedFlightIds.Add(kv.Key))
                {
                    EventLogger.Log($"[TriggeredOrphan] {live.callsign} | fid={kv.Key} | dist={dist:F0}nm | inRange={inRange} | alt={live.altitudeFeet} | misses={misses} | route={live.originIcao}->{live.destinationIcao}", false);
                }
            }

            if (TriggeredOrphanCount > TriggeredOrphanPeak) TriggeredOrphanPeak = TriggeredOrphanCount;
            if (orphanMissPolls.Count == 0) return;

            // Ids not orphaned this poll are collected first and removed afterwards, so the
            // dictionary isn't changed while its keys are being enumerated.
            List<string> cleared = null;
            foreach (var id in orphanMissPolls.Keys)
            {
                if (orphanSeenThisPoll.Contains(id)) continue;
                if (cleared == null) cleared = new List<string>();
                cleared.Add(id);
            }
            if (cleared == null) return;
            foreach (var id in cleared)
            {
                orphanMissPolls.Remove(id);
                orphanReportedFlightIds.Remove(id);
            }
        }

        // Every poll, the latest airborne fix is pushed onto the active aircraft flying that live flight.
        private void RefreshActiveLiveFixes()
        {
            if (AiAircraftManager == null) return;
            foreach (var kv in byFlightId)
            {
                var live = kv.Value;
                if (live == null || live.isOnGround) continue;
                if (!AiAircraftManager.TryGetActiveAircraftByLiveFlightId(kv.Key, out Aircraft aircraft)) continue;
                // receivedRealtime uses Time.realtimeSinceStartup, the same unscaled clock as the
                // poll cadence. Ground speed and vertical rate ride along with position, altitude
                // and heading.
                aircraft.AircraftData.PushLiveFix(new LiveFix
                {
                    coord = new WorldCoordinate(live.latitude, live.longitude),
                    altitudeFeet = live.altitudeFeet,
                    headingDegrees = live.headingDegrees,
                    groundSpeedKnots = live.groundSpeedKnots,
                    verticalRateFpm = live.verticalRateFpm,
                    receivedRealtime = Time.realtimeSinceStartup
                });
            }
        }

        // Follows callsign changes in the feed, unless the new callsign is already held by another active aircraft.
        private void RefreshActiveLiveCallsigns()
        {
            var manager = AiAircraftManager;
            if (manager == null || commonData == null) return;
            var active = manager.ActiveAircraft;
            if (active == null) return;

            var callsignsInUse = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < active.Count; i++)
            {
                var aircraft = active[i];
                if (aircraft != null && aircraft.FlightPlan != null && !string.IsNullOrEmpty(aircraft.FlightPlan.planCallsign))
                    callsignsInUse.Add(aircraft.FlightPlan.planCallsign);
            }

            for (int i = 0; i < active.Count; i++)
            {
                var aircraft = active[i];
                if (aircraft == null || aircraft.FlightPlan == null || aircraft.AircraftData == null) continue;
                string flightId = aircraft.FlightPlan.liveFlightId;
                if (string.IsNullOrEmpty(flightId)) continue;
                if (!byFlightId.TryGetValue(flightId, out var live) || live == null || string.IsNullOrEmpty(live.callsign)) continue;
                // Nothing to do when the feed callsign matches the plan's, ignoring case.
                if (string.Equals(live.callsign, aircraft.FlightPlan.planCallsign, StringComparison.OrdinalIgnoreCase)) continue;

                if (callsignsInUse.Contains(live.callsign))
                {
                    // HashSet.Add returns false for an id that is already blocked, so the refusal
                    // is logged only once, until a later change succeeds and the id is removed.
                    if (driftBlockedFlightIds.Add(flightId))
                    {
                        LogEvent("Callsign drift for " + flightId + ": '" + aircraft.FlightPlan.planCallsign + "' -> '" + live.callsign + "' BLOCKED - callsign already in use by another active aircraft (would duplicate). Keeping current callsign.");
                    }
                    continue;
                }

                driftBlockedFlightIds.Remove(flightId);
                string previousCallsign = aircraft.FlightPlan.planCallsign;
                // ApplyLiveCallsign runs while planCallsign still holds the old value, and reports
                // whether the flight number or airline changed. Only that case is logged; the plan
                // callsign and the manager's key are updated either way.
                bool respoken = ApplyLiveCallsign(aircraft, live);
                aircraft.FlightPlan.planCallsign = live.callsign;
                callsignsInUse.Add(live.callsign);
                manager.RekeyTrafficReference(aircraft, live.callsign);
                // planFlightNumber is refreshed even when ApplyLiveCallsign reported no change.
                string flightNumber = ExtractFlightNumber(live.callsign, live.airline, live.registration, commonData.AirlineCodes, commonData.PlayerData);
                if (!string.IsNullOrEmpty(flightNumber))
                    aircraft.FlightPlan.planFlightNumber = flightNumber;
                if (respoken)
                {
                    LogEvent("Live callsign drift for " + flightId + ": '" + previousCallsign + "' -> '" + live.callsign + "'; respoke as '" + aircraft.AircraftData.CallsignSpoken + "'.");
                }
            }
        }

        /// <summary>
        /// Updates the aircraft's flight number and airline from a live callsign, and regenerates
        /// the text and spoken callsign only when one of them actually changed. It returns that
        /// flag. A spoken airline name is set only if the table has one for the new airline code.
        /// </summary>
        private bool ApplyLiveCallsign(Aircraft aircraft, NavigraphRealTrafficAircraft live)
        {
            if (aircraft == null || aircraft.AircraftData == null || commonData == null || live == null) return false;
            if (string.IsNullOrEmpty(live.callsign)) return false;

            bool changed = false;
            string flightNumber = ExtractFlightNumber(live.callsign, live.airline, live.registration, commonData.AirlineCodes, commonData.PlayerData);
            if (!string.IsNullOrEmpty(flightNumber) && !string.Equals(flightNumber, aircraft.AircraftData.FlightNumber, StringComparison.Ordinal))
            {
                aircraft.AircraftData.SetFlightNumber(flightNumber);
                changed = true;
            }

            if (commonData.AirlineCodes != null)
            {
                string airlineIcao = commonData.AirlineCodes.ReturnAirlineIcaoFromCallsign(live.callsign, live.registration, commonData.PlayerData);
                if (!string.IsNullOrEmpty(airlineIcao) && !string.Equals(airlineIcao, aircraft.AircraftData.CallsignIcao, StringComparison.OrdinalIgnoreCase))
                {
                    aircraft.AircraftData.SetCallsignIcao(airlineIcao);
                    string spoken = commonData.AirlineCodes.ReturnTrafficCallsignByIcao(airlineIcao, commonData.PlayerData);
                    if (!string.IsNullOrEmpty(spoken))
                        aircraft.AircraftData.SetCallsign(spoken, commonData);
                    changed = true;
                }
            }

            if (changed)
                aircraft.AircraftData.RegenerateCallsignTextAndSpoken(commonData);
            return changed;
        }

        // Merges the poll's rows into the tracked set, dropping any row carrying the player's own callsign.
        private void MergeFresh(List<Dictionary<string, object>> rawList)
        {
            // The player callsign is resolved once per merge. It is null when there is no player
            // flight plan, which turns the first filter off.
            string playerCallsign = commonData != null && commonData.PlayerData != null && commonData.PlayerData.playerAircraft != null && commonData.PlayerData.playerAircraft.FlightPlan != null
                ? commonData.PlayerData.playerAircraft.FlightPlan.planCallsign
                : null;

            foreach (var map in rawList)
            {
                // Rows that TryFromMap can't turn into an aircraft are skipped without touching
                // the tracked set.
                var fresh = NavigraphRealTrafficAircraft.TryFromMap(map);
                if (fresh == null) continue;

                // Rows with the player's current or a retired player callsign are removed along
                // with their phase, even if they were tracked before. This keeps the player's own
                // flight out of the traffic set.
                if (!string.IsNullOrEmpty(playerCallsign) && string.Equals(fresh.callsign, playerCallsign, StringComparison.OrdinalIgnoreCase))
                {
                    byFlightId.Remove(fresh.flightId);
                    phaseByFlightId.Remove(fresh.flightId);
                    continue;
                }
                if (!string.IsNullOrEmpty(fresh.callsign) && commonData != null && commonData.PlayerData != null && commonData.PlayerData.retiredPlayerCallsigns.Contains(fresh.callsign))
                {
                    byFlightId.Remove(fresh.flightId);
                    phaseByFlightId.Remove(fresh.flightId);
                    continue;
                }

                // The airline backfill runs before the merge, so both new rows and updates carry
                // the derived airline.
                BackfillAirline(fresh);
                if (byFlightId.TryGetValue(fresh.flightId, out var existing))
                {
                    existing.UpdateFrom(fresh);
                }
                else
                {
                    // A new row's previous ground speed starts equal to its current speed.
                    // Existing rows go through UpdateFrom instead of being replaced, so the object
                    // held in byFlightId stays the same.
                    fresh.previousGroundSpeedKnots = fresh.groundSpeedKnots;
                    byFlightId[fresh.flightId] = fresh;
                }
            }
        }

        /// <summary>
        /// Removes every tracked row, and its phase, whose callsign matches ignoring case; it logs
        /// only when something was removed. Ids are collected before removal, so the dictionary
        /// isn't modified during its own enumeration.
        /// </summary>
        public void PurgeTrackedCallsign(string callsign)
        {
            if (string.IsNullOrEmpty(callsign)) return;

            List<string> toRemove = null;
            foreach (var kv in byFlightId)
            {
                if (kv.Value == null || !string.Equals(kv.Value.callsign, callsign, StringComparison.OrdinalIgnoreCase)) continue;
                if (toRemove == null) toRemove = new List<string>();
                toRemove.Add(kv.Key);
            }
            if (toRemove == null) return;

            foreach (var id in toRemove)
            {
                byFlightId.Remove(id);
                phaseByFlightId.Remove(id);
            }
            EventLogger.Log($"[Turnaround] Dropped {toRemove.Count} tracked live-feed row(s) matching new player callsign {callsign}", true);
        }

        /// <summary>
        /// Leaves an airline supplied by the feed alone; otherwise derives one from callsign and
        /// registration through the airline table.
        /// </summary>
        private void BackfillAirline(NavigraphRealTrafficAircraft ac)
        {
            if (!string.IsNullOrEmpty(ac.airline)) return;
            if (commonData == null || commonData.AirlineCodes == null || commonData.PlayerData == null) return;
            ac.airline = commonData.AirlineCodes.ReturnAirlineIcaoFromCallsign(ac.callsign, ac.registration, commonData.PlayerData);
        }

        /// <summary>
        /// The cutoff is now minus FeedGraceSeconds. At a 20 s cadence it lies 50 s back: a row
        /// whose lastSeenUtc is 60 s old goes, and one 40 s old stays. Removal takes the flight's
        /// phase with it.
        /// </summary>
        private void SweepStale()
        {
            DateTime cutoff = DateTime.UtcNow.AddSeconds(-FeedGraceSeconds);
            List<string> stale = null;
            foreach (var kv in byFlightId)
            {
                if (kv.Value.lastSeenUtc < cutoff)
                {
                    if (stale == null) stale = new List<string>();
                    stale.Add(kv.Key);
                }
            }
            if (stale != null)
            {
                foreach (var id in stale)
                {
                    byFlightId.Remove(id);
                    phaseByFlightId.Remove(id);
                }
            }
        }

        /// <summary>
        /// Drops phases whose row has gone, then runs each tracked flight through the detector.
        /// isFirstPoll is captured before the loop and the flag set after it, so every flight in
        /// the first pass sees true. With no AIAircraftManager, the whole pass is skipped and the
        /// first-poll flag stays unset.
        /// </summary>
        private void ProcessDepartureDetection()
        {
            if (AiAircraftManager == null) return;

            if (phaseByFlightId.Count > 0)
            {
                List<string> gone = null;
                foreach (var id in phaseByFlightId.Keys)
                {
                    if (!byFlightId.ContainsKey(id))
                    {
                        if (gone == null) gone = new List<string>();
                        gone.Add(id);
                    }
                }
                if (gone != null)
                {
                    foreach (var id in gone)
                        phaseByFlightId.Remove(id);
                }
            }

            bool isFirstPoll = !firstFeedPollProcessed;
            foreach (var kv in byFlightId)
                ProcessAircraftForDeparture(kv.Key, kv.Value, isFirstPoll);
            firstFeedPollProcessed = true;
        }

        /// <summary>
        /// Compares last poll's phase with this poll's and takes at most one action. A flight going
        /// from Unknown to stationary queues a parked aircraft. A mover on the very first poll goes
        /// to TryHandleFirstRunMover. Any change into Airborne tries an in-range airborne
        /// injection. Stationary to moving, or a first sighting moving below the taxi limit, goes
        /// to TriggerDeparture. Success sets Triggered.
        /// </summary>
        private void ProcessAircraftForDeparture(string flightId, NavigraphRealTrafficAircraft live, bool isFirstPoll)
        {
            phaseByFlightId.TryGetValue(flightId, out var prev);
            // Triggered is sticky. Only the stranded-flight re-injection runs for the flight until
            // its row leaves the tracked set or the state is reset.
            if (prev == DetectorPhase.Triggered)
            {
                TryReinjectStrandedTriggered(flightId, live);
                return;
            }

            var phase = ClassifyPhase(live, prev);
            phaseByFlightId[flightId] = phase;

            if (prev == DetectorPhase.Unknown && phase == DetectorPhase.StationaryOnGround)
            {
                // The parked injection's result doesn't change the phase. The flight stays
                // StationaryOnGround and waits for a later move.
                TryInjectFreshAircraft(live, false, false);
            }

            // If first-run handling declines, execution falls through, and the same flight can
            // still reach TriggerDeparture through the first-observation-taxi test below.
            if (isFirstPoll && prev == DetectorPhase.Unknown && phase == DetectorPhase.MovingOnGround && live.isOnGround && TryHandleFirstRunMover(live))
            {
                phaseByFlightId[flightId] = DetectorPhase.Triggered;
                return;
            }

            if (phase == DetectorPhase.Airborne && prev != DetectorPhase.Airborne)
            {
                // Example: with the player at 25,000 ft the range is 305, so a newly airborne
                // flight 200 away is injected, while one 320 away is reset to Unknown. Since
                // Unknown differs from Airborne, that flight is tested again on every later poll
                // until it comes within range.
                float rangeNm = commonData.PlayerData.altitude > 19200f ? 305f : 150f;
                if (DistanceToPlayerNm(live.latitude, live.longitude) > rangeNm)
                {
                    // Out of range: forget the phase so it is reconsidered once it comes closer.
                    phaseByFlightId[flightId] = DetectorPhase.Unknown;
                    return;
                }
                // A failed injection leaves the phase Airborne, so this branch doesn't fire again
                // for that flight while it stays airborne.
                if (TryInjectAirborne(live))
                    phaseByFlightId[flightId] = DetectorPhase.Triggered;
                return;
            }

            bool stationaryToMoving = prev == DetectorPhase.StationaryOnGround && phase == DetectorPhase.MovingOnGround;
            // Example: a first sighting on the ground at 12 kt qualifies as taxiing; one at 45 kt
            // does not.
            bool firstObservationTaxi = prev == DetectorPhase.Unknown && phase == DetectorPhase.MovingOnGround && live.groundSpeedKnots < kFirstObservationTaxiSpeedMax;
            if (stationaryToMoving || firstObservationTaxi)
            {
                // If an active aircraft matching this registration or flight id has already
                // departed, the flight is marked handled without a new trigger.
                if (AiAircraftManager != null && AiAircraftManager.HasActiveDepartedAircraftForLiveFlight(StringUtilities.NormalizeRegistration(live.registration), flightId))
                {
                    phaseByFlightId[flightId] = DetectorPhase.Triggered;
                    return;
                }
                if (TriggerDeparture(live, firstObservationTaxi))
                    phaseByFlightId[flightId] = DetectorPhase.Triggered;
            }
        }

        // Re-injects a Triggered airborne flight that has been missing from the sim for several polls.
        private void TryReinjectStrandedTriggered(string flightId, NavigraphRealTrafficAircraft live)
        {
            if (live == null || live.isOnGround) return;
            if (commonData == null || commonData.PlayerData == null) return;
            var manager = AiAircraftManager;
            var feeder = TrafficDataFeeder_;
            if (manager == null || feeder == null) return;

            // Uses the miss count from earlier polls, since ScanTriggeredOrphans runs after
            // detection. A flight orphaned in polls 1 to 3 is re-injected in poll 4 at the
            // earliest. The checks below repeat that it isn't active, queued or buffered right
            // now, and that it is within the altitude-based range.
            if (!orphanMissPolls.TryGetValue(flightId, out int missedPolls)) return;
            if (missedPolls < kOrphanConsecutivePollsToCount) return;
            if (manager.TryGetActiveAircraftByLiveFlightId(flightId, out Aircraft _)) return;
            if (feeder.IsLiveFlightQueued(flightId)) return;

            bufferedLiveIdScratch.Clear();
            manager.CollectBufferedLiveFlightIds(bufferedLiveIdScratch);
            if (bufferedLiveIdScratch.Contains(flightId)) return;

            float rangeNm = commonData.PlayerData.altitude > 19200f ? 305f : 150f;
            float dist = DistanceToPlayerNm(live.latitude, live.longitude);
            if (dist > rangeNm) return;
            if (!TryInjectAirborne(live)) return;

            EventLogger.Log($"[TriggeredOrphan] re-injected {live.callsign} | fid={flightId} | dist={dist:F0}nm | alt={live.altitudeFeet} | missedPolls={missedPolls} | route={live.originIcao}->{live.destinationIcao}", false);
        }

        /// <summary>
        /// Airborne wins over speed. On the ground, 2 kt or less is stationary and 3 kt or more is
        /// moving. A speed between the two keeps the previous phase, so Unknown stays Unknown.
        /// </summary>
        private static DetectorPhase ClassifyPhase(NavigraphRealTrafficAircraft live, DetectorPhase prev)
        {
            if (!live.isOnGround) return DetectorPhase.Airborne;
            if (live.groundSpeedKnots <= kStationarySpeedKnotsMax) return DetectorPhase.StationaryOnGround;
            if (live.groundSpeedKnots >= kMovingSpeedKnotsMin) return DetectorPhase.MovingOnGround;
            return prev;
        }

        /// <summary>
        /// Checks that a ground departure is at a player airport, then either repoints a matching
        /// parked aircraft and queues its departure, or injects a fresh one that departs at once.
        /// Returning true makes the caller mark the flight Triggered. That also happens for the
        /// duplicate-callsign skip and after a logged repoint exception, so neither is retried.
        /// </summary>
        private bool TriggerDeparture(NavigraphRealTrafficAircraft live, bool isFirstObs)
        {
            var feeder = TrafficDataFeeder_;
            if (feeder == null) return false;

            totalTriggers++;
            // Only player airports within 5 count, so a mover anywhere else is dropped.
            var airport = FindNearestPlayerAirport(live.latitude, live.longitude);
            if (airport == null)
            {
                LogEvent(live.callsign + "/" + live.registration + " " + live.aircraftType + ": moving-on-ground detected but not at a player airport - dropping.");
                return false;
            }

            if (isFirstObs && !OriginMatchesAirport(live.originIcao, airport))
            {
                LogEvent(live.callsign + "/" + live.registration + ": first-observation moving at " + airport.icaoId + " but origin=" + live.originIcao + " (likely arrival/overflight) - skipping.");
                return false;
            }

            // The destination is resolved to ICAO first, so any code that resolves to this
            // airport's ICAO id is caught as an arrival.
            string resolvedDest = commonData != null && commonData.AirportData != null
                ? commonData.AirportData.ResolveToIcao(live.destinationIcao)
                : live.destinationIcao;
            if (!string.IsNullOrEmpty(resolvedDest) && string.Equals(resolvedDest, airport.icaoId, StringComparison.OrdinalIgnoreCase))
            {
                LogEvent(live.callsign + "/" + live.registration + " at " + airport.icaoId + ": dest=" + live.destinationIcao + " resolves to " + resolvedDest + " (same as airport) - this is an arrival, not a departure. Skipping.");
                return false;
            }

            LogEvent(live.callsign + "/" + live.registration + " " + live.aircraftType + ": departure detected at " + airport.icaoId +
                     ", origin=" + live.originIcao + ", dest=" + live.destinationIcao +
                     (string.IsNullOrEmpty(resolvedDest) || resolvedDest == live.destinationIcao ? "" : "(" + resolvedDest + ")") +
                     " (" + (isFirstObs ? "first-obs" : "transition") + ").");

            var matchKind = ParkedAircraftMatcher.TryMatch(live, airport, out Aircraft match);

            // The matched parked aircraft itself is left out of the duplicate check, since it is
            // the one that takes this callsign.
            if (!string.IsNullOrEmpty(live.callsign) && AiAircraftManager != null)
            {
                var active = AiAircraftManager.ActiveAircraft;
                for (int i = 0; active != null && i < active.Count; i++)
                {
                    var other = active[i];
                    if (other == null || other == match || other.FlightPlan == null) continue;
                    if (!string.Equals(other.FlightPlan.planCallsign, live.callsign, StringComparison.OrdinalIgnoreCase)) continue;
                    LogEvent("  → callsign '" + live.callsign + "' already held by an active aircraft (" + (other.AircraftData != null ? other.AircraftData.TailNumber : "?") + ") - flight already represented; skipping duplicate departure trigger.");
                    return true;
                }
            }

            if (match == null)
            {
                totalNoMatches++;
                // No parked match: a fresh aircraft is injected with departImmediately set.
                if (TryInjectFreshAircraft(live, false, true))
                {
                    LogEvent("  → no parked match at " + airport.icaoId + "; injected fresh parked aircraft + immediate departure.");
                    return true;
                }
                LogEvent("  → no parked match at " + airport.icaoId + "; could not inject (missing type/destination/livery).");
                return false;
            }

            totalMatches++;
            LogEvent("  → matched parked " + match.AircraftData.Callsign + " " + $"({match.AircraftData.TailNumber} {match.AircraftData.IcaoType}) via {matchKind}");

            // When the live destination can't be resolved, the matched airframe's own destination
            // is used only if it differs from this airport. Otherwise the trigger is declined and
            // the phase stays MovingOnGround, leaving the airborne branch to pick the flight up
            // later.
            if (string.IsNullOrEmpty(resolvedDest))
            {
                string existingDest = match.FlightPlan != null ? match.FlightPlan.planDestinationIcao : null;
                if (string.IsNullOrEmpty(existingDest) || string.Equals(existingDest, airport.icaoId, StringComparison.OrdinalIgnoreCase))
                {
                    LogEvent("  → live dest is empty and matched airframe's existing dest ('" + existingDest + "') is empty or this same airport - no usable destination for a ground departure. Declining; will inject once airborne.");
                    return false;
                }
            }

            try
            {
                RepointAircraft(match, live, airport);
                // The tug is spawned only if it hasn't been already, and before the departure is
                // queued.
                if (match.AILogicController != null && match.AILogicController.PushbackTugController != null && !match.AILogicController.PushbackTugController.tugSpawnedFlag)
                {
                    match.AILogicController.PushbackTugController.SpawnTug();
                }
                feeder.EnqueueLiveDeparture(match.AircraftData.TrafficExternalId, 0);
                LogEvent("  → repointed + departure queued.");
            }
            catch (Exception ex)
            {
                LogEvent("  → repoint/trigger failed: " + ex.Message);
                Debug.LogError($"[NavigraphTrafficFeed] Failed to repoint {match.AircraftData.Callsign}: {ex}");
            }
            return true;
        }

        // A flight already moving on the very first poll: reposition a matching parked aircraft onto the
        // taxiway, or inject a fresh one mid-taxi.
        private bool TryHandleFirstRunMover(NavigraphRealTrafficAircraft live)
        {
            if (AiAircraftManager == null || commonData == null || commonData.PlayerData == null) return false;
            var feeder = TrafficDataFeeder_;
            if (feeder == null) return false;

            var airport = FindNearestPlayerAirport(live.latitude, live.longitude);
            if (airport == null) return false;

            string resolvedDest = commonData.AirportData != null
                ? commonData.AirportData.ResolveToIcao(live.destinationIcao)
                : live.destinationIcao;
            // A destination that resolves to this airport, or an origin that isn't this airport,
            // marks an arrival. An empty origin passes OriginMatchesAirport.
            if ((!string.IsNullOrEmpty(resolvedDest) && string.Equals(resolvedDest, airport.icaoId, StringComparison.OrdinalIgnoreCase))
                || !OriginMatchesAirport(live.originIcao, airport))
            {
                LogEvent(live.callsign + "/" + live.registration + ": moving on first poll at " + airport.icaoId + " but dest=" + live.destinationIcao + " origin=" + live.originIcao + " - this is an arrival, not a mid-taxi departure. Skipping.");
                return false;
            }

            var matchKind = ParkedAircraftMatcher.TryMatch(live, airport, out Aircraft match);
            if (matchKind != ParkedAircraftMatcher.MatchKind.None && match != null)
            {
                // With a match but parked traffic disabled, this returns false rather than
                // injecting a second aircraft; the caller may then try TriggerDeparture.
                if (!feeder.IsParkedTrafficEnabled) return false;
                return TryRepositionMatchedMidTaxi(match, live, airport, matchKind);
            }
            return TryInjectFreshAircraft(live, true, false);
        }

        /// <summary>
        /// Repoints the aircraft first, moves its transform to the live ground position through the
        /// WorldPosition conversion, then departs it. Any exception is logged and reported as
        /// false, so the flight isn't marked Triggered.
        /// </summary>
        private bool TryRepositionMatchedMidTaxi(Aircraft match, NavigraphRealTrafficAircraft live, Airport airport, ParkedAircraftMatcher.MatchKind matchKind)
        {
            try
            {
                RepointAircraft(match, live, airport);
                var coord = new WorldCoordinate(live.latitude, live.longitude);
                match.transform.position = match.WorldPosition.SetPositionToWorldCoord(coord);
                totalMidTaxiInjected++;
                LogEvent($"{live.callsign}/{match.AircraftData.TailNumber} {match.AircraftData.IcaoType}: repositioning matched parked aircraft ({matchKind}) to live taxiway position at {airport.icaoId} for mid-taxi -> {match.FlightPlan.planDestinationIcao}.");
                AiAircraftManager.OnDepartAircraft(match.AircraftData.TrafficExternalId, true, true);
                return true;
            }
            catch (Exception ex)
            {
                LogEvent(live.callsign + ": matched mid-taxi reposition failed: " + ex.Message);
                Debug.LogError($"[NavigraphTrafficFeed] Matched mid-taxi reposition failed for {live.callsign}: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Builds a ground TrafficFlightDB for a live flight at a player airport and queues it on
        /// the feeder. It declines when a parked aircraft already matches, or when the type, a
        /// usable destination, the model manager or a livery is missing. Only those last four cases
        /// add to totalInjectSkipped.
        /// </summary>
        private bool TryInjectFreshAircraft(NavigraphRealTrafficAircraft live, bool liveMidTaxi, bool departImmediately = false)
        {
            if (AiAircraftManager == null || commonData == null || commonData.PlayerData == null) return false;
            var feeder = TrafficDataFeeder_;
            if (feeder == null) return false;

            string kind = liveMidTaxi ? "mid-taxi" : "parked";
            var airport = FindNearestPlayerAirport(live.latitude, live.longitude);
            if (airport == null) return false;

            // An existing parked aircraft already represents this flight.
            if (ParkedAircraftMatcher.TryMatch(live, airport, out Aircraft _) != ParkedAircraftMatcher.MatchKind.None) return false;

            if (string.IsNullOrEmpty(live.aircraftType))
            {
                totalInjectSkipped++;
                LogEvent(live.callsign + "/" + live.registration + " " + kind + " at " + airport.icaoId + ": no aircraft type - skipping injection.");
                return false;
            }

            string dest = commonData.AirportData != null
                ? commonData.AirportData.ResolveToIcao(live.destinationIcao)
                : live.destinationIcao;
            if (string.IsNullOrEmpty(dest) || string.Equals(dest, airport.icaoId, StringComparison.OrdinalIgnoreCase))
            {
                totalInjectSkipped++;
                LogEvent(live.callsign + "/" + live.registration + " " + kind + " at " + airport.icaoId + ": no usable destination (dest='" + live.destinationIcao + "') - skipping injection.");
                return false;
            }

            var modelManager = TrafficModelManager_;
            if (modelManager == null)
            {
                totalInjectSkipped++;
                LogEvent(live.callsign + ": no TrafficModelManager available - skipping injection.");
                return false;
            }

            string flightNumber = ExtractFlightNumber(live.callsign, live.airline, live.registration, commonData.AirlineCodes, commonData.PlayerData);
            string registration = StringUtilities.NormalizeRegistration(live.registration);
            // Schedule in seconds of the sim week. Example: day 6 at 86,000 s gives 604,400.
            // Arrival adds 90 minutes (5,400 s) to reach 609,800, which wraps modulo 604,800 to
            // 5,000, early on day 0.
            int departSecs = commonData.PlayerData.simDayOfWeekNum * 86400 + commonData.PlayerData.simZuluSecondsOfDay;
            // The origin coordinates are the live position, not the airport's reference point.
            var flight = new TrafficFlightDB
            {
                Callsign = live.callsign,
                Type = live.aircraftType,
                Operator = live.airline ?? string.Empty,
                Squawk = live.squawk,
                LiveFlightId = live.flightId,
                Flight = flightNumber,
                Registration = registration,
                OrigIcao = airport.icaoId,
                OrigLat = live.latitude,
                OrigLon = live.longitude,
                DestIcao = dest,
                OrigZuluSecs = departSecs,
                DestZuluSecs = (departSecs + 5400) % 604800
            };
            // Route-table details are applied before livery matching, on the same object that gets
            // queued.
            ApplyTableRoute(flight);

            var livery = MatchLiveryFor(flight);
            if (livery == null)
            {
                totalInjectSkipped++;
                LogEvent(live.callsign + " (" + flight.Type + "): no livery/model match - skipping injection.");
                return false;
            }

            if (liveMidTaxi) totalMidTaxiInjected++;
            else totalParkedInjected++;

            LogEvent(live.callsign + "/" + flight.Registration + " " + flight.Type + ": queuing fresh " + kind + " aircraft at " + airport.icaoId + " (no AI match) -> " + dest + ".");
            var queued = new QueuedTrafficFlight(live.flightId, flight, livery, 0d, false, true, false, liveMidTaxi)
            {
                LiveMidTaxi = liveMidTaxi,
                DepartImmediately = departImmediately
            };
            // The second argument is the distance to the player rounded to a whole number, so 3.6
            // becomes 4.
            feeder.EnqueueLiveGround(queued, Mathf.RoundToInt(DistanceToPlayerNm(live.latitude, live.longitude)));
            return true;
        }

        private void ApplyTableRoute(TrafficFlightDB db)
        {
            TrafficRouteUtilities.ApplyTableRoute(db, commonData);
        }

        /// <summary>
        /// Needs a type and two distinct resolvable airports. A flight whose destination is the
        /// player's departure or destination airport counts as an arrival. A fresh climb out of a
        /// non-player origin wins over that and is injected as a runway departure.
        /// </summary>
        private bool TryInjectAirborne(NavigraphRealTrafficAircraft live)
        {
            if (AiAircraftManager == null || commonData == null || commonData.PlayerData == null || commonData.AirportData == null) return false;
            if (string.IsNullOrEmpty(live.aircraftType)) return false;

            string origin = commonData.AirportData.ResolveToIcao(live.originIcao);
            string dest = commonData.AirportData.ResolveToIcao(live.destinationIcao);
            if (string.IsNullOrEmpty(origin) || string.IsNullOrEmpty(dest)) return false;
            if (IcaoEq(origin, dest)) return false;

            var playerPlan = commonData.PlayerData.playerAircraft != null ? commonData.PlayerData.playerAircraft.FlightPlan : null;
            // Without a player flight plan, no flight counts as an arrival.
            bool isArrival = playerPlan != null && (IcaoEq(dest, playerPlan.planDepartureIcao) || IcaoEq(dest, playerPlan.planDestinationIcao));

            if (IsFreshDepartureFromLoadedOrigin(live, origin))
                return InjectAirborneLive(live, origin, dest, false, true);
            return InjectAirborneLive(live, origin, dest, isArrival, false);
        }

        // Climbing, low and close to a non-player origin airport: treat as a fresh runway departure.
        private bool IsFreshDepartureFromLoadedOrigin(NavigraphRealTrafficAircraft live, string origin)
        {
            if (live.verticalRateFpm < kFreshDepartureMinClimbFpm) return false;
            var originAirport = commonData.AirportData.ReturnAirportByIcao(origin);
            if (originAirport == null || originAirport.isPlayerAirport) return false;
            // Example: climbing at 1,200 fpm at 3,000 ft from an origin at 500 ft is 2,500 ft
            // above it, within the 4,000 limit. If it is also within 15 of the origin, it counts.
            if (live.altitudeFeet - originAirport.elevationFeet > kFreshDepartureMaxAglFeet) return false;
            if (TransformUtilities.WorldCoordDistanceMilesFloat(new WorldCoordinate(live.latitude, live.longitude), originAirport.WorldCoord) > kFreshDepartureMaxDistToOriginNm) return false;
            return true;
        }

        /// <summary>
        /// Builds the airborne TrafficFlightDB with arrival time, cruise altitude and livery, then
        /// queues it on the feeder queue for its kind. Runway departures get no live position,
        /// altitude or heading; the other kinds carry all three.
        /// </summary>
        private bool InjectAirborneLive(NavigraphRealTrafficAircraft live, string origin, string dest, bool isArrival, bool asRunwayDeparture = false)
        {
            var feeder = TrafficDataFeeder_;
            if (feeder == null) return false;

            int nowSecs = commonData.PlayerData.simDayOfWeekNum * 86400 + commonData.PlayerData.simZuluSecondsOfDay;
            // The ETA is used when it lies ahead. Otherwise arrival is set 90 minutes after now,
            // wrapped to the sim week.
            int arrivalSecs = TryGetArrivalSecondsFromEta(live.etaUnixMs, nowSecs, out int etaSecs)
                ? etaSecs
                : (nowSecs + 5400) % 604800;

            // Cruise altitude, in order of preference: the live altitude, if within 500 fpm of
            // level and above zero but not above the type's maximum; else a positive route-table
            // value; else 0, labelled type default. Example: 36,000 ft at -200 fpm on a type
            // limited to 41,000 uses live alt. The same aircraft climbing at 1,500 fpm falls back
            // to the route table.
            bool isLevel = Mathf.Abs(live.verticalRateFpm) <= kCruiseVerticalRateThresholdFpm;
            int maxAlt = commonData.AircraftTypes.ReturnMaxAltbyIcao(live.aircraftType);
            bool altPlausible = live.altitudeFeet > 0 && !(live.altitudeFeet > maxAlt);

            int cruiseAlt;
            string cruiseSource;
            if (isLevel & altPlausible)
            {
                cruiseAlt = live.altitudeFeet;
                cruiseSource = "live alt";
            }
            else if (commonData.TrafficRoutes != null && commonData.TrafficRoutes.TryGetRoute(origin, dest, out TrafficRoutes.RouteEntry route) && route.cruiseAltFeet > 0)
            {
                cruiseAlt = route.cruiseAltFeet;
                cruiseSource = "route table";
            }
            else
            {
                cruiseAlt = 0;
                cruiseSource = "type default";
            }

            var flight = new TrafficFlightDB
            {
                Callsign = live.callsign,
                Type = live.aircraftType,
                Operator = live.airline ?? string.Empty,
                Squawk = live.squawk,
                LiveFlightId = live.flightId,
                Flight = ExtractFlightNumber(live.callsign, live.airline, live.registration, commonData.AirlineCodes, commonData.PlayerData),
                Registration = StringUtilities.NormalizeRegistration(live.registration),
                OrigIcao = origin,
                DestIcao = dest,
                CruiseAlt = cruiseAlt,
                OrigZuluSecs = nowSecs,
                DestZuluSecs = arrivalSecs
            };
            ApplyTableRoute(flight);

            string kind = asRunwayDeparture ? "runway-departure" : isArrival ? "arrival" : "enroute";
            var livery = MatchLiveryFor(flight);
            if (livery == null)
            {
                totalInjectSkipped++;
                LogEvent(live.callsign + " (" + flight.Type + "): no livery/model match - skipping " + kind + " injection.");
                return false;
            }

            if (asRunwayDeparture) totalRunwayDepartureInjected++;
            else if (isArrival) totalArrivalInjected++;
            else totalEnrouteInjected++;

            LogEvent(live.callsign + "/" + flight.Registration + " " + flight.Type + ": queuing " + kind + " " + origin + "->" + dest + " " +
                     $"(alt {live.altitudeFeet}ft, vs {live.verticalRateFpm}fpm, cruise={cruiseAlt}ft via {cruiseSource}).");

            var queued = new QueuedTrafficFlight(live.flightId, flight, livery, 0d, false, false, asRunwayDeparture, false);
            if (!asRunwayDeparture)
            {
                queued.LiveEnroutePosition = new WorldCoordinate(live.latitude, live.longitude);
                queued.LiveAltitudeFeet = live.altitudeFeet;
                queued.LiveHeadingDegrees = live.headingDegrees;
            }

            float distNm = DistanceToPlayerNm(live.latitude, live.longitude);
            // Runway departures share the enroute queue; arrivals have their own.
            if (asRunwayDeparture)
                feeder.EnqueueLiveEnroute(queued, distNm);
            else if (isArrival)
                feeder.EnqueueLiveArrival(queued, distNm);
            else
                feeder.EnqueueLiveEnroute(queued, distNm);
            return true;
        }

        // Livery lookup by operator; falls back to the callsign's three-letter prefix when the operator
        // doesn't appear in the callsign.
        private Livery MatchLiveryFor(TrafficFlightDB db)
        {
            var modelManager = TrafficModelManager_;
            if (modelManager == null) return null;

            // Cargo status comes from operator and registration. Example: operator ABC with
            // callsign XYZ123 finds no livery, and since ABC isn't in the callsign, a second try
            // uses XYZ with its own cargo status. Callsigns shorter than three characters are used
            // whole.
            bool isCargo = commonData.AirlineCodes.ReturnIsCargoByIcao(db.Operator, db.Registration);
            var livery = modelManager.MatchLiveries(db.Operator, db.Type, db.Registration, db.Flight, isCargo, commonData);
            if (livery == null && !string.IsNullOrEmpty(db.Operator))
            {
                if ((db.Callsign?.IndexOf(db.Operator, StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
                {
                    string prefix = !string.IsNullOrEmpty(db.Callsign) && db.Callsign.Length >= 3 ? db.Callsign.Substring(0, 3) : db.Callsign;
                    livery = modelManager.MatchLiveries(prefix, db.Type, db.Registration, db.Flight, commonData.AirlineCodes.ReturnIsCargoByIcao(prefix, db.Registration), commonData);
                }
            }
            return livery;
        }

        /// <summary>
        /// Compares ignoring case, and returns false if either side is null or empty, so two
        /// missing codes never compare equal.
        /// </summary>
        private static bool IcaoEq(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns an absolute ETA into seconds of the sim week by adding the real time remaining to
        /// the sim's current time. Example: an ETA 30 minutes ahead adds 1,800 s; from sim second
        /// 604,000 that gives 605,800, which wraps to 1,000. A zero, negative or past ETA returns
        /// false. Seconds are truncated.
        /// </summary>
        private bool TryGetArrivalSecondsFromEta(long etaUnixMs, int simSecondsInWeek, out int arrivalSecondsOfWeek)
        {
            arrivalSecondsOfWeek = 0;
            if (etaUnixMs <= 0L) return false;
            long nowUnixMs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            long secondsToGo = (etaUnixMs - nowUnixMs) / 1000L;
            if (secondsToGo <= 0L) return false;
            arrivalSecondsOfWeek = (int)((simSecondsInWeek + secondsToGo) % 604800L);
            return true;
        }

        // An empty origin counts as a match; otherwise compare as ICAO, then as IATA resolved to ICAO.
        private bool OriginMatchesAirport(string originIcaoOrIata, Airport airport)
        {
            if (string.IsNullOrEmpty(originIcaoOrIata)) return true;
            if (airport == null) return false;
            if (string.Equals(originIcaoOrIata, airport.icaoId, StringComparison.OrdinalIgnoreCase)) return true;
            if (commonData != null && commonData.AirportData != null)
            {
                // The origin is looked up as an IATA code; a code with no ICAO mapping doesn't
                // match.
                string icao = commonData.AirportData.ReturnIcaoForIata(originIcaoOrIata);
                if (!string.IsNullOrEmpty(icao) && string.Equals(icao, airport.icaoId, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns float.MaxValue when there is no player data, which puts the flight outside every
        /// range comparison in this class.
        /// </summary>
        private float DistanceToPlayerNm(double lat, double lon)
        {
            if (commonData == null || commonData.PlayerData == null) return float.MaxValue;
            var target = new WorldCoordinate(lat, lon);
            var player = new WorldCoordinate(commonData.PlayerData.playerLatitude, commonData.PlayerData.playerLongitude);
            return TransformUtilities.WorldCoordDistanceMilesFloat(target, player);
        }

        /// <summary>
        /// Only player airports closer than kAirportProximityNauticalMiles qualify, and the closest
        /// wins. Airports 2 and 4 away give the one at 2; none under 5 gives null.
        /// </summary>
        private Airport FindNearestPlayerAirport(double lat, double lon)
        {
            if (commonData == null || commonData.AirportData == null) return null;
            var coord = new WorldCoordinate(lat, lon);
            Airport nearest = null;
            float nearestDist = float.MaxValue;
            foreach (var kv in commonData.AirportData.AirportsByIcao)
            {
                var airport = kv.Value;
                if (airport == null || !airport.isPlayerAirport) continue;
                float dist = TransformUtilities.WorldCoordDistanceMilesFloat(coord, airport.WorldCoord);
                if (dist < kAirportProximityNauticalMiles && dist < nearestDist)
                {
                    nearest = airport;
                    nearestDist = dist;
                }
            }
            return nearest;
        }

        // Rewrites a parked aircraft's plan, identity and schedule to match the live flight.
        private void RepointAircraft(Aircraft aircraft, NavigraphRealTrafficAircraft live, Airport currentAirport)
        {
            string resolvedDest = commonData != null && commonData.AirportData != null
                ? commonData.AirportData.ResolveToIcao(live.destinationIcao)
                : live.destinationIcao;
            string flightNumber = ExtractFlightNumber(live.callsign, live.airline, live.registration, commonData.AirlineCodes, commonData.PlayerData);

            // The aircraft's state is reset, and it is marked parked and not at its destination,
            // before the plan is rewritten.
            aircraft.ResetAircraftState();
            aircraft.AircraftData.SetIsParked(true);
            aircraft.AircraftData.SetTrafficAtDestination(false);

            if (aircraft.FlightPlan != null)
            {
                aircraft.FlightPlan.holdForRelease = false;
                // Departure becomes the airport the aircraft sits at, and the destination is
                // replaced only when the live one resolves. Both end airports are claimed after
                // those two are settled.
                if (currentAirport != null && !string.IsNullOrEmpty(currentAirport.icaoId))
                    aircraft.FlightPlan.planDepartureIcao = currentAirport.icaoId;
                if (!string.IsNullOrEmpty(resolvedDest))
                {
                    aircraft.FlightPlan.planDestinationIcao = resolvedDest;
                }
                else if (!string.IsNullOrEmpty(live.destinationIcao))
                {
                    LogEvent("  → could not resolve destination '" + live.destinationIcao + "' to an ICAO; keeping existing dest.");
                }
                commonData.AirportData.ClaimForTraffic(aircraft.FlightPlan.planDepartureIcao);
                commonData.AirportData.ClaimForTraffic(aircraft.FlightPlan.planDestinationIcao);

                if (!string.IsNullOrEmpty(live.callsign))
                {
                    // The plan callsign changes before RekeyTrafficReference runs, and the live
                    // flight id is set afterwards.
                    aircraft.FlightPlan.planCallsign = live.callsign;
                    if (AiAircraftManager != null)
                        AiAircraftManager.RekeyTrafficReference(aircraft, live.callsign);
                }
                if (AiAircraftManager != null)
                    AiAircraftManager.SetLiveFlightId(aircraft, live.flightId);
                if (!string.IsNullOrEmpty(flightNumber))
                    aircraft.FlightPlan.planFlightNumber = flightNumber;
                // SID and STAR are cleared and the complete path invalidated, so no part of the
                // previous route carries over to the new destination.
                aircraft.FlightPlan.plannedSid = string.Empty;
                aircraft.FlightPlan.plannedStar = string.Empty;
                aircraft.FlightPlan.InvalidateCompletePath();
                aircraft.FlightPlan.liveSquawkOverride = live.squawk ?? string.Empty;
            }

            if (!string.IsNullOrEmpty(flightNumber))
                aircraft.AircraftData.SetFlightNumber(flightNumber);
            if (!string.IsNullOrEmpty(live.registration))
                aircraft.AircraftData.SetTailNumber(StringUtilities.NormalizeRegistration(live.registration));

            if (commonData != null && !string.IsNullOrEmpty(live.callsign))
            {
                string airlineIcao = commonData.AirlineCodes != null
                    ? commonData.AirlineCodes.ReturnAirlineIcaoFromCallsign(live.callsign, live.registration, commonData.PlayerData)
                    : string.Empty;
                if (!string.IsNullOrEmpty(airlineIcao) && !string.Equals(airlineIcao, aircraft.AircraftData.CallsignIcao, StringComparison.OrdinalIgnoreCase))
                {
                    aircraft.AircraftData.SetCallsignIcao(airlineIcao);
                    string spoken = commonData.AirlineCodes.ReturnTrafficCallsignByIcao(airlineIcao, commonData.PlayerData);
                    if (!string.IsNullOrEmpty(spoken))
                        aircraft.AircraftData.SetCallsign(spoken, commonData);
                    LogEvent("  → updated spoken callsign airline to " + airlineIcao + " (" + (string.IsNullOrEmpty(spoken) ? "(no spoken name)" : spoken) + ") from live callsign " + live.callsign + ".");
                }
            }

            if (commonData != null)
                aircraft.AircraftData.RegenerateCallsignTextAndSpoken(commonData);

            if (commonData != null && commonData.PlayerData != null)
            {
                // Departure is now, in sim-week seconds, and arrival a fixed 90 minutes later,
                // wrapped at 604,800 as in TryInjectFreshAircraft.
                int departSecs = commonData.PlayerData.simDayOfWeekNum * 86400 + commonData.PlayerData.simZuluSecondsOfDay;
                aircraft.AircraftData.SetZuluDepartTime(departSecs);
                int arrivalSecs = (departSecs + 5400) % 604800;
                aircraft.AircraftData.SetZuluArrivalTime(arrivalSecs);
            }
        }

        /// <summary>
        /// Strips the airline prefix from a callsign. Example: callsign ABC123 with airline ABC
        /// gives 123. With no usable airline, the table's airline code for the callsign is tried
        /// the same way. A callsign that equals or doesn't start with either code comes back whole,
        /// and an empty callsign gives an empty string.
        /// </summary>
        private static string ExtractFlightNumber(string callsign, string airline, string registration, AirlineCodes airlineCodes, PlayerData playerData)
        {
            if (string.IsNullOrEmpty(callsign)) return string.Empty;
            if (!string.IsNullOrEmpty(airline) && callsign.Length > airline.Length && callsign.StartsWith(airline, StringComparison.OrdinalIgnoreCase))
                return callsign.Substring(airline.Length);
            if (airlineCodes != null)
            {
                string icao = airlineCodes.ReturnAirlineIcaoFromCallsign(callsign, registration, playerData);
                if (!string.IsNullOrEmpty(icao) && callsign.Length > icao.Length && callsign.StartsWith(icao, StringComparison.OrdinalIgnoreCase))
                    return callsign.Substring(icao.Length);
            }
            return callsign;
        }

        /// <summary>
        /// Each entry is stamped with whole seconds since startup and written to the event log. It
        /// is also kept in a queue of the latest 30 for the debug panel, with older entries dropped
        /// from the front.
        /// </summary>
        private void LogEvent(string message)
        {
            string entry = $"[t+{(int)Time.realtimeSinceStartup}s] {message}";
            EventLogger.Log("[NavigraphDeparture] " + entry, false);
            recentEvents.Enqueue(entry);
            while (recentEvents.Count > kRecentEventsCapacity)
                recentEvents.Dequeue();
        }

        // --- debug panel accessors ---
        private bool DebugFeedEnabled => liveTrafficEnabledSetting != null && liveTrafficEnabledSetting.Value;
        /// <summary>
        /// Read-only views for the debug panel; none of them changes state.
        /// </summary>
        private bool DebugNavigraphLinked => Singleton<NavigraphAuthManager>.exists && Singleton<NavigraphAuthManager>.main.IsLinked;
        private bool DebugIsPolling => IsPolling;
        private int DebugTrackedAircraft => byFlightId.Count;
        private int DebugPollsCompleted => pollsCompleted;
        private int DebugLastPollBytes => lastPollBytes;
        private int DebugLastPollAircraftCount => lastPollAircraftCount;
        private string DebugLastPollStatus => lastPollStatus;
        private string DebugLastError => lastError;

        private string DebugLastPollAgo
        {
            get
            {
                if (lastPollStartedUtc == DateTime.MinValue) return "(never)";
                return $"{(int)(DateTime.UtcNow - lastPollStartedUtc).TotalSeconds}s ago";
            }
        }

        /// <summary>
        /// Starts one 150 km poll at once, outside PollLoop. It skips ShouldPoll and the cadence,
        /// doesn't move nextPollAllowedRealtime, and has no exception handler around it.
        /// DoPollOnce's in-flight check still keeps it from overlapping a running poll.
        /// </summary>
        private void DebugForcePoll()
        {
            StartCoroutine(DoPollOnce(150));
        }

        /// <summary>
        /// Only arms the flag; the dump happens on the next poll that decodes an aircraft list.
        /// </summary>
        private void DebugDumpFeedSchema()
        {
            dumpFeedSchemaNextPoll = true;
            Debug.Log("[NavigraphFeedSchema] armed - will dump on the next poll (use Force Poll for an immediate result).");
        }

        /// <summary>
        /// Flips the setting and writes the new value to PlayerPrefs under the LiveTraffic key, as
        /// 1 or 0.
        /// </summary>
        private void DebugToggleLiveTrafficSetting()
        {
            bool newValue = !liveTrafficEnabledSetting.Value;
            liveTrafficEnabledSetting.SetValue(newValue);
            PlayerPrefs.SetInt("LiveTraffic", newValue ? 1 : 0);
            Debug.Log($"[NavigraphTrafficFeed] Live Traffic setting toggled to {newValue} via debug button (persisted to PlayerPrefs).");
        }

        /// <summary>
        /// Logs one line per tracked row, numbered from 1, using each row's ToString.
        /// </summary>
        private void DebugLogAllTracked()
        {
            Debug.Log($"[NavigraphTrafficFeed] {byFlightId.Count} tracked aircraft:");
            int index = 0;
            foreach (var kv in byFlightId)
            {
                index++;
                Debug.Log($"[NavigraphTrafficFeed]   #{index}: {kv.Value}");
            }
        }

        private int DebugTrackedFlightsForDeparture => phaseByFlightId.Count;
        private int DebugTotalTriggers => totalTriggers;
        private int DebugTotalMatches => totalMatches;
        private int DebugTotalNoMatches => totalNoMatches;
        private int DebugParkedInjected => totalParkedInjected;
        private int DebugMidTaxiInjected => totalMidTaxiInjected;
        private int DebugEnrouteInjected => totalEnrouteInjected;
        private int DebugArrivalInjected => totalArrivalInjected;
        private int DebugRunwayDepartureInjected => totalRunwayDepartureInjected;
        private int DebugInjectSkipped => totalInjectSkipped;

        private string DebugRecentEvents =>
            recentEvents.Count != 0 ? string.Join("\n", recentEvents) : "(no events yet)";

        /// <summary>
        /// Clears detector phases, the event log and the counters, and makes the next pass count as
        /// the first poll again, so first-run mover handling runs once more. Tracked rows stay.
        /// </summary>
        private void DebugResetDetectorState()
        {
            phaseByFlightId.Clear();
            recentEvents.Clear();
            totalTriggers = 0;
            totalMatches = 0;
            totalNoMatches = 0;
            totalParkedInjected = 0;
            totalMidTaxiInjected = 0;
            totalEnrouteInjected = 0;
            totalArrivalInjected = 0;
            totalRunwayDepartureInjected = 0;
            totalInjectSkipped = 0;
            firstFeedPollProcessed = false;
            Debug.Log("[NavigraphDeparture] Detector state cleared.");
        }

        private void DebugDumpPhaseMap()
        {
            Debug.Log($"[NavigraphDeparture] Phase map ({phaseByFlightId.Count} flights):");
            foreach (var kv in phaseByFlightId)
            {
                Debug.Log($"[NavigraphDeparture]   {kv.Key} → {kv.Value}");
            }
        }

        /// <summary>
        /// Per-flight detector phases. Unknown is the zero value, so it is what TryGetValue yields
        /// for an untracked id; Triggered marks a flight already acted on.
        /// </summary>
        private enum DetectorPhase
        {
            Unknown = 0,
            StationaryOnGround = 1,
            MovingOnGround = 2,
            Airborne = 3,
            Triggered = 4,
        }
    }
}
