/*
 * Draws editor gizmos for three fixed points on the y = 0 plane: start in green, end in red and
 * target in blue. It also draws, in yellow, the point
 * TransformUtilities.ReturnIntersectionAlongPlane returns for them, with a line back to the
 * target.
 */
using UnityEngine;

public class DebugIntersectionTest : MonoBehaviour
{
    private void OnDrawGizmos()
    {
        var start = new Vector3(-47.4f, 0, -101.96f);
        var end = new Vector3(-45.89f, 0, 152.89f);
        var target = new Vector3(-37.33f, 0, 135.18f);
        var size = 0.5f;
        
        Gizmos.color = Color.green;
        Gizmos.DrawSphere(start, size);
        Gizmos.color = Color.red;
        Gizmos.DrawSphere(end, size);
        Gizmos.color = Color.blue;
        Gizmos.DrawSphere(target, size);
        
        var projectedIntersection = TransformUtilities.ReturnIntersectionAlongPlane(start, end, target);
        Gizmos.color = Color.yellow;
        Gizmos.DrawSphere(projectedIntersection, size);
        Gizmos.DrawLine(target, projectedIntersection);
    }
}
