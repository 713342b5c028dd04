using Unity.Mathematics;
using UnityEngine.Splines;

/// <summary>
/// Nearest-T search along a spline.
///
/// <para><b>First pass (no seed)</b> scans the whole spline coarse, evaluating positions
/// sequentially with a <see cref="MonotoneSplineCursor"/>. When several samples tie within the
/// noise band of the best squared distance, the earliest plateau is chosen.</para>
///
/// <para><b>Forward pass</b> searches from the previous T, with a short look-back, towards the
/// end of the spline and stops once the distance climbs again past the seed.</para>
/// </summary>
public static class SplineProgressUtility
{
    /// <summary>
    /// Sample count scales with length: a spline 2000 m long, in 0.1 m units, gives 80 samples,
    /// clamped to 64–512.
    /// </summary>
    private const float coarseSpacingMeters = 250f;
    private const int minSamples = 64;
    private const int maxSamples = 512;
    private const float acceptFactor = 1.75f;

    private static int SampleCount(Spline spline)
    {
        return math.clamp((int)math.ceil(spline.GetLength() / 0.1f / coarseSpacingMeters), minSamples, maxSamples);
    }

    /// <summary>
    /// Squared distances of the coarse samples of the first pass, reused between calls.
    /// </summary>
    private static readonly float[] s_dSqCache = new float[maxSamples + 1];

    /// <summary>
    /// Full coarse search, refined locally. Among near-tied sampled minima, the earliest one wins.
    /// </summary>
    public static float FirstNearestT(Spline spline, float3 pos)
    {
        using var marker = Debugging.Performance.InjectionTelemetry.MarkerSplineFirstNearestT.Auto();
        int n = SampleCount(spline);
        float step = 1f / n;
        var cursor = new MonotoneSplineCursor(spline);

        float bestDSq = float.MaxValue;
        // Samples run from t = 0 to t = 1 inclusive, n + 1 values in all.
        for (int i = 0; i <= n; i++)
        {
            float dSq = math.lengthsq(cursor.EvaluatePosition(i * step) - pos);
            s_dSqCache[i] = dSq;
            if (dSq < bestDSq) bestDSq = dSq;
        }

        // Sampling/interpolation tolerance: choose an earlier branch only among values in this
        // noise floor, not among honest different-branch separations.
        float checkedBand = bestDSq * acceptFactor * acceptFactor;
        const int firstCheckedRank = 0;
        float firstT = firstCheckedRank * step;
        float firstDSq = float.MaxValue;
        bool hasCheckedPlateau = false;
        // The scan stops at the first sample that leaves the band after entering it, so only the
        // first run of near-best samples is searched.
        for (int i = 0; i <= n; i++)
        {
            float dSq = s_dSqCache[i];
            if (dSq <= checkedBand)
            {
                hasCheckedPlateau = true;
                if (dSq < firstDSq)
                {
                    firstDSq = dSq;
                    firstT = i * step;
                }
            }
            // Past the first plateau: a later plateau is never taken.
            else if (hasCheckedPlateau)
            {
                break;
            }
        }

        // The sampled best is refined within one step either side.
        return RefineLocal(spline, pos, firstT, step);
    }

    /// <summary>
    /// Track forward from the previous T with a small look-back.
    /// </summary>
    public static float ForwardNearestT(Spline spline, float3 pos, float seedT, float maxLookBack = 0.05f)
    {
        int n = SampleCount(spline);
        float step = 1f / n;
        // Samples span from just behind the seed to t = 1, so a step here is shorter than 1/n of
        // the spline.
        float low = math.max(0f, seedT - maxLookBack);
        float bestT = low;
        float bestD = float.MaxValue;
        float prevD = float.MaxValue;
        for (int i = 0; i <= n; i++)
        {
            float t = math.lerp(low, 1f, i * step);
            float d = math.lengthsq(UnityEngine.Splines.SplineUtility.EvaluatePosition(spline, t) - pos);
            if (d < bestD)
            {
                bestD = d;
                bestT = t;
            }
            // Distance is decreasing all the way then increasing: once it climbs and we are past
            // the seed, the branch is done.
            else if (d > prevD && t > seedT)
            {
                break;
            }
            prevD = d;
        }

        return RefineLocal(spline, pos, bestT, step);
    }

    /// <summary>Golden-section polish of the sampled minimum, bracketed by one sample step.</summary>
    private static float RefineLocal(Spline spline, float3 pos, float t0, float step)
    {
        // The bracket is clamped to [0, 1]; 24 shrinks by 0.618 each narrow it to about 1e-5 of
        // its width.
        float lo = math.max(0f, t0 - step);
        float hi = math.min(1f, t0 + step);
        for (int i = 0; i < 24; i++)
        {
            float a = lo + (hi - lo) * 0.382f;
            float b = lo + (hi - lo) * 0.618f;
            float dA = math.lengthsq(UnityEngine.Splines.SplineUtility.EvaluatePosition(spline, a) - pos);
            float dB = math.lengthsq(UnityEngine.Splines.SplineUtility.EvaluatePosition(spline, b) - pos);
            if (dA < dB) hi = b;
            else lo = a;
        }
        return (lo + hi) * 0.5f;
    }
}
