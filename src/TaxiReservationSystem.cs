using System;
using System.Collections.Generic;
using System.Linq;
using Pathing;
using UnityEngine;

/// <summary>
/// Holds one taxi route per aircraft plus a single queue order; index 0 is the front, and an
/// aircraft only ever holds for aircraft earlier in orderedReservations.
/// </summary>
public class TaxiReservationSystem : MonoBehaviour
{

    public class TaxiReservation
    {
        public Aircraft aircraft;
        public List<TaxiPoint> taxiPath = new List<TaxiPoint>();

        public TaxiReservation(Aircraft aircraft, List<TaxiPoint> taxiPath)
        {
            this.aircraft = aircraft;
            this.taxiPath = taxiPath;
        }

    }

    [SerializeField] private AirportInstance airportInstance;
    [SerializeField] private CommonData commonData;

    /// <summary>
    /// Queue order, front first. Kept in step with taxiReservations by Register and Release, and
    /// reordered only by promotion and swaps.
    /// </summary>
    private List<Aircraft> orderedReservations = new List<Aircraft>();
    private Dictionary<Aircraft, TaxiReservation> taxiReservations = new Dictionary<Aircraft, TaxiReservation>();

    // Two-way locks keyed by unordered pair to prevent A->B and B->A swaps in the same frame/time window.
    // Key uses the pair ordered by instance ID.
    private readonly Dictionary<(Aircraft, Aircraft), float> swapLocks = new();

    // Lock lifetime in seconds
    private const float SwapLockTTLSeconds = 30f;

    // Beyond this distance to the aircraft ahead, the path checks are skipped
    private const float HoldPointLookaheadDistance = 30f;

    // Periodic prune of stale reservations (throttle to once per interval)
    private float nextStaleCleanup;
    private const float StaleCleanupInterval = 5f;

    private List<TaxiPoint> debugDrawnPoints = new();

    public bool HasReservation(Aircraft aircraft)
    {
        return taxiReservations.ContainsKey(aircraft);
    }

    public void RegisterNewReservation(Aircraft aircraft, List<TaxiPoint> taxiPath)
    {
        // A duplicate registration is ignored, so the original path and queue position are kept;
        // use UpdateReservationPath to change the route.
        if (taxiReservations.ContainsKey(aircraft)) {
            return;
        }

        TaxiReservation newReservation = new TaxiReservation(aircraft, taxiPath);

        taxiReservations.Add(aircraft, newReservation);

        // New reservations join at the back of the queue.
        orderedReservations.Add(aircraft);
    }
    
    public void ReleaseReservation(Aircraft aircraft)
    {
        if (!taxiReservations.ContainsKey(aircraft)) {
            return;
        }

        taxiReservations.Remove(aircraft);

        orderedReservations.Remove(aircraft);

        // Cleanup any lingering swap locks involving this aircraft so stale locks don't block future swaps
        TryClearLockSwapsForAircraft(aircraft);
    }

    private void Update()
    {
        if (Time.time < nextStaleCleanup)
            return;

        nextStaleCleanup = Time.time + StaleCleanupInterval;
        PurgeStaleReservations();
    }

