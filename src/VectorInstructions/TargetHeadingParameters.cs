/*
 * Stores the timing, deviation, cross-track, deduplication, terrain and path-rebuild tuning for
 * target-heading instructions as a Unity asset from the TorriLio menu. Each value is editable in
 * the Inspector inside its Range and is read-only to code.
 */
using UnityEngine;

namespace VectorInstructions
{
    [CreateAssetMenu(menuName = "TorriLio/Target Heading Parameters")]
    public class TargetHeadingParameters : ScriptableObject
    {
        [field: Header("Instruction Timing")]
        [field: SerializeField][field: Range(10.0f, 60.0f)] public float MinInstructionIntervalSeconds { get; private set; } = 25.0f;
        [field: SerializeField][field: Range(5.0f, 30.0f)] public float MinInstructionIntervalFinalSeconds { get; private set; } = 10.0f;

        [field: Header("Track Deviation Thresholds")]
        [field: SerializeField][field: Range(5.0f, 30.0f)] public float HeadingDeviationThresholdClose { get; private set; } = 10.0f;
        [field: SerializeField][field: Range(10.0f, 45.0f)] public float HeadingDeviationThresholdFar { get; private set; } = 25.0f;
        [field: SerializeField][field: Range(1.0f, 15.0f)] public float CloseDistanceNm { get; private set; } = 5.0f;
        [field: SerializeField][field: Range(10.0f, 40.0f)] public float FarDistanceNm { get; private set; } = 20.0f;

        [field: Header("Cross-Track")]
        [field: SerializeField][field: Range(500f, 5000f)] public float CrossTrackDeviationMeters { get; private set; } = 1500f;

        [field: Header("Deduplication")]
        [field: SerializeField][field: Range(3f, 20f)] public float HeadingDedupBufferDeg { get; private set; } = 10f;
        [field: SerializeField][field: Range(1f, 10f)] public float HeadingDedupSegmentAdvanceDeg { get; private set; } = 5f;

        [field: Header("Reaction Time")]
        [field: SerializeField][field: Range(0f, 30f)] public float ReactionTimeBudgetSeconds { get; private set; } = 10f;

        [field: Header("Terrain Validation (Phase 2)")]
        [field: SerializeField] public bool EnableTerrainValidation { get; private set; } = true;
        /// <summary>
        /// When passed to TerrainValidator.FindSafeHeading as maxDeviationDeg, 30 deg tries offsets
        /// from 5 to 30 in 5 deg steps, right before left, for at most 12 headings. A 10 nm
        /// look-ahead samples 20 points spaced 0.5 nm apart on each heading.
        /// </summary>
        [field: SerializeField][field: Range(1f, 30f)] public float TerrainLookAheadNm { get; private set; } = 10f;
        [field: SerializeField][field: Range(5f, 60f)] public float TerrainMaxHeadingDeviationDeg { get; private set; } = 30f;

        [field: Header("Path Regeneration (Phase 3)")]
        [field: SerializeField] public bool EnablePathRegeneration { get; private set; } = true;
        [field: SerializeField][field: Range(1000f, 10000f)] public float PathRebuildCrossTrackThresholdMeters { get; private set; } = 3000f;
        [field: SerializeField][field: Range(30f, 180f)] public float PathRebuildCooldownSeconds { get; private set; } = 60f;
    }
}
