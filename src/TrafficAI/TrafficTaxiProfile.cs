using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Ground handling tuning for AI traffic: taxi speeds and look-ahead, engine spool curves for
    /// pushback, taxi and takeoff power, the pushback tug, the takeoff rotation and the landing
    /// flare and rollout. Speeds on the taxi spline are in taxi units (a quarter of the value is
    /// travelled in scene units per second); landing speeds are knots.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/Traffic/Taxi Profile")]
    public class TrafficTaxiProfile : ScriptableObject
    {
        /// <summary>
        /// Maps the straightness of the spline (1 = straight) to a position in SpeedRange.
        /// </summary>
        [field: Header("Taxi")]
        [field: SerializeField] public AnimationCurve SpeedCurve { get; private set; } = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        /// <summary>
        /// x is the speed in the tightest turn, y the speed on a straight.
        /// </summary>
        [field: SerializeField] public Vector2 SpeedRange { get; private set; } = new Vector2(1.2f, 4f);

        [field: SerializeField] public float TaxiAcceleration { get; private set; } = 0.5f;
        [field: SerializeField] public float TaxiBrakingForce { get; private set; } = 1.5f;

        /// <summary>
        /// Seconds of travel at the current speed that the look-ahead point leads the aircraft.
        /// </summary>
        [field: SerializeField] public float TaxiLookAheadDistance { get; private set; } = 1.5f;
        [field: SerializeField] public float TaxiMinLookAheadDistance { get; private set; } = 2f;

        /// <summary>
        /// N1 and N2 (fractions of 100 %) over the taxi throttle, 0 at idle and 1 at breakaway.
        /// </summary>
        [field: SerializeField] public AnimationCurve TaxiNodalSpeed1 { get; private set; } = AnimationCurve.Linear(0f, 0.19f, 1f, 0.3f);
        [field: SerializeField] public AnimationCurve TaxiNodalSpeed2 { get; private set; } = AnimationCurve.Linear(0f, 0.6f, 1f, 0.7f);

        [field: SerializeField] public float EngineNodalLerp { get; private set; } = 0.1f;
        [field: SerializeField] public float EngineNodalLerpVariation { get; private set; } = 0.02f;

        [field: Header("Takeoff")]
        [field: SerializeField] public AnimationCurve TogaNodalSpeed1 { get; private set; } = AnimationCurve.Linear(0f, 0.2f, 1f, 0.95f);
        [field: SerializeField] public AnimationCurve TogaNodalSpeed2 { get; private set; } = AnimationCurve.Linear(0f, 0.6f, 1f, 0.98f);

        /// <summary>
        /// Normalised throttle over the normalised power-up time; must reach 1 at 1.
        /// </summary>
        [field: SerializeField] public AnimationCurve TogaPowerUpCurve { get; private set; } = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
        [field: SerializeField] public float TogaPowerDuration { get; private set; } = 5f;

        [field: SerializeField] public float TakeoffPitchDuration { get; private set; } = 3f;

        /// <summary>
        /// Rotation progress over the normalised pitch time; the aircraft lifts off when it reaches 1.
        /// </summary>
        [field: SerializeField] public AnimationCurve TakeoffPitchCurve { get; private set; } = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        /// <summary>
        /// Engine start: N1 and N2 over the normalised start-up time.
        /// </summary>
        [field: Header("Pushback")]
        [field: SerializeField] public AnimationCurve PushbackNodalSpeed1 { get; private set; } = AnimationCurve.EaseInOut(0f, 0f, 1f, 0.19f);
        [field: SerializeField] public AnimationCurve PushbackNodalSpeed2 { get; private set; } = AnimationCurve.EaseInOut(0f, 0f, 1f, 0.6f);
        [field: SerializeField] public float PushbackStartupTimeMax { get; private set; } = 20f;

        /// <summary>
        /// Share of PushbackMaxSpeed over the pushback spline's progress; kept above zero at the
        /// start so the push can begin.
        /// </summary>
        [field: SerializeField] public AnimationCurve PushbackSpeedCurve { get; private set; } =
            new AnimationCurve(new Keyframe(0f, 0.4f), new Keyframe(0.15f, 1f), new Keyframe(0.85f, 1f), new Keyframe(1f, 0.4f));
        [field: SerializeField] public float PushbackMaxSpeed { get; private set; } = 0.6f;

        [field: Header("Tug")]
        [field: SerializeField] public float TugSpeedMetersPerSecond { get; private set; } = 3f;
        [field: SerializeField] public float TugMoveToDuration { get; private set; } = 8f;
        [field: SerializeField] public AnimationCurve TugMoveToSpeedCurve { get; private set; } = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
        [field: SerializeField] public float TugDisconnectDuration { get; private set; } = 5f;
        [field: SerializeField] public AnimationCurve TugMoveFromSpeedCurve { get; private set; } = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        /// <summary>
        /// Height above the field, in feet, at which the flare starts.
        /// </summary>
        [field: Header("Landing")]
        [field: SerializeField] public float StartFlareAtAltitude { get; private set; } = 30f;
        [field: SerializeField] public float FlareDuration { get; private set; } = 4f;
        [field: SerializeField] public AnimationCurve LandingFlareCurve { get; private set; } = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        /// <summary>
        /// Flare pitch in degrees (negative is nose up), before the aircraft's own offset.
        /// </summary>
        [field: SerializeField] public float MaxFlarePitch { get; private set; } = -4f;

        /// <summary>
        /// Rollout speed in knots that the aircraft brakes to after touchdown.
        /// </summary>
        [field: SerializeField] public float LandingSpeedTarget { get; private set; } = 25f;

        /// <summary>
        /// Rollout deceleration in knots per second.
        /// </summary>
        [field: SerializeField] public float LandingBreakingForce { get; private set; } = 4f;
    }
}
