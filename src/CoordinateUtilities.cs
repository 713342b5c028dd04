/*
 * Turns latitude/longitude points into 3D points on a sphere and flattens them onto the plane that
 * touches the sphere at their centroid, giving 2D points. ProjectIn2D flattens one point against a
 * given center the same way, so airspace point-in-polygon tests compare points built by one
 * projection.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


public static class CoordinateUtilities
{
    public static IEnumerable<Vector3> FromSphericalTo3D(IEnumerable<WorldCoordinate> coordinates, float radius = 11132f)
    {
        foreach (var coordinate in coordinates)
        {
            yield return TransformUtilities.TransformSphericalToCart(coordinate, radius);
        }
    }

    public static IEnumerable<Vector3> ProjectOnPlane(IEnumerable<Vector3> coordinates)
    {
        var center = GetCenter(coordinates);
        var normCenter = center.normalized;

        // Turns the center direction onto Vector3.up, so offsets in the tangent plane end up with
        // y near zero and x and z act as planar coordinates.
        var rotation = Quaternion.FromToRotation(normCenter, Vector3.up);

        foreach (var coordinate in coordinates)
        {
            float angleCos = Vector3.Dot(coordinate.normalized, normCenter);

            // Stretches the point's direction until it meets the tangent plane: length is
            // |center|/cos. For a point 60° off center, cos is 0.5, so the length doubles.
            // Subtracting the center leaves an in-plane offset.
            var projected = (coordinate.normalized * (center / angleCos).magnitude) - center;

            var projectedPlane = rotation * projected;

            yield return projectedPlane;
        }
    }

    public static IEnumerable<Vector2> GetPlanar(IEnumerable<Vector3> coordinates)
    {
        foreach (var p in ProjectOnPlane(coordinates))
        {
            yield return new Vector2(p.x, p.z);
        }
    }

    public static Vector2 ProjectIn2D(Vector3 point, Vector3 center)
    {
        var projected = ProjectIn3D(point, center, Quaternion.FromToRotation(center.normalized, Vector3.up));

        return new Vector2(projected.x, projected.z);
    }

    public static Vector3 GetCenter(IEnumerable<Vector3> coords)
    {
        var center = Vector3.zero;
        foreach (var coord in coords)
        {
            center += coord;
        }
        // This is the plain mean of the points. The sequence is enumerated twice here, so a lazy
        // input is evaluated twice.
        return center / coords.Count();
    }

    public static float GetRange(IEnumerable<Vector3> coords, Vector3 center)
    {
        var range = 0f;
        foreach (var coord in coords)
        {
            // Range is the largest distance from the center to any point. It is 0 for an empty
            // input.
            range = Mathf.Max(range, Vector3.Distance(coord, center));
        }
        return range;
    }

    private static Vector3 ProjectIn3D(Vector3 coord, Vector3 center, Quaternion rotation)
    {
        float angleCos = Vector3.Dot(coord.normalized, center.normalized);

        var projected = (coord.normalized * (center / angleCos).magnitude) - center;

        return rotation * projected;
    }
}
