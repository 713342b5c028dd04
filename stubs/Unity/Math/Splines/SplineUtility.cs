// Stand-in for UnityEngine.Splines.SplineUtility: evaluation over whole splines, unit conversion and auto-smooth tangents.
using System;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public static class SplineUtility
    {
        public const float DefaultTension = 1 / 3f;

        // ---- evaluation ----

        public static bool Evaluate<T>(this T spline, float t, out float3 position, out float3 tangent, out float3 upVector) where T : ISpline
        {
            if (spline.Count < 1)
            {
                position = float3.zero;
                tangent = new float3(0, 0, 1);
                upVector = new float3(0, 1, 0);
                return false;
            }
            int curveIndex = SplineToCurveT(spline, t, out float curveT);
            BezierCurve curve = spline.GetCurve(curveIndex);
            position = CurveUtility.EvaluatePosition(curve, curveT);
            tangent = CurveUtility.EvaluateTangent(curve, curveT);
            upVector = spline.GetCurveUpVector(curveIndex, curveT);
            return true;
        }

        public static float3 EvaluatePosition<T>(this T spline, float t) where T : ISpline
        {
            if (spline.Count < 1) return new float3(float.PositiveInfinity);
            BezierCurve curve = spline.GetCurve(SplineToCurveT(spline, t, out float curveT));
            return CurveUtility.EvaluatePosition(curve, curveT);
        }

        public static float3 EvaluateTangent<T>(this T spline, float t) where T : ISpline
        {
            if (spline.Count < 1) return new float3(float.PositiveInfinity);
            BezierCurve curve = spline.GetCurve(SplineToCurveT(spline, t, out float curveT));
            return CurveUtility.EvaluateTangent(curve, curveT);
        }

        public static float3 EvaluateUpVector<T>(this T spline, float t) where T : ISpline
        {
            if (spline.Count < 1) return float3.zero;
            int curveIndex = SplineToCurveT(spline, t, out float curveT);
            return spline.GetCurveUpVector(curveIndex, curveT);
        }

        public static float EvaluateCurvature<T>(this T spline, float t) where T : ISpline
        {
            if (spline.Count < 1) return 0f;
            BezierCurve curve = spline.GetCurve(SplineToCurveT(spline, t, out float curveT));
            return CurveUtility.EvaluateCurvature(curve, curveT);
        }

        // ---- t conversions ----

        public static int SplineToCurveT<T>(this T spline, float splineT, out float curveT) where T : ISpline
            => SplineToCurveT(spline, splineT, out curveT, true);

        static int SplineToCurveT<T>(T spline, float splineT, out float curveT, bool useLut) where T : ISpline
        {
            int knotCount = spline.Count;
            if (knotCount <= 1)
            {
                curveT = 0f;
                return 0;
            }
            splineT = math.clamp(splineT, 0f, 1f);
            float tLength = splineT * spline.GetLength();
            float start = 0f;
            bool closed = spline.Closed;
            for (int i = 0, c = closed ? knotCount : knotCount - 1; i < c; i++)
            {
                int index = i % knotCount;
                float curveLength = spline.GetCurveLength(index);
                if (tLength <= start + curveLength)
                {
                    curveT = useLut
                        ? spline.GetCurveInterpolation(index, tLength - start)
                        : (curveLength > 0f ? (tLength - start) / curveLength : 0f);
                    return index;
                }
                start += curveLength;
            }
            curveT = 1f;
            return closed ? knotCount - 1 : knotCount - 2;
        }

        /// <summary>Knot-unit value (curve index plus fraction of that curve's length) to normalized t.</summary>
        public static float CurveToSplineT<T>(this T spline, float curve) where T : ISpline
        {
            if (spline.Count <= 1 || curve < 0f) return 0f;
            if (curve >= (spline.Closed ? spline.Count : spline.Count - 1)) return 1f;
            int curveIndex = (int)math.floor(curve);
            float splineLength = 0f;
            for (int i = 0; i < curveIndex; i++) splineLength += spline.GetCurveLength(i);
            splineLength += spline.GetCurveLength(curveIndex) * math.frac(curve);
            float total = spline.GetLength();
            return total > 0f ? splineLength / total : 0f;
        }

        public static float ConvertIndexUnit<T>(this T spline, float t, PathIndexUnit fromPathUnit, PathIndexUnit targetPathUnit) where T : ISpline
        {
            if (fromPathUnit == targetPathUnit) return t;
            if (targetPathUnit == PathIndexUnit.Normalized) return WrapInterpolation(GetNormalizedInterpolation(spline, t, fromPathUnit), spline.Closed);
            return ConvertNormalizedIndexUnit(spline, GetNormalizedInterpolation(spline, t, fromPathUnit), targetPathUnit);
        }

        static float ConvertNormalizedIndexUnit<T>(T spline, float t, PathIndexUnit targetPathUnit) where T : ISpline
        {
            switch (targetPathUnit)
            {
                case PathIndexUnit.Knot:
                    return SplineToCurveT(spline, t, out float curveTime, false) + curveTime;
                case PathIndexUnit.Distance:
                    return t * spline.GetLength();
                default:
                    return t;
            }
        }

        public static float GetNormalizedInterpolation<T>(T spline, float t, PathIndexUnit originalPathUnit) where T : ISpline
        {
            switch (originalPathUnit)
            {
                case PathIndexUnit.Knot:
                    return WrapInterpolation(CurveToSplineT(spline, t), spline.Closed);
                case PathIndexUnit.Distance:
                    float length = spline.GetLength();
                    return WrapInterpolation(length > 0f ? t / length : 0f, spline.Closed);
                default:
                    return WrapInterpolation(t, spline.Closed);
            }
        }

        static float WrapInterpolation(float t, bool closed)
        {
            if (!closed) return math.clamp(t, 0f, 1f);
            return t % 1f == 0f ? math.clamp(t, 0f, 1f) : t - math.floor(t);
        }

        // ---- neighbours ----

        public static int PreviousIndex(int index, int count, bool wrap)
            => count == 0 ? 0 : (wrap ? (index + (count - 1)) % count : Math.Max(index - 1, 0));
        public static int NextIndex(int index, int count, bool wrap)
            => count == 0 ? 0 : (wrap ? (index + 1) % count : Math.Min(index + 1, count - 1));
        public static BezierKnot Next<T>(this T spline, int index) where T : ISpline => spline[NextIndex(index, spline.Count, spline.Closed)];

        // ---- tangents ----

        public static float3 GetAutoSmoothTangent(float3 previous, float3 current, float3 next, float tension = DefaultTension)
        {
            float d1 = math.length(current - previous);
            float d2 = math.length(next - current);
            if (d1 == 0f) return (next - current) * 0.1f;
            if (d2 == 0f) return (current - previous) * 0.1f;
            // Centripetal-style weighting by the neighbouring chord lengths raised to the tension.
            float a = tension, twoA = 2f * tension;
            float d1PowA = math.pow(d1, a), d1Pow2A = math.pow(d1, twoA);
            float d2PowA = math.pow(d2, a), d2Pow2A = math.pow(d2, twoA);
            return (d1Pow2A * next - d2Pow2A * previous + (d2Pow2A - d1Pow2A) * current) / (3f * d1PowA * (d1PowA + d2PowA));
        }

        public static BezierKnot GetAutoSmoothKnot(float3 position, float3 previous, float3 next, float3 normal, float tension)
        {
            float3 tangentIn = GetAutoSmoothTangent(next, position, previous, tension);
            float3 tangentOut = GetAutoSmoothTangent(previous, position, next, tension);
            return new BezierKnot(position, new float3(0, 0, -math.length(tangentIn)), new float3(0, 0, math.length(tangentOut)), GetKnotRotation(tangentOut, normal));
        }

        internal static quaternion GetKnotRotation(float3 tangent, float3 normal)
        {
            if (math.lengthsq(tangent) == 0f) tangent = math.rotate(FromTo(math.up(), normal), math.forward());
            float3 t = math.normalizesafe(tangent);
            float3 n = math.normalizesafe(normal, math.up());
            float3 up = Mathf.Approximately(math.abs(math.dot(t, n)), 1f)
                ? math.cross(t, math.right())
                : math.normalizesafe(n - math.dot(n, t) * t);
            return quaternion.LookRotationSafe(t, up);
        }

        static quaternion FromTo(float3 from, float3 to) => (quaternion)Quaternion.FromToRotation(from, to);

        internal static float3 GetExplicitLinearTangent(BezierKnot from, BezierKnot to)
        {
            float3 tangent = (to.Position - from.Position) / 3.0f;
            return math.rotate(math.inverse(from.Rotation), tangent);
        }
    }
}
