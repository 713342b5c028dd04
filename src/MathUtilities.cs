using System;
using UnityEngine;


/// <summary>
/// A class full of static math helpers - Note that a lot of this math is basically deprecated by creating new maths from TransformUtilities.cs - Use that moving forward
/// </summary>
public static class MathUtilities
{
    /// <summary>
    /// Converts degrees to radians
    /// </summary>
    /// <param name="deg"></param>
    /// <returns></returns>
    public static double ConvertDegToRad(double deg) =>
        deg * (Math.PI / 180);


    /// <summary>
    /// The endpoints are inclusive, so touching segments count as intersecting; parallel and
    /// collinear pairs always return false, even when they overlap.
    /// </summary>
    public static bool ReturnLinesIntersect(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4)
    {
        // Direction vectors of both lines
        Vector2 d1 = p2 - p1;
        Vector2 d2 = p4 - p3;

        // Cross product is 0 if parallel or collinear -> abandon
        float denominator = d1.x * d2.y - d1.y * d2.x;
        if (Mathf.Approximately(denominator, 0f))
            return false;

        // Calculate intersection parameter along Line 1
        float t = ((p3.x - p1.x) * d2.y - (p3.y - p1.y) * d2.x) / denominator;

        // Calculate intersection parameter along Line 2
        float u = ((p3.x - p1.x) * d1.y - (p3.y - p1.y) * d1.x) / denominator;

        // The segments intersect when both t and u are within [0, 1]
        return t >= 0f && t <= 1f && u >= 0f && u <= 1f;
    }

    public static bool TryGetSegmentIntersection(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4, out Vector2 point, out float t, out float u)
    {
        point = Vector2.zero;
        t = 0f;
        u = 0f;

        Vector2 d1 = p2 - p1;
        Vector2 d2 = p4 - p3;

        float denominator = d1.x * d2.y - d1.y * d2.x;
        if (Mathf.Approximately(denominator, 0f))
            return false;

        // Here t runs along p1-p2 and u along p3-p4, each from 0 to 1 between their own endpoints.
        t = ((p3.x - p1.x) * d2.y - (p3.y - p1.y) * d2.x) / denominator;
        u = ((p3.x - p1.x) * d1.y - (p3.y - p1.y) * d1.x) / denominator;

        if (t < 0f || t > 1f || u < 0f || u > 1f)
            return false;

        point = p1 + t * d1;
        return true;
    }

    public static bool ReturnLinesIntersectOrClose(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4, float thresholdInputMeters)
    {
        Vector2 d1 = p2 - p1;
        Vector2 d2 = p4 - p3;
        // Scene units are a tenth of a meter, matching the 0.1 scale in GizmoUtilities, so 500 m
        // becomes 50.
        float thresholdInput = thresholdInputMeters * 0.1f;

        float denominator = d1.x * d2.y - d1.y * d2.x;
        if (!Mathf.Approximately(denominator, 0f))
        {
            float t = ((p3.x - p1.x) * d2.y - (p3.y - p1.y) * d2.x) / denominator;
            float u = ((p3.x - p1.x) * d1.y - (p3.y - p1.y) * d1.x) / denominator;
            if (t >= 0f && t <= 1f && u >= 0f && u <= 1f)
                return true;
        }

        // This also covers parallel segments, which the intersection test skips.
        float minDist = SegmentSegmentDistance2D(p1, p2, p3, p4);
        return minDist <= thresholdInput;
    }

    /// <summary>
    /// Closest points are found on the infinite lines, then each parameter is clamped to its
    /// segment, recomputing the other parameter after a clamp.
    /// </summary>
    public static float SegmentSegmentDistance2D(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4)
    {
        Vector2 d1 = p2 - p1;
        Vector2 d2 = p4 - p3;
        Vector2 r = p1 - p3;

        float a = Vector2.Dot(d1, d1);
        float e = Vector2.Dot(d1, d2);
        float f = Vector2.Dot(d2, d2);
        float c = Vector2.Dot(d1, r);
        float b = Vector2.Dot(d2, r);

        float denom = a * f - e * e;
        float s, t;

        if (Mathf.Abs(denom) < 1e-8f)
        {
            s = 0f;
            // For parallel segments, p1 is projected onto the second segment; if both have zero
            // length, f is zero and t becomes NaN.
            t = b / f;
            t = Mathf.Clamp01(t);
        }
        else
        {
            s = Mathf.Clamp01((e * b - f * c) / denom);
            t = (e * s + b) / f;
            if (t < 0f)
            {
                t = 0f;
                s = Mathf.Clamp01(-c / a);
            }
            else if (t > 1f)
            {
                t = 1f;
                s = Mathf.Clamp01((e - c) / a);
            }
        }

        Vector2 closest1 = p1 + s * d1;
        Vector2 closest2 = p3 + t * d2;
        return Vector2.Distance(closest1, closest2);
    }

    // Helper method to calculate distance from point to line segment
    private static float DistancePointToLineSegment(Vector2 point, Vector2 lineStart, Vector2 lineEnd)
    {
        Vector2 lineVec = lineEnd - lineStart;
        float lineLenSq = lineVec.sqrMagnitude;

        if (Mathf.Approximately(lineLenSq, 0f))
            return Vector2.Distance(point, lineStart);

        float t = Mathf.Clamp01(Vector2.Dot(point - lineStart, lineVec) / lineLenSq);

        Vector2 closestPoint = lineStart + t * lineVec;
        return Vector2.Distance(point, closestPoint);
    }

    /// <summary>
    ///  Returns the seconds elapsed within the current day for a total number of seconds
    /// </summary>
    /// <param name="totalSeconds"></param>
    /// <returns></returns>
    public static int GetCurrentDaySeconds(double totalSeconds)
    {
        DateTime dt = new DateTime(1, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Whole days are dropped by converting to a DateTime, e.g. 90,061 seconds gives 3661;
        // fractions are truncated and a negative total makes AddSeconds throw.
        return (int)dt.AddSeconds(totalSeconds).TimeOfDay.TotalSeconds;
    }
}