    private void PurgeStaleReservations()
    {
        bool changed = false;

        // Remove destroyed Unity objects from ordered list
        for (int i = orderedReservations.Count - 1; i >= 0; i--)
        {
            // Unity's overloaded == reports destroyed objects as null, so this catches aircraft
            // destroyed without ReleaseReservation being called.
            if (orderedReservations[i] == null)
            {
                orderedReservations.RemoveAt(i);
                changed = true;
            }
        }

        // Remove destroyed refs from reservation dictionary (collect first; avoid modifying while enumerating)
        List<Aircraft> toRemoveFromDict = null;
        foreach (KeyValuePair<Aircraft, TaxiReservation> kv in taxiReservations)
        {
            // Destroyed keys still match by reference, so Remove(a) below finds them even though
            // they compare equal to null.
            if (kv.Key == null)
            {
                toRemoveFromDict ??= new List<Aircraft>();
                toRemoveFromDict.Add(kv.Key);
            }
        }
        if (toRemoveFromDict != null)
        {
            foreach (Aircraft a in toRemoveFromDict)
                taxiReservations.Remove(a);
        }

        // Clean swap locks: remove swaps where either aircraft is destroyed
        if (changed && swapLocks.Count > 0)
        {
            List<(Aircraft, Aircraft)> swapKeysToRemove = null;
            foreach (KeyValuePair<(Aircraft, Aircraft), float> kv in swapLocks)
            {
                if (kv.Key.Item1 == null || kv.Key.Item2 == null)
                {
                    swapKeysToRemove ??= new List<(Aircraft, Aircraft)>();
                    swapKeysToRemove.Add(kv.Key);
                }
            }
            if (swapKeysToRemove != null)
            {
                foreach (var key in swapKeysToRemove)
                    swapLocks.Remove(key);
            }
        }
    }

    public void UpdateReservationPath(Aircraft aircraft, List<TaxiPoint> updatedPath)
    {
        if (!taxiReservations.ContainsKey(aircraft))
        {
            return;
        }

        // Replaces the route only; the queue position is unchanged.
        taxiReservations[aircraft].taxiPath = updatedPath;
    }

    public List<TaxiPoint> ReturnReservationPath(
        Aircraft aircraft
    ) {
        if (aircraft == null) return null;
        if (!taxiReservations.TryGetValue(aircraft, out TaxiReservation r)) return null;
        // Returns the stored list itself, so callers that modify it change the reservation.
        return r.taxiPath;
    }

    /// <summary>
    /// Called after pushback: the committed aircraft stages at the holding point and will hold at
    /// CommittedAircraftExitPoint. Promote ahead any already-stopped aircraft whose remaining path
    /// still contains that holding zone, so the committed aircraft doesn't wait at the back behind them.
    /// </summary>
    public void PromoteAfterPushback(Aircraft aircraft)
    {
        if (!taxiReservations.TryGetValue(aircraft, out TaxiReservation myRes)) return;

        List<TaxiPoint> myPath = myRes.taxiPath;
        if (myPath == null || myPath.Count < 2) return;

        // Index 1 is taken as the point where the committed aircraft will hold; a path of fewer
        // than two points gives nothing to promote for.
        TaxiPoint committedExitPoint = myPath[1];
        if (committedExitPoint == null) return;

        int myIdx = orderedReservations.IndexOf(aircraft);
        if (myIdx <= 0) return;

        // Walks from just ahead of us toward the front and stops at the first aircraft whose path
        // still reaches that point, so we move ahead of that one only, not of everything in front.
        for (int i = myIdx - 1; i >= 0; i--)
        {
            Aircraft candidate = orderedReservations[i];
            if (candidate == null || !taxiReservations.TryGetValue(candidate, out TaxiReservation candidateRes)) continue;

            List<TaxiPoint> candidatePath = candidateRes.taxiPath;
            if (candidatePath == null || candidatePath.Count == 0) continue;

            if (!PathContains(candidatePath, committedExitPoint.InstanceId))
                continue;

            // Removing at myIdx first is safe because i < myIdx, so the insert index is
            // unaffected.
            orderedReservations.RemoveAt(myIdx);
            orderedReservations.Insert(i, aircraft);

            EventLogger.Log($"[Reservation] Post-pushback promote: {aircraft.FlightPlan.planCallsign} promoted ahead of {candidate.FlightPlan.planCallsign}", false);

            break;
        }
    }

    public Aircraft ReturnShortestOfTwoReservations(Aircraft a1, Aircraft a2)
    {
        if (!taxiReservations.ContainsKey(a1)) return null;
        if (!taxiReservations.ContainsKey(a2)) return null;

        float d1 = ReturnDistanceOfReservation(a1);
        float d2 = ReturnDistanceOfReservation(a2);

        // A tie returns null, the same as when either aircraft has no reservation, so callers
        // cannot tell the two cases apart.
        if (d1 == d2) return null;

        return (d1 < d2) ? a1 : a2;
    }

