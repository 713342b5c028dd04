/*
 * Previews a runway turnoff for a destination runway. Generate projects this object's position
 * onto the runway's start-to-end line and asks RunwayTurnoffGenerator for taxi points from there
 * toward gatePos. It loads those points into the spline container and into the list the gizmos
 * draw. ReturnLeftRightOffRunway logs the two values the path calculator returns for exiting the
 * runway.
 */
using System.Collections.Generic;
using System.Linq;
using Pathing;
using UnityEngine;
using UnityEngine.Splines;

public class DebugRunwayTurnoff : MonoBehaviour
{
    [SerializeField] private string destinationIcao;
    [SerializeField] private string destinationRunway;
    [SerializeField] private Transform gatePos;
    [SerializeField] private CommonData commonData;
    [SerializeField] private SplineContainer container;
    
    private readonly List<TaxiPoint> points = new();
    private Vector3 projectedPos;

    private void Generate()
    {
        container.Spline.Clear();
        points.Clear();
        
        var runway = commonData.AirportData.ReturnAirportByIcao(destinationIcao).runwaysById[destinationRunway];
        projectedPos = TransformUtilities.ReturnPositionAlongPath(
            runway.ReturnStartPos(commonData.PlayerData, true),
            runway.ReturnEndPos(commonData.PlayerData),
            transform.position);
        
        points.AddRange(RunwayTurnoffGenerator.Generate(destinationIcao, destinationRunway, projectedPos,
            commonData, gatePos.transform.position, 0, 0));

        // Knots are made relative to this transform by subtracting its position, and the projected
        // runway point is prepended as the first knot.
        container.Spline.Knots = points.Select(p => new BezierKnot(p.Position - transform.position)).Prepend(new BezierKnot(projectedPos - transform.position));
        // Sets an auto-smooth tension of 0 over the whole knot range, from index 0 to Count.
        container.Spline.SetAutoSmoothTension(new SplineRange(0, container.Spline.Count), 0f);
    }

    private void ReturnLeftRightOffRunway()
    {
        var (left1, left2) = commonData.AirportData.ReturnAirportByIcao(destinationIcao).airportInstance.Pathing
            .PathCalculator.ReturnExitOffRunway(destinationIcao, destinationRunway, transform.position,
                gatePos.position);
        
        Debug.Log($"ICAO: {left1}, LeftRight: {left2}");
    }

    private void OnDrawGizmos()
    {
        using (new GizmoColoBlock(Color.cyan))
        {
            // Stops one short of the end because each step also draws a line to the next point, so
            // the last point gets no sphere of its own.
            for (var i = 0; i < points.Count - 1; i++)
            {
                Gizmos.DrawSphere(points[i].Position, 0.5f);
                Gizmos.DrawLine(points[i].Position, points[i + 1].Position);
            }
            Gizmos.DrawSphere(projectedPos, 0.5f);
        }
    }
}
