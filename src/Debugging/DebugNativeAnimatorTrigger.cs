/*
 * Lets debug tooling drive the animation-related systems of one live AI aircraft. Every public
 * method resolves its target through FindTarget and returns early when that yields null. It then
 * acts through one or more channels: TrafficInjector calls, the aircraft's NativeAnim, its
 * AircraftData engine values, the ServerCommunicator SimConnect wrapper, or DebugAnimatorTicker
 * flags. Most methods then register the aircraft with DebugAnimatorTicker for a fixed window and
 * log a tagged confirmation. The class keeps no state, so each call repeats the scene lookup and
 * callsign search.
 */
using System.Linq;
using UnityEngine;
using TrafficAI;

namespace Debugging
{
    /// <summary>
    /// Dev-only helpers for validating NativeAircraftAnimationDriver by sending test triggers
    /// to an active aircraft through its TrafficInjector.
    /// 
    /// Each SetX(callsignSearch, value) finds the first ACTIVE aircraft whose planCallsign
    /// contains the search string (case-insensitive, so a partial callsign like "trax11" or
    /// "N123" works), fires the matching TrafficInjector call and then registers the aircraft
    /// with DebugAnimatorTicker so the animator keeps being refreshed for a while.
    /// </summary>
    public static class DebugNativeAnimatorTrigger
    {
        /// <summary>
        /// Prefixed to every log line so these messages can be filtered in the console.
        /// </summary>
        private const string Tag = "[NativeAnimDebug]";

        // How long DebugAnimatorTicker keeps refreshing an aircraft after a test trigger.
        private const float ForceUpdateSeconds = 20f;

        /// <summary>
        /// Shared lookup for all public methods; each rejection path logs its own warning and
        /// returns null, so callers only need a null check.
        /// </summary>
        private static Aircraft FindTarget(string callsignSearch)
        {
            if (string.IsNullOrEmpty(callsignSearch))
            {
                Debug.LogWarning($"{Tag} No callsign provided.");
                return null;
            }

            // Looked up again on every call, so this works after scene reloads but finds nothing
            // if no manager is loaded.
            var manager = Object.FindObjectOfType<AIAircraftManager>();
            if (manager == null)
            {
                Debug.LogWarning($"{Tag} AIAircraftManager not found in scene.");
                return null;
            }

            string search = callsignSearch.ToUpperInvariant();
            // Substring match on the upper-cased callsign, so a short search such as "11" can
            // match several aircraft; the first in ActiveAircraft order wins. Null entries,
            // missing flight plans and empty callsigns are skipped rather than throwing.
            Aircraft target = manager.ActiveAircraft.FirstOrDefault(a =>
                a != null &&
                a.FlightPlan != null &&
                !string.IsNullOrEmpty(a.FlightPlan.planCallsign) &&
                a.FlightPlan.planCallsign.ToUpperInvariant().Contains(search));

            if (target == null)
            {
                Debug.LogWarning($"{Tag} No active aircraft matching '{callsignSearch}'.");
                return null;
            }
            // Several callers pass SimObjectId straight to the TrafficInjector or SimConnect, so
            // an aircraft without a positive id is rejected here instead.
            if (target.AircraftData.SimObjectId <= 0)
            {
                Debug.LogWarning($"{Tag} {target.FlightPlan.planCallsign} has no SimObjectId (not yet injected?).");
                return null;
            }
            return target;
        }

        /// <summary>
        /// Uses the 20-second window; ShutdownEngines calls Register directly with a shorter one.
        /// </summary>
        private static void KickForceUpdate(Aircraft aircraft)
        {
            DebugAnimatorTicker.Register(aircraft, ForceUpdateSeconds);
        }

        /// <summary>
        /// Sends a binary flaps command to the injector but passes the exact percentage to the
        /// local animator.
        /// </summary>
        public static void SetFlapsTarget(string callsign, float pct)
        {
            var aircraft = FindTarget(callsign);
            if (aircraft == null) return;

            // 50 is the cut-off: pct 30 retracts on the injector side while NativeAnim still
            // receives 30, and pct 50 or more sets flaps.
            if (pct >= 50f)
                aircraft.AircraftData.TrafficInjector.AircraftFlapsSet(aircraft);
            else
                aircraft.AircraftData.TrafficInjector.AircraftFlapsRetract(aircraft);

            // Also drive the local visual animator directly.
            if (aircraft.NativeAnim != null)
                aircraft.NativeAnim.SetFlapsTarget(pct);

            // Keep the animator refreshing for ForceUpdateSeconds.
            KickForceUpdate(aircraft);
            // F0 rounds for display only, e.g. 37.6 logs as 38%.
            Debug.Log($"{Tag} {aircraft.FlightPlan.planCallsign}: flaps target -> {pct:F0}%");
        }