    /// <summary>
    /// Sums straight-line lengths between consecutive points. Example: points at (0,0,0), (3,0,4),
    /// (3,0,10) give 5 + 6 = 11.
    /// </summary>
    public float ReturnDistanceOfReservation(
        Aircraft aircraft
    ) {
        if (!taxiReservations.ContainsKey(aircraft)) return 0f;

        List<TaxiPoint> taxiPath = taxiReservations[aircraft].taxiPath;

        // An empty or single-point path has no length; an unregistered aircraft also gives 0.
        if (taxiPath.Count <= 1) return 0f;

        float runningTotalDistance = 0f;

        for (int i = 1; i < taxiPath.Count; i++) {
            TaxiPoint currentPoint = taxiPath[i];

            float distanceToNext = Vector3.Distance(taxiPath[i - 1].Position, currentPoint.Position);
            runningTotalDistance += distanceToNext;
        }

        return runningTotalDistance;
    }

    public void TryClearLockSwapsForAircraft(Aircraft aircraft) {
        if (aircraft == null) return;
        if (swapLocks.Count == 0) return;

        var keysToRemove = new List<(Aircraft, Aircraft)>();

        foreach (KeyValuePair<(Aircraft, Aircraft), float> kvp in swapLocks) {
            if (kvp.Key.Item1 == aircraft || kvp.Key.Item2 == aircraft) {
                keysToRemove.Add(kvp.Key);
            }
        }

        for(int i = 0; i < keysToRemove.Count; i++) {
            swapLocks.Remove(keysToRemove[i]);
        }
    }

    /// <summary>
    /// Returns the first point on our path that any aircraft ahead of us also uses, together with
    /// that aircraft. The front aircraft and unregistered aircraft get nulls.
    /// </summary>
    public (Aircraft next, Vector3 nextPoint, TaxiPoint pathPoint) ReturnNextHoldPoint(Aircraft aircraft) {
        if (!taxiReservations.ContainsKey(aircraft))
            return (null, Vector3.zero, null);

        int myIndex = orderedReservations.IndexOf(aircraft);
        if (myIndex <= 0)
            return (null, Vector3.zero, null);

        List<TaxiPoint> myPath = taxiReservations[aircraft].taxiPath;

        if (myPath == null || myPath.Count == 0)
            return (null, Vector3.zero, null);

        int bestIndex = int.MaxValue;
        Aircraft next = null;
        Vector3 nextPoint = Vector3.zero;
        TaxiPoint nextPathPoint = null;

        AircraftStateFlags myState = aircraft.AircraftStateFlags;

        for (int a = 0; a < myIndex; a++) {
            Aircraft otherAircraft = orderedReservations[a];
            if (otherAircraft == null || !taxiReservations.TryGetValue(otherAircraft, out TaxiReservation otherReservation))
                continue;

            // Two departures for the same runway, where the runway controller places us ahead of
            // the other, do not make us hold for it even though it is earlier in this queue.
            if (myState.isReadyForDeparture)
            {
                AircraftStateFlags otherState = otherAircraft.AircraftStateFlags;

                if (otherState.isReadyForDeparture &&
                    !string.IsNullOrEmpty(myState.assignedRunway) &&
                    myState.assignedRunway == otherState.assignedRunway &&
                    airportInstance.RunwayController.ReturnIsAircraftAheadInDepartureQueue(myState.assignedRunway, aircraft, otherAircraft))
                    continue;
            }

            List<TaxiPoint> otherPath = otherReservation.taxiPath;
            if (otherPath == null || otherPath.Count == 0)
                continue;

            int myPointIndex = -1;
            for (int p = 0; p < myPath.Count; p++) {
                TaxiPoint myPathPoint = myPath[p];
                myPointIndex++;

                // Early exit: a hold point at or before this index
                // has already been found for another aircraft.
                if (myPointIndex >= bestIndex) break;

                if (!PathContains(otherPath, myPathPoint.InstanceId))
                    continue;

                // With PathContains true this is never negative; the check is a guard only.
                int otherIndex = PathIndexOf(otherPath, myPathPoint.InstanceId);
                if (otherIndex < 0)
                    continue;

                next = otherAircraft;
                nextPoint = myPathPoint.Position;
                nextPathPoint = myPathPoint;
                bestIndex = myPointIndex;
                break; // first overlap for this pair is the closest overlap for this sequence
            }
        }

        return (next, nextPoint, nextPathPoint);
    }

