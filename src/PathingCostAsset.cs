using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Pathing Cost Asset")]

public class PathingCostAsset : ScriptableObject
{
    /// <summary>
    /// Set by whichever instance ran OnEnable last; null until one is loaded.
    /// </summary>
    public static PathingCostAsset Main { get; private set; }

    /// <summary>
    /// Serialized through the auto-property backing field, so the inspector edits the property
    /// directly.
    /// </summary>
    [field: SerializeField] public Vector2 AngleCost { get; private set; } = new Vector2(5, 50);

    [field: Range(0, 100)]
    [field: SerializeField] public int RunwayExitCost { get; private set; } = 50;

    [field: Range(0, 50)]

    [field: SerializeField] public int RunwayCost { get; private set; } = 10;

    /// <summary>
    /// Alignment (|dot| of segment vs runway axis) above which an on-runway taxi segment counts as
    /// running LENGTHWISE along the runway, and so gets the traversal penalty. 1.0 = exactly parallel.
    ///
    /// Keep this HIGH: an oblique CROSSING of an angled runway sits ~0.85 yet is plainly a
    /// crossing, so only a near-parallel segment (taxiing down the runway / backtrack, ~1.0)
    /// should be penalised. Was a hard-coded 0.6 (~53deg) which wrongly penalised oblique
    /// crossings and drove long detours.
    /// </summary>
    [field: Tooltip("Alignment (|dot| of segment vs runway axis) above which an on-runway taxi segment counts as running LENGTHWISE along the runway, and so gets the traversal penalty. 1.0 = exactly parallel. Keep this HIGH: an oblique CROSSING of an angled runway sits ~0.85 yet is plainly a crossing, so only a near-parallel segment (taxiing down the runway / backtrack, ~1.0) should be penalised. Was a hard-coded 0.6 (~53deg) which wrongly penalised oblique crossings and drove long detours.")]
    [field: Range(0.6f, 0.99f)]
    [field: SerializeField] public float RunwayLengthwiseAlignmentThreshold { get; private set; } = 0.9f;

    /// <summary>
    /// Range allows up to 5000 but the default stays at 50, so crossings are cheap unless tuned.
    /// </summary>
    [field: Range(0, 5000)]

    [field: SerializeField] public int ActiveRunwayCrossingCost { get; private set; } = 50;
    [field: Range(0, 50)]

    [field: SerializeField] public int DirectionCostNone { get; private set; } = 1;

    /// <summary>
    /// The only cost allowed below zero, so a same-direction segment can be rewarded rather than
    /// charged.
    /// </summary>
    [field: Range(-10, 50)]
    [field: SerializeField] public int DirectionCostSame { get; private set; } = 0;

    [field: Range(0, 50)]
    [field: SerializeField] public int DirectionCostNotSame { get; private set; } = 5;

    [field: Range(0, 1000)]
    [field: SerializeField] public float RunwayBusynessCostPerAircraft { get; private set; } = 300f;

    /// <summary>
    /// Header and tooltip sit on the backing field via field:, since plain attributes on an
    /// auto-property do not reach the inspector.
    /// </summary>
    [field: Header("Extended-Threshold Lineup")]
    /// <summary>
    /// Cost charged per foot of runway sacrificed relative to the longest valid extended-threshold
    /// entry point. Higher = stronger preference for maximum runway; lower = lets a cheaper taxi
    /// route win even if it leaves less runway. 0 = pick purely on taxi cost.
    /// </summary>
    [field: Tooltip("Cost charged per foot of runway sacrificed relative to the longest valid extended-threshold entry point. Higher = stronger preference for maximum runway; lower = lets a cheaper taxi route win even if it leaves less runway. 0 = pick purely on taxi cost.")]
    [field: Range(0f, 10f)]
    [field: SerializeField] public float RunwayMarginCostPerFoot { get; private set; } = 0.5f;

