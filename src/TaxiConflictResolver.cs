using System.Collections.Generic;
using TrafficAI;
using UnityEngine;

/// <summary>
/// Ground conflicts between the player's taxi route and AI traffic that the reservation system
/// does not see: an AI aircraft standing or moving on the next stretch of the player's route, or
/// one converging onto it from the player's right (which has the right of way on the ground).
/// Distances are world units (10 m each).
/// </summary>
public static class TaxiConflictResolver
{
    /// <summary>How far along the player's remaining route traffic is looked for.</summary>
    private const float LookaheadUnits = 15f;
    /// <summary>Traffic standing or following in the same direction only counts this close.</summary>
    private const float FollowLookaheadUnits = 8f;
    /// <summary>Half width of the route corridor, about half a taxiway plus a wingspan.</summary>
    private const float CorridorHalfWidthUnits = 2.5f;
    /// <summary>Seconds ahead a converging aircraft's position is projected.</summary>
    private const float ConvergeProjectionSeconds = 10f;
    /// <summary>Knots to world units per second: 0.5144 m/s per knot, 10 m per unit.</summary>
    private const float KnotsToUnitsPerSecond = 0.05144f;
    private const int MovingKnots = 2;

    /// <summary>
    /// The AI aircraft the player must give way to right now, or null. Computed on each read
    /// from the player's remaining taxi route and the live AI traffic; traffic that is itself
    /// holding for the player is never returned, so the two never wait on each other.
    /// </summary>
    public static Aircraft PlayerYieldTarget => FindPlayerYieldTarget();

    private static Aircraft FindPlayerYieldTarget()
    {
        var player = Object.FindObjectOfType<PlayerAircraft>();
        if (player == null || !player.AircraftData.IsOnGround) return null;

        var route = player.TaxiReadback?.taxiPointPath;
        if (route == null || route.Count == 0) return null;

        var manager = Object.FindObjectOfType<AIAircraftManager>();
        if (manager == null) return null;

        // The route polyline from the player's position onwards, cut at the lookahead.
        var polyline = new List<Vector3> { player.transform.position };
        float length = 0f;
        foreach (var point in route)
        {
            Vector3 next = point.Position;
            length += Vector3.Distance(polyline[polyline.Count - 1], next);
            polyline.Add(next);
            if (length >= LookaheadUnits) break;
        }

        Aircraft best = null;
        float bestAlong = float.MaxValue;
        foreach (Aircraft other in manager.ActiveAircraft)
        {
            if (other == null || other.IsPlayer) continue;
            AircraftData data = other.AircraftData;
            if (!data.IsOnGround || data.IsParked) continue;
            if (other.AircraftStateFlags != null && other.AircraftStateFlags.holdingForTaxiAircraft == player) continue;

            Vector3 pos = other.transform.position;
            bool moving = data.GroundSpeedKnots > MovingKnots;
            float along;

            if (TryProjectOntoRoute(polyline, pos, CorridorHalfWidthUnits, out along, out Vector3 routeDir))
            {
                bool sameDirection = Vector3.Dot(other.transform.forward, routeDir) > 0.7f;
                // Oncoming moving traffic is given way to at the full lookahead; traffic standing
                // or going the same way only when close enough to block.
                bool oncoming = moving && !sameDirection;
                if (!oncoming && along > FollowLookaheadUnits) continue;
            }
            else
            {
                if (!moving) continue;
                // Converging: where the aircraft will be shortly must be on the route, and it must
                // come from the player's right.
                Vector3 projected = pos + other.transform.forward * (data.GroundSpeedKnots * KnotsToUnitsPerSecond * ConvergeProjectionSeconds);
                if (!TryProjectOntoRoute(polyline, projected, CorridorHalfWidthUnits, out along, out _)) continue;
                Vector3 toOther = pos - player.transform.position;
                if (Vector3.Cross(player.transform.forward, toOther).y <= 0f) continue;
            }

            if (along < bestAlong)
            {
                bestAlong = along;
                best = other;
            }
        }
        return best;
    }

    /// <summary>
    /// True when <paramref name="pos"/> lies within <paramref name="halfWidth"/> of the route, ahead
    /// of its start; gives the distance along the route to the nearest such point and the route
    /// direction there.
    /// </summary>
    internal static bool TryProjectOntoRoute(List<Vector3> polyline, Vector3 pos, float halfWidth, out float along, out Vector3 direction)
    {
        along = 0f;
        direction = Vector3.zero;
        bool found = false;
        float bestLateral = float.MaxValue;
        float walked = 0f;
        Vector3 flatPos = new Vector3(pos.x, 0f, pos.z);

        for (int i = 0; i + 1 < polyline.Count; i++)
        {
            Vector3 a = new Vector3(polyline[i].x, 0f, polyline[i].z);
            Vector3 b = new Vector3(polyline[i + 1].x, 0f, polyline[i + 1].z);
            Vector3 ab = b - a;
            float segLength = ab.magnitude;
            if (segLength < 0.001f) continue;

            float t = Mathf.Clamp(Vector3.Dot(flatPos - a, ab) / (segLength * segLength), 0f, 1f);
            Vector3 closest = a + ab * t;
            float lateral = Vector3.Distance(flatPos, closest);
            // Behind the player (before the first segment's start) does not count.
            bool ahead = i > 0 || Vector3.Dot(flatPos - a, ab) > 0f;
            if (ahead && lateral <= halfWidth && lateral < bestLateral)
            {
                bestLateral = lateral;
                along = walked + segLength * t;
                direction = ab / segLength;
                found = true;
            }
            walked += segLength;
        }
        return found;
    }
}