    public bool FirstPointIsUniqueTo(Aircraft a1, Aircraft a2)
    {
        // An unregistered aircraft counts as having a unique first point.
        if (!taxiReservations.ContainsKey(a1)) return true;
        if (!taxiReservations.ContainsKey(a2)) return true;

        List<TaxiPoint> firstPath = taxiReservations[a1].taxiPath;
        List<TaxiPoint> secondPath = taxiReservations[a2].taxiPath;

        if (secondPath == null || secondPath.Count == 0) return true;

        // True when a2's starting point is not anywhere on a1's path.
        return !PathContains(firstPath, secondPath[0].InstanceId);
    }

    public bool IsTrueMergePoint(Aircraft myAircraft, Aircraft blockingAircraft, TaxiPoint sharedPoint) {
        if (sharedPoint == null) return false;

        if (!taxiReservations.TryGetValue(myAircraft, out var myReservation)) return false;
        if (!taxiReservations.TryGetValue(blockingAircraft, out var blockingReservation)) return false;

        List<TaxiPoint> myPath = myReservation.taxiPath;
        List<TaxiPoint> theirPath = blockingReservation.taxiPath;

        if (myPath == null || myPath.Count == 0) return false;
        if (theirPath == null || theirPath.Count == 0) return false;

        int myIndex = PathIndexOf(myPath, sharedPoint.InstanceId);
        int theirIndex = PathIndexOf(theirPath, sharedPoint.InstanceId);
        if (myIndex < 0 || theirIndex < 0) return false;

        // To be a true merge, both must have a previous point.
        // If one is at index 0, they arrived at this point from different origins (e.g., parking stand vs runway exit).
        if (myIndex == 0 || theirIndex == 0) return false;

        var myPrev = myPath[myIndex - 1];
        var theirPrev = theirPath[theirIndex - 1];

        if (myPrev == null || theirPrev == null) return false;

        // A merge means the two aircraft reach the shared point from different previous points;
        // the same previous point means one is following the other.
        return myPrev.InstanceId != theirPrev.InstanceId;
    }

