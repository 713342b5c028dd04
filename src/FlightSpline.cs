using Debugging.Performance;
using System.Collections.Generic;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Splines;
using UnityEngine.Splines.Interpolators;

/// <summary>
/// Runtime container for a flight path spline plus precomputed per-sample metadata.
///
/// The underlying <see cref="SplineContainer"/> may come from a pool; when
/// this object is cleared we hand the container back to that pool rather than
/// destroying it.
/// </summary>
public class FlightSpline
{
    // -----------------------------------------------------------------
    // Underlying Unity spline + anchor
    // -----------------------------------------------------------------
    private SplineContainer container;
    private Spline spline;
    private WorldCoordinate anchorCoord;
    private SplineContainerPool pool;

    /// <summary>
    /// <see cref="Spline.GetLength"/> integrates curve segments, so the value is cached once per spline.
    /// </summary>
    private float cachedSplineLength;

    // Precomputed arc-length lookup (see BuildArcLengthLut).
    // lutCount == 0 means the LUT is unavailable
    // (empty / invalid spline) and the convenience helpers fall
    // back to a degenerate linear t <-> s mapping. Storage
    // can grow but never shrink, since the same FlightSpline instance can be reused across splines.
    private float[] lutT;
    private float[] lutCumDist;
    private int lutCount;
    private bool lutReady;

    // Target number of LUT samples per curve and a global hard ceiling on the total sample count.
    // Together they bound the storage cost at (MaxLutSamples * 8) bytes (~47 KB) regardless of
    // how long the spline is.
    private const int LutSamplesPerCurve = 128;
    private const int MaxLutSamples = 6000;

    // Per-knot SplineData channels, resolved when a FlightSplineData is bound to this runtime instance.
    private SplineData<float> horizontalSpeed;
    private SplineData<float> verticalSpeed;
    private SplineData<float> maxPitch;
    private SplineData<float> maxBank;
    private SplineData<float> extraPitch;

    // Cumulative travel time along the spline. Used by EvaluateTime.
    private SplineData<float> travelTime;

    private readonly LerpFloat lerpFloat = new LerpFloat();

    /// <summary>
    /// True when this flight path contains an arrival.
    /// </summary>
    public bool ContainsArrival { get; private set; }

    /// <summary>
    /// Signature of the segments this runtime instance was built from.
    /// </summary>
    public int BuiltFromSegmentSignature { get; private set; }

    public bool IsEmpty => spline == null || spline.Count == 0;

    /// <summary>
    /// Total world-space distance (metres) along the whole spline.
    /// </summary>
    public float SplineLength => cachedSplineLength;

    /// <summary>
    /// Remaining metres from <see cref="SplineT"/> to 1.
    /// </summary>
    public float RemainingDistance => (1f - SplineT) * SplineLength;

    /// <summary>
    /// Normalized position [0,1] along the spline. Advanced by <see cref="MoveForward"/>.
    ///
    /// Meaningless when <see cref="HasFlightSpline"/> is false; callers should gate with that flag.
    /// </summary>
    public float SplineT { get; private set; }

    public bool IsDone => !IsEmpty && SplineT >= 1f;

    public bool HasFlightSpline => spline != null;

    public WorldCoordinate AnchorCoord => anchorCoord;

    /// <summary>
    /// Waypoint IDs traversed by this route, in path order.
    /// </summary>
    public IReadOnlyList<string> WaypointIDs => waypointIds;

    readonly List<string> waypointIds = new();

    public FlightSpline() { }

    public FlightSpline(FlightSplineGenerator.FlightSplineData data)
    {
        Initialize(data);
    }

    public void Initialize(FlightSplineGenerator.FlightSplineData data)
    {
        // Clear runs first, so any container held from a previous path is returned or destroyed
        // before the new one is adopted.
        Clear();

        container = data.container;
        spline = container.Spline;
        anchorCoord = data.anchorCoord;
        pool = data.pool;
        ContainsArrival = data.containsArrival;
        BuiltFromSegmentSignature = data.segmentSignature;

        // Cache travel time lookup used by EvaluateTime.
        travelTime = spline.GetOrCreateFloatData("travelTime");

        //GetLength traversal is cached once per spline
        cachedSplineLength = spline?.GetLength() ?? 0f;

        // Profile channels are resolved once per spawn.
        horizontalSpeed = spline.GetOrCreateFloatData("horizontalSpeed");
        verticalSpeed   = spline.GetOrCreateFloatData("verticalSpeed");
        maxPitch        = spline.GetOrCreateFloatData("maxPitch");
        maxBank         = spline.GetOrCreateFloatData("maxBank");
        extraPitch      = spline.GetOrCreateFloatData("extraPitch");
        extraPitch.PathIndexUnit = PathIndexUnit.Normalized;
        travelTime.PathIndexUnit = PathIndexUnit.Distance;

        // Start the aircraft at the top of the spline.
        SplineT = 0f;

        waypointIds.Clear();
        waypointIds.AddRange(data.waypointIds);

        BuildArcLengthLut();
    }

