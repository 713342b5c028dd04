/*
 * Builds a pushback route from a planned taxi path. CalculatePushbackPath copies taxi points from
 * index 1 onward until it reaches a pivot: a junction with over two connections, far enough from
 * the start and flagged as a pushback point, where TryFindEndpoint finds a side branch to push
 * onto. TryFindEndpoint ranks the pivot's branches, tests them against the angle limits and, when
 * a calculator and aircraft are given, asks RouteFromEndpointExitsNoseSide to check the onward
 * route. The endpoint is then appended, or a midpoint toward it when it is a gate, and
 * RefinePositions may trim points before the pivot.
 */
using System.Collections.Generic;
using System.Linq;
using Pathing;
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/PushbackCalculator")]
public class PushbackCalculator : ScriptableObject
{
    /// <summary>
    /// Degrees; in RefinePositions a point whose bearing from the pivot differs from the
    /// pivot-to-endpoint bearing by more than this ends the trimmed run.
    /// </summary>
    [SerializeField] private float refineAngle;
    [SerializeField] private float minOutAngle;
    [SerializeField] private float minInAngle;
    [SerializeField] private bool refinePath;

    /// <summary>
    /// minPathDistance and minPivotDistance are multiplied by 0.1 before being compared with world
    /// distances.
    /// </summary>
    [SerializeField] private float minPathDistance;
    [SerializeField] private float minPivotDistance;
    [SerializeField] private CommonData commonData;

    [SerializeField] private bool avoidGates;

    public List<WorldPosition> CalculatePushbackPath(List<TaxiPoint> taxiPath, Aircraft aircraft, TaxiPathCalculator calculator)
    {
        TaxiPoint endpoint = null;
        List<WorldPosition> path = new List<WorldPosition>();

        // Fewer than two taxi points leaves no pivot to test, so the result is null rather than an
        // empty list.
        if (taxiPath.Count < 2)
        {
            return null;
        }

        // The route starts at the aircraft's current position, not at taxiPath[0]; index 0 of the
        // taxi path is never copied.
        path.Add(new WorldPosition(aircraft.WorldPosition.Position, commonData.PlayerData));

        int i;
        for (i = 1; i < taxiPath.Count; i++)
        {
            TaxiPoint point = taxiPath[i];
            path.Add(new WorldPosition(point.Position, commonData.PlayerData));

            // Each point is added before it is tested, so when the loop breaks the pivot is the
            // last entry and i holds its index.
            if (IsValidPivot(i, taxiPath) && TryFindEndpoint(i, taxiPath, aircraft, calculator, out endpoint))
            {
                break;
            }
        }

        // If no pivot along the whole path yields an endpoint, there is no pushback and null is
        // returned.
        if (endpoint == null)
        {
            return null;
        }

        if (avoidGates && endpoint.Connections.Count == 1 && endpoint.Connections[0].isGate)
        {
            // A dead-end gate endpoint is replaced by the halfway point from the pivot. For
            // example, a pivot at (0,0,0) and a gate at (40,0,0) give a stop at (20,0,0).
            Vector3 avoidancePoint = Vector3.Lerp(path[path.Count - 1].Position, endpoint.Position, 0.5f);
            path.Add(new WorldPosition(avoidancePoint, commonData.PlayerData));
        }
        else
        {
            path.Add(new WorldPosition(endpoint.Position, commonData.PlayerData));
        }

        if (refinePath && i + 1 < taxiPath.Count)
        {
            RefinePositions(path, taxiPath[i + 1].Position);
        }

        return path;
    }

    /// <summary>
    /// Needs at least four points. It walks back from the pivot, measuring each point's signed
    /// angle against the pivot-to-endpoint direction. If that sign flips, nothing is removed. The
    /// first point more than refineAngle off and far enough from the pivot becomes outIndex, and
    /// every point between it and the pivot is deleted. For example, with 6 points (pivot 4, end 5)
    /// and outIndex 1, removeCount is 2, so indices 3 then 2 go, leaving 0,1,4,5.
    /// </summary>
    private void RefinePositions(List<WorldPosition> path, Vector3 next)
    {
        if (path.Count > 3)
        {
            WorldPosition endpoint = path[path.Count - 1];
            WorldPosition pivot = path[path.Count - 2];
            Vector3 endDir = (endpoint.Position - pivot.Position).normalized;

            bool success = true;
            float lastAngle = 0;
            int outIndex = path.Count - 3;

            for (int i = path.Count - 2; i >= 0; i--)
            {
                var node = path[i];
                Vector3 dir = (node.Position - pivot.Position).normalized;
                float angle = Vector3.SignedAngle(endDir, dir, Vector3.up);

                // lastAngle starts at 0, so this cannot fire on the first point tested.
                if (lastAngle * angle < 0)
                {
                    success = true;
                    break;
                }
                lastAngle = angle;

                float nodeDistance = Vector3.Distance(node.Position, pivot.Position);

                if (Mathf.Abs(angle) > refineAngle && nodeDistance > minPivotDistance * 0.1f)
                {
                    outIndex = i;
                    success = false;
                    break;
                }
            }

            if (!success)
            {
                int removeCount = path.Count - 3 - outIndex;

                for(int i = 0; i < removeCount; i++)
                {
                    path.RemoveAt(path.Count-3);
                }
            }
        }
    }

    private bool IsValidPivot(int index, List<TaxiPoint> path)
    {
        // All three tests must hold; the distance is measured straight from the first taxi point,
        // not along the path.
        bool distanceValid = Vector3.Distance(path[index].Position, path[0].Position) > minPathDistance * 0.1f;
        return path[index].Connections.Count > 2 && distanceValid && path[index].IsValidPushbackPoint;
    }

