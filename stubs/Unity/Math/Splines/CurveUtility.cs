// Stand-in for UnityEngine.Splines.CurveUtility: cubic Bezier evaluation, derivatives and arc length.
using System;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public static class CurveUtility
    {
        const int k_NormalsPerCurve = 16;

        public static float3 EvaluatePosition(BezierCurve curve, float t)
        {
            t = math.clamp(t, 0f, 1f);
            float t2 = t * t, t3 = t2 * t;
            float u = 1f - t, u2 = u * u, u3 = u2 * u;
            return curve.P0 * u3 + curve.P1 * (3f * u2 * t) + curve.P2 * (3f * u * t2) + curve.P3 * t3;
        }

        public static float3 EvaluateTangent(BezierCurve curve, float t)
        {
            t = math.clamp(t, 0f, 1f);
            float t2 = t * t;
            return curve.P0 * (-3f * t2 + 6f * t - 3f)
                 + curve.P1 * (9f * t2 - 12f * t + 3f)
                 + curve.P2 * (-9f * t2 + 6f * t)
                 + curve.P3 * (3f * t2);
        }

        public static float3 EvaluateAcceleration(BezierCurve curve, float t)
        {
            t = math.clamp(t, 0f, 1f);
            return curve.P0 * (-6f * t + 6f) + curve.P1 * (18f * t - 12f) + curve.P2 * (-18f * t + 6f) + curve.P3 * (6f * t);
        }

        public static float EvaluateCurvature(BezierCurve curve, float t)
        {
            float3 d1 = EvaluateTangent(curve, t);
            if (math.lengthsq(d1) == 0f) return 0f;
            float3 d2 = EvaluateAcceleration(curve, t);
            float len = math.length(d1);
            return math.length(math.cross(d1, d2)) / (len * len * len);
        }

        /// <summary>Fills <paramref name="lut"/> with distances at even steps in t (one entry per step, first is 0).</summary>
        public static void CalculateCurveLengths(BezierCurve curve, DistanceToInterpolation[] lut)
        {
            int resolution = lut.Length;
            float magnitude = 0f;
            float3 prev = EvaluatePosition(curve, 0f);
            lut[0] = new DistanceToInterpolation { Distance = 0f, T = 0f };
            for (int i = 1; i < resolution; i++)
            {
                float t = i / (resolution - 1f);
                float3 point = EvaluatePosition(curve, t);
                magnitude += math.length(point - prev);
                lut[i] = new DistanceToInterpolation { Distance = magnitude, T = t };
                prev = point;
            }
        }

        /// <summary>Maps a distance along the curve to its t through the length table.</summary>
        public static float GetDistanceToInterpolation(DistanceToInterpolation[] lut, float distance)
        {
            if (lut == null || lut.Length < 1 || distance <= 0f) return 0f;
            int resolution = lut.Length;
            float curveLength = lut[resolution - 1].Distance;
            if (distance >= curveLength) return 1f;
            int lo = 0, hi = resolution - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (lut[mid].Distance <= distance) lo = mid;
                else hi = mid;
            }
            DistanceToInterpolation a = lut[lo], b = lut[hi];
            float span = b.Distance - a.Distance;
            return span > 0f ? math.lerp(a.T, b.T, (distance - a.Distance) / span) : a.T;
        }

        // Up vector along one curve of a spline, turning from its start knot's up to its end knot's.
        internal static float3 GetCurveUpVector<T>(T spline, int index, float t) where T : ISpline
        {
            if (spline.Count < 1) return float3.zero;
            float3 startUp = math.rotate(spline[index].Rotation, math.up());
            if (spline.Count < 2) return startUp;
            return EvaluateUpVector(spline.GetCurve(index), t, startUp, math.rotate(spline.Next(index).Rotation, math.up()));
        }

        // Up vector along the curve from rotation-minimising frames (double reflection), blended so the
        // frame reaches endUp at t = 1.
        internal static float3 EvaluateUpVector(BezierCurve curve, float t, float3 startUp, float3 endUp, bool fixEndUpMismatch = true)
        {
            float3 linearOut = (curve.P3 - curve.P0) / 3f;
            if (math.lengthsq(curve.Tangent0) < 1e-12f) curve.Tangent0 = linearOut;
            if (math.lengthsq(curve.Tangent1) < 1e-12f) curve.Tangent1 = -linearOut;

            t = math.clamp(t, 0f, 1f);
            float3 up = math.normalizesafe(startUp, new float3(0, 1, 0));
            float3 tangent = math.normalizesafe(EvaluateTangent(curve, 0f), new float3(0, 0, 1));
            float3 position = EvaluatePosition(curve, 0f);

            float3 upAtT = up;
            bool captured = t <= 0f;
            for (int i = 1; i <= k_NormalsPerCurve; i++)
            {
                float ti = (float)i / k_NormalsPerCurve;
                float3 nextPosition = EvaluatePosition(curve, ti);
                float3 nextTangent = math.normalizesafe(EvaluateTangent(curve, ti), tangent);
                up = Reflect(position, tangent, up, nextPosition, nextTangent);
                if (!captured && t <= ti)
                {
                    // The sampled frame just past t, projected onto the plane normal to the tangent at t.
                    float3 tangentAtT = math.normalizesafe(EvaluateTangent(curve, t), nextTangent);
                    upAtT = math.normalizesafe(up - math.dot(up, tangentAtT) * tangentAtT, up);
                    captured = true;
                }
                position = nextPosition;
                tangent = nextTangent;
            }
            if (!captured) upAtT = up;

            if (!fixEndUpMismatch) return upAtT;

            // Spread the twist between the propagated and the wanted end up vector along the curve.
            float3 endTangent = tangent;
            float3 wantedEnd = math.normalizesafe(endUp - math.dot(endUp, endTangent) * endTangent, up);
            float angle = SignedAngle(up, wantedEnd, endTangent);
            if (math.abs(angle) < 1e-5f) return upAtT;
            float3 tangentHere = math.normalizesafe(EvaluateTangent(curve, t), endTangent);
            return math.normalizesafe(math.rotate(quaternion.AxisAngle(tangentHere, angle * t), upAtT), upAtT);
        }

        static float3 Reflect(float3 p0, float3 t0, float3 up0, float3 p1, float3 t1)
        {
            float3 v1 = p1 - p0;
            float c1 = math.dot(v1, v1);
            if (c1 < 1e-12f) return up0;
            float3 upL = up0 - (2f / c1) * math.dot(v1, up0) * v1;
            float3 tL = t0 - (2f / c1) * math.dot(v1, t0) * v1;
            float3 v2 = t1 - tL;
            float c2 = math.dot(v2, v2);
            if (c2 < 1e-12f) return math.normalizesafe(upL, up0);
            return math.normalizesafe(upL - (2f / c2) * math.dot(v2, upL) * v2, up0);
        }

        static float SignedAngle(float3 from, float3 to, float3 axis)
        {
            float angle = math.acos(math.clamp(math.dot(math.normalizesafe(from), math.normalizesafe(to)), -1f, 1f));
            return math.dot(math.cross(from, to), axis) < 0f ? -angle : angle;
        }
    }

    /// <summary>One entry of a curve's distance-to-t table.</summary>
    [Serializable]
    public struct DistanceToInterpolation
    {
        public float Distance;
        public float T;
    }
}
