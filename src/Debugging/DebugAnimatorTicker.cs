using System;
using System.Collections.Generic;
using UnityEngine;

namespace Debugging {
    /// <summary>
    /// Self-contained, main-thread per-frame driver for native-animator debugging.
    /// Each registered aircraft is dispatched through
    /// <see cref="TrafficInjector.UpdateAircraft"/> once per frame until its entry
    /// expires or the aircraft leaves the sim. Engine-startup ramps registered here are
    /// stepped through the velocity controller's pushback speed calculation each frame.
    /// </summary>
    public class DebugAnimatorTicker : MonoBehaviour {
        private const string Tag = "[NativeAnimDebug]";
        const string HostName = "[NativeAnimDebugTicker]";

        /// <summary>
        /// One shared host per session; Ensure creates it lazily and Update or OnDestroy clears it
        /// again.
        /// </summary>
        private static DebugAnimatorTicker s_instance;

        private readonly List<Entry> entries = new List<Entry>();

        // Aircraft driven through the engine-startup velocity pipeline. Runs two passes:
        // engine start (engineIndex 0), then pushback (engineIndex 1) once the first finishes.
        private readonly List<EngineStartupRamp> startupRamps = new List<EngineStartupRamp>();

        /// <summary>
        /// The host object is hidden and not saved, and the instance is recreated on the next
        /// registration after it is destroyed.
        /// </summary>
        private static DebugAnimatorTicker Ensure() {
            if (s_instance == null) {
                GameObject go = new GameObject(HostName) { hideFlags = HideFlags.HideAndDontSave };
                s_instance = go.AddComponent<DebugAnimatorTicker>();
            }
            return s_instance;
        }

        /// <summary>
        /// Keep <paramref name="aircraft"/> dispatched through
        /// <see cref="TrafficInjector.UpdateAircraft"/> for the requested duration.
        /// An existing entry for the same aircraft is extended instead of duplicated.
        /// </summary>
        public static void Register(Aircraft aircraft, float durationSeconds) {
            if (aircraft == null) {
                return;
            }
            DebugAnimatorTicker instance = Ensure();
            // A zero or negative duration gives an end time that has already passed, so the entry
            // is dropped on the next Update.
            float endTime = Time.time + durationSeconds;
            foreach (Entry existing in instance.entries) {
                if (existing.aircraft == aircraft) {
                    // Re-registering can only lengthen an entry's window, never shorten it.
                    existing.endTime = Mathf.Max(existing.endTime, endTime);
                    return;
                }
            }
            instance.entries.Add(new Entry { aircraft = aircraft, endTime = endTime });
        }

        /// <summary>
        /// Turns the forced-airborne mode on/off for an already-registered entry.
        /// Registers a minimal entry if none exists yet and <paramref name="airborne"/> is true.
        /// </summary>
        public static void SetForceAirborne(Aircraft aircraft, bool airborne) {
            if (aircraft == null) {
                return;
            }
            DebugAnimatorTicker instance = Ensure();
            Entry found = null;
            foreach (Entry existing in instance.entries) {
                if (existing.aircraft == aircraft) {
                    found = existing;
                    break;
                }
            }
            // Turning airborne off for an aircraft that is not registered does nothing, so no
            // entry is created just to hold a false flag.
            if (found == null) {
                if (!airborne) {
                    return;
                }
                // A new forced-airborne entry lives for 300 seconds of game time.
                found = new Entry { aircraft = aircraft, endTime = Time.time + 300f };
                instance.entries.Add(found);
            }
            found.forceAirborne = airborne;
            if (airborne) {
                // Extend generously so a short Register() window can't end the entry
                // right after the mode flips on.
                found.endTime = Mathf.Max(found.endTime, Time.time + 300f);
            }
        }

        /// <summary>
        /// Starts the engine-startup velocity pipeline for <paramref name="aircraft"/>.
        /// Replaces any existing ramp for the same aircraft, then registers the aircraft
        /// for ordinary <c>UpdateAircraft</c> dispatch too.
        /// </summary>
        public static void RegisterEngineStartup(Aircraft aircraft) {
            if (aircraft == null) {
                return;
            }
            DebugAnimatorTicker instance = Ensure();
            // At most one ramp exists per aircraft, so a restart begins again at the engine-start
            // pass.
            instance.startupRamps.RemoveAll(r => r.aircraft == aircraft);
            instance.startupRamps.Add(new EngineStartupRamp {
                aircraft = aircraft,
                startTime = Time.time,
                engineIndex = 0
            });
            // The 30-second dispatch window runs separately from the ramp; the ramp keeps stepping
            // after the window ends until it finishes or aborts.
            Register(aircraft, 30f);
        }

