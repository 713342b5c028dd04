/*
 * Computes a pushback path from this object toward the centre of the first runway of the first
 * airport. It shows the path both as a child spline and as red gizmo spheres. DrawPusbackSpline
 * builds an outgoing taxi readback from the transform's position and forward vector, passes its
 * points to CalculatePushbackPath and stores the result in pushbackPath for OnDrawGizmos.
 * DrawSpline replaces the earlier child spline and flattens each point to y = 0 as a Bezier knot.
 */
using System.Collections.Generic;
using Pathing;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;


public class DebugPushbackPath : MonoBehaviour
{
    [SerializeField] private Aircraft aircraft;
    [SerializeField] private bool _improveSpline;
    [SerializeField] private CommonData commonData;
    [SerializeField] private List<WorldPosition> pushbackPath;

    private void DrawPusbackSpline()
    {
        if (!aircraft)
        {
            Debug.LogError("Please assign an aircraft to the DebugPushbackPath script.");
            return;
        }
        
        var data = commonData.AirportData.Airports[0].airportInstance;
        var graph = data.Pathing;
        var pathing = graph.PathCalculator;

        var runwayPos = data.Airport.runways[0].ReturnCenterPos(commonData.PlayerData);
        var taxiReadback = pathing.ReturnTaxiReadback(transform.position, runwayPos,
            data.Airport.runways[0].runwayIdentifier, new List<string>(), TaxiDirection.Outgoing,
            transform.forward, true, false, true, true,
            TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false);
        
        pushbackPath = pathing.CalculatePushbackPath(taxiReadback.taxiPointPath, aircraft);

        // A null result is swapped for an empty list so OnDrawGizmos still has a list to loop
        // over.
        if (pushbackPath == null)
        {
            pushbackPath = new List<WorldPosition>();
            Debug.LogWarning("No pushback path could be calculated from this position.");
            return;
        }
        
        DrawSpline(pushbackPath);
    }

    private void DrawSpline(List<WorldPosition> pushbackPositions)
    {
        // Only the first child is destroyed, so each call swaps out one earlier spline.
        if (transform.childCount > 0)
        {
            Destroy(transform.GetChild(0).gameObject);
        }
        
        var distance = 0f;
        var currentPath = pushbackPositions;

        for (var i = 1; i < currentPath.Count; i++)
        {
            var firstPos = currentPath[i - 1].Position;
            var secondPos = currentPath[i].Position;
            var dist = Vector3.Distance(firstPos, secondPos);

            distance += dist;
        }

        var gameObjectSpline = new GameObject("Spline");
        gameObjectSpline.transform.SetParent(transform);
        // Indexing the new container with [0] takes its first spline, which receives the knots.
        var spline = gameObjectSpline.AddComponent<SplineContainer>()[0];

        var count = currentPath.Count;
        var knots = new BezierKnot[count];

        for (var i = 0; i < count; i++)
        {
            var element = currentPath[i].Position;
            knots[i] = new BezierKnot(
                new float3(element.x, 0, element.z));
        }

        // This branch reads the last three knots, so the path needs at least three points.
        if (_improveSpline)
        {
            var lastPos = knots[^1].Position;
            var secondToLastKnot = knots[^2];
            var previousPos = knots[^3].Position;
            
            // The second-to-last knot is turned to face along the line from the third-to-last knot
            // to the last knot.
            var rotation = quaternion.LookRotation(lastPos - previousPos, new float3(0, 2, 0));
            secondToLastKnot.TangentIn = secondToLastKnot.TangentOut = new float3(0, 0, 2);
            secondToLastKnot.Rotation = rotation;
            
            spline.Knots = knots;
            
            // Auto-smooth is applied to every knot first. The second-to-last knot is then switched
            // to continuous and written back, so its own rotation and tangents replace the auto
            // values.
            spline.SetTangentMode(TangentMode.AutoSmooth);
            spline.SetTangentMode(count - 2, TangentMode.Continuous, BezierTangent.Out);
            spline.SetKnot(count - 2, secondToLastKnot);
            
            return;
        }
        
        spline.Knots = knots;
        spline.SetTangentMode(TangentMode.AutoSmooth);
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        
        foreach (var pos in pushbackPath)
        {
            Gizmos.DrawWireSphere(pos.Position, 0.5f);
        }
        
        Gizmos.color = Color.white;
    }
}
