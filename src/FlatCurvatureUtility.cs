/*
 * Finds the centre of the horizontal turning circle at a normalized position on a Unity spline.
 * EvaluateCurvatureCenter maps the spline-wide t to one Bezier segment and its local t. It then
 * takes that cubic's first and second derivatives with Y zeroed and computes the XZ-plane
 * curvature from them. It returns the point 1/curvature away from the curve position, on the side
 * the curve bends toward. An empty spline or zero curvature yields float3.zero.
 */
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

public static class FlatCurvatureUtility
{
    private static float3 EvaluateAcceleration(BezierCurve curve, float t)
    {
        t = math.clamp(t, 0f, 1f);

        // Second derivative of the cubic Bezier written out per control point; at t = 0 it reduces
        // to 6·P0 − 12·P1 + 6·P2.
        float3 d2Bdt2 =
            curve.P0 * (-6f * t + 6f) +
            curve.P1 * (18f * t - 12f) +
            curve.P2 * (-18f * t + 6f) +
            curve.P3 * (6f * t);

        // Flatten to XZ
        d2Bdt2.y = 0;

        return d2Bdt2;
    }

    private static float3 EvaluateTangent(BezierCurve curve, float t)
    {
        t = math.clamp(t, 0f, 1f);

        float t2 = t * t;

        // First derivative of the cubic Bezier; at t = 0 it reduces to 3·(P1 − P0), and at t = 1
        // to 3·(P3 − P2).
        float3 dBdt =
            curve.P0 * (-3f * t2 + 6f * t - 3f) +
            curve.P1 * (9f * t2 - 12f * t + 3f) +
            curve.P2 * (-9f * t2 + 6f * t) +
            curve.P3 * (3f * t2);

        // Flatten to XZ
        dBdt.y = 0;

        return dBdt;
    }

    private static float EvaluateFlatCurvature(BezierCurve curve, float t)
    {
        t = math.clamp(t, 0f, 1f);

        float3 firstDerivative = EvaluateTangent(curve, t);
        float3 secondDerivative = EvaluateAcceleration(curve, t);

        // Flat 2D cross product (kappa formula in XZ plane)
        float crossMagnitude =
            math.sqrt(
                math.lengthsq(firstDerivative) * math.lengthsq(secondDerivative)
                - math.dot(firstDerivative, secondDerivative)
                * math.dot(firstDerivative, secondDerivative));

        // The square root uses Lagrange's identity |a×b|² = |a|²|b|² − (a·b)². Dividing by |a|³
        // gives κ = |B′×B″| / |B′|³. For a flat circle of radius 10 the result is 0.1.
        return crossMagnitude / (math.lengthsq(firstDerivative) * math.length(firstDerivative));
    }

    public static float3 EvaluateCurvatureCenter(Spline spline, float t)
    {
        if (spline.Count < 1)
            return float3.zero;

        // Converts the whole-spline t into a segment index plus a 0..1 t local to that segment,
        // which the derivative helpers expect.
        int curveIndex = SplineUtility.SplineToCurveT(spline, t, out var localT);
        BezierCurve curve = spline.GetCurve(curveIndex);

        float curvature = EvaluateFlatCurvature(curve, localT);

        if (curvature == 0f)
            return float3.zero;

        float radius = 1f / curvature;

        float3 position = CurveUtility.EvaluatePosition(curve, localT);
        float3 tangent = math.normalize(EvaluateTangent(curve, localT));
        float3 acceleration = EvaluateAcceleration(curve, localT);

        // Both derivatives are flat, so the binormal is vertical. tangent × binormal equals the
        // part of the acceleration perpendicular to the tangent, so the normal points to the
        // inside of the turn.
        float3 binormal = math.normalize(math.cross(acceleration, tangent));
        float3 normal = math.normalize(math.cross(tangent, binormal));

        return position + radius * normal;
    }
}