        private void Update() {
            // Without the sim connection neither pass can run, so all state is dropped and the
            // host destroys itself.
            if (Singleton<ServerCommunicator>.main == null
                || Singleton<ServerCommunicator>.main.simConnectBindingWrapper == null) {
                entries.Clear();
                startupRamps.Clear();
                Destroy(gameObject);
                s_instance = null;
                return;
            }

            // Engine-startup velocity ramps first, then the per-aircraft dispatch pass.
            for (int i = startupRamps.Count - 1; i >= 0; i--) {
                EngineStartupRamp ramp = startupRamps[i];
                // Abort just this ramp if any state the pipeline dereferences is missing.
                if (ramp.aircraft == null
                    || ramp.aircraft.AILogicController == null
                    || ramp.aircraft.AILogicController.VelocityController == null
                    || ramp.aircraft.AILogicController.TaxiProfile == null
                    || ramp.aircraft.AircraftData == null) {
                    Debug.LogWarning($"{Tag} Engine ramp aborted (uninitialised state on {ramp.aircraft?.FlightPlan?.planCallsign ?? "?"})");
                    startupRamps.RemoveAt(i);
                    continue;
                }
                try {
                    // startTime is the reference for the current pass; it resets when the pushback
                    // pass begins.
                    bool done = ramp.aircraft.AILogicController.VelocityController.CalculatePushbackNodalSpeeds(ramp.startTime, ramp.engineIndex);
                    // The ramp is removed only after the pushback pass (index 1) reports done.
                    if (done && ramp.engineIndex == 0) {
                        // Engine-start pass finished — switch to the pushback pass.
                        ramp.engineIndex = 1;
                        ramp.startTime = Time.time;
                    } else if (done) {
                        startupRamps.RemoveAt(i);
                    }
                } catch (Exception e) {
                    Debug.LogError($"{Tag} CalculatePushbackNodalSpeeds threw for {ramp.aircraft.FlightPlan?.planCallsign}: {e.Message}\n{e.StackTrace}");
                    startupRamps.RemoveAt(i);
                }
            }

            for (int i = entries.Count - 1; i >= 0; i--) {
                Entry entry = entries[i];
                // Entries leave the list once the aircraft is gone, out of the sim, lacks a
                // positive SimObjectId or injector, or its window has expired.
                if (entry.aircraft == null
                    || entry.aircraft.AircraftData == null
                    || !entry.aircraft.AircraftData.InSim
                    || entry.aircraft.AircraftData.SimObjectId <= 0
                    || entry.aircraft.AircraftData.TrafficInjector == null
                    || Time.time >= entry.endTime) {
                    entries.RemoveAt(i);
                    continue;
                }
                entry.aircraft.AircraftData.TrafficInjector.UpdateAircraft(
                    entry.aircraft.AircraftData.SimObjectId,
                    entry.aircraft,
                    true,
                    -1f);
                if (entry.forceAirborne) {
                    // Forced altitude is reapplied every frame while the flag is set, since each
                    // dispatch above can move the aircraft again.
                    Singleton<ServerCommunicator>.main.simConnectBindingWrapper.ForceAltitude(
                        entry.aircraft.AircraftData.SimObjectId, 10d);
                }
            }

            // With nothing left to drive, the host destroys itself; a later Register call builds a
            // new one.
            if (entries.Count == 0 && startupRamps.Count == 0) {
                Destroy(gameObject);
                s_instance = null;
            }
        }

        private void OnDestroy() {
            // Only the current instance clears the static field, so a stale host being destroyed
            // cannot null out a newer one.
            if (s_instance == this) {
                s_instance = null;
            }
        }

        private class Entry {
            public Aircraft aircraft;
            public float endTime;
            public bool forceAirborne;
        }

        private class EngineStartupRamp {
            public Aircraft aircraft;
            public float startTime;
            public int engineIndex;
        }
    }
}