    // The endpoint of a valid pushback has at least three connections, one incoming connection and two outgoing connections
    // The two outgoing connections are a sharp angle away from one another (outAngle > minOutAngle)
    // One of the outgoing connections is a sharp angle away from the incoming connection (inAngle > minInAngle)
    private bool TryFindEndpoint(int index, List<TaxiPoint> path, Aircraft aircraft, TaxiPathCalculator calculator, out TaxiPoint endpoint)
    {
        endpoint = null;
        // The pivot needs a following taxi point to define the outgoing direction, so the last
        // index can never be a pivot.
        if(index >= path.Count - 1)
        {
            return false;
        }

        TaxiPoint prevPoint = path[index - 1];
        TaxiPoint pivot = path[index];
        TaxiPoint nextPoint = path[index + 1];

        Vector3 prevDir = (prevPoint.Position - pivot.Position).normalized;
        Vector3 nextDir = (nextPoint.Position - pivot.Position).normalized;

        float inAngle = Vector3.Angle(prevDir, nextDir);
        float dot = Vector3.Dot(prevDir, nextDir);

        // Branches are tried in order of largest angle from the arrival direction, so the one
        // pointing most directly away from where the aircraft came from comes first.
        var sorted = pivot.Connections.OrderByDescending(c =>
        {
            Vector3 dir = (c.endPoint.Position - pivot.Position).normalized;
            return Vector3.Angle(dir, prevDir);
        });

        TaxiPoint fallback = null;
        int count = 0;

        foreach (var connection in sorted)
        {
            Vector3 outDir = (connection.endPoint.Position - pivot.Position).normalized;
            float outAngle = Vector3.Angle(nextDir, outDir);
            float inAngleOut = Vector3.Angle(prevDir, outDir);

            // Branches leading to any point already on the taxi path are skipped, which excludes
            // the previous and next points.
            if (path.Contains(connection.endPoint))
            {
                count++;
                continue;
            }

            // For example, arriving from the south and turning east, a branch going north is 90°
            // from the outgoing direction and 180° from the arrival direction. If both limits were
            // 60, it would pass both tests.
            bool outValid = outAngle > minOutAngle;
            bool inValid = inAngleOut > minInAngle;

            if (outValid && inValid)
            {
                TaxiPoint candidate = FindNextPointInSameDirection(pivot, connection.endPoint);

                if (fallback == null)
                {
                    fallback = candidate;
                }

                // Only accept a candidate whose onward route leaves away from the pivot;
                // otherwise keep looking and fall back to the first angle-valid candidate.
                if (RouteFromEndpointExitsNoseSide(candidate, pivot, path, aircraft, calculator))
                {
                    if (candidate != fallback)
                    {
                        EventLogger.Log($"[Pushback] {aircraft.name} pushback endpoint flipped - preferred connection routes out the tail, using nose-side connection instead");
                    }
                    endpoint = candidate;
                    return true;
                }
            }

            count++;
        }

        // If no candidate passes the route check, the first angle-valid candidate is still used;
        // this method returns false only when no branch meets the angle limits.
        if (fallback != null)
        {
            EventLogger.Log($"[Pushback] {aircraft.name} no nose-side pushback endpoint at pivot - using angle-only fallback");
            endpoint = fallback;
            return true;
        }

        return false;
    }

    // A valid nose-side endpoint must yield a route from the endpoint to the end of the taxi path
    // whose first leg heads AWAY from the pivot, i.e. the aircraft exits in the opposite direction
    // to the pushback without doubling back through the pivot again.
    // If no route is found the check is permissive and the existing angle detection result stands.
    private bool RouteFromEndpointExitsNoseSide(TaxiPoint endpoint, TaxiPoint pivot, List<TaxiPoint> path, Aircraft aircraft, TaxiPathCalculator calculator)
    {
        // With no calculator or aircraft the route cannot be planned, so the check passes and the
        // angle result stands.
        if (calculator == null || aircraft == null)
        {
            return true;
        }

        Vector3 departurePoint = path[path.Count - 1].Position;

        string currentRunway = aircraft.FlightPlan != null && !string.IsNullOrEmpty(aircraft.FlightPlan.planDepartRunway)
            ? aircraft.FlightPlan.planDepartRunway : string.Empty;

        TaxiReadback readback = calculator.ReturnTaxiReadback(endpoint.Position, departurePoint, currentRunway,
            aircraft.RunwayIdCrossingsIssued.ToList(), TaxiDirection.Outgoing, Vector3.zero, false, false, true, true,
            TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false);

        if (readback == null || readback.taxiPointPath == null || readback.taxiPointPath.Count < 2)
        {
            return true;
        }

        // Passes only when the route's first leg has a positive dot product with the
        // endpoint-to-pivot direction. A leg at right angles to it, or one heading further from
        // the pivot, fails.
        Vector3 pushbackDir = (pivot.Position - endpoint.Position).normalized;
        Vector3 exitDir = (readback.taxiPointPath[1].Position - readback.taxiPointPath[0].Position).normalized;
        return Vector3.Dot(pushbackDir, exitDir) > 0f;
    }

    /// <summary>
    /// A dead-end branch point is returned as is. Otherwise the method steps one connection
    /// further, to the neighbour whose direction best continues the pivot-to-branch line.
    /// </summary>
    private TaxiPoint FindNextPointInSameDirection(TaxiPoint pivot, TaxiPoint pushback)
    {
        if(pushback.Connections.Count == 1)
        {
            return pushback;
        }

        Vector3 dir = (pushback.Position - pivot.Position).normalized;

        var sorted = pushback.Connections.OrderBy(c =>
        {
            Vector3 dir2 = (c.endPoint.Position - pushback.Position).normalized;
            return Vector3.Angle(dir, dir2);
        });

        return sorted.First().endPoint;
    }
}