        /// <summary>
        /// Same scheme as SetFlapsTarget: a binary on/off injector command at the 50% cut-off, plus
        /// the exact percentage to NativeAnim.
        /// </summary>
        public static void SetSpoilersTarget(string callsign, float pct)
        {
            var aircraft = FindTarget(callsign);
            if (aircraft == null) return;

            if (pct >= 50f)
                aircraft.AircraftData.TrafficInjector.AircraftSpoilersOn(aircraft);
            else
                aircraft.AircraftData.TrafficInjector.AircraftSpoilersOff(aircraft);

            if (aircraft.NativeAnim != null)
                aircraft.NativeAnim.SetSpoilersTarget(pct);

            KickForceUpdate(aircraft);
            Debug.Log($"{Tag} {aircraft.FlightPlan.planCallsign}: spoilers target -> {pct:F0}%");
        }

        /// <summary>
        /// Unlike flaps and spoilers, only the injector is told; NativeAnim is not called here.
        /// </summary>
        public static void SetReverserActive(string callsign, bool active)
        {
            var aircraft = FindTarget(callsign);
            if (aircraft == null) return;

            if (active)
                aircraft.AircraftData.TrafficInjector.AircraftReversersOn(aircraft);
            else
                aircraft.AircraftData.TrafficInjector.AircraftReversersOff(aircraft);

            KickForceUpdate(aircraft);
            Debug.Log($"{Tag} {aircraft.FlightPlan.planCallsign}: reverser {(active ? "ON" : "OFF")}");
        }

        /// <summary>
        /// Starts the engine startup ramp through DebugAnimatorTicker. Requires the aircraft's
        /// AILogicController to have a VelocityController.
        /// </summary>
        public static void StartEngineStartup(string callsign)
        {
            var aircraft = FindTarget(callsign);
            if (aircraft == null) return;

            // Checked before registering, so the ticker never receives an aircraft without a
            // VelocityController to drive the ramp.
            if (aircraft.AILogicController == null || aircraft.AILogicController.VelocityController == null)
            {
                Debug.LogWarning($"{Tag} {aircraft.FlightPlan.planCallsign} has no VelocityController - cannot drive pushback engine ramp.");
                return;
            }

            DebugAnimatorTicker.RegisterEngineStartup(aircraft);
            Debug.Log($"{Tag} {aircraft.FlightPlan.planCallsign}: engine startup ramp started (via CalculatePushbackNodalSpeeds; combustion fires automatically on first non-zero N1).");
        }

        /// <summary>
        /// 0-100%, sent through the ServerCommunicator's SimConnect binding wrapper.
        /// </summary>
        public static void SetThrottlePercent(string callsign, int pct)
        {
            var aircraft = FindTarget(callsign);
            if (aircraft == null) return;
            // Both the singleton and its wrapper must exist; either one missing aborts the call
            // after the aircraft has already been found.
            if (Singleton<ServerCommunicator>.main == null || Singleton<ServerCommunicator>.main.simConnectBindingWrapper == null)
            {
                Debug.LogWarning($"{Tag} ServerCommunicator/wrapper unavailable.");
                return;
            }

            // The raw pct is sent unclamped; the 0 to 100 range in the summary is not enforced
            // here.
            Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetThrottle(aircraft.AircraftData.SimObjectId, pct);
            // Integer division only affects the log label: pct 57 logs THROTTLE_50 while 57 is
            // what was sent.
            Debug.Log($"{Tag} {aircraft.FlightPlan.planCallsign}: THROTTLE_{(pct / 10) * 10} event fired (SimConnect throttle setting).");
        }

        /// <summary>Set both engines' target N1/N2 percentage without running the full startup ramp.</summary>
        public static void SetEnginePower(string callsign, int n1, int n2)
        {
            var aircraft = FindTarget(callsign);
            if (aircraft == null) return;
            // Engine indices 0 and 1 are written with identical values, so this assumes a
            // two-engine layout.
            aircraft.AircraftData.SetEngineData(0, n1, n2);
            aircraft.AircraftData.SetEngineData(1, n1, n2);

            // Same effect as KickForceUpdate.
            DebugAnimatorTicker.Register(aircraft, ForceUpdateSeconds);
            Debug.Log($"{Tag} {aircraft.FlightPlan.planCallsign}: engines -> N1={n1}% N2={n2}%");
        }

        /// <summary>
        /// Force-stop both engines: stops them through the TrafficInjector, resets the
        /// aircraft's engine data and keeps the animator refreshing for a few seconds.
        /// </summary>
        public static void ShutdownEngines(string callsign)
        {
            var aircraft = FindTarget(callsign);
            if (aircraft == null) return;
            // Stops the engines on the sim side first, then clears the local engine data so both
            // views agree.
            aircraft.AircraftData.TrafficInjector.AircraftEnginesAllStop(aircraft.AircraftData.SimObjectId);
            aircraft.AircraftData.ResetEngines();
            // A shorter 5-second window than the other triggers.
            DebugAnimatorTicker.Register(aircraft, 5f);
            Debug.Log($"{Tag} {aircraft.FlightPlan.planCallsign}: engines shut down (combustion=false, N1/N2=0).");
        }