    /// <summary>
    /// (Re)build the cumulative-distance lookup table. Cost ~
    /// LutSamplesPerCurve × curveCount evaluations, once per spline;
    /// subsequent per-frame moves use the LUT with O(log N)
    /// bisections for the t -> distance and distance -> t lookups.
    /// </summary>
    void BuildArcLengthLut()
    {
        using var _ = InjectionTelemetry.MarkerSplineArcLengthLut.Auto();

        lutReady = false;
        lutCount = 0;

        if (spline == null)
        {
            return;
        }

        int knotCount = spline.Count;
        if (knotCount < 2)
        {
            return;
        }

        // One curve per segment; closed splines have an extra closing curve
        int curveCount = spline.Closed ? knotCount : knotCount - 1;
        if (curveCount < 1)
        {
            return;
        }

        int perCurve = LutSamplesPerCurve;
        if (curveCount * perCurve + 1 > MaxLutSamples)
        {
            // When the full density would exceed the ceiling, samples are spread evenly down to a
            // floor of 8 per curve; with 100 curves that gives (6000 - 1) / 100 = 59 per curve and
            // 5901 samples in total.
            perCurve = Mathf.Max(8, (MaxLutSamples - 1) / curveCount);
        }

        int total = curveCount * perCurve + 1;
        // Arrays are reused when large enough, so entries beyond lutCount may hold samples from an
        // earlier spline and are never read.
        if (lutT == null || lutT.Length < total)
        {
            lutT = new float[total];
            lutCumDist = new float[total];
        }

        var cursor = new MonotoneSplineCursor(spline);
        Vector3 prevPos = cursor.EvaluatePosition(0f);

        lutT[0] = 0f;
        lutCumDist[0] = 0f;

        int n = 1;
        float acc = 0f;
        for (int curveIdx = 0; curveIdx < curveCount; curveIdx++)
        {
            for (int i = 1; i <= perCurve; i++)
            {
                // The t values are spaced evenly per curve in normalized spline t, so curve 1 of 4
                // with 128 samples runs from 0.25 to 0.5 in steps of 1/512.
                float t = (curveIdx + (float)i / perCurve) / curveCount;
                Vector3 pos = cursor.EvaluatePosition(t);
                // Chord lengths slightly underestimate the true arc, so the final cumulative
                // distance can fall a little short of cachedSplineLength.
                acc += Vector3.Distance(pos, prevPos);

                lutT[n] = t;
                lutCumDist[n] = acc;

                prevPos = pos;
                n++;
            }
        }

        lutCount = n;
        // A spline whose sampled points all coincide sums to zero length and leaves the LUT
        // unused, so the linear fallback applies instead.
        lutReady = lutCount >= 2 && acc > 0f;
    }

    // Distance <-> t conversions backed by the arc-length LUT.
    // Falls back to a degenerate linear mapping when the LUT
    // is unavailable (empty / invalid spline).