    public bool TrySwapReservationWithTargetAircraft(Aircraft myAircraft, Aircraft targetAircraft) {
        // Preconditions for optimized swap
        if (!taxiReservations.ContainsKey(myAircraft)) return false;
        if (!taxiReservations.ContainsKey(targetAircraft)) return false;

        // An aircraft cleared for takeoff cannot be overtaken unless it also has a descent
        // instruction.
        if (targetAircraft.AircraftStateFlags.hasTakeoffClearance &&
            !targetAircraft.AircraftStateFlags.hasDescentInstruction)
            return false;

        // Runway departure order must not be swapped: if we are both ready at the same runway and target is ahead in queue, skip
        AircraftStateFlags myState = myAircraft.AircraftStateFlags;
        AircraftStateFlags targetState = targetAircraft.AircraftStateFlags;
        if (myState.isReadyForDeparture && targetState.isReadyForDeparture &&
            myState.assignedRunway == targetState.assignedRunway &&
            !string.IsNullOrEmpty(myState.assignedRunway) &&
            airportInstance.RunwayController.ReturnIsAircraftAheadInDepartureQueue(targetState.assignedRunway, targetAircraft, myAircraft))
            return false;

        // A recent swap between this pair, in either direction, blocks another for
        // SwapLockTTLSeconds so the two cannot keep trading places.
        if (IsLocked(targetAircraft, myAircraft)) return false;

        int myIndex = orderedReservations.IndexOf(myAircraft);
        if (myIndex <= 0) return false; // must not be first

        int targetIndex = orderedReservations.IndexOf(targetAircraft);
        if (targetIndex < 0) return false;
        if (targetIndex > myIndex) return false; // target must be ahead or equal index (can't be after itself)
        int positionDelta = myIndex - targetIndex;
        if (positionDelta <= 0) return false; // same person — nothing to jump over

        // Swap positions by calling the existing path-aware swap positionDelta times (target does not move; we move past it)
        for (int i = 0; i < positionDelta; i++)
        {
            if (!TrySwapReservationWithPrior(myAircraft))
                return false;
        }
        // Each single step in TrySwapReservationWithPrior also locks the pair it swapped; this
        // adds the lock against the original target.
        SetLock(targetAircraft, myAircraft);

        return true;
    }