    [field: Header("Hold-Short Declassification")]
    /// <summary>
    /// Max graph-path distance (metres) a hold short may be from its target runway surface and still
    /// count as a real entry. Beyond this the only route onto the runway is an absurd detour (e.g.
    /// all the way around a parallel runway used as a taxiway), so the hold short is declassified.
    /// Real lead-ons are tens of metres; default leaves a wide safety margin.
    /// </summary>
    [field: Tooltip("Max graph-path distance (metres) a hold short may be from its target runway surface and still count as a real entry. Beyond this the only route onto the runway is an absurd detour (e.g. all the way around a parallel runway used as a taxiway), so the hold short is declassified. Real lead-ons are tens of metres; default leaves a wide safety margin.")]
    [field: Range(50f, 2000f)]
    [field: SerializeField] public float MaxHoldShortToRunwayDistanceMeters { get; private set; } = 350f;

    [field: Header("Backtrack Detection")]
    /// <summary>
    /// Minimum distance (metres) the planned taxi path must travel along the runway (from where it
    /// enters the runway back to its lineup point) for the departure to be treated as a backtrack.
    /// A normal threshold lineup or intersection departure travels ~0m along the runway; only a
    /// genuine full-length backtrack covers a long distance. Set well above any normal lineup creep
    /// so a non-backtrack departure is never misflagged.
    /// </summary>
    [field: Tooltip("Minimum distance (metres) the planned taxi path must travel along the runway (from where it enters the runway back to its lineup point) for the departure to be treated as a backtrack. A normal threshold lineup or intersection departure travels ~0m along the runway; only a genuine full-length backtrack covers a long distance. Set well above any normal lineup creep so a non-backtrack departure is never misflagged.")]
    [field: Range(50f, 1500f)]
    [field: SerializeField] public float BacktrackMinRunwayTravelMeters { get; private set; } = 200f;

    [field: Header("Sandwiched Hold Short")]
    [field: Range(0f, 10000f)]
    [field: SerializeField] public float SandwichedHoldShortPenalty { get; private set; } = 5000f;
    /// <summary>
    /// Centerline threshold and hold-short gap are in game units, unlike the metre-based distances
    /// above.
    /// </summary>
    [field: Tooltip("Max centerline-to-centerline distance (game units) between parallel runways to consider for sandwiching")]
    [field: Range(1f, 100f)]
    [field: SerializeField] public float SandwichedCenterlineThreshold { get; private set; } = 25f;
    [field: Tooltip("Max distance (game units) between opposing hold shorts to flag them as sandwiched")]
    [field: Range(1f, 50f)]
    [field: SerializeField] public float SandwichedHoldShortGap { get; private set; } = 10f;

    [field: Header("Gate Pass-Through")]
    [field: Tooltip("Penalty when A* expands to a gate/parking node that is not the destination, to stop traffic cutting through stand areas")]
    [field: Range(0f, 10000f)]
    [field: SerializeField] public float GatePassThroughPenalty { get; private set; } = 5000f;

    /// <summary>
    /// Hidden snapshot of every tunable, written by SaveCurrentAsDefaults and read by
    /// RestoreDefaults; a new tunable needs a field here and a line in both methods.
    /// </summary>
    [HideInInspector][SerializeField] private bool hasSavedDefaults;
    [HideInInspector][SerializeField] private Vector2 savedAngleCost;
    [HideInInspector][SerializeField] private int savedRunwayExitCost;
    [HideInInspector][SerializeField] private int savedRunwayCost;
    [HideInInspector][SerializeField] private float savedRunwayLengthwiseAlignmentThreshold;
    [HideInInspector][SerializeField] private int savedActiveRunwayCrossingCost;
    [HideInInspector][SerializeField] private int savedDirectionCostNone;
    [HideInInspector][SerializeField] private int savedDirectionCostSame;
    [HideInInspector][SerializeField] private int savedDirectionCostNotSame;
    [HideInInspector][SerializeField] private float savedRunwayBusynessCostPerAircraft;
    [HideInInspector][SerializeField] private float savedRunwayMarginCostPerFoot;
    [HideInInspector][SerializeField] private float savedMaxHoldShortToRunwayDistanceMeters;
    [HideInInspector][SerializeField] private float savedBacktrackMinRunwayTravelMeters;
    [HideInInspector][SerializeField] private float savedSandwichedHoldShortPenalty;
    [HideInInspector][SerializeField] private float savedSandwichedCenterlineThreshold;
    [HideInInspector][SerializeField] private float savedSandwichedHoldShortGap;
    [HideInInspector][SerializeField] private float savedGatePassThroughPenalty;