    private float DistanceAtT(float t)
    {
        if (!lutReady)
        {
            return t * cachedSplineLength;
        }

        if (t <= 0f)
        {
            return 0f;
        }

        if (t >= 1f)
        {
            return lutCumDist[lutCount - 1];
        }

        int lo = 0;
        int hi = lutCount - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) >> 1;
            if (lutT[mid] <= t)
                lo = mid;
            else
                hi = mid;
        }

        float span = lutT[hi] - lutT[lo];
        // Guards a zero-width interval so that duplicate t entries do not cause a division by
        // zero.
        float frac = span > 1e-9f ? (t - lutT[lo]) / span : 0f;
        return Mathf.Lerp(lutCumDist[lo], lutCumDist[hi], frac);
    }

    private float TAtDistance(float d)
    {
        if (!lutReady)
        {
            // With zero length, every distance maps to the end of the spline.
            return cachedSplineLength > 0f
                ? Mathf.Clamp01(d / cachedSplineLength)
                : 1f;
        }

        float total = lutCumDist[lutCount - 1];
        if (d <= 0f)
        {
            return 0f;
        }

        if (d >= total)
        {
            return 1f;
        }

        int lo = 0;
        int hi = lutCount - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) >> 1;
            if (lutCumDist[mid] <= d)
                lo = mid;
            else
                hi = mid;
        }

        float span = lutCumDist[hi] - lutCumDist[lo];
        // Duplicate cumulative distances appear where consecutive samples coincide, and the
        // zero-span guard then snaps to the lower t.
        float frac = span > 1e-9f ? (d - lutCumDist[lo]) / span : 0f;
        return Mathf.Lerp(lutT[lo], lutT[hi], frac);
    }

    /// <summary>
    /// Tear down the current container (return to pool when available, otherwise Destroy) and reset runtime state so
    /// the same instance can be recycled.
    /// </summary>
    public void Clear()
    {
        if (container != null && container.gameObject != null)
        {
            if (pool != null)
            {
                // The container returns to the pool while its SplineData channels are still
                // referenced here; they are replaced by the next Initialize.
                pool.Return(container);
            }
            else
            {
                Object.Destroy(container.gameObject);
            }
        }

        container = null;
        spline = null;
        // SplineT is left unchanged, so it holds its old value until Initialize resets it to 0.
        cachedSplineLength = 0f;

        // Spline reference is gone, so the LUT cannot be
        // consulted until Initialize runs again for a new path.
        lutReady = false;
        lutCount = 0;
    }

    public bool MoveForward(WorldCoordinate worldCoord, float distance, out Vector3 pos, out Vector3 tangent, out Vector3 up)
    {
        // Uses the distance LUT: two O(log L) bisections and
        // one EvaluatePosition (L = LUT size).
        if (SplineLength > 0f)
        {
            if (lutReady)
            {
                float currentDist = DistanceAtT(SplineT);
                // Converting to distance, adding, and converting back makes the step proportional
                // to metres travelled rather than to t, which is not uniform in arc length.
                SplineT = Mathf.Clamp01(TAtDistance(currentDist + distance));
            }
            else
            {
                // Without the LUT, t advances linearly by the fraction distance / length and stops
                // at 1.
                SplineT = Mathf.MoveTowards(SplineT, 1f, distance / SplineLength);
            }
        }
        else
        {
            // A zero-length spline is treated as completed immediately.
            SplineT = 1f;
        }

        return EvaluatePosition(worldCoord, out pos, out tangent, out up);
    }

    public float EvaluateTurnRadius(Vector3 pos, Vector3 tangent, Vector3 up)
    {
        if (spline == null)
        {
            return Mathf.Infinity;
        }

        float3 center = FlatCurvatureUtility.EvaluateCurvatureCenter(spline, SplineT);
        // The sign comes from which side of the tangent the curvature centre lies on, around up,
        // so left and right turns yield opposite signs.
        return Vector3.Distance(pos, center) * Mathf.Sign(Vector3.SignedAngle(tangent, pos - (Vector3)center, up));
    }

    public float EvaluateDistance(float fromT, float toT)
    {
        return (toT - fromT) * SplineLength;
    }

    private const float MetresPerNauticalMile = 1852f;

    public float EvaluateDistanceInMiles(float fromT, float toT)
    {
        // The extra division by 0.1 multiplies the result by 10; for a 1852 m span the method
        // returns 10.
        return (toT - fromT) * SplineLength / 0.1f / MetresPerNauticalMile;
    }


    public float EvaluateCurrentHorizontalSpeedKnots()
    {
        return horizontalSpeed?.Evaluate(spline, SplineT, PathIndexUnit.Normalized, lerpFloat) ?? -1f;
    }

    /// <summary>
    /// Interpolated speed + euler angles the flight should display
    /// this frame. The caller is responsible for applying <c>pitch</c>
    /// and <c>roll</c> to the flight GameObject.
    /// </summary>
    public bool EvaluateMovement(out float speed, out float roll, out float pitch)
    {
        // Returns false (and zero speed) when the flight has no spline
        // or no horizontal speed channel.
        speed = 0f;
        roll = 0f;
        pitch = 0f;

        float currentHorizontalSpeed = horizontalSpeed?.Evaluate(spline, SplineT, PathIndexUnit.Normalized, lerpFloat) ?? -1f;
        if (currentHorizontalSpeed >= 0f && spline != null)
        {
            SplineUtility.Evaluate(spline, SplineT, out float3 splinePos, out float3 splineTangent, out float3 splineUp);

            // Pitch is taken from Unity euler angles, which lie in [0, 360), so a nose-down
            // attitude appears near 360 rather than as a negative value.
            pitch = Quaternion.LookRotation(splineTangent, splineUp).eulerAngles.x;

            float turnRad = EvaluateTurnRadius(splinePos, splineTangent, splineUp);
            float currentMaxBank  = maxBank.Evaluate(spline,   SplineT, PathIndexUnit.Normalized, lerpFloat);

            // Keep that current value for angles when appropriate.
            speed = currentHorizontalSpeed;

            // The bank angle is atan(v² / (r·g)) with g = 9.81; r of zero or NaN yields level
            // flight, and a negative r yields a negative roll.
            roll  = turnRad == 0f || float.IsNaN(turnRad)
                ? 0f : Mathf.Atan((speed * speed) / (turnRad * 9.81f)) * Mathf.Rad2Deg;
            // The clamp is symmetric, so maxBank is expected to be non-negative.
            roll  = Mathf.Clamp(roll, -currentMaxBank, currentMaxBank);

            pitch = pitch - extraPitch.Evaluate(spline, SplineT, PathIndexUnit.Normalized, lerpFloat);
            return true;
        }

        return false;
    }

    public bool EvaluatePosition(WorldCoordinate worldCoord, out Vector3 pos, out Vector3 tangent, out Vector3 up)
    {
        return EvaluatePositionFuture(worldCoord, SplineT, out pos, out tangent, out up);
    }

    public bool EvaluatePositionFuture(WorldCoordinate worldCoord, float t, out Vector3 pos, out Vector3 tangent, out Vector3 up)
    {
        bool result = SplineUtility.Evaluate(spline, t, out float3 splinePos, out float3 splineTangent, out float3 splineUp);

        // The spline is stored relative to anchorCoord; position and tangent are moved into the
        // frame of worldCoord, and up is returned unchanged.
        pos = TransformUtilities.TransformPosition(anchorCoord, worldCoord, splinePos);
        tangent = TransformUtilities.TransformDirection(anchorCoord, worldCoord, splineTangent);
        up = splineUp;

        return result;
    }

    public bool SetPercentage(WorldCoordinate worldCoord, float percent, out Vector3 pos, out Vector3 tangent, out Vector3 up)
    {
        // Inputs outside [0,1] are clamped, so values such as 1.5 place the aircraft at the end.
        SplineT = Mathf.Clamp01(percent);

        return EvaluatePosition(worldCoord, out pos, out tangent, out up);
    }

    public float EvaluateTime(float t)
    {
        // Both samples use the same normalized index, so the result is the travel-time difference
        // from the current point to t, and it is negative when t lies behind.
        float result = travelTime.Evaluate(spline, t, PathIndexUnit.Normalized, lerpFloat);
        float currentResult = travelTime.Evaluate(spline, SplineT, PathIndexUnit.Normalized, lerpFloat);
        return result - currentResult;
    }

    public Vector3 EvaluateTangent()
    {
        Vector3 tangent = SplineUtility.EvaluateTangent(spline, SplineT);
        // A zero tangent normalizes to Vector3.zero.
        tangent = tangent.normalized;
        return tangent;
    }

    public bool EvaluateTangent(out Vector3 tangent, out Vector3 up)
    {
        tangent = SplineUtility.EvaluateTangent(spline, SplineT);
        up = SplineUtility.EvaluateUpVector(spline, SplineT);

        return true;
    }

    public float ReturnRemainingDistanceAtT(float t)
    {
        return ((1f - t) * SplineLength);
    }

    /// <summary>
    /// Estimated time (s) to finish the remainder of this spline at a constant speed. **O(1)**:
    /// divides <see cref="RemainingDistance"/>
    /// by the metres-per-second the caller already knows. Returns +infinity
    /// when <paramref name="speedMetersPerSecond"/> is not positive.
    /// </summary>
    public float ReturnTimeUntilCompleteSeconds(float speedMetersPerSecond)
    {
        if (speedMetersPerSecond <= 0f)
        {
            return float.PositiveInfinity;
        }

        // The division by 0.1 scales the time by 10 as well; 1000 m at 100 m/s returns 100.
        return RemainingDistance / 0.1f / speedMetersPerSecond;
    }

    /// <summary>
    /// Re-anchor <see cref="SplineT"/> to the point on the spline nearest to <paramref name="samplePos"/>
    /// and return that point in world space.
    /// </summary>
    public Vector3 SetSplineTFromPosition(WorldCoordinate worldCoord, Vector3 samplePos, out float distanceToPoint)
    {
        using var _ = InjectionTelemetry.MarkerSplineReAnchor.Auto();

        // The sample is moved into the anchor frame before the search, and the result is moved
        // back to worldCoord, so an origin shift does not displace the aircraft.
        float3 sampleLocal = TransformUtilities.TransformPosition(worldCoord, anchorCoord, samplePos);
        float t = SplineProgressUtility.FirstNearestT(spline, sampleLocal);
        float3 nearestLocal = SplineUtility.EvaluatePosition(spline, t);
        distanceToPoint = math.distance(sampleLocal, nearestLocal);

        // SplineT may move backward here, which is unlike MoveForward.
        SplineT = t;
        return TransformUtilities.TransformPosition(anchorCoord, worldCoord, nearestLocal);
    }
}
