/*
 * Holds tunable segment, projection and turn-anticipation numbers for aircraft vectoring as a
 * Unity asset created from the TorriLio menu. Each property is serialized through its backing
 * field, so it can be edited in the Inspector within its Range but is read-only to other code.
 */
using UnityEngine;

namespace VectorInstructions
{
    [CreateAssetMenu(menuName = "TorriLio/Aircraft Vectoring Parameters")]
    public class AircraftVectorCalculatorParemeters : ScriptableObject
    {
        [field: Header("Segment Geometry")]
        [field: SerializeField][field: Range(1.0f, 2000.00f)] public float SegmentCenterBufferMeters { get; private set; } = 40.0f;
        [field: SerializeField][field: Range(1.0f, 3000.00f)] public float SegmentNearCompleteBufferMeters { get; private set; } = 450.0f;
        [field: SerializeField][field: Range(1.0f, 3000.00f)] public float SegmentNearCompleteIsNextFinalBufferMeters { get; private set; } = 100.0f;
        /// <summary>
        /// 3704 m is exactly 2 nm at the 1852 m per nm that TerrainValidator uses;
        /// TurnAnticipationMaxLeadMeters below has the same default.
        /// </summary>
        [field: SerializeField][field: Range(100.0f, 20000.00f)] public float SegmentNearCompleteLateralBufferMeters { get; private set; } = 3704.0f;
        [field: SerializeField][field: Range(1.0f, 3000.0f)] public float SegmentErrorDamperBufferMeters { get; private set; } = 800.0f;

        /// <summary>
        /// VectoringUtilities.ReturnProjectedTimeSeconds lerps between a min and a max like these
        /// by speed clamped to 70..500, so at 285 kt the defaults give 15 + 0.5 × 20 = 25 s.
        /// </summary>
        [field: Header("Position Projection")]
        [field: SerializeField][field: Range(1.0f, 60f)] public float ProjectedTimeSecondsMin { get; private set; } = 15.0f;
        [field: SerializeField][field: Range(1.0f, 60f)] public float ProjectedTimeSecondsMax { get; private set; } = 35.0f;

        [field: Header("Turn Anticipation")]
        [field: SerializeField][field: Range(18f, 30f)] public float TurnAnticipationBankDeg { get; private set; } = 22f;
        [field: SerializeField][field: Range(0f, 90f)] public float TurnAnticipationReferenceAngleDeg { get; private set; } = 30f;
        [field: SerializeField][field: Range(30f, 170f)] public float TurnAnticipationMaxAngleDeg { get; private set; } = 120f;
        [field: SerializeField][field: Range(0f, 10000f)] public float TurnAnticipationMaxLeadMeters { get; private set; } = 3704f;
    }
}
