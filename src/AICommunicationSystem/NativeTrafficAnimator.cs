namespace AICommunicationSystem
{
    using UnityEngine;

    /// <summary>
    /// Drives a traffic aircraft's control surfaces, reverser, lights, and engine state through
    /// the native traffic proxy.
    ///
    /// Flap/slat/spoiler surfaces are tweened frame-by-frame toward the latest value set via
    /// SetFlapsTarget/SetSpoilersTarget. Reverser, lights and engine state are taken as they were
    /// last set via SetReverserActive/SetXxxLight/SetEngineState. SnapAllOff returns every target,
    /// surface and discrete to 0 / off at once.
    ///
    /// Flap/slat/spoiler rates below are expressed as sim-percent-per-second (0-100 scale).
    /// </summary>
    public class NativeTrafficAnimator
    {
        // Sim-percent-per-second.
        public const float FlapsRatePerSec = 6.5f;
        public const float SlatsRatePerSec = 10f;
        public const float SpoilersRatePerSec = 50f;

        // Throttle handle position sent for every engine while reverser mode is active.
        public const float ReverserThrottleValue = -27f;

        // Minimum N1 (%) while reverser mode is active.
        public const float ReverserN1Pct = 75f;

        // Minimum N2 (%) while reverser mode is active.
        public const float ReverserN2Pct = 90f;

        private float flapsTarget;     // sim-percent 0-100
        private float spoilersTarget;  // sim-percent 0-100
        private bool reverserActive;

        private bool lightNav;
        private bool lightBeacon;
        private bool lightLanding;
        private bool lightTaxi;
        private bool lightStrobe;

        private float n1_1;
        private float n1_2;
        private float n1_3;
        private float n1_4;

        private float n2_1;
        private float n2_2;
        private float n2_3;
        private float n2_4;

        private float forwardThr1;
        private float forwardThr2;
        private float forwardThr3;
        private float forwardThr4;

        // Whether the taxi light also lights the landing light output.
        public bool TaxiUsesLandingLight { get; set; }

        /// <summary>
        /// Only engines 1 and 2 are exposed; engine 3 and 4 values are held and sent but have no
        /// accessor.
        /// </summary>
        public float CurrentN1Engine1 => n1_1;

        public float CurrentN1Engine2 => n1_2;

        public float CurrentN2Engine1 => n2_1;

        public float CurrentN2Engine2 => n2_2;

        public void SetFlapsTarget(float pct) => flapsTarget = Mathf.Clamp(pct, 0f, 100f);

        public void SetSpoilersTarget(float pct) => spoilersTarget = Mathf.Clamp(pct, 0f, 100f);

        public void SetReverserActive(bool active) => reverserActive = active;

        public void SetNavLight(bool on) => lightNav = on;

        public void SetBeaconLight(bool on) => lightBeacon = on;

        public void SetLandingLight(bool on) => lightLanding = on;

        public void SetTaxiLight(bool on) => lightTaxi = on;

        public void SetStrobeLight(bool on) => lightStrobe = on;

        /// <summary>
        /// Values are stored as given, with no clamping; the reverser floors in Tick are the only
        /// adjustment.
        /// </summary>
        public void SetEngineState(
            float n1Engine1, float n1Engine2, float n1Engine3, float n1Engine4,
            float n2Engine1, float n2Engine2, float n2Engine3, float n2Engine4,
            float thrEngine1, float thrEngine2, float thrEngine3, float thrEngine4)
        {
            n1_1 = n1Engine1;
            n1_2 = n1Engine2;
            n1_3 = n1Engine3;
            n1_4 = n1Engine4;
            n2_1 = n2Engine1;
            n2_2 = n2Engine2;
            n2_3 = n2Engine3;
            n2_4 = n2Engine4;
            forwardThr1 = thrEngine1;
            forwardThr2 = thrEngine2;
            forwardThr3 = thrEngine3;
            forwardThr4 = thrEngine4;
        }

        public void SnapAllOff()
        {
            // Zeroing N1 also clears every combustion flag on the next Tick, since those flags
            // need N1 above 1%.
            n1_1 = n1_2 = n1_3 = n1_4 = 0f;
            n2_1 = n2_2 = n2_3 = n2_4 = 0f;
            forwardThr1 = forwardThr2 = forwardThr3 = forwardThr4 = 0f;
            reverserActive = false;
            flapsTarget = 0f;
            spoilersTarget = 0f;
            // Current surface positions are zeroed as well as targets, so surfaces jump to
            // retracted instead of tweening back.
            flapsCurrent = 0f;
            slatsCurrent = 0f;
            spoilersCurrent = 0f;
            lightNav = false;
            lightBeacon = false;
            lightLanding = false;
            lightTaxi = false;
            lightStrobe = false;
        }

        private float flapsCurrent;     // sim-percent 0-100
        private float slatsCurrent;     // sim-percent 0-100
        private float spoilersCurrent;  // sim-percent 0-100

        /// <summary>
        /// Pushes one tick's animation state into the native proxy. Returns -1 without doing
        /// anything unless a valid backing object id and wrapper are given.
        /// </summary>
        public int Tick(float dt, int simObjectId, SimConnectBindingWrapper wrapper)
        {
            // Rejecting here also leaves the surfaces where they are, so surfaces advance only on
            // ticks that reach the proxy.
            if (simObjectId <= 0 || wrapper == null)
            {
                return -1;
            }

            // Flaps at 6.5 per second take about 15.4 s to run 0 to 100; slats share the flap
            // target but at 10 per second reach it in 10 s, so slats lead flaps in both
            // directions.
            flapsCurrent = Mathf.MoveTowards(flapsCurrent, flapsTarget, FlapsRatePerSec * dt);
            // Slats have no target of their own; they always follow flapsTarget, so SetFlapsTarget
            // moves both surfaces.
            slatsCurrent = Mathf.MoveTowards(slatsCurrent, flapsTarget, SlatsRatePerSec * dt);
            // Spoilers at 50 per second travel 0 to 100 in 2 s. With dt of 0, no surface moves; a
            // negative dt would move a surface away from its target.
            spoilersCurrent = Mathf.MoveTowards(spoilersCurrent, spoilersTarget, SpoilersRatePerSec * dt);

            // In reverser mode every engine gets ReverserThrottleValue, overriding the forward
            // throttle set via SetEngineState; that stored value is kept and returns once the
            // reverser is cleared.
            var throttle1 = reverserActive ? ReverserThrottleValue : forwardThr1;
            var throttle2 = reverserActive ? ReverserThrottleValue : forwardThr2;
            var throttle3 = reverserActive ? ReverserThrottleValue : forwardThr3;
            var throttle4 = reverserActive ? ReverserThrottleValue : forwardThr4;

            // N1/N2 floored at ReverserN1Pct/ReverserN2Pct while reverser mode is active.
            var n1For1 = reverserActive ? Mathf.Max(ReverserN1Pct, n1_1) : n1_1;
            // The floor only raises values: an engine reporting N1 of 40 is sent as 75 while
            // reversing, but one at 85 is sent unchanged.
            var n1For2 = reverserActive ? Mathf.Max(ReverserN1Pct, n1_2) : n1_2;
            var n1For3 = reverserActive ? Mathf.Max(ReverserN1Pct, n1_3) : n1_3;
            var n1For4 = reverserActive ? Mathf.Max(ReverserN1Pct, n1_4) : n1_4;
            var n2For1 = reverserActive ? Mathf.Max(ReverserN2Pct, n2_1) : n2_1;
            var n2For2 = reverserActive ? Mathf.Max(ReverserN2Pct, n2_2) : n2_2;
            var n2For3 = reverserActive ? Mathf.Max(ReverserN2Pct, n2_3) : n2_3;
            var n2For4 = reverserActive ? Mathf.Max(ReverserN2Pct, n2_4) : n2_4;

            // Jet thrust: scaled off the raw N1 going forward, a fixed negative value in reverse.
            var jetThrust1 = reverserActive ? -2000f : n1_1 * 100f;
            var jetThrust2 = reverserActive ? -2000f : n1_2 * 100f;
            var jetThrust3 = reverserActive ? -2000f : n1_3 * 100f;
            var jetThrust4 = reverserActive ? -2000f : n1_4 * 100f;

            var animationState = new NativeTrafficAnimState
            {
                flapsLeft = flapsCurrent,
                flapsRight = flapsCurrent,
                slatsLeft = slatsCurrent,
                slatsRight = slatsCurrent,
                spoilersLeft = spoilersCurrent,
                spoilersRight = spoilersCurrent,
                n1_1 = n1For1,
                n1_2 = n1For2,
                n1_3 = n1For3,
                n1_4 = n1For4,
                n2_1 = n2For1,
                n2_2 = n2For2,
                n2_3 = n2For3,
                n2_4 = n2For4,
                thr1 = throttle1,
                thr2 = throttle2,
                thr3 = throttle3,
                thr4 = throttle4,
                lightNav = lightNav ? 1 : 0,
                lightBeacon = lightBeacon ? 1 : 0,

                // Landing light output is on with the landing light itself, or with the taxi
                // light when this aircraft has TaxiUsesLandingLight set.
                lightLanding = (lightLanding || (lightTaxi && TaxiUsesLandingLight)) ? 1 : 0,
                lightTaxi = lightTaxi ? 1 : 0,
                lightStrobe = lightStrobe ? 1 : 0,

                // Per-engine combustion flags — 1 once that engine's N1 is above 1%.
                eng1Combustion = n1_1 > 1f ? 1 : 0,
                eng2Combustion = n1_2 > 1f ? 1 : 0,
                eng3Combustion = n1_3 > 1f ? 1 : 0,
                eng4Combustion = n1_4 > 1f ? 1 : 0,
                jetThrust1 = jetThrust1,
                jetThrust2 = jetThrust2,
                jetThrust3 = jetThrust3,
                jetThrust4 = jetThrust4,
            };

            // The return value is whatever the proxy reports; -1 from the guard above is this
            // method's own "not sent" result.
            return wrapper.UpdateNativeTrafficState(simObjectId, ref animationState);
        }
    }
}