    private void SaveCurrentAsDefaults()
    {
        // Flag set first so RestoreDefaults takes the snapshot path from now on.
        hasSavedDefaults = true;
        savedAngleCost = AngleCost;
        savedRunwayExitCost = RunwayExitCost;
        savedRunwayCost = RunwayCost;
        savedRunwayLengthwiseAlignmentThreshold = RunwayLengthwiseAlignmentThreshold;
        savedActiveRunwayCrossingCost = ActiveRunwayCrossingCost;
        savedDirectionCostNone = DirectionCostNone;
        savedDirectionCostSame = DirectionCostSame;
        savedDirectionCostNotSame = DirectionCostNotSame;
        savedRunwayBusynessCostPerAircraft = RunwayBusynessCostPerAircraft;
        savedRunwayMarginCostPerFoot = RunwayMarginCostPerFoot;
        savedMaxHoldShortToRunwayDistanceMeters = MaxHoldShortToRunwayDistanceMeters;
        savedBacktrackMinRunwayTravelMeters = BacktrackMinRunwayTravelMeters;
        savedSandwichedHoldShortPenalty = SandwichedHoldShortPenalty;
        savedSandwichedCenterlineThreshold = SandwichedCenterlineThreshold;
        savedSandwichedHoldShortGap = SandwichedHoldShortGap;
        savedGatePassThroughPenalty = GatePassThroughPenalty;
    }

    private void RestoreDefaults()
    {
        // With no snapshot, falls back to hard-coded values; DirectionCostNone becomes 0 here,
        // while its field initialiser is 1.
        if (!hasSavedDefaults) {
            // Vector2Int converts implicitly to Vector2, so this gives (5, 50).
            AngleCost = new Vector2Int(5, 50);
            RunwayExitCost = 50;
            RunwayCost = 10;
            RunwayLengthwiseAlignmentThreshold = 0.9f;
            ActiveRunwayCrossingCost = 50;
            DirectionCostNone = 0;
            DirectionCostSame = 0;
            DirectionCostNotSame = 5;
            RunwayBusynessCostPerAircraft = 300f;
            RunwayMarginCostPerFoot = 0.5f;
            MaxHoldShortToRunwayDistanceMeters = 350f;
            BacktrackMinRunwayTravelMeters = 200f;
            SandwichedHoldShortPenalty = 5000f;
            SandwichedCenterlineThreshold = 25f;
            SandwichedHoldShortGap = 10f;
            GatePassThroughPenalty = 5000f;
            return;
        }
        AngleCost = savedAngleCost;
        RunwayExitCost = savedRunwayExitCost;
        RunwayCost = savedRunwayCost;
        RunwayLengthwiseAlignmentThreshold = savedRunwayLengthwiseAlignmentThreshold;
        ActiveRunwayCrossingCost = savedActiveRunwayCrossingCost;
        DirectionCostNone = savedDirectionCostNone;
        DirectionCostSame = savedDirectionCostSame;
        DirectionCostNotSame = savedDirectionCostNotSame;
        RunwayBusynessCostPerAircraft = savedRunwayBusynessCostPerAircraft;
        RunwayMarginCostPerFoot = savedRunwayMarginCostPerFoot;
        MaxHoldShortToRunwayDistanceMeters = savedMaxHoldShortToRunwayDistanceMeters;
        BacktrackMinRunwayTravelMeters = savedBacktrackMinRunwayTravelMeters;
        SandwichedHoldShortPenalty = savedSandwichedHoldShortPenalty;
        SandwichedCenterlineThreshold = savedSandwichedCenterlineThreshold;
        SandwichedHoldShortGap = savedSandwichedHoldShortGap;
        GatePassThroughPenalty = savedGatePassThroughPenalty;
    }

    /// <summary>
    /// Runs on asset load and on each domain reload, so Main tracks the most recently enabled
    /// asset.
    /// </summary>
    private void OnEnable()
    {
        Main = this;

    }
}