    public bool TrySwapReservationWithPrior(Aircraft myAircraft) {

        if (!taxiReservations.ContainsKey(myAircraft)) return false;
        int myIndex = orderedReservations.IndexOf(myAircraft);
        if (myIndex <= 0) return false;

        List<TaxiPoint> myPath = taxiReservations[myAircraft].taxiPath;
        Aircraft blockingAircraft = orderedReservations[myIndex - 1];

        if (blockingAircraft == null) return false;
        if (!taxiReservations.TryGetValue(blockingAircraft, out TaxiReservation blockingReservation)) return false;
        List<TaxiPoint> blockingPath = blockingReservation.taxiPath;

        if (blockingAircraft.AircraftStateFlags.hasTakeoffClearance &&
            !blockingAircraft.AircraftStateFlags.hasDescentInstruction)
            return false;

        if (myPath == null || myPath.Count == 0 || blockingPath == null || blockingPath.Count == 0) return false;
        // 1. Sequence Check: Block if currently following
        float distanceBetween = Vector3.Distance(myAircraft.FrontWheelPosition, blockingAircraft.TailPosition);
        // Separation is 10% of our own length. Example: a 40 m aircraft that is closer than 8 m (2
        // × 4 m) to the tail ahead counts as following.
        float minSeparation = myAircraft.AircraftData.AircraftLengthMeters * 0.1f;
        if (distanceBetween < (minSeparation * 2)) {
            TaxiPoint blockingLastPoint = blockingPath[blockingPath.Count - 1];
            // When close behind and heading to the point where the one ahead finishes, we are in
            // line behind it and may not pass.
            if (blockingLastPoint != null && PathContains(myPath, blockingLastPoint.InstanceId))
                return false;
        }

        // 2. Collision Check: Intersection points ONLY
        // Intersections are points we both actually need to pass through.
        var intersectionSet = new HashSet<Guid>();
        foreach (var p in myPath)
        {
            if (p != null && PathContains(blockingPath, p.InstanceId))
                intersectionSet.Add(p.InstanceId);
        }
        // No shared points: the blocking aircraft is out of our way, so pass it.
        if (intersectionSet.Count == 0)
        {
            // This path also swaps without setting a swap lock and without the IsLocked check
            // below.
            orderedReservations[myIndex - 1] = myAircraft;
            orderedReservations[myIndex] = blockingAircraft;
            return true;
        }

        // --- EXPEDITE RULES ---
        TaxiPoint myFirstPoint = myPath[0];
        TaxiPoint theirFirstPoint = blockingPath[0];
        bool myFirstInZone = myFirstPoint != null && intersectionSet.Contains(myFirstPoint.InstanceId);
        bool theirFirstInZone = theirFirstPoint != null && intersectionSet.Contains(theirFirstPoint.InstanceId);
        bool myReadyForDeparture = myAircraft.AircraftStateFlags.isReadyForDeparture;
        bool theirReadyForDeparture = blockingAircraft.AircraftStateFlags.isReadyForDeparture;
        // True when we are ready for departure and the one ahead is not; despite the name, when
        // true it skips Rules B and C and the directional check.
        bool myIsArriving = myReadyForDeparture && !theirReadyForDeparture;

        // Rule A: the aircraft ahead is beyond the lookahead distance — skip the path checks
        bool lookaheadMiss = distanceBetween > HoldPointLookaheadDistance;

        // Rule B: they are still well short of the shared zone compared to us — we get there first, so swap
        bool shareOnePointThenDivergeFirstToExit = false;
        if (!myIsArriving && !lookaheadMiss && !theirFirstInZone)
        {
            int myFirstZoneIdx = FirstIndexInZone(myPath, intersectionSet);
            int theirFirstZoneIdx = FirstIndexInZone(blockingPath, intersectionSet);
            // theirFirstZoneIdx > 0 also excludes the case where they start inside the zone.
            if (theirFirstZoneIdx > 0 && myFirstZoneIdx >= 0)
            {
                float myDistBeyond = SumPathDistance(myPath, 0, myFirstZoneIdx);
                float theirDistBeyond = SumPathDistance(blockingPath, 0, theirFirstZoneIdx);
                // Margin is 20% of our length. Example: a 40 m aircraft 50 m from the zone swaps
                // past one 59 m away (50 + 8 < 59) but not one 57 m away.
                float threshold = myAircraft.AircraftData.AircraftLengthMeters * 0.1f * 2f;
                if (theirDistBeyond > myDistBeyond + threshold)
                    shareOnePointThenDivergeFirstToExit = true;
            }
        }

        // Rule C: arrival — our path starts on the runway and theirs does not, expedite
        bool arrivingFromRunway = false;
        if (!myIsArriving && !lookaheadMiss && !shareOnePointThenDivergeFirstToExit)
        {
            bool myFirstOnRunway = myFirstPoint != null && myFirstPoint.IsPointWithinRunway;
            bool theirFirstOnRunway = theirFirstPoint != null && theirFirstPoint.IsPointWithinRunway;
            if (myFirstOnRunway && !theirFirstOnRunway)
                arrivingFromRunway = true;
        }

        // 3. DIRECTIONAL & HANDOFF CHECK
        if (!myIsArriving && !lookaheadMiss && !shareOnePointThenDivergeFirstToExit && !arrivingFromRunway) {
            if (myFirstInZone && theirFirstInZone) {
                // Both start in the zone: we must clear it in fewer hops than them.
                if (HopsToExitZone(myPath, intersectionSet) >= HopsToExitZone(blockingPath, intersectionSet)) return false;
            } else {
                // Deny if either of us already starts in the zone
                if (theirFirstInZone) return false;
                if (myFirstInZone) return false;
            }
        }

        // Keep counter-side lock rule (paired plane)
        if (IsLocked(blockingAircraft, myAircraft)) return false;

        // EXECUTE: Swap
        orderedReservations[myIndex - 1] = myAircraft;
        orderedReservations[myIndex] = blockingAircraft;
        SetLock(blockingAircraft, myAircraft);

        EventLogger.Log($"[Reservation] A{myAircraft.AircraftData.TrafficExternalId} swapped with A{blockingAircraft.AircraftData.TrafficExternalId}!", false);
        return true;
    }

    /// <summary>
    /// Orders by Unity instance ID so (a, b) and (b, a) give the same key, making each lock
    /// two-way.
    /// </summary>
    private static (Aircraft, Aircraft) MakePairKey(Aircraft a, Aircraft b)
    {
        return a.GetInstanceID() <= b.GetInstanceID() ? (a, b) : (b, a);
    }