        /// <summary>
        /// Accepts a light name and sends a single injector call for it.
        /// </summary>
        public static void SetLight(string callsign, string which, bool on)
        {
            var aircraft = FindTarget(callsign);
            if (aircraft == null) return;

            // The name is trimmed and lower-cased, so " Beacon " matches; a null name becomes
            // empty and ends in the warning below.
            switch ((which ?? "").Trim().ToLowerInvariant())
            {
                case "nav":    aircraft.AircraftData.TrafficInjector.UpdateAircraftNavLights(aircraft, on); break;
                case "beacon": aircraft.AircraftData.TrafficInjector.UpdateAircraftBeaconLights(aircraft, on); break;
                case "landing":aircraft.AircraftData.TrafficInjector.UpdateAircraftLandingLights(aircraft, on); break;
                case "taxi":   aircraft.AircraftData.TrafficInjector.UpdateAircraftTaxiLights(aircraft, on); break;
                case "strobe": aircraft.AircraftData.TrafficInjector.UpdateAircraftStrobeLights(aircraft, on); break;
                default:
                    Debug.LogWarning($"{Tag} Unknown light '{which}' (expected: nav | beacon | landing | taxi | strobe)");
                    // Returns before KickForceUpdate, so an unknown name neither registers the
                    // aircraft nor logs success.
                    return;
            }

            KickForceUpdate(aircraft);
            // which is non-null here, because a null name already returned through the default
            // branch.
            Debug.Log($"{Tag} {aircraft.FlightPlan.planCallsign}: LIGHT {which.ToUpper()} {(on ? "ON" : "OFF")}");
        }

        /// <summary>
        /// Sends each of the five light updates in turn with the same on/off value.
        /// </summary>
        public static void SetAllLights(string callsign, bool on)
        {
            var aircraft = FindTarget(callsign);
            if (aircraft == null) return;
            aircraft.AircraftData.TrafficInjector.UpdateAircraftNavLights(aircraft, on);
            aircraft.AircraftData.TrafficInjector.UpdateAircraftBeaconLights(aircraft, on);
            aircraft.AircraftData.TrafficInjector.UpdateAircraftLandingLights(aircraft, on);
            aircraft.AircraftData.TrafficInjector.UpdateAircraftTaxiLights(aircraft, on);
            aircraft.AircraftData.TrafficInjector.UpdateAircraftStrobeLights(aircraft, on);
            KickForceUpdate(aircraft);
            Debug.Log($"{Tag} {aircraft.FlightPlan.planCallsign}: all 5 lights {(on ? "ON" : "OFF")}");
        }

        /// <summary>
        /// Makes DebugAnimatorTicker hold the aircraft as airborne so the gear-retract
        /// animation can be tested; press Gear Up afterwards and ForceOnGround when done.
        /// </summary>
        public static void ForceNotOnGround(string callsign)
        {
            var aircraft = FindTarget(callsign);
            if (aircraft == null) return;
            // The flag stays set until ForceOnGround clears it.
            DebugAnimatorTicker.SetForceAirborne(aircraft, true);
            Debug.Log($"{Tag} {aircraft.FlightPlan.planCallsign}: PLANE ALT ABOVE GROUND will be held at 10 ft each frame. Click Gear Up to see the retract animation. Click 'Restore On Ground' when done.");
        }

        public static void ForceOnGround(string callsign)
        {
            var aircraft = FindTarget(callsign);
            if (aircraft == null) return;
            DebugAnimatorTicker.SetForceAirborne(aircraft, false);
            Debug.Log($"{Tag} {aircraft.FlightPlan.planCallsign}: force-airborne off - next UpdateAircraft tick restores ground altitude.");
        }

        /// <summary>
        /// Keyed by SimObjectId rather than the Aircraft, which relies on the positive-id check in
        /// FindTarget.
        /// </summary>
        public static void SetGear(string callsign, bool down)
        {
            var aircraft = FindTarget(callsign);
            if (aircraft == null) return;
            if (down)
                aircraft.AircraftData.TrafficInjector.AircraftGearDown(aircraft.AircraftData.SimObjectId);
            else
                aircraft.AircraftData.TrafficInjector.AircraftGearUp(aircraft.AircraftData.SimObjectId);

            KickForceUpdate(aircraft);
            Debug.Log($"{Tag} {aircraft.FlightPlan.planCallsign}: gear {(down ? "DOWN" : "UP")}");
        }
    }
}
