/*
 * Docks and undocks jetways for aircraft at gates through the sim binding wrapper, doing the work
 * on background tasks. TryDock and TryUndock check the feature flag, the sim version, the
 * connection and the gate. They make sure jetway data for the gate's airport is requested, then
 * start a retry loop that calls the wrapper under a one-at-a-time gate. A change of airport clears
 * all per-aircraft state and bumps a generation number, which stops older loops. NeedsRedock
 * compares later jetway handle samples with a baseline and queues a forced dock after repeated
 * movement. TickReverify asks the wrapper to re-dock bridges the sim retracted.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

public sealed class JetwayDockingController
{
    /// <summary>
    /// Created on the first read of Instance.
    /// </summary>
    private static JetwayDockingController s_instance;
    public static JetwayDockingController Instance
    {
        get { return s_instance ?? (s_instance = new JetwayDockingController()); }
    }

    /// <summary>
    /// Guards the airport, generation, backoff and per-aircraft collections. No wrapper call runs
    /// while it is held.
    /// </summary>
    private readonly object stateLock = new object();
    /// <summary>
    /// Airport whose jetway data was last requested, compared case-insensitively. It is set back to
    /// null when a data wait times out, so the next toggle treats the airport as new and requests
    /// the data again.
    /// </summary>
    private string requestedAirportIcao;
    /// <summary>
    /// Incremented on every airport change. Each retry loop captures it and exits as soon as
    /// IsStale sees a different value.
    /// </summary>
    private int generation;
    /// <summary>
    /// Wrapper calls are skipped until this time. MinValue means there is no backoff, and an
    /// airport change restores it.
    /// </summary>
    private DateTime dllBackoffUntilUtc = DateTime.MinValue;

    /// <summary>
    /// Aircraft docked at the current airport. On an aircraft-miss result they are sent to the
    /// prime call.
    /// </summary>
    private readonly HashSet<int> knownAircraftIds = new HashSet<int>();
    /// <summary>
    /// Only one prime runs at a time. A new one is started only after this task has completed.
    /// </summary>
    private Task primeTask = Task.CompletedTask;
    /// <summary>
    /// Shutdown started on an airport change. Every retry loop awaits it before calling the
    /// wrapper.
    /// </summary>
    private Task dllResetTask = Task.CompletedTask;
    /// <summary>
    /// Lets only one dock or undock wrapper call run at a time across concurrent retry loops.
    /// </summary>
    private readonly SemaphoreSlim dllGate = new SemaphoreSlim(1, 1);

    private const double ReverifySeconds = 15.0;
    private DateTime nextReverifyUtc = DateTime.MinValue;
    /// <summary>
    /// Holds 0 or 1 and is changed only through Interlocked, so at most one re-verify call is in
    /// flight.
    /// </summary>
    private int reverifyInFlight;
    /// <summary>
    /// Maps an object id to the time its suppression ends. Ids in it are left out of re-verify
    /// until then, and expired entries are pruned on each tick.
    /// </summary>
    private readonly Dictionary<int, DateTime> reverifySuppressed = new Dictionary<int, DateTime>();
    private const double SuppressTtlSeconds = 45.0;

    /// <summary>
    /// Set by RecordDockFailure and cleared by ConsumeDockFailure, so each recorded failure is
    /// reported once.
    /// </summary>
    private readonly HashSet<int> failedDocks = new HashSet<int>();
    /// <summary>
    /// Counts recorded failures per object id, up to MaxDockAttempts.
    /// </summary>
    private readonly Dictionary<int, int> dockAttempts = new Dictionary<int, int>();

    public void SuppressReverify(int aircraftObjId)
    {
        // Non-positive ids are ignored. A repeat call pushes the expiry to 45 seconds from now.
        if (aircraftObjId <= 0) return;
        lock (stateLock)
        {
            reverifySuppressed[aircraftObjId] =
                DateTime.UtcNow.AddSeconds(SuppressTtlSeconds);
        }
    }

    /// <summary>
    /// Result codes from the wrapper calls. Negative values are failures. ALL_SKIPPED is only the
    /// starting value of a toggle attempt, so it remains when every pass was backed off.
    /// </summary>
    const int TALTAREX_JW_SIM_NOT_FOUND = -1;
    const int TALTAREX_JW_AIRCRAFT_MISS = -5;
    const int TALTAREX_JW_TOGGLE_OOB = -8;
    const int TALTAREX_JW_INIT_FAILED = -10;
    const int TALTAREX_JW_INIT_NO_AIRCRAFT = -11;
    const int TALTAREX_JW_INIT_NO_JETWAY = -12;
    const int TALTAREX_JW_INIT_NO_RECORD = -13;
    const int TALTAREX_JW_UNSUPPORTED = -14;
    const int TALTAREX_JW_ALL_SKIPPED = -99;

    /// <summary>
    /// Lookup failures at the stand. IsPermanent treats both as final, so they are neither retried
    /// nor recorded as dock failures.
    /// </summary>
    const int TALTAREX_JW_DATA_NO_MATCH = -32;
    const int TALTAREX_JW_DATA_AMBIGUOUS = -33;

    /// <summary>
    /// Latched by NoteUnsupportedBuild. Once set, it blocks toggles and re-verify ticks, and
    /// nothing here resets it.
    /// </summary>
    private bool unsupportedBuild;
    private bool unsupportedLogged;

    /// <summary>
    /// One-shot flags, so each status message is logged at most once.
    /// </summary>
    private bool featureOffLogged;
    private bool notMsfs2024Logged;
    private bool onLogged;

    /// <summary>
    /// Any of these results sets the 20-second backoff in ToggleWithRetryAsync.
    /// </summary>
    private static bool IsDiscoveryFailure(int result)
    {
        return result == TALTAREX_JW_INIT_FAILED
            || result == TALTAREX_JW_SIM_NOT_FOUND
            || result == TALTAREX_JW_INIT_NO_AIRCRAFT
            || result == TALTAREX_JW_INIT_NO_JETWAY
            || result == TALTAREX_JW_INIT_NO_RECORD;
    }

    /// <summary>
    /// ALL_SKIPPED is tested first because it is negative, and every non-negative value reads as
    /// ok. Unlisted values below 0xFFFF0000 are printed as HRESULTs: -65537 becomes "HRESULT
    /// 0xFFFEFFFF". Unlisted values from -65536 to -1 give "unknown error".
    /// </summary>
    private static string DescribeResult(int result)
    {
        if (result == TALTAREX_JW_ALL_SKIPPED)
            return "skipped (waiting after an earlier failure)";
        if (result >= 0) return "ok";

        switch (result)
        {
            case TALTAREX_JW_SIM_NOT_FOUND: return "sim not running";
            case -2: return "could not open the sim process";
            case -3: return "not initialised yet";
            case -4: return "sim restarted, re-initialising";
            case TALTAREX_JW_AIRCRAFT_MISS:
                return "aircraft not found in the sim yet";
            case -6: return "jetway not found in the sim";
            case -7: return "no controller for this jetway";
            case TALTAREX_JW_TOGGLE_OOB:
                return "unsafe call target, docking disabled";
            case -9: return "could not run the dock call in the sim";
            case TALTAREX_JW_INIT_FAILED: return "setup failed (no jetway list)";
            case TALTAREX_JW_INIT_NO_AIRCRAFT: return "setup failed (no aircraft found)";
            case TALTAREX_JW_INIT_NO_JETWAY: return "setup failed (no jetways found)";
            case TALTAREX_JW_INIT_NO_RECORD: return "setup failed (no jetway controllers found)";
            case TALTAREX_JW_UNSUPPORTED: return "not supported on this sim version";

            case -30: return "no SimConnect connection";
            case -31: return "jetway data not loaded yet";
            case TALTAREX_JW_DATA_NO_MATCH: return "no jetway at this stand";
            case TALTAREX_JW_DATA_AMBIGUOUS: return "more than one jetway at this stand";

            default:
            {
                if (result < unchecked((int)0xFFFF0000))
                {
                    switch (unchecked((uint)result))
                    {
                        case 0x80070005: return "sim refused the call (access denied)";
                        case 0x80004003: return "sim refused the call (null pointer)";
                        case 0x80070057: return "sim refused the call (E_INVALIDARG)";
                        case 0x80004005: return "sim refused the call (E_FAIL)";
                    }
                    return "sim refused the call (HRESULT 0x" + unchecked((uint)result).ToString("X8") + ")";
                }
                return "unknown error";
            }
        }
    }

    /// <summary>
    /// A multi-jetway call succeeds with any result of at least 1. A single dock needs exactly 0,
    /// and a single undock accepts 0 or 2.
    /// </summary>
    private static bool IsSuccess(int result, bool dock, bool multi)
    {
        if (multi) return result >= 1;
        if (dock) return result == 0;
        return result == 0 || result == 2;
    }

    /// <summary>
    /// A permanent result ends the retry loop at once and is not recorded as a dock failure. Every
    /// HRESULT-range value counts as permanent.
    /// </summary>
    private static bool IsPermanent(int result)
    {
        return result == TALTAREX_JW_DATA_NO_MATCH
            || result == TALTAREX_JW_DATA_AMBIGUOUS
            || result == TALTAREX_JW_TOGGLE_OOB
            || result == TALTAREX_JW_UNSUPPORTED
            || result < unchecked((int)0xFFFF0000);
    }

    private static string SimBuild
    {
        get
        {
            // Falls back to "unknown" when no build string has been stored.
            return !string.IsNullOrEmpty(UI.MainInterface.LastSimBuild)
                ? UI.MainInterface.LastSimBuild : "unknown";
        }
    }

    private void NoteFeatureOff()
    {
        // The flag is tested and set under the lock and the message is written after it is
        // released, so only the first caller logs.
        lock (stateLock)
        {
            if (featureOffLogged) return;
            featureOffLogged = true;
        }
        EventLogger.Log("[Jetway] Jetway docking: OFF (disabled in build settings).", true);
    }

    private void NoteNotMsfs2024()
    {
        lock (stateLock)
        {
            if (notMsfs2024Logged) return;
            notMsfs2024Logged = true;
        }
        EventLogger.Log("[Jetway] Jetway docking: OFF (requires Microsoft Flight Simulator 2024).", true);
    }

    private void NoteMapResolved()
    {
        lock (stateLock)
        {
            // No ON message is logged once the build has been marked unsupported.
            if (onLogged || unsupportedBuild) return;
            onLogged = true;
        }
        UnityEngine.Debug.Log("[Jetway] Jetway docking: ON.");
    }

    private void NoteUnsupportedBuild()
    {
        lock (stateLock)
        {
            // The latch is set on every call, but the message is logged only once.
            unsupportedBuild = true;
            if (unsupportedLogged) return;
            unsupportedLogged = true;
        }
        UnityEngine.Debug.Log(
            "[Jetway] Jetway docking: OFF (not supported on this Flight Simulator version: "
            + SimBuild + ").");
    }

    private static bool ProvesDiscoveryRan(int result)
    {
        // A non-negative result or an aircraft miss means setup got past discovery, so docking is
        // reported as ON.
        return result >= 0 || result == TALTAREX_JW_AIRCRAFT_MISS;
    }

    public bool TryDock(Aircraft aircraft)
    {
        // True only means a background attempt was queued. The outcome shows up later through
        // ConsumeDockFailure and the log.
        return TryToggle(aircraft, dock: true);
    }

    public bool TryUndock(Aircraft aircraft)
    {
        return TryToggle(aircraft, dock: false);
    }

    /// <summary>
    /// Drops every piece of per-aircraft state for this object and tells the wrapper on a
    /// background task, ignoring any exception the wrapper throws. The re-verify suppression entry
    /// is left as it is.
    /// </summary>
    public void TryEvict(Aircraft aircraft)
    {
        try
        {
            if (aircraft == null) return;
            if (aircraft.CommonData?.VersionMaster?.BuildVersion?.EnableJetwayDocking != true)
                return;

            var server = Singleton<ServerCommunicator>.main;
            if (server == null || !server.isInitializedDirectSimmconnect) return;
            var wrapper = server.simConnectBindingWrapper;
            if (wrapper == null) return;

            // A missing AircraftData gives 0, which returns here.
            int objId = aircraft.AircraftData?.SimObjectId ?? 0;
            if (objId <= 0) return;

            lock (stateLock)
            {
                knownAircraftIds.Remove(objId);
                failedDocks.Remove(objId);
                dockAttempts.Remove(objId);

                lastDockUtc.Remove(objId);
                dockedHandle.Remove(objId);
                pendingBaseline.Remove(objId);
                forceNextDock.Remove(objId);
                resetStreak.Remove(objId);
            }

            var w = wrapper;
            Task.Run(() =>
            {
                try { w.TaltarexJetwayEvictAircraft(objId); }
                catch { }
            });
        }
        catch (Exception e)
        {
            EventLogger.Log("[Jetway] evict failed: " + e.Message, false);
        }
    }

    /// <summary>
    /// Meant to be called repeatedly, but it runs at most once every 15 seconds.
    /// </summary>
    public void TickReverify(CommonData commonData)
    {
        try
        {
            if (commonData == null) return;
            if (commonData.VersionMaster?.BuildVersion?.EnableJetwayDocking != true) return;
            if (commonData.PlayerData?.simIs2024 != true) return;

            lock (stateLock) { if (unsupportedBuild) return; }
            if (DateTime.UtcNow < nextReverifyUtc) return;
            // The next time is set before the connection checks, so a tick without a connection
            // still waits the full 15 seconds.
            nextReverifyUtc = DateTime.UtcNow.AddSeconds(ReverifySeconds);

            var server = Singleton<ServerCommunicator>.main;
            if (server == null || !server.isInitializedDirectSimmconnect) return;
            var wrapper = server.simConnectBindingWrapper;
            if (wrapper == null) return;
            // Sets the flag to 1 only when it was 0. A non-zero return means another call still
            // owns it.
            if (Interlocked.CompareExchange(ref reverifyInFlight, 1, 0) != 0) return;

            uint[] skip;
            // Prunes expired suppressions, then copies the remaining ids into an array so the
            // background call never reads the dictionary. An entry that expires at 10:00:45 is
            // dropped by a tick at 10:00:46.
            lock (stateLock)
            {
                var now = DateTime.UtcNow;
                var expired = new List<int>();
                foreach (var kv in reverifySuppressed)
                    if (kv.Value <= now) expired.Add(kv.Key);
                foreach (var k in expired) reverifySuppressed.Remove(k);

                skip = new uint[reverifySuppressed.Count];
                int si = 0;
                foreach (var kv in reverifySuppressed) skip[si++] = (uint)kv.Key;
            }

            var w = wrapper;
            Task.Run(() =>
            {
                try
                {
                    int red = w.TaltarexJetwayReverifyDocked(skip, skip.Length);
                    if (red > 0)
                        UnityEngine.Debug.Log(string.Format(
                            "[Jetway] Re-docked {0} bridge(s) the sim had retracted.", red));
                }
                catch (Exception rx)
                {
                    UnityEngine.Debug.Log("[Jetway] re-verify failed: " + rx.Message);
                }
                finally { Interlocked.Exchange(ref reverifyInFlight, 0); }
            });
        }
        catch (Exception e)
        {
            // Releases the flag if an exception stops the background task from being started, so
            // later ticks are not blocked.
            Interlocked.Exchange(ref reverifyInFlight, 0);
            EventLogger.Log("[Jetway] re-verify tick failed: " + e.Message, false);
        }
    }

    /// <summary>
    /// Every check runs on the caller's thread and the wrapper work runs on the pool. A false
    /// return means nothing was started.
    /// </summary>
    private bool TryToggle(Aircraft aircraft, bool dock)
    {
        try
        {
            if (aircraft == null) return false;

            if (aircraft.CommonData?.VersionMaster?.BuildVersion?.EnableJetwayDocking != true)
            {
                NoteFeatureOff();
                return false;
            }

            if (aircraft.CommonData?.PlayerData?.simIs2024 != true)
            {
                NoteNotMsfs2024();
                return false;
            }

            lock (stateLock) { if (unsupportedBuild) return false; }

            var server = Singleton<ServerCommunicator>.main;
            if (server == null || !server.isInitializedDirectSimmconnect) return false;
            var wrapper = server.simConnectBindingWrapper;
            if (wrapper == null) return false;

            var ad = aircraft.AircraftData;
            if (ad == null || !ad.InSim) return false;

            int objId = ad.SimObjectId;
            if (objId <= 0) return false;

            var gate = ad.AtGate;
            // Only stands typed as Gate are handled.
            if (gate == null || gate.gateType != GateDetails.GateType.Gate) return false;

            string icao = gate.airportInstance?.Airport?.icaoId;
            if (string.IsNullOrEmpty(icao)) return false;
            // On an airport change this bumps the generation before gen is read below, so the
            // attempt belongs to the new airport.
            EnsureJetwayDataRequested(wrapper, icao);

            int parkingIndex = gate.parkingIndex;
            double lat = gate.WorldCoord.latitude;
            double lon = gate.WorldCoord.longitude;
            string callsign = aircraft.FlightPlan?.planCallsign ?? "?";
            string gateLabel = StringUtilities.ParseGateName(
                gate.gateType, gate.gateNumber, gate.gateName, gate.gateSuffix);
            // Heavy or super aircraft with a parking index use the all-jetways calls. Single calls
            // without an index locate the gate by coordinates.
            bool multiJetway = (ad.IsHeavy || ad.IsSuper) && parkingIndex >= 0;

            bool force = false;
            int gen;
            lock (stateLock)
            {
                // A dock marks the aircraft as known and stamps lastDockUtc, which starts the
                // re-dock check interval for NeedsRedock.
                if (dock)
                {
                    knownAircraftIds.Add(objId);
                    lastDockUtc[objId] = DateTime.UtcNow;
                    // Remove returns true only when the flag was set, so one confirmed reset
                    // produces one forced dock.
                    force = forceNextDock.Remove(objId);
                }
                gen = generation;
            }

            Task.Run(() => ToggleWithRetryAsync(wrapper, dock, objId, parkingIndex,
                                                lat, lon, callsign, gateLabel, multiJetway, gen, force));
            return true;
        }
        catch (Exception e)
        {
            EventLogger.Log("[Jetway] toggle failed: " + e.Message, false);
            return false;
        }
    }

    /// <summary>
    /// Waits for any pending shutdown and for jetway data, then makes up to four wrapper passes,
    /// and finally records the baseline or the failure.
    /// </summary>
    private async Task ToggleWithRetryAsync(
        SimConnectBindingWrapper wrapper,
        bool dock,
        int objId,
        int parkingIndex,
        double lat,
        double lon,
        string callsign,
        string gateLabel,
        bool multi,
        int gen,
        bool force = false)
    {
        try
        {
            Task resetTask;
            lock (stateLock) { resetTask = dllResetTask; }
            // Exceptions from the shutdown task are ignored. Waiting on it only keeps dock calls
            // from starting before it ends.
            try { await resetTask.ConfigureAwait(false); } catch { }

            const int DataWaitSeconds = 30;
            bool haveData = false;
            // 30 polls 100 ms apart, about three seconds in total. The loop exits early if the
            // airport changed.
            for (int i = 0; i < DataWaitSeconds; i++)
            {
                if (IsStale(gen)) return;
                if (wrapper.GetJetwayDataCount() > 0) { haveData = true; break; }
                await Task.Delay(100).ConfigureAwait(false);
            }

            if (!haveData)
            {
                // The loop still goes on to try. The next TryToggle will then see a new airport
                // and bump the generation, which ends this loop at its next staleness check.
                lock (stateLock) { requestedAirportIcao = null; } 
            }

            int result = TALTAREX_JW_ALL_SKIPPED;
            int prev = int.MinValue;
            // Passes wait 0, 2, 5 and 10 seconds first, so the last one starts about 17 seconds
            // in.
            for (int i = 0; i < RetryDelaysMs.Length; i++)
            {
                if (RetryDelaysMs[i] > 0)
                    await Task.Delay(RetryDelaysMs[i]).ConfigureAwait(false);
                if (IsStale(gen)) return;

                bool backedOff;
                // After a discovery failure every call is skipped for 20 seconds. Skipped passes
                // leave the result at TALTAREX_JW_ALL_SKIPPED, which is logged as a non-permanent
                // failure.
                lock (stateLock) { backedOff = DateTime.UtcNow < dllBackoffUntilUtc; }
                if (!backedOff)
                {
                    await dllGate.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        // Checked again because waiting for the gate can take a whole other loop's
                        // call.
                        if (IsStale(gen)) return;
                        // Multi-jetway aircraft use the AllByParking calls. Otherwise a negative
                        // parking index selects the coordinate-based UniqueGate calls, and any
                        // other index selects the ByParking calls. The Force variants are used
                        // only for docks that NeedsRedock has queued.
                        result = multi
                            ? (dock
                                ? (force
                                    ? wrapper.TaltarexJetwayForceDockAllByParking(objId, parkingIndex)
                                    : wrapper.TaltarexJetwayDockAllByParking(objId, parkingIndex))
                                : wrapper.TaltarexJetwayUndockAllByParking(objId, parkingIndex))
                            : (parkingIndex < 0
                                ? (dock
                                    ? wrapper.TaltarexJetwayDockUniqueGate(objId, lat, lon)
                                    : wrapper.TaltarexJetwayUndockUniqueGate(objId, lat, lon))
                                : (dock
                                    ? (force
                                        ? wrapper.TaltarexJetwayForceDockByParking(objId, parkingIndex)
                                        : wrapper.TaltarexJetwayDockByParking(objId, parkingIndex))
                                    : wrapper.TaltarexJetwayUndockByParking(objId, parkingIndex)));
                    }
                    finally { dllGate.Release(); }

                    if (result == TALTAREX_JW_UNSUPPORTED)
                        NoteUnsupportedBuild();

                    if (IsDiscoveryFailure(result))
                    {
                        lock (stateLock)
                        { dllBackoffUntilUtc = DateTime.UtcNow.AddSeconds(20); }

                    }
                    else if (ProvesDiscoveryRan(result))
                    {
                        NoteMapResolved();
                    }

                    if (IsPermanent(result)) break;
                    // Primes the known aircraft and keeps retrying, because the sim may not have
                    // loaded the aircraft yet.
                    if (result == TALTAREX_JW_AIRCRAFT_MISS)
                        RequestAircraftPrime(wrapper);

                    // A multi result stops only when two passes in a row give the same positive
                    // count. For example, 2 then 2 stops at the second pass, while 1 then 2 goes
                    // on. Because prev starts at int.MinValue, the first pass never matches.
                    if (multi)
                    {
                        if (result >= 1 && result == prev) break;
                        prev = result;
                    }
                    else if (IsSuccess(result, dock, multi))
                    {
                        break;
                    }
                }
            }

            // After a successful dock, the old handle position is discarded and the next
            // NeedsRedock sample becomes the new baseline.
            if (IsSuccess(result, dock, multi) && dock)
            {
                lock (stateLock)
                {
                    pendingBaseline.Add(objId);
                    dockedHandle.Remove(objId);
                }
            }

            if (!IsSuccess(result, dock, multi))
            {
                UnityEngine.Debug.Log(
                    "[Jetway] " + (dock ? "dock" : "undock")
                    + " " + callsign + " at " + gateLabel + " "
                    + string.Format("-> {0} ({1})", DescribeResult(result), result));
                // Only retryable dock failures are recorded. Undock failures and permanent results
                // are only logged.
                if (dock && !IsPermanent(result))
                    RecordDockFailure(objId);
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.Log(
                "[Jetway] " + (dock ? "dock" : "undock")
                + " " + callsign + " at " + gateLabel + " failed: " + e.Message);
        }
    }

    /// <summary>
    /// Delay before each pass, which also sets the number of passes.
    /// </summary>
    private static readonly int[] RetryDelaysMs =
    { 0, 2000, 5000, 10000 };
    private DateTime lastJetwayDataRefreshUtc = DateTime.MinValue;
    private const int JetwayDataRefreshSeconds = 20;
    private string lastRefreshError;
    private string lastLookupError;

    /// <summary>
    /// Polled regularly. It does nothing until an airport has been requested, and it refreshes at
    /// most once every 20 seconds.
    /// </summary>
    public void MaybeRefreshJetwayData()
    {
        try
        {
            string icao;
            lock (stateLock)
            {
                icao = requestedAirportIcao;
                if (string.IsNullOrEmpty(icao)) return;
                if ((DateTime.UtcNow - lastJetwayDataRefreshUtc).TotalSeconds
                        < JetwayDataRefreshSeconds) return;
                // The time is stamped before the call, so a failing refresh still waits the full
                // interval. The first error is logged and a later success clears it.
                lastJetwayDataRefreshUtc = DateTime.UtcNow;
            }
            var server = Singleton<ServerCommunicator>.main;
            var wrapper = server?.simConnectBindingWrapper;
            if (wrapper == null) return;
            wrapper.RefreshJetwayData(icao);
            lastRefreshError = null; 
        }
        catch (Exception e)
        {
            if (lastRefreshError == null)
            {
                lastRefreshError = e.GetType().Name + ": " + e.Message;
                UnityEngine.Debug.Log("[Jetway] jetway-data refresh FAILED: " + lastRefreshError);
            }
        }
    }

    private struct Vector3d { public double x, y, z; }
    /// <summary>
    /// Time of the last dock request or re-dock check per object. An entry here means the object is
    /// tracked.
    /// </summary>
    private readonly Dictionary<int, DateTime> lastDockUtc = new Dictionary<int, DateTime>();
    /// <summary>
    /// Handle position captured after a successful dock, which later samples are compared with.
    /// </summary>
    private readonly Dictionary<int, Vector3d> dockedHandle = new Dictionary<int, Vector3d>();
    /// <summary>
    /// Objects whose next valid handle sample replaces the baseline.
    /// </summary>
    private readonly HashSet<int> pendingBaseline = new HashSet<int>();
    /// <summary>
    /// Objects whose next TryDock uses the force call.
    /// </summary>
    private readonly HashSet<int> forceNextDock = new HashSet<int>();

    /// <summary>
    /// Consecutive checks in which the handle had moved at least HandleMovedMeters from the
    /// baseline.
    /// </summary>
    private readonly Dictionary<int, int> resetStreak = new Dictionary<int, int>();
    private const int ResetConfirmations = 2;
    /// <summary>
    /// Reason for the last NeedsRedock exit, shown by Diagnose.
    /// </summary>
    private string lastRedockStop = "(not called yet)";

    private const int DockReverifySeconds = 30;

    private const double HandleMovedMeters = 1.0;

    /// <summary>
    /// Returns true only when a reset is confirmed, and each exit records its reason. Example: with
    /// a baseline of (10,0,0), a sample of (10.6,0,0.8) gives d = sqrt(0.36+0.64) = 1.0, which is
    /// not below 1, so the streak becomes 1. If the next check 30 seconds later is also moved, the
    /// streak reaches 2, a forced dock is queued and the method returns true.
    /// </summary>
    public bool NeedsRedock(int objId, int parkingIndex)
    {
        try
        {
            lock (stateLock)
            {
                DateTime last;
                if (!lastDockUtc.TryGetValue(objId, out last))
                {
                    lastRedockStop = "not tracked (no dock recorded for this objId)";
                    return false;
                }
                if ((DateTime.UtcNow - last).TotalSeconds < DockReverifySeconds)
                {
                    lastRedockStop = "cadence: waiting out the " +
                        DockReverifySeconds + "s interval";
                    return false;
                }
                // Stamped before the lookups, so a failed lookup also waits another 30 seconds.
                lastDockUtc[objId] = DateTime.UtcNow;
            }
            if (parkingIndex < 0)
            {
                lock (stateLock)
                {
                    lastRedockStop = "parkingIndex is -1 (stand has no index; cannot resolve)";
                }
                return false;
            }

            var server = Singleton<ServerCommunicator>.main;
            var wrapper = server?.simConnectBindingWrapper;
            if (wrapper == null)
            {
                lock (stateLock) { lastRedockStop = "no SimConnect wrapper"; }
                return false;
            }

            double hx, hy, hz;
            if (!wrapper.TaltarexJetwayGetHandlePos(parkingIndex, out hx, out hy, out hz))
            {
                lock (stateLock)
                {
                    lastRedockStop = "GetHandlePos failed for pIdx " + parkingIndex +
                        " (cache empty, or no jetway at that index)";
                }
                return false;
            }

            // An all-zero sample is ignored and leaves the baseline and streak unchanged.
            if (hx == 0 && hy == 0 && hz == 0)
            {
                lock (stateLock)
                {
                    lastRedockStop = "handle reads (0,0,0) = no data; sample ignored";
                }
                return false;
            }

            lock (stateLock)
            {
                // Remove runs first so the pending flag is consumed. The baseline is captured when
                // it was pending or missing, and that check returns false.
                if (pendingBaseline.Remove(objId) || !dockedHandle.ContainsKey(objId))
                {
                    dockedHandle[objId] = new Vector3d { x = hx, y = hy, z = hz };
                    lastRedockStop = string.Format(
                        "baseline captured ({0:F2},{1:F2},{2:F2})", hx, hy, hz);
                    return false;
                }

                var b = dockedHandle[objId];
                double dx = hx - b.x, dy = hy - b.y, dz = hz - b.z;
                double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);

                if (d < HandleMovedMeters)
                {
                    // A sample within the threshold resets the streak, so confirmations must be
                    // consecutive.
                    resetStreak.Remove(objId);
                    lastRedockStop = string.Format(
                        "handle unmoved ({0:F3}m < {1}m) -> bridge still attached",
                        d, HandleMovedMeters);
                    return false;
                }

                int streak;
                resetStreak.TryGetValue(objId, out streak);
                streak += 1;
                resetStreak[objId] = streak;

                if (streak < ResetConfirmations)
                {
                    lastRedockStop = string.Format(
                        "handle moved {0:F2}m — confirmation {1}/{2}, waiting",
                        d, streak, ResetConfirmations);
                    return false;
                }

                resetStreak.Remove(objId);
                forceNextDock.Add(objId);
                lastRedockStop = string.Format(
                    "RESET CONFIRMED: handle moved {0:F2}m over {1} checks -> forcing re-dock",
                    d, ResetConfirmations);
                return true;
            }
        }
        catch (Exception e)
        {
            // Only the first lookup exception is logged.
            if (lastLookupError == null)
            {
                lastLookupError = e.GetType().Name + ": " + e.Message;
                UnityEngine.Debug.Log("[Jetway] handle lookup FAILED: " + lastLookupError);
            }
            return false;
        }
    }

    public string Diagnose()
    {
        // Builds a multi-line snapshot under the lock so the counts match each other.
        lock (stateLock)
        {
            string refErr = lastRefreshError == null ? "none" : lastRefreshError;
            string lkpErr = lastLookupError == null ? "none" : lastLookupError;
            return
                string.Format("airport={0} gen={1}", requestedAirportIcao, generation) + "\n" +
                string.Format("lastRefreshUtc={0:HH:mm:ss} nowUtc={1:HH:mm:ss} (cadence {2}s)",
                    lastJetwayDataRefreshUtc, DateTime.UtcNow, JetwayDataRefreshSeconds) + "\n" +
                string.Format("tracked={0} baselines={1} pendingBaseline={2} forceQueued={3}",
                    lastDockUtc.Count, dockedHandle.Count, pendingBaseline.Count, forceNextDock.Count) + "\n" +
                string.Format("failedDocks={0} backoffUntil={1:HH:mm:ss}",
                    failedDocks.Count, dllBackoffUntilUtc) + "\n" +
                "refreshError=" + refErr + "\n" +
                "lookupError=" + lkpErr + "\n" +
                "lastRedockStop=" + lastRedockStop;
        }
    }

    /// <summary>
    /// Once an object has six recorded failures, further failures are no longer flagged. The count
    /// is cleared on evict or on an airport change.
    /// </summary>
    const int MaxDockAttempts = 6;

    private void RecordDockFailure(int objId)
    {
        lock (stateLock)
        {
            int n;
            dockAttempts.TryGetValue(objId, out n);
            if (n >= MaxDockAttempts) return; 
            dockAttempts[objId] = n + 1;
            failedDocks.Add(objId);
        }
    }

    public bool ConsumeDockFailure(int objId)
    {
        lock (stateLock)
        {
            // Returns true once for each recorded failure, then false until another failure is
            // recorded.
            return failedDocks.Remove(objId);
        }
    }

    private bool IsStale(int gen)
    {
        lock (stateLock) { return gen != generation; }
    }

    private void RequestAircraftPrime(SimConnectBindingWrapper wrapper)
    {
        try
        {
            int[] ids;
            lock (stateLock)
            {
                // Does nothing while a prime is still running or when no aircraft are known. The
                // ids are copied under the lock for the background call.
                if (!primeTask.IsCompleted) return;
                if (knownAircraftIds.Count == 0) return;
                ids = new int[knownAircraftIds.Count];
                knownAircraftIds.CopyTo(ids);
                var w = wrapper;
                primeTask = Task.Run(() =>
                {
                    try
                    {
                        var ui = Array.ConvertAll(ids, x => (uint)x);
                        w.TaltarexJetwayPrimeAircraftRegions(ui, ui.Length);
                    }
                    catch { }
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// Airport names are compared case-insensitively, so "abcd" and "ABCD" count as the same
    /// airport. A real change clears all per-aircraft state except reverify suppressions, bumps the
    /// generation and lifts the backoff.
    /// </summary>
    private void EnsureJetwayDataRequested(SimConnectBindingWrapper wrapper, string icao)
    {
        bool airportChanged;
        lock (stateLock)
        {
            airportChanged =
                !string.Equals(requestedAirportIcao, icao, StringComparison.OrdinalIgnoreCase);
            if (airportChanged)
            {

                // Shutdown starts only when an airport was set before, so neither the first
                // airport nor a re-request after a data timeout triggers one.
                if (!string.IsNullOrEmpty(requestedAirportIcao))
                {
                    var w = wrapper;
                    dllResetTask = Task.Run(() =>
                    {
                        try { w.TaltarexJetwayShutdown(); } catch { }
                    });
                }

                knownAircraftIds.Clear();
                failedDocks.Clear();
                dockAttempts.Clear();
                lastDockUtc.Clear();
                dockedHandle.Clear();
                pendingBaseline.Clear();
                forceNextDock.Clear();
                resetStreak.Clear();
                requestedAirportIcao = icao;
                generation++;
                dllBackoffUntilUtc = DateTime.MinValue;
            }
        }
        if (airportChanged)
        {
            // Stamping the refresh time here keeps MaybeRefreshJetwayData from requesting again
            // within 20 seconds. Errors from the request are ignored.
            lock (stateLock) { lastJetwayDataRefreshUtc = DateTime.UtcNow; }
            try { wrapper.RequestJetwayData(icao); } catch { }
        }
    }
}