    private bool IsLocked(Aircraft from, Aircraft to)
    {
        if (from == null || to == null) return false;

        var key = MakePairKey(from, to);

        if (!swapLocks.TryGetValue(key, out float expiry))
            return false;

        // Expired locks are removed lazily when checked.
        if (Time.time >= expiry)
        {
            swapLocks.Remove(key); // clean up expired lock
            return false;
        }

        return true;
    }

    private void SetLock(Aircraft from, Aircraft to)
    {
        if (from == null || to == null) return;

        var key = MakePairKey(from, to);
        // Setting again extends an existing lock for a further SwapLockTTLSeconds from now.
        swapLocks[key] = Time.time + SwapLockTTLSeconds;
    }

    private static bool PathContains(List<TaxiPoint> path, Guid id) {
        if (path == null) return false;
        int n = path.Count;
        for (int i = 0; i < n; i++) {
            TaxiPoint p = path[i];
            if (p != null && p.InstanceId.Equals(id)) return true;
        }
        return false;
    }

    private static int PathIndexOf(List<TaxiPoint> path, Guid id) {
        if (path == null) return -1;
        for (int i = 0, n = path.Count; i < n; i++) {
            TaxiPoint p = path[i];
            if (p != null && p.InstanceId.Equals(id)) return i;
        }
        return -1;
    }

    /// <summary>First index in path that is inside the given zone (HashSet of TaxiPoint instance IDs).</summary>
    private static int FirstIndexInZone(List<TaxiPoint> path, HashSet<Guid> zone) {
        if (path == null || zone == null) return -1;
        for (int i = 0, n = path.Count; i < n; i++) {
            TaxiPoint p = path[i];
            if (p != null && zone.Contains(p.InstanceId)) return i;
        }
        return -1;
    }

    /// <summary>Sum of segment distances from path[fromIndex] to path[toIndex] (exclusive of toIndex). fromIndex must be &lt; toIndex.</summary>
    private static float SumPathDistance(List<TaxiPoint> path, int fromIndex, int toIndex) {
        if (path == null || fromIndex < 0 || toIndex <= fromIndex) return 0f;
        float sum = 0f;
        // Clamped so a toIndex past the end sums to the last point; a null point stops the sum
        // early.
        int last = Mathf.Min(toIndex, path.Count - 1);
        for (int j = fromIndex; j < last; j++) {
            TaxiPoint a = path[j];
            TaxiPoint b = path[j + 1];
            if (a == null || b == null) break;
            sum += Vector3.Distance(a.Position, b.Position);
        }
        return sum;
    }

    /// <summary>Hops from first zone entry until exit; returns int.MaxValue if path never enters zone.</summary>
    private static int HopsToExitZone(List<TaxiPoint> path, HashSet<Guid> zone)
    {
        // int.MaxValue means the path never leaves the zone or never enters it; two such paths
        // compare equal, so the caller refuses the swap.
        if (path == null || path.Count == 0 || zone == null || zone.Count == 0)
            return int.MaxValue;

        int firstIdx = -1;
        for (int i = 0; i < path.Count; i++)
        {
            TaxiPoint p = path[i];
            if (p != null && zone.Contains(p.InstanceId))
            {
                firstIdx = i;
                break;
            }
        }
        if (firstIdx < 0) return int.MaxValue;

        int hops = 0;
        for (int i = firstIdx; i < path.Count; i++)
        {
            TaxiPoint p = path[i];
            // A null point ends the count, giving the same result as never leaving the zone.
            if (p == null) break;
            if (!zone.Contains(p.InstanceId))
                return hops;
            hops++;
        }
        return int.MaxValue;
    }

    private void PrintReservationOrder()
    {
        int i = 0;
        foreach (Aircraft key in orderedReservations)
        {
            EventLogger.Log($"[Reservation] Reservation #{i}: A{key.AircraftData.TrafficExternalId}", false);
            i++;
        }
    }
}
