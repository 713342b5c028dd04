using System.Collections.Generic;
using UnityEngine;

public class TaxiReadback {
    public bool targetRunwayHasHoldShort;

    /// <summary>
    /// True when the built route crosses an active runway without a hold-short instruction.
    /// </summary>
    public bool crossedActiveRunwayUngated;
    public WorldPosition taxiPushbackEndPosition;
    public float pathCost;

    /// <summary>
    /// Last hold-short in the built path that belongs to the target runway, preferring one that
    /// is not sandwiched. Falls back to the last sandwiched hold-short for that runway, then to
    /// the last point outside any runway.
    /// </summary>
    public Pathing.TaxiPoint ReturnFinalHoldShortInPath(string runwayTargetId) {
        // Both passes go over the whole path, so the last match wins, not the first.
        Pathing.TaxiPoint lastHoldShort = null, lastNonSandwicheHoldShort = null;
        foreach (var taxiPoint in taxiPointPath) {
            if (taxiPoint.IsRunwayHoldShort && taxiPoint.RunwayHoldShortTarget.RunwayPathContainsIdentifier(runwayTargetId)) {
                lastHoldShort = taxiPoint;
                if (!taxiPoint.IsSandwichedHoldShort) {
                    lastNonSandwicheHoldShort = taxiPoint;
                }
            }
        }
        if (lastNonSandwicheHoldShort != null) {
            return lastNonSandwicheHoldShort;
        }
        if (lastHoldShort != null) {
            return lastHoldShort;
        }
        Pathing.TaxiPoint lastOffRunway = null;
        foreach (var taxiPoint in taxiPointPath) {
            if (!taxiPoint.IsPointWithinRunway) {
                lastOffRunway = taxiPoint;
            }
        }
        return lastOffRunway;
    }

    // True when the path's final on-runway stretch runs against the runway's start-to-end
    // direction for more than backtrackMinRunwayTravelMeters before reaching its last point.
    public bool ReturnRunwayBacktrack(RunwayDetails runwayDetails, PlayerData playerData) {
        if (taxiPointPath.Count == 0) {
            return false;
        }

        Vector3 axisOrigin = runwayDetails.ReturnStartPos(playerData, false);
        // A degenerate runway record has no axis.
        Vector3 axis = runwayDetails.ReturnEndPos(playerData) - axisOrigin;
        if (axis.sqrMagnitude < 0.0001f) {
            return false;
        }
        Vector3 axialDirection = axis.normalized;
        Vector3 terminalPosition = taxiPointPath[taxiPointPath.Count - 1].Position;

        // Walk back from the last point while the path stays within the runway's lateral band
        // (half the width in world units plus half a unit of slack).
        float outboardHalfWidthMeters = runwayDetails.widthFeet * 0.5f * 0.3048f * 0.1f + 0.5f;
        Vector3 farthestBacktrackPosition = terminalPosition;
        bool anyOnRunway = false;
        for (int i = taxiPointPath.Count - 1; i >= 0; i--) {
            Vector3 pointPosition = taxiPointPath[i].Position;
            // Projects the point onto the runway centreline; axialProgress is 0 at the start
            // position and 1 at the end position.
            float axialProgress = Vector3.Dot(pointPosition - axisOrigin, axis) / axis.sqrMagnitude;
            Vector3 axialPosition = axisOrigin + axialProgress * axis;
            if (Vector3.Distance(pointPosition, axialPosition) > outboardHalfWidthMeters) {
                break;
            }
            farthestBacktrackPosition = pointPosition;
            anyOnRunway = true;
        }

        if (!anyOnRunway) {
            return false;
        }

        // Dividing by 0.1 turns world units back into metres. A positive value means the on-runway
        // stretch began further along the runway than where it ends, so the path runs back toward
        // the start.
        float backtrackTravelMeters = Vector3.Dot(farthestBacktrackPosition - terminalPosition, axialDirection) / 0.1f;
        return backtrackTravelMeters > backtrackMinRunwayTravelMeters;
    }

    public List<string> taxiIcao = new List<string>();
    public List<RunwayHoldShort> runwayHoldShorts = new List<RunwayHoldShort>();
    public List<Pathing.TaxiPathCalculator.TaxiPointConnection> taxiConnectionPath = new List<Pathing.TaxiPathCalculator.TaxiPointConnection>();
    public List<Pathing.TaxiPoint> taxiPointPath = new List<Pathing.TaxiPoint>();
    public float pushbackBearing = -1.0f;
    public List<float> pathNodeGCosts = new List<float>();
    public float backtrackMinRunwayTravelMeters = 200f;
}
