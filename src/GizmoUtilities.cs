/*
 * Editor gizmo helpers that draw waypoint spheres, drop lines to the ground plane with a circle
 * where they land, and set a position's height from an altitude. They draw in whatever
 * Gizmos.color the caller has set.
 */
using UnityEngine;
public static class GizmoUtilities
{
    private const float DefaultCircleRadius = 15f;
    private const int DefaultCircleSegments = 15;

    public static void DrawWaypointNode(Vector3 nodePos, float nodeSize, bool drawHeightLine)
    {
        Gizmos.DrawSphere(nodePos, nodeSize);

        if (!drawHeightLine) return;

        DrawCircleGizmosWithAltitude(nodePos);
    }

    /// <summary>
    /// The drop line goes straight down to y = 0, and the circle is drawn around that ground point.
    /// </summary>
    public static void DrawCircleGizmosWithAltitude(Vector3 position, float radius = DefaultCircleRadius, int segments = DefaultCircleSegments)
    {
        Vector3 groundpos = new Vector3(position.x, 0, position.z);
        Gizmos.DrawLine(position, groundpos);

        DrawCircleGizmos(groundpos, radius, segments);
    }

    /// <summary>
    /// Draws a closed polygon in the XZ plane: the last step reaches an angle of 2π and lands back
    /// on the start point. Zero segments draws nothing.
    /// </summary>
    public static void DrawCircleGizmos(Vector3 position, float radius = DefaultCircleRadius, int segments = DefaultCircleSegments)
    {
        float angle = 0f;
        Vector3 startPoint = position + new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);

        for (int i = 1; i <= segments; i++)
        {
            angle = (i / (float)segments) * 2f * Mathf.PI;
            Vector3 endPoint = position + new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
            Gizmos.DrawLine(startPoint, endPoint);
            startPoint = endPoint;
        }   
    }

    public static Vector3 ReturnGizmoDrawPosition(Vector3 pos, float altitudeFeet)
    {
        // Use local copy to avoid modifying the original position
        Vector3 gizmoDrawPosition = pos;
        // Height is a tenth of the altitude in meters, so 3048 m draws at y = 304.8.
        gizmoDrawPosition.y = (float)altitudeFeet.FeetToMeters() * 0.1f;
        return gizmoDrawPosition;
    }

}
