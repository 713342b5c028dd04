using UnityEngine;

/// <summary>
/// Even-odd rule: a ray cast to +x from the point crosses the boundary an odd number of times only
/// when the point is inside.
/// </summary>
public static class PointInPolygon {
    public static bool Check(Vector2 point, Vector2[] polygon) {
        Vector2 rayDirection = Vector2.right;
        int intersections = 0;

        for (int i = 0; i < polygon.Length; i++) {
            // The modulo closes the ring, so the polygon must not repeat its first vertex at the
            // end.
            int j = (i + 1) % polygon.Length;
            if (RaySegmentRayIntersection(polygon[i], polygon[j], point, rayDirection)) {
                intersections++;
            }
        }

        return intersections % 2 != 0;
    }

    private static bool RaySegmentRayIntersection(Vector2 a, Vector2 b, Vector2 o, Vector2 d) {
        Vector2 segmentStart = o - a, segmentDirection = b - a;
        Vector2 perpendicular = new Vector2(-d.y, d.x);

        float projection = Vector2.Dot(segmentDirection, perpendicular);
        // A segment parallel to the ray is counted as no crossing.
        if (Mathf.Abs(projection) < Mathf.Epsilon) {
            return false;
        }

        float determinant = Vector3.Cross(new Vector3(segmentStart.x, 0, segmentStart.y), new Vector3(segmentDirection.x, 0, segmentDirection.y)).y;
        float t1 = determinant / projection;
        float t2 = Vector2.Dot(segmentStart, perpendicular) / projection;

        // The hit stays on the segment only when exactly one end lies above the ray, which counts a
        // shared vertex once; t1 >= 0 keeps it on the forward half of the ray.
        return t1 >= 0 && ((a.y > o.y) != (b.y > o.y));
    }
}
