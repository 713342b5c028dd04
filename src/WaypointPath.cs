/*
 * Keeps an aircraft's place on an ordered list of waypoints and derives track distances, altitude
 * profiles and a top-of-descent point from that list. The state is the list plus WaypointIndex,
 * the start of the segment being flown, and CurrentSegmentProgress along that segment;
 * ProgressPath is called repeatedly with the aircraft's position and moves the index forward,
 * while most query methods read from WaypointIndex onward. The populate and add methods replace or
 * grow the list and by default run PruneDuplicateWaypoints, which can drop or reorder entries
 * under the current index. The climb and descent calculators write plannedAlt back into the list
 * entries, and CalculateTodOnPath reads those planned altitudes to place the descent point.
 */
using System.Collections.Generic;
using System.Linq; 
using UnityEngine;
using ATC;

[System.Serializable]
public class WaypointPath
{
	/// <summary>
	/// Index of the waypoint that starts the segment being flown; only this class's methods move it
	/// (ProgressPath, AdvanceIndex, the SetIndex, Restore and Snap methods, PopulatePath and
	/// ClearPath).
	/// </summary>
	[field: SerializeField]
	public int WaypointIndex { get; private set; }
	/// <summary>
	/// Fraction of the current segment covered, as measured by ProgressPath from the sample
	/// position; PopulatePath resets it to 0.
	/// </summary>
	[field: SerializeField]
	public float CurrentSegmentProgress { get; private set; }
	/// <summary>
	/// Miles from the aircraft's projection on the segment to the segment's end waypoint; -1 means
	/// not measured, which PopulatePath sets and ProgressPath sets whenever the aircraft is not yet
	/// past the segment start.
	/// </summary>
	[field: SerializeField]
	public float DistanceToSegmentEndMiles { get; private set; }
	/// <summary>
	/// Unlike PathHasStarted this does not require a non-empty list, so an empty list with leftover
	/// progress still reads as started.
	/// </summary>
	public bool PathStarted => WaypointIndex > 0 || CurrentSegmentProgress > 0;
	/// <summary>
	/// Worked example: at index 0 with progress 0, Last is invalid, Current is Waypoints[0] and
	/// Next is Waypoints[1]; at index 2 with progress 0.3, Last is Waypoints[2], Current is
	/// Waypoints[3] and Next is Waypoints[4].
	/// </summary>
	public Waypoint LastWaypoint
	{
		get 
		{ 
			if (!PathStarted)
				return Waypoint.invalidWaypoint;
			return ReturnWaypointAtIndex(WaypointIndex); 
		}
	}
	public Waypoint CurrentWaypoint
	{
		get 
		{
			if (!PathStarted)
				return ReturnWaypointAtIndex(WaypointIndex);

			// After the start, the waypoint at the index is behind the aircraft, so the one being
			// flown toward is the next entry.
			return ReturnNextWaypointFromIndex(WaypointIndex); 
		}
	}
	public Waypoint NextWaypoint
	{
		get 
		{ 
			if (!PathStarted)
				return ReturnNextWaypointFromIndex(WaypointIndex);

			// Two entries past the index once started, because the current target is already one
			// past it.
			return ReturnNextWaypointFromIndex(WaypointIndex+1); 
		}
	}
	[field: Space]
	[field: SerializeField]
    public List<Waypoint> Waypoints { get; private set; } = new List<Waypoint>();

    /// <summary>
    /// Compared both against WorldCoord distances in miles (pruning, ProgressPath's corner cut) and
    /// against Vector3 distances between world positions (short-segment skip, IsAtLastWaypoint).
    /// </summary>
    public const float cornerCutMiles = 1.00f;
    private const float todRecalcCycleDuration = 2f;
    /// <summary>
    /// -1 marks the timer as not seeded; the first ProgressPath call stores Time.time so the first
    /// top-of-descent recalculation happens one full cycle later.
    /// </summary>
    private float todRecalcTimer = -1f;
    private const float positionThresholdSqr = 1.0f * 1.0f;
    private const float altitudeThreshold = 1f;

    public bool HasWaypoints => Waypoints.Count > 0;
    public bool HasAtLeastTwoWaypoints => Waypoints.Count > 1;
    public bool HasSegmentStarted => CurrentSegmentProgress > 0;
    /// <summary>
    /// Same test as PathStarted with a non-empty list required; for example an empty list with
    /// progress 0.5 gives PathStarted true but this false.
    /// </summary>
    public bool PathHasStarted => 
	    HasWaypoints && WaypointIndex == 0 && CurrentSegmentProgress > 0 ||
	    HasWaypoints && WaypointIndex > 0;
	/// <summary>
	/// An empty list counts as complete. ProgressPath alone never moves the index past Count-2, so
	/// the index reaches the final entry only through AdvanceIndex, a SetIndex call or
	/// RestoreWaypointIndex.
	/// </summary>
	public bool PathComplete => 
	    !HasWaypoints || 
	    HasWaypoints && WaypointIndex >= Waypoints.Count - 1 && CurrentSegmentProgress >= 1.0f;
    /// <summary>
    /// True when the entry after the current one is the final entry or beyond; with 5 waypoints,
    /// index 3 gives 4 &lt; 4 false so this is true, while index 2 gives 3 &lt; 4 so this is false.
    /// </summary>
    public bool PathNextComplete =>
	    !HasWaypoints ||
	    HasWaypoints && !(WaypointIndex + 1 < Waypoints.Count - 1);
    /// <summary>
    /// True only when WaypointIndex itself sits on the final entry.
    /// </summary>
    public bool NextWpIsLast => HasWaypoints && WaypointIndex == Waypoints.Count - 1;
    /// <summary>
    /// The invalid check makes this false before the path has started, since LastWaypoint is
    /// invalid then.
    /// </summary>
    public bool LastIsTermimus => !LastWaypoint.Equals(Waypoint.invalidWaypoint) && LastWaypoint.isTerminus;
    
    private Vector3 lastSamplePos = Vector3.positiveInfinity;

    public WaypointPath()
    {
    }

    /// <summary>
    /// An empty list is ignored by PopulatePath, leaving the default empty list; pruning runs by
    /// default.
    /// </summary>
    public WaypointPath(List<Waypoint> waypoints)
    {
        PopulatePath(waypoints);
    }
    public WaypointPath(List<Waypoint> waypoints, bool pruneDuplicates)
    {
    	PopulatePath(waypoints, pruneDuplicates);
    }
    
    /// <summary>
    /// Finds the segment whose closest point lies nearest samplePos and returns that segment's end
    /// waypoint; with fewer than two waypoints the loop never runs and the invalid waypoint is
    /// returned.
    /// </summary>
    public static Waypoint ReturnCurrentWaypointFromPath(List<Waypoint> waypoints, Vector3 samplePos)
    {
	    Waypoint output = Waypoint.invalidWaypoint;
	    
	    float leastDistance = float.MaxValue;
	    for (int i = 0; i < waypoints.Count - 1; i++)
	    {
	    	Waypoint lastWp = waypoints[i];
		    Waypoint nextWp = waypoints[i+1];
		    
		    Vector3 b = nextWp.worldPos.Position;
		    Vector3 a = lastWp.worldPos.Position;
		    
			Vector3 p = samplePos;
			
			// The end point is passed first here, in the same order ProgressPath's jump scan uses.
			Vector3 closestPoint = TransformUtilities.ReturnPositionAlongPath(b, a, p);
		
			float d = Vector3.Distance(p, closestPoint);
			// Only strictly greater distances are skipped, so on a tie the later segment wins.
			if (d > leastDistance) 
				continue;
				
			leastDistance = d;
			output = nextWp;
	    }
	    
	    return output;
	    
    }

	/// <summary>
	/// Runs two passes: the first drops later entries that repeat a name, the second removes
	/// waypoints lying within cornerCutMiles of another. It replaces the list object, so callers
	/// holding the old list no longer see the path's contents.
	/// </summary>
	public void PruneDuplicateWaypoints()
	{
		List<Waypoint> dedupedWaypoints = new List<Waypoint>(Waypoints.Count);
		
		// Prune exact duplicates
		foreach (Waypoint curWp in Waypoints)
		{
			string curWpName = curWp.nameId;
			// Entries without a name are dropped from the path entirely, not just exempted from
			// the name check.
			if (string.IsNullOrEmpty(curWpName))
				continue;

			// Skip duplicity check for special waypoints that share names (Vectors, Runways)
			bool allowMultiples = curWpName.Contains("Vector") || curWpName.Contains("Runway");
			
			int existingIndex = -1;
			if (!allowMultiples)
			{
				// Linear search of the kept entries, so this pass grows with the square of the
				// list length.
				for (int i = 0; i < dedupedWaypoints.Count; i++)
				{
					if (dedupedWaypoints[i].nameId == curWpName)
					{
						existingIndex = i;
						break;
					}
				}
			}

			// The later duplicate is always dropped and the first occurrence keeps its position;
			// at most its plannedAlt carries over.
			if (existingIndex != -1)
			{
				// Merge logic: Keep Planned Alt if existing is empty and new is valid
				if (!curWp.isGoAround && dedupedWaypoints[existingIndex].plannedAlt <= 0)
				{
					Waypoint exWp = dedupedWaypoints[existingIndex];
					exWp.plannedAlt = curWp.plannedAlt;
					// Assigned back into the list so the merged altitude is stored in the kept
					// entry.
					dedupedWaypoints[existingIndex] = exWp;
				}
				continue;
			}

			dedupedWaypoints.Add(curWp);
		}
		Waypoints = dedupedWaypoints;
		
		// Prune waponts that are within a reasonable distance of each other
		HashSet<Waypoint> removeWps = new HashSet<Waypoint>();
		
		// Every ordered pair is visited in both directions. When both waypoints are in the flight
		// plan, only the one visited first as curWp is removed. When neither is in the flight plan,
		// neither is removed.
		foreach (Waypoint curWp in Waypoints)
		{
			// Compares every waypoint with every other; go-around, final and SID waypoints are
			// never removed by proximity.
			foreach (Waypoint next in Waypoints)
			{
				if (curWp.isGoAround || next.isGoAround)
					continue;
					
				if (curWp.isFinal || next.isFinal)
					continue;
					
				if (curWp.isSid || next.isSid)
					continue;
					
				if (curWp.Equals(next))
					continue;

				// Example: a flight-plan waypoint and a non-flight-plan waypoint 0.6 miles apart
				// lose the non-flight-plan one; two non-flight-plan waypoints 0.6 miles apart are
				// both kept.
				if (TransformUtilities.WorldCoordDistanceMilesFloat(curWp.worldPos.worldCoord, next.worldPos.worldCoord) > cornerCutMiles)
					continue;

				// Preference: If one is from Flight Plan and other is not, remove the non-Flight Plan one (they are nested and ordered by the computer).
				if (curWp.isInFlightPlan && next.isInFlightPlan)
				{
					if (!removeWps.Contains(next))
						removeWps.Add(curWp);
				}
				else if (curWp.isInFlightPlan && !next.isInFlightPlan)
					removeWps.Add(next);
				else if (!curWp.isInFlightPlan && next.isInFlightPlan)
					removeWps.Add(curWp);
			}
		}
		
		foreach(Waypoint curWp in removeWps)
			Waypoints.Remove(curWp);
			
	}
	
	/// <summary>
	/// Caps at the final entry; on an empty list Count-1 is -1, so nothing changes. Segment
	/// progress is left as it was.
	/// </summary>
	public void AdvanceIndex()
	{
		if (WaypointIndex >= Waypoints.Count-1)
			return;
			
		WaypointIndex++;
	}

    /// <summary>
    /// An empty list leaves the old path, index and progress untouched. Otherwise the caller's list
    /// instance becomes the path's list, until pruning swaps in a new one.
    /// </summary>
    public void PopulatePath(List<Waypoint> waypoints, bool pruneDuplicates = true)
    {
    	if (waypoints.Count == 0)
    		return;
    	
    	WaypointIndex = 0;
    	Waypoints = waypoints;
    	CurrentSegmentProgress = 0f;
    	// -1 flags that no segment-end distance has been measured yet.
    	DistanceToSegmentEndMiles = -1f;
    	
    	if (pruneDuplicates)
    		PruneDuplicateWaypoints();
    }
    
    /// <summary>
    /// Resets the index and empties the list, which is the caller's list when PopulatePath stored
    /// it without pruning; progress and distance keep their old values.
    /// </summary>
    public void ClearPath()
    {
    	WaypointIndex = 0;
    	Waypoints.Clear();
    }

    /// <summary>
    /// Restores WaypointIndex using the saved waypoint's GUID to survive list reordering.
    /// Falls back to clamping the raw index if the waypoint no longer exists in the list.
    /// </summary>
    public void RestoreWaypointIndex(System.Guid savedWpId, int savedIndex)
    {
        for (int i = 0; i < Waypoints.Count; i++)
        {
            if (Waypoints[i].instanceId == savedWpId)
            {
                WaypointIndex = i;
                return;
            }
        }
        // Example: the id is not found, savedIndex is 7 and the list has 5 entries, giving 4; an
        // empty list gives Max(0, -1) = 0 and so index 0.
        WaypointIndex = Mathf.Clamp(savedIndex, 0, Mathf.Max(0, Waypoints.Count - 1));
    }

    /// <summary>
    /// Scans all waypoint segments and sets WaypointIndex to the segment whose
    /// actual 3D path is closest to samplePos. Used when loading a game to prevent
    /// the pathmarker snapping to index 0 when saved waypoint IDs are missing/reconstructed.
    /// </summary>
    public void SnapIndexToPosition(Vector3 samplePos)
    {
        // With fewer than two waypoints there is no segment, so the index is left alone.
        if (Waypoints.Count < 2)
            return;
        int bestIndex = -1;
        float bestDist = float.MaxValue;
        for (int i = 0; i < Waypoints.Count - 1; i++)
        {
            Waypoint wp0 = Waypoints[i];
            Vector3 b = Waypoints[i + 1].worldPos.Position;
            Vector3 a = wp0.worldPos.Position;
            Vector3 closestPoint = TransformUtilities.ReturnPositionAlongPath(b, a, samplePos);
            float d = Vector3.Distance(samplePos, closestPoint);
            // Strictly greater distances are skipped, so ties pick the later segment, matching the
            // static nearest-segment search.
            if (d > bestDist) continue;
            bestDist = d;
            bestIndex = i;
        }
        if (bestIndex != -1)
            WaypointIndex = bestIndex;
    }

    public void AddWaypointsToPath(List<Waypoint> waypoints, bool pruneDuplicates = true)
    {
    	if (waypoints.Count == 0)
    		return;
    	
    	// The index is not adjusted, and pruning afterwards can remove entries before it, so it
    	// may then point at a different waypoint.
    	Waypoints.AddRange(waypoints);
    	if (pruneDuplicates)
    		PruneDuplicateWaypoints();
    }
    public void AddWaypointToPath(Waypoint waypoint, bool pruneDuplicates = true)
    {
    	Waypoints.Add(waypoint);
    	if (pruneDuplicates)
    		PruneDuplicateWaypoints();
    }
    
    public void AddWaypointsToPathFront(List<Waypoint> waypoints, bool pruneDuplicates = true)
    {
    	if (waypoints.Count == 0)
    		return;
    	
    	// Inserting at the front shifts every existing entry while WaypointIndex stays numerically
    	// the same, so it now refers to an earlier part of the path.
    	Waypoints.InsertRange(0, waypoints);
    	if (pruneDuplicates)
    		PruneDuplicateWaypoints();
    }
    
    public void AddWaypointsToPathCollate(List<Waypoint> waypoints, ref WaypointPath path, bool pruneDuplicates = true)
    {
    	// Ensures that if a collated path has a start vector, it is added to the final path
    	
    	if (waypoints.Count == 0)
    		return;
    	
    	// Marks the last waypoint of the given path as a terminus when the first new waypoint is
    	// more than 5 world units away from it, and clears the flag otherwise; for example a gap
    	// of 8 sets it and a gap of 3 clears it.
    	if (path.Waypoints.Count > 0)
    	{
    		// Transition from previous path to new path
		    Waypoint transitionTo = waypoints[0];
    		Waypoint transitionFrom = path.Waypoints[path.Waypoints.Count - 1];
    		
    		if (Vector3.Distance(transitionTo.worldPos.Position, transitionFrom.worldPos.Position) > 5f)
    			transitionFrom.isTerminus = true;
    		else
    			transitionFrom.isTerminus = false;
    			
    		// Written back into the given path's list so the flag change is kept in that list.
    		path.Waypoints[path.Waypoints.Count - 1] = transitionFrom;
    	}
    	
    	// The new waypoints are appended to this path's list, not to the given path.
    	Waypoints.AddRange(waypoints);
    	if (pruneDuplicates)
    		PruneDuplicateWaypoints();
    }

	/// <summary>
	/// Runs in a fixed order: periodic top-of-descent refresh, a jump to the nearest later segment,
	/// a quick skip over very short segments, progress measurement, then two advance rules (near
	/// the segment end, or an early turn toward the following leg). Every advance is capped at
	/// Count-2, so the index never lands on the final waypoint from here.
	/// </summary>
	public void ProgressPath(Aircraft targetAircraft, Vector3 samplePos, float sampleAlt, PlayerData playerData)
	{
		// Setting Top-of-Descent
        if (todRecalcTimer == -1)
            todRecalcTimer = Time.time;
			
		// Every todRecalcCycleDuration seconds the aircraft's complete flight-plan path is rebuilt
		// and a fresh top-of-descent computed from the current altitude rounded to an integer.
		if (Time.time - todRecalcTimer > todRecalcCycleDuration)
		{
			todRecalcTimer = Time.time;
			WaypointPath completePath = targetAircraft.FlightPlan.ReturnCompletePath(false, false, true);
			targetAircraft.SetTopOfDescent(completePath.CalculateTodOnPath(Mathf.RoundToInt(sampleAlt), targetAircraft, playerData));
		}

		// While a vector instruction is active inside its segment and isClearedIf is false, the
		// jump scan and every advance are skipped; only progress and distance are measured.
		bool currentVectorSegment = 
			targetAircraft.AircraftStateFlags.currentVectorInstruction != null && 
			targetAircraft.AircraftStateFlags.currentVectorInstruction.IsInVectorSegment &&
			!targetAircraft.AircraftStateFlags.isClearedIf;
		
			
		AircraftStateFlags flags = targetAircraft.AircraftStateFlags;
		// During a go-around the index may only jump after the go-around has passed the airport
		// and the path has started.
		bool pathJumpAllowed = 
			!flags.isGoingAround || 
			flags.isGoingAround && flags.hasGoAroundPassedAirport && PathHasStarted;
			
		if (!targetAircraft.AircraftData.IsOnGround && pathJumpAllowed && !currentVectorSegment)
		{
			// Non-player aircraft jump only once their path has started; the player aircraft may
			// jump from the first call.
			if (
				(!targetAircraft.IsPlayer && PathHasStarted) || 
				 targetAircraft.IsPlayer)
			{
				int bestIndex = -1;
				float leastDistance = float.MaxValue;
				
				// Scans forward from the current index only, so the jump can never move the index
				// backward.
				for (int i = WaypointIndex; i < Waypoints.Count; i++)
				{
					Waypoint wp0 = ReturnWaypointAtIndex(i);
					Waypoint wp1 = ReturnNextWaypointFromIndex(i);
					if (wp0.Equals(Waypoint.invalidWaypoint))
						continue;
						
					// Stops at the last segment; for a player aircraft that has not called
					// established, it also stops before a segment ending past the IF or IAF, or
					// outside the flight plan and not a departure vector.
					if (wp1.Equals(Waypoint.invalidWaypoint) || 
						(targetAircraft.IsPlayer && !targetAircraft.AircraftStateFlags.calledEstablished && (wp1.isPastIfOrIaf || (!wp1.isInFlightPlan && !wp1.isDepartureVector))))
						break;

				    Vector3 b = wp1.worldPos.Position;
				    Vector3 a = wp0.worldPos.Position;
					// Distance uses the aircraft's own position, not samplePos.
					Vector3 p = targetAircraft.WorldPosition.Position;
					
					Vector3 closestPoint = TransformUtilities.ReturnPositionAlongPath(b, a, p);
				
					float d = Vector3.Distance(p, closestPoint);
					// Ties again go to the later segment because only strictly greater distances
					// are skipped.
					if (d > leastDistance) 
						continue;
						
					leastDistance = d;
					bestIndex = i;
				}
				
				if (bestIndex != -1)
					WaypointIndex = bestIndex;
			}
		}

	    Waypoint curWaypoint = ReturnWaypointAtIndex(WaypointIndex);
	    Waypoint nextWaypoint = ReturnNextWaypointFromIndex(WaypointIndex);
	    
	    // No segment remains once the index is on the final waypoint, so nothing more is measured.
	    if (nextWaypoint.Equals(Waypoint.invalidWaypoint))
		    return;

		// Segments shorter than cornerCutMiles are stepped over at once, before progress or
		// distance is measured, which leaves those values from the previous call.
		if (Vector3.Distance(curWaypoint.worldPos.Position, nextWaypoint.worldPos.Position) < cornerCutMiles)
	    {
		    // Example: with 6 waypoints, index 2 advances to 3, but index 4 gives Min(5, 4) = 4,
		    // so the index stays and nothing is logged.
		    int indexMax = Mathf.Min(WaypointIndex + 1, Waypoints.Count - 2);
		    if (indexMax != WaypointIndex)
		    {
			    if (targetAircraft.IsPlayer)
					EventLogger.Log("[WaypointPath] Progress Path", playerData);
				WaypointIndex = indexMax;
			}
		    return;
	    }
	    

	    Vector3 startPos = curWaypoint.worldPos.Position;
	    Vector3 endPos = nextWaypoint.worldPos.Position;
	    
	    // Progress comes from samplePos, while the segment-end distance below projects the
	    // aircraft's own position.
	    float currentSegmentProgress = TransformUtilities.ReturnPercentAlongPath(startPos, endPos, samplePos);
	    CurrentSegmentProgress = currentSegmentProgress;
	    DistanceToSegmentEndMiles = -1f;

	    // At or before the segment start the distance stays -1 and no advance rule is tried.
	    if (currentSegmentProgress <= 0f)
		    return;
	    
	    // The aircraft is projected onto the segment, converted to a world coordinate and measured
	    // in miles to the end waypoint.
	    WorldCoordinate projectedWc = TransformUtilities.InverseTransformCoord(TransformUtilities.ReturnPositionAlongPath(startPos, endPos, targetAircraft.WorldPosition.Position), playerData);
	    float projectedDistance =  
		    TransformUtilities.WorldCoordDistanceMilesFloat(nextWaypoint.worldPos.worldCoord, projectedWc);
	    
	    DistanceToSegmentEndMiles = projectedDistance;

	    // Vector segments keep their progress readout but never advance the index here.
	    if (currentVectorSegment)
	    	return;

	    // Advances within cornerCutMiles of the end or past 98%; on a 20-mile segment, progress
	    // 0.95 already leaves about 1 mile, so the distance rule fires first.
	    if (projectedDistance <= cornerCutMiles || currentSegmentProgress > 0.98f)
	    {
		    int indexMax = Mathf.Min(WaypointIndex + 1, Waypoints.Count - 2);
		    if (indexMax != WaypointIndex)
		    {
			    if (targetAircraft.IsPlayer)
					EventLogger.Log("[WaypointPath] Progress Path", playerData);
				WaypointIndex = indexMax;
			}
		    return;
	    }

	    // Verify next waypoint if not current has not been passed to prevent pathing back on route
	    Waypoint checkWp = PathStarted ? ReturnNextWaypointFromIndex(WaypointIndex + 1) : curWaypoint;
	    // The remaining checks decide an early turn onto the following leg; it is refused toward
	    // departure vectors, runways, flight-plan waypoints other than an IF, an IF or
	    // localizer-aligned next waypoint, and for the player a STAR waypoint followed by a
	    // non-flight-plan one.
	    if (checkWp.Equals(Waypoint.invalidWaypoint) || checkWp.isDepartureVector || checkWp.isRunway)
		    return;
	    if (checkWp.isInFlightPlan && !checkWp.isIF)
		    return;
	    
	    if (nextWaypoint.isIF)
		    return;

	    if (nextWaypoint.isAlignedToLocalizer)
		    return;
	    
		if (targetAircraft.IsPlayer && nextWaypoint.isStar && !checkWp.isInFlightPlan)
			return;
	    
	    Vector3 startPosCheck = nextWaypoint.worldPos.Position;
	    Vector3 endPosCheck = checkWp.worldPos.Position;
	    
		// Early turns are considered only within 5 miles of the next waypoint.
		if (TransformUtilities.WorldCoordDistanceMilesFloat(nextWaypoint.worldPos.worldCoord, targetAircraft.WorldPosition.worldCoord) >= 5.0f)
			return;

	    // A point ahead of the aircraft, from ProjectAircraftPositionBySpeed with 10f, is tested
	    // against the following leg.
	    Vector3 inFrontPoint = PositionUtilities.ProjectAircraftPositionBySpeed(targetAircraft, 10f);
	    
	    Vector3 closestIntersectionPoint = 
		    TransformUtilities.ReturnIntersectionAlongPlane(startPosCheck, endPosCheck, inFrontPoint);
	    
	    // A NaN result means no intersection point was found, so no early turn is made.
	    if (closestIntersectionPoint.HasNaN())
		    return;
		    
	    // The projected point must lie within 2000 of the intersection when the check waypoint is
	    // final, 1500 otherwise, as DistanceWithinMeters measures it.
	    bool allowableAngle = PositionUtilities.DistanceWithinMeters(checkWp.isFinal ? 2000 : 1500, inFrontPoint, closestIntersectionPoint);
	    
	    bool checkValidCondition = 
		    (currentSegmentProgress > 0f && currentSegmentProgress < 1f) || 
		    checkWp.isIF;
		    
	    // Early turns also need the path to have started, so the first segment is never cut short
	    // by this rule.
	    if (PathStarted && checkValidCondition && allowableAngle)
	    {
		    int indexMax = Mathf.Min(WaypointIndex + 1, Waypoints.Count - 2);
		    if (indexMax != WaypointIndex)
		    {
			    if (targetAircraft.IsPlayer)
   					EventLogger.Log("[WaypointPath] Progress Path", playerData);
				WaypointIndex = indexMax;
			}
		    return;
	    }
	}
	
	public bool IsAtLastWaypoint(Vector3 samplePos)
	{
		// Before the path starts there is no waypoint behind the aircraft, so this reports false.
		if (LastWaypoint.Equals(Waypoint.invalidWaypoint))
			return false;
    	// Measures to LastWaypoint, the start of the current segment, using a Vector3 distance
    	// against cornerCutMiles.
    	return Vector3.Distance(LastWaypoint.worldPos.Position, samplePos) < cornerCutMiles;
    }
    
    /// <summary>
    /// Scans from the current index for the first waypoint carrying an altitude restriction with a
    /// positive planned altitude, skipping SIDs unless excludeSID is false. Example with lowerOnly
    /// and sampleAlt 10000: a 12000 restriction is skipped and a later 7000 one is returned,
    /// provided ReturnWithinAltitude does not match it. With no match it falls back to
    /// ReturnNextWaypointWithPlannedAlt, which ignores restrictions and lowerOnly.
    /// </summary>
    public Waypoint ReturnNextWaypointWithRestriction(int sampleAlt, bool breakOnIF, bool lowerOnly, bool excludeSID = true)
    {
	    for (int i = WaypointIndex; i < Waypoints.Count; i++)
	    {
		    Waypoint waypoint = ReturnWaypointAtIndex(i);
		    if (waypoint.Equals(Waypoint.invalidWaypoint))
			    continue;
			    
			// With breakOnIF the IF is returned as soon as it is reached, even without any
			// restriction.
			if (breakOnIF && waypoint.isIF)
				return waypoint;
	    
	    	if (waypoint.HasAltRestriction && !(waypoint.isSid && excludeSID) && waypoint.plannedAlt > 0)
			{
			    // A sampleAlt of zero or less disables both altitude filters.
			    if (sampleAlt > 0 && AltitudeUtilities.ReturnWithinAltitude(sampleAlt, waypoint.plannedAlt, 1000))
			    	continue;
			    	
			    if (sampleAlt > 0 && lowerOnly && (waypoint.plannedAlt >= sampleAlt))
			    	continue;
			    	
			    return waypoint;
			}
			
	    }
	    
	    return ReturnNextWaypointWithPlannedAlt(sampleAlt, breakOnIF, excludeSID);
    }
    
    /// <summary>
    /// Projects p onto segment a to b and clamps to its ends; for a=(0,0,0), b=(10,0,0), p=(4,3,0),
    /// t is 40/100 = 0.4, giving (4,0,0), while p=(15,0,0) gives t=1.5, clamped to b.
    /// </summary>
    public Vector3 ReturnPositionOnPathFromSamplePos(Vector3 a, Vector3 b, Vector3 p)
    {
	    Vector3 ab = b - a;
	    float t = Vector3.Dot(p - a, ab) / Vector3.Dot(ab, ab);
	    t = Mathf.Clamp01(t);
	    return a + t * ab;
    }
    
    /// <summary>
    /// Includes the waypoint at the index itself and returns the first with a positive planned
    /// altitude that is not a skipped SID and not within 1000 of sampleAlt; a sampleAlt of zero or
    /// less turns the proximity test off.
    /// </summary>
    public Waypoint ReturnNextWaypointWithPlannedAlt(int sampleAlt, bool breakOnIF, bool excludeSID = true)
    {
	    for (int i = WaypointIndex; i < Waypoints.Count; i++)
	    {
		    Waypoint waypoint = ReturnWaypointAtIndex(i);
		    if (waypoint.Equals(Waypoint.invalidWaypoint))
			    continue;
			    
			if (breakOnIF && waypoint.isIF)
				return waypoint;
	    
	    	if (waypoint.isSid && excludeSID)
				continue;
	    
	    	if (waypoint.plannedAlt <= 0)
	    		continue;
	    		
	    	if (sampleAlt > 0 && AltitudeUtilities.ReturnWithinAltitude(sampleAlt, waypoint.plannedAlt, 1000))
	    		continue;
	    		
	    	return waypoint;
	    }
	    
	    return Waypoint.invalidWaypoint;
    }
    
    public Waypoint ReturnNextWaypointNotAVector()
    {
	    // Starts one past the index and returns the first flight-plan waypoint, or the invalid
	    // waypoint when none remain.
	    for (int i = WaypointIndex + 1; i < Waypoints.Count; i++)
	    {
	    	Waypoint waypoint = ReturnWaypointAtIndex(i);
	    	if (waypoint.Equals(Waypoint.invalidWaypoint))
	    		continue;
	    		
	    	if (waypoint.isInFlightPlan)
	    		return waypoint;
    	}
    	return Waypoint.invalidWaypoint;
    }
    
    /// <summary>
    /// Searches from the start of the list, not from the current index, and takes the first name
    /// match; on failure the index is untouched, and progress is never reset.
    /// </summary>
    public bool SetIndexFromSampleId(string waypointId, bool queryGoAround = false)
    {
    	for (int i = 0; i < Waypoints.Count; i++)
    	{
	    	Waypoint waypoint = ReturnWaypointAtIndex(i);
    		if (queryGoAround && !waypoint.isGoAround)
    			continue;
    		if (waypoint.nameId != waypointId)
    			continue;

    		WaypointIndex = i;
    		return true;
    	}
    	return false;
    }
    
    public bool SetIndexFromSampleIdMinusOne(string waypointId, bool queryGoAround = false)
    {
    	for (int i = 0; i < Waypoints.Count; i++)
    	{
	    	Waypoint waypoint = ReturnWaypointAtIndex(i);
    		if (queryGoAround && !waypoint.isGoAround)
    			continue;
    		if (waypoint.nameId != waypointId)
    			continue;

    		// Places the index one before the match, clamped at 0; a match at 3 gives 2, a match
    		// at 0 gives 0.
    		int newIndex = Mathf.Max(0, i-1);
    		WaypointIndex = newIndex;
    		return true;
    	}
    	return false;
    }
    
    public float ReturnTrackMilesRemaining(Vector3 samplePos, bool excludeGoAround = true)
    {
	    // Logic checks the entire path including things like runways and taxiways if
	    // they are available in the path. If there are go around waypoints, those will
	    // be excluded from the calculation as they are a new path and are not trivial
	    // to calculate in the overall path as the aircraft making the go around must
	    // maintain safe separation to arriving aircraft.
	    
	    float rawTrackMiles = 0f;
	    
	    // Sums segment lengths from the current index to the end.
	    for (int i = WaypointIndex; i < Waypoints.Count - 1; i++)
	    {
		    Waypoint wp0 = ReturnWaypointAtIndex(i);
		    Waypoint wp1 = ReturnNextWaypointFromIndex(i);
		    
		    if (wp1.Equals(Waypoint.invalidWaypoint) || 
		    	(excludeGoAround && wp0.isGoAround) || 
		    	(excludeGoAround && wp1.isGoAround) || 
		    	wp0.isRunway)
			    break;
			    
		    float thisSegMiles = (float)TransformUtilities.WorldCoordDistanceMiles(wp0.worldPos.worldCoord, wp1.worldPos.worldCoord);
		    
		    // For the current WP, some of the WP0 distance may already
		    // been passed; factor that into the track miles.
		    if (i == WaypointIndex)
		    {
			    // At index 0 the previous waypoint is the current one, so prevSegMiles is 0 and
			    // nothing is added.
			    Waypoint wpPrev = ReturnWaypointAtIndex(Mathf.Max(0, i-1));
			    if (wpPrev != Waypoint.invalidWaypoint)
			    {
				    float prevSegMiles =
					    (float)TransformUtilities.WorldCoordDistanceMiles(wpPrev.worldPos.worldCoord, wp0.worldPos.worldCoord);
				    float t =
					    TransformUtilities.ReturnPercentAlongPath(
						    wpPrev.worldPos.Position, wp0.worldPos.Position, samplePos);
				    
					if (!float.IsNaN(t))    
				    	thisSegMiles += (1.0f - t) * prevSegMiles;
			    }
		    }
		    
		    rawTrackMiles += thisSegMiles;
	    }
	    
	    return rawTrackMiles;
	    
    }
    
    /// <summary>
    /// Returns the lowest of plannedAlt + miles × feetPerNm over the waypoints ahead, including
    /// field elevation at the end, which is the highest altitude from which a steady gradient still
    /// meets every constraint. Example: with feetPerNm 300, a 5000 ft waypoint 10 miles ahead gives
    /// 8000 and field elevation 0 at 30 miles gives 9000, so 8000 is returned.
    /// </summary>
    public float ReturnMostRestrictiveProfileAltitude(Vector3 samplePos, int fieldElevationFeet, float feetPerNm, bool excludeGoAround = true)
    {
	    float rawTrackMiles = 0f;
	    
	    float mostRestrictiveAlt = float.MaxValue;
	    
	    for (int i = WaypointIndex; i < Waypoints.Count - 1; i++)
	    {
		    Waypoint wp0 = ReturnWaypointAtIndex(i);
		    Waypoint wp1 = ReturnNextWaypointFromIndex(i);
		    
		    if (wp1.Equals(Waypoint.invalidWaypoint) || 
		    	(excludeGoAround && wp0.isGoAround) || 
		    	(excludeGoAround && wp1.isGoAround))
			    break;
			    
		    // For the first segment the unflown part of the previous segment is counted before
		    // wp0's own constraint is applied.
		    if (i == WaypointIndex)
		    {
				Waypoint wpPrev = ReturnWaypointAtIndex(Mathf.Max(0, i-1));
				if (wpPrev != Waypoint.invalidWaypoint)
				{
					float prevSegMiles =
						(float)TransformUtilities.WorldCoordDistanceMiles(wpPrev.worldPos.worldCoord, wp0.worldPos.worldCoord);
					float t =
						TransformUtilities.ReturnPercentAlongPath(
							wpPrev.worldPos.Position, wp0.worldPos.Position, samplePos);
					
					if (!float.IsNaN(t))    
						rawTrackMiles += (1.0f - t) * prevSegMiles;
				}
				
				// Bridge waypoints and those without a planned altitude add no constraint.
				if (!wp0.isBridge && wp0.plannedAlt > 0)
		    		mostRestrictiveAlt = Mathf.Min(mostRestrictiveAlt, wp0.plannedAlt+(rawTrackMiles * feetPerNm));
		    }
		    	
		    // Unlike the segment adds, the runway stop comes after the current waypoint's
		    // constraint, so a runway at the index still counts once.
		    if (wp0.isRunway)
			    break;
			    
		    rawTrackMiles += (float)TransformUtilities.WorldCoordDistanceMiles(wp0.worldPos.worldCoord, wp1.worldPos.worldCoord);
		    
		    if (!wp1.isBridge && wp1.plannedAlt > 0)
		    	mostRestrictiveAlt = Mathf.Min(mostRestrictiveAlt, wp1.plannedAlt+(rawTrackMiles * feetPerNm));
	    }
	    
	    // With no segments left, the result is just the field elevation.
	    mostRestrictiveAlt = Mathf.Min(mostRestrictiveAlt, fieldElevationFeet + (rawTrackMiles * feetPerNm));
	    
	    return mostRestrictiveAlt;
    }
    
    /// <summary>
    /// Measures from index 0 regardless of progress and stops at the first go-around waypoint;
    /// runway waypoints do not stop it.
    /// </summary>
    public float ReturnTotalTrackMiles()
    {
	    float rawTrackMiles = 0f;
	    
	    for (int i = 0; i < Waypoints.Count - 1; i++)
	    {
		    Waypoint wp0 = ReturnWaypointAtIndex(i);
		    Waypoint wp1 = ReturnNextWaypointFromIndex(i);
		    
		    if (wp0.isGoAround || wp1.Equals(Waypoint.invalidWaypoint))
			    break;
			    
		    float thisSegMiles = (float)TransformUtilities.WorldCoordDistanceMiles(wp0.worldPos.worldCoord, wp1.worldPos.worldCoord);
		    rawTrackMiles += thisSegMiles;
	    }
	    
	    return rawTrackMiles;
    }

    public int ReturnHighestPlannedAltInPath(int sampleAlt = 0, bool sampleProcedureWpsOnly = false, bool skipBridge = false)
    {
	    // With sampleProcedureWpsOnly the list starts at the first IF; when there is no IF the
	    // whole list is used, still filtered to procedure waypoints.
	    List<Waypoint> localWps = sampleProcedureWpsOnly ? Waypoints.SkipWhile(x => !x.isIF).ToList() : Waypoints.ToList();
	    if (sampleProcedureWpsOnly && localWps.Count == 0)
		    localWps = Waypoints.ToList();
	    // Returns 0 when no waypoint passes the filters with a positive planned altitude.
	    int highestAlt = 0;
	    foreach (Waypoint waypoint in localWps)
	    {
		    if (sampleProcedureWpsOnly && !waypoint.isProcedure)
			    continue;
		    if (skipBridge && waypoint.isBridge)
			    continue;
		    if (sampleAlt > 0 && AltitudeUtilities.ReturnWithinAltitude(sampleAlt, waypoint.plannedAlt, 1000))
		    	continue;
		    if (waypoint.plannedAlt > highestAlt)
			    highestAlt = waypoint.plannedAlt;
	    }
	    return highestAlt;
    }
  
    /// <summary>
    /// Returns -1 only when every waypoint was skipped; planned altitudes of zero or less still
    /// count as candidates. Example with altitudes 3000, 9000, 6000, 4000: onDescentOnly gives
    /// 4000, since scanning starts at the 9000 peak, otherwise 3000.
    /// </summary>
    public int ReturnLowestPlannedAltInPath(bool excludeDepartureVectors = false, bool onDescentOnly = false)
    {
	    int lowestAlt = int.MaxValue;
	    
	    if (onDescentOnly)
	    {
	    	// Calculate Highest Alt
		    int highestAlt = 0;

		    foreach (Waypoint waypoint in Waypoints)
		    {
			    if (excludeDepartureVectors && waypoint.isDepartureVector)
				    continue;
			    if (waypoint.plannedAlt > highestAlt)
				    highestAlt = waypoint.plannedAlt;
		    }
		    bool metHighestAlt = false;

		    foreach (Waypoint waypoint in Waypoints)
		    {
			    if (excludeDepartureVectors && waypoint.isDepartureVector)
				    continue;
			    if (waypoint.plannedAlt >= highestAlt)
					metHighestAlt = true;
			    if (!metHighestAlt)
				    continue;
			    if (waypoint.plannedAlt < lowestAlt)
				    lowestAlt = waypoint.plannedAlt;
		    }
	    }
	    else
	    {
		    foreach (Waypoint waypoint in Waypoints)
		    {
			    if (excludeDepartureVectors && waypoint.isDepartureVector)
				    continue;
			    if (waypoint.plannedAlt < lowestAlt)
				    lowestAlt = waypoint.plannedAlt;
		    }
	    }
	    
	    if (lowestAlt == int.MaxValue)
		    return -1;
	    return lowestAlt;
    }
    
    /// <summary>
    /// Walks the path forward, growing altitude from startingAlt over each leg with the aircraft's
    /// climb performance, capped at targetAlt and rounded. Each value is then capped by the next
    /// restrictive waypoint ahead, set by the waypoint's own restriction, raised to terrain plus
    /// 2000 ft, rounded again and stored as the base for the next leg. Example: a climb result of
    /// 8000 with an AtLower 7000 waypoint ahead becomes 7000, then terrain at 6000 raises it to
    /// 8000.
    /// </summary>
    public void CalculateClimbAltitudesOnPath(int startingAlt, int targetAlt, 
        AircraftPerformance.AircraftPerformanceData performanceData, WorldCoordinate departureRefCoord)
    {
    	if (Waypoints.Count == 0)
    		return;
    	
    	float lastAlt = startingAlt;
    	WorldCoordinate lastWorldCoord = departureRefCoord;
    	
    	for (int i = 0; i < Waypoints.Count; i++)
    	{
    		Waypoint waypoint = Waypoints[i];
    		
    		// Skip sim-internal waypoints that must not affect altitude calculations
    		if (waypoint.isTrafficTrackingWaypoint || waypoint.isDepartureVector)
    			continue;

		    float thisMiles = (float)TransformUtilities.WorldCoordDistanceMiles(lastWorldCoord, waypoint.worldPos.worldCoord);
		    int calculatedAlt = AltitudeUtilities.RoundToNearestThousand((int)Mathf.Min(AltitudeUtilities.ReturnAltForClimbMiles(lastAlt, thisMiles, performanceData), targetAlt));

		    // Stops at the first later waypoint with a below, at or within restriction, whether or
		    // not that restriction lowers the value.
		    for (int j = i+1; j < Waypoints.Count; j++)
		    {
			    Waypoint loopWaypoint = Waypoints[j];

			    // Skip sim-internal waypoints within the horizon scan
			    if (loopWaypoint.isTrafficTrackingWaypoint || loopWaypoint.isDepartureVector)
				    continue;

			    if (loopWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.BelowLower ||
			        loopWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.AtLower)
			    {
				    if (loopWaypoint.altRestrictionLower >= calculatedAlt)
					    break;
				    calculatedAlt = loopWaypoint.altRestrictionLower;
				    break;
			    }

			    if (loopWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.WithinUpperLower)
			    {
				    if (loopWaypoint.altRestrictionUpper >= calculatedAlt)
					    break;
				    calculatedAlt = loopWaypoint.altRestrictionUpper;
				    break;
			    }
		    }

		    calculatedAlt = ApplyClimbAltitudeRestriction(waypoint, calculatedAlt);
		    
		    waypoint.groundElevation = TerrainWrapper.GetElevation(waypoint.worldPos.worldCoord);
		    // GetElevation returning -1 means no terrain height is known, so no clearance floor is
		    // applied.
		    if (waypoint.groundElevation != -1)
		    {
			    int elevationPlusSeperation = waypoint.groundElevation + 2000;
			    if (calculatedAlt < elevationPlusSeperation)
				    calculatedAlt = elevationPlusSeperation;
		    }
		    
		    waypoint.plannedAlt = AltitudeUtilities.RoundToNearestThousand(calculatedAlt);
		    lastAlt = waypoint.plannedAlt;
		    // Assigned back so the list holds the computed altitude and terrain elevation.
		    Waypoints[i] = waypoint;
		    lastWorldCoord = waypoint.worldPos.worldCoord;
	    }
    }

    /// <summary>
    /// Maps a waypoint restriction onto a climb altitude: At forces the lower limit, Above types
    /// act as floors, BelowLower as a ceiling, and Within clamps; for example Within 6000–9000
    /// turns 11000 into 9000.
    /// </summary>
    private int ApplyClimbAltitudeRestriction(Waypoint waypoint, int calculatedAlt)
    {
	    switch (waypoint.altitudeRestrictionType)
	    {
		    case Waypoint.AltitudeRestriction.AtLower: return waypoint.altRestrictionLower;
		    case Waypoint.AltitudeRestriction.AboveLower: return Mathf.Max(calculatedAlt, waypoint.altRestrictionLower);
		    case Waypoint.AltitudeRestriction.AboveUpper: return Mathf.Max(calculatedAlt, waypoint.altRestrictionUpper);
		    case Waypoint.AltitudeRestriction.BelowLower: return Mathf.Min(calculatedAlt, waypoint.altRestrictionLower);
		    case Waypoint.AltitudeRestriction.WithinUpperLower: return Mathf.Clamp(calculatedAlt, waypoint.altRestrictionLower, waypoint.altRestrictionUpper);
		    default: return calculatedAlt;
	    }
    }

    /// <summary>
    /// Builds a descent profile backward from the last waypoint, adding height along a 3° slope for
    /// each leg toward the start of the path. The first waypoint that is not skipped anchors the
    /// profile at startingAlt, and each earlier one is clamped by maxAlt and minAlt, floored by
    /// terrain, rounded and then fitted to restrictions. A restriction that changes the value
    /// restarts the slope from it, otherwise the unrounded running altitude carries on.
    /// </summary>
    public void CalculateAltitudesOnPath(int startingAlt, int maxAlt = -1, int minAlt = -1, 
	    bool ignoreExistingAlts = false)
    {
    	double lastAlt = startingAlt;
	    Waypoint lastWp = Waypoint.invalidWaypoint;

	    Waypoint waypoint;
    	bool isFirstWaypoint = true;
    	for (int i = Waypoints.Count - 1; i >= 0; i--)
	    {
		    waypoint = Waypoints[i];
		    
		    // Do not regenerate / evaluate duplicate waypoints for altitudes
		    if (waypoint.isTrafficTrackingWaypoint && waypoint.nameId != "EXT")
			    continue;
		    if (waypoint.isDepartureVector)
				continue;
		    
		    // Do not regenerate / evaluate procedure waypoints (if they already have alts) for altitudes
		    if (waypoint.isFinal && waypoint.isProcedure)
		    {
			    // This raises only the anchor's startingAlt; lastAlt was already initialised from
			    // the original value.
			    if (waypoint.plannedAlt > startingAlt)
				    startingAlt = waypoint.plannedAlt;
			    continue;
		    }
		    else if (ignoreExistingAlts && waypoint.plannedAlt > 0)
		    	continue;
		    
		    // Final waypoint uses starting alt to calculate descent
		    else if (isFirstWaypoint)
		    {
				isFirstWaypoint = false;

				waypoint.groundElevation = TerrainWrapper.GetElevation(waypoint.worldPos.worldCoord);

				if (waypoint.isFinal || waypoint.isDepartureVector ||
				    waypoint.groundElevation == -1 || waypoint.plannedAlt >= waypoint.groundElevation + 2000)
					waypoint.plannedAlt = startingAlt.RoundToNearestHundred();
				else
					waypoint.plannedAlt = Mathf.Max(waypoint.groundElevation + 2000, startingAlt.RoundUpToNearestThousand());

				// Anchor restrictions change lastAlt only when they move the altitude, so the
				// slope then starts from the restriction value.
				if (waypoint.HasAltRestriction)
			    {
				    if (waypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.BelowLower || 
				        waypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.AtLower)
				    {
					    if (waypoint.altRestrictionLower < waypoint.plannedAlt)
					    {
						    lastAlt = waypoint.altRestrictionLower;
						    waypoint.plannedAlt = AltitudeUtilities.RoundToNearestThousand((int)lastAlt);
					    }
				    }
				    
				    if (waypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.WithinUpperLower)
				    {
					    if (waypoint.altRestrictionUpper < waypoint.plannedAlt)
					    {
						    lastAlt = waypoint.altRestrictionUpper;
						    waypoint.plannedAlt = AltitudeUtilities.RoundToNearestThousand((int)lastAlt);
					    }
				    }
				    
				    if (waypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.AboveUpper)
				    {
					    if (waypoint.altRestrictionUpper > waypoint.plannedAlt)
					    {
						    lastAlt = waypoint.altRestrictionUpper;
						    waypoint.plannedAlt = AltitudeUtilities.RoundToNearestThousand((int)lastAlt);
					    }
				    }
				    
				    if (waypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.AboveLower)
				    {
					    if (waypoint.altRestrictionLower > waypoint.plannedAlt)
					    {
						    lastAlt = waypoint.altRestrictionLower;
						    waypoint.plannedAlt = AltitudeUtilities.RoundToNearestThousand((int)lastAlt);
					    }
				    }
			    }
			    
			    Waypoints[i] = waypoint;
			    lastWp = Waypoints[i];
			    continue;
		    }
		    
		    // Leg miles × 6076.12 ft per nautical mile × tan 3°; a 10-mile leg adds about 3184 ft.
		    // lastWp is always set by this point because the anchor branch runs first.
		    double heightSeparated = 
			    TransformUtilities.WorldCoordDistanceMiles(waypoint.worldPos.worldCoord, lastWp.worldPos.worldCoord) *
			    6076.12f * 
			    Mathf.Tan(Mathf.Deg2Rad * 3f);
		    lastAlt += heightSeparated;
		    
		    // maxAlt and minAlt of zero or less disable these clamps.
		    if (maxAlt > 0 && lastAlt > maxAlt)
				lastAlt = maxAlt;
		    
		    if (minAlt > 0 && lastAlt < minAlt)
				lastAlt = minAlt;
			
		    waypoint.groundElevation = TerrainWrapper.GetElevation(waypoint.worldPos.worldCoord);
		    // Final waypoints take no terrain floor; otherwise the floor is 2000 ft above the
		    // higher of the waypoint's own elevation and the highest terrain on the leg.
		    if (!waypoint.isFinal && waypoint.groundElevation != -1)
		    {
			    int elevationPlusSeperation = waypoint.groundElevation + 2000;
			    int maxTerrainAltAlongSegment = 
				    TerrainQuery.GetMaxAlongSegmentFeet(waypoint.worldPos.worldCoord, lastWp.worldPos.worldCoord);
			    if (maxTerrainAltAlongSegment > 0)
			    {
				    if (maxTerrainAltAlongSegment + 2000 > elevationPlusSeperation)
					    elevationPlusSeperation = maxTerrainAltAlongSegment + 2000;
			    }
			    
			    if (elevationPlusSeperation > (int)lastAlt)
				    lastAlt = elevationPlusSeperation;
		    }

		    // Approach-type waypoints, or ones held at maxAlt, round to hundreds, others to
		    // thousands; for example a lastAlt of 4650 becomes 4700 or 5000.
		    bool onIls = waypoint.isFinal || waypoint.isIAF || waypoint.isIF || waypoint.isGoAround || (maxAlt > 0 && lastAlt >= maxAlt) || waypoint.isAlignedToLocalizer;
		    int appliedAlt;
		    if (onIls)
			    appliedAlt = AltitudeUtilities.RoundToNearestHundred((int)lastAlt);
		    else
			    appliedAlt = AltitudeUtilities.RoundToNearestThousand((int)lastAlt);

		    // Without its own restriction, a waypoint is capped by the first earlier waypoint
		    // whose below, at or within limit lies under the applied value; unlike the climb
		    // look-ahead, non-lowering restrictions do not stop the scan.
		    if (!waypoint.HasAltRestriction)
		    {
			    for (int j = i - 1; j >= 0; j--)
			    {
				    Waypoint wp = Waypoints[j];

				    if (wp.altitudeRestrictionType == Waypoint.AltitudeRestriction.BelowLower || 
				        wp.altitudeRestrictionType == Waypoint.AltitudeRestriction.AtLower)
				    {
					    if (wp.altRestrictionLower < appliedAlt)
					    {
						    lastAlt = wp.altRestrictionLower;
						    if (onIls)
							    appliedAlt = AltitudeUtilities.RoundToNearestHundred((int)lastAlt);
						    else
						    	appliedAlt = AltitudeUtilities.RoundToNearestThousand((int)lastAlt);
						    break;
					    }
				    }
				    
				    if (wp.altitudeRestrictionType == Waypoint.AltitudeRestriction.WithinUpperLower)
				    {
					    if (wp.altRestrictionUpper < appliedAlt)
					    {
						    lastAlt = wp.altRestrictionUpper;
						    if (onIls)
							    appliedAlt = AltitudeUtilities.RoundToNearestHundred((int)lastAlt);
						    else
							    appliedAlt = AltitudeUtilities.RoundToNearestThousand((int)lastAlt);
						    break;
					    }
				    }
			    }
		    }
		    
		    // Each restriction type either keeps the rounded slope value or replaces it with the
		    // limit, and only a replacement resets lastAlt so the profile restarts there.
		    if (waypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.BelowLower)
		    {
			    if (waypoint.altRestrictionLower > appliedAlt)
				    waypoint.plannedAlt = appliedAlt;
			    else
			    {
				    waypoint.plannedAlt = waypoint.altRestrictionLower;
				    lastAlt = waypoint.plannedAlt;
			    }
		    }
		    else if (waypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.WithinUpperLower)
		    {
			    // Both bounds are strict, so a value exactly on a bound takes the clamp branch and
			    // resets lastAlt to it.
			    if (waypoint.altRestrictionUpper > appliedAlt && waypoint.altRestrictionLower < appliedAlt)
				    waypoint.plannedAlt = appliedAlt;
			    else
			    {
				    waypoint.plannedAlt = Mathf.Clamp(appliedAlt, waypoint.altRestrictionLower, waypoint.altRestrictionUpper);
				    lastAlt = waypoint.plannedAlt;
			    }
		    }
		    else if (waypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.AboveUpper)
		    {
			    if (waypoint.altRestrictionUpper < appliedAlt)
				    waypoint.plannedAlt = appliedAlt;
			    else
			    {
				    waypoint.plannedAlt = waypoint.altRestrictionUpper;
				    lastAlt = waypoint.plannedAlt;
			    }
		    }
		    else if (waypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.AboveLower)
		    {
			    if (waypoint.altRestrictionLower < appliedAlt)
				    waypoint.plannedAlt = appliedAlt;
			    else
			    {
				    waypoint.plannedAlt = waypoint.altRestrictionLower;
				    lastAlt = waypoint.plannedAlt;
			    }
		    }
		    else if (waypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.AtLower)
		    {
			    // At restrictions take the restriction altitude and restart the profile
			    // from it.
			    waypoint.plannedAlt = waypoint.altRestrictionLower;
			    lastAlt = waypoint.plannedAlt;
		    }
		    else
		    {
			    // Unrestricted waypoints store the rounded value while lastAlt keeps its unrounded
			    // value for the next leg.
			    waypoint.plannedAlt = appliedAlt;
		    }

		    Waypoints[i] = waypoint;
		    // The stored waypoint becomes the origin for measuring the next, earlier leg.
		    lastWp = waypoint;
	    }
    }
    
    /// <summary>
    /// Calculates the Top of Descent postion on a given path based on
    /// the altitude restrictions along the path.
    /// </summary>
    /// <param name="topAlt">The top target altitude due to a climb clearance, etc.</param>
    /// <param name="targetAircraft">For populating distance and waypoint data on aircraft.</param>
    /// <returns>The world position of the calculated ToD in the world.</returns>
    public WorldPosition CalculateTodOnPath(int topAlt, Aircraft targetAircraft, PlayerData playerData)
	{
		Waypoint waypointBefore = Waypoint.invalidWaypoint;
		Waypoint waypointAfter = Waypoint.invalidWaypoint;
		Waypoint lastWaypoint = Waypoint.invalidWaypoint;
		double lastDistance = 0d;
		
		float lerpT = 0f;
		// Starts at the last entry and ends as the earliest below, within or at restriction after
		// the last route or SID waypoint; for [route, A, B(At), C, D(Below)] it becomes B's index
		// 2.
		int finalWpIndex = Waypoints.Count-1;
		
		// Constrain the calculation to the last waypoint with restrictions 
		// (no need to add altitude if it's before teh last hard restriction)
		for (int i = Waypoints.Count - 1; i >= 0; i--)
		{
			Waypoint thisWp = Waypoints[i];
			if (thisWp.altitudeRestrictionType == Waypoint.AltitudeRestriction.BelowLower ||
			    thisWp.altitudeRestrictionType == Waypoint.AltitudeRestriction.WithinUpperLower ||
			    thisWp.altitudeRestrictionType == Waypoint.AltitudeRestriction.AtLower)
				finalWpIndex = i;
				
			if (thisWp.isRoute || thisWp.isSid)
				break;
		}
		
		// Walks backward from that limit to the first waypoint at or above topAlt or the cruise
		// level, takes the waypoint after it as the descent base, then spends the 3° descent
		// distance leg by leg toward the start until it falls inside one leg.
		for (int i = finalWpIndex; i >= 0; i--)
		{
			Waypoint thisWaypoint = Waypoints[i];
			waypointAfter = thisWaypoint;
			if (i < Waypoints.Count - 1)
				lastWaypoint = Waypoints[i + 1];
			
			if (thisWaypoint.isGoAround || thisWaypoint.isTodClamp)
				continue;

			// int.Parse throws if planCruiseLevelFeet is not an integer string.
			if (thisWaypoint.plannedAlt >= topAlt || thisWaypoint.plannedAlt >= int.Parse(targetAircraft.FlightPlan.planCruiseLevelFeet))
			{
				if (waypointBefore.Equals(Waypoint.invalidWaypoint))
				{
					waypointBefore = lastWaypoint;
					// Example: topAlt 10000 and a base of 4000 ft give 6000 / tan 3°, about
					// 114,500 ft or about 18.8 nautical miles.
					lastDistance = TransformUtilities.FeetToNauticalMiles((topAlt - waypointBefore.plannedAlt) / Mathf.Tan(Mathf.Deg2Rad * 3f));
				}
			}
			
			if (!waypointBefore.Equals(Waypoint.invalidWaypoint) && i < Waypoints.Count - 1)
			{
				double distance = TransformUtilities.WorldCoordDistanceMiles(lastWaypoint.worldPos.worldCoord, thisWaypoint.worldPos.worldCoord);
				if (distance < lastDistance)
				{
					lastDistance -= distance;
				}
				else
				{
					// The point lies at lastDistance / distance from the later waypoint toward the
					// earlier one; 4 miles left on a 10-mile leg gives 0.4.
					lerpT = Mathf.Clamp01((float)(lastDistance / distance));
					WorldPosition tod = new WorldPosition(TransformUtilities.LerpWorldCoords(
						lastWaypoint.worldPos.worldCoord, 
						thisWaypoint.worldPos.worldCoord, lerpT), playerData);
					// The distance is truncated to whole miles; todAfterWaypoint gets the later
					// waypoint in list order and todBeforeWaypoint the earlier one.
					targetAircraft.AircraftStateFlags.distanceToTod = 
						(int)TransformUtilities.WorldCoordDistanceMiles(targetAircraft.WorldPosition.worldCoord, tod.worldCoord);
					targetAircraft.AircraftStateFlags.todAfterWaypoint = lastWaypoint;
					targetAircraft.AircraftStateFlags.todBeforeWaypoint = thisWaypoint;
					return tod;
				}
			}
		}
		
		// If we still do not have an waypoint before, try to find the last
		// below restriction; in circumstances where there is no restriction,
		// but where we do have a calculated alt. For example, if the aircraft
		// has passed an IAF with a restriction but before that, they had a
		// planned alt in a legacy prodecure (not a RNAV procedure).
		if (waypointBefore.Equals(Waypoint.invalidWaypoint))
		{
			// Only the first waypoint found with a positive planned altitude below topAlt is
			// tried; the break after the inner loop ends the search even when no point was placed.
			for (int i = finalWpIndex; i >= 0; i--)
			{
				Waypoint thisWaypoint = Waypoints[i];
				
				if (thisWaypoint.isGoAround || thisWaypoint.isTodClamp)
					continue;
				if (thisWaypoint.plannedAlt <= 0 || thisWaypoint.plannedAlt >= topAlt)
					continue;
					
				double distance = TransformUtilities.FeetToNauticalMiles((topAlt - thisWaypoint.plannedAlt) / Mathf.Tan(Mathf.Deg2Rad * 3f));
				for(int j = i; j > 0; j--)
				{
					double realDistance = TransformUtilities.WorldCoordDistanceMiles(Waypoints[j].worldPos.worldCoord, Waypoints[j-1].worldPos.worldCoord);
					if (realDistance < distance)
					{
						distance -= realDistance;
					}
					else
					{
						lerpT = Mathf.Clamp01((float)(distance / realDistance));
						WorldPosition tod = new WorldPosition(TransformUtilities.LerpWorldCoords(
							Waypoints[j].worldPos.worldCoord, 
							Waypoints[j-1].worldPos.worldCoord, lerpT), playerData);
						targetAircraft.AircraftStateFlags.distanceToTod = 
							(int)TransformUtilities.WorldCoordDistanceMiles(targetAircraft.WorldPosition.worldCoord, tod.worldCoord);
						targetAircraft.AircraftStateFlags.todAfterWaypoint = Waypoints[j];
						targetAircraft.AircraftStateFlags.todBeforeWaypoint = Waypoints[j-1];
						return tod;
					}
				}
				break;
			}
		}
	    
	    // Reached when no point was placed; this is the last waypoint the main loop visited, or
	    // the invalid waypoint's position on an empty list, and the aircraft's descent fields are
	    // left unchanged.
	    return waypointAfter.worldPos;
	}

    public void Reserve(int capacity)
    {
        // Only ever grows capacity and never removes entries.
        if (Waypoints.Capacity < capacity)
            Waypoints.Capacity = capacity;
    }

    /// <summary>
    /// Empties the list but, unlike ClearPath, leaves the index as it was.
    /// </summary>
    public void Clear()
    {
        Waypoints.Clear();
    }

    public float ReturnDistanceToCurrentMiles(WorldPosition samplePos) 
    {
		// Before the path starts CurrentWaypoint is the first waypoint, so this is the distance to
		// the path's start.
		return (float)TransformUtilities.WorldCoordDistanceMiles(CurrentWaypoint.worldPos.worldCoord,  samplePos.worldCoord);
	}
	
	/// <summary>
	/// Bounds-checked access that returns the invalid waypoint, which lets the loops probe index i
	/// without checking it first.
	/// </summary>
	public Waypoint ReturnWaypointAtIndex(int index)
	{
		if (index >= Waypoints.Count)
			return Waypoint.invalidWaypoint;
			
		if (index < 0)
			return Waypoint.invalidWaypoint;

		return Waypoints[index];
	}
	
	public Waypoint ReturnNextWaypointFromIndex(int index)
	{
		if (index + 1 >= Waypoints.Count)
			return Waypoint.invalidWaypoint;
		return Waypoints[index + 1];
	}
	
	public Waypoint ReturnPreviousWaypointFromIndex(int index)
	{
		if (index - 1 < 0)
			return Waypoint.invalidWaypoint;
		return Waypoints[index - 1];
	}
	
	/// <summary>
	/// When no flight-plan waypoint exists this falls back to the first entry of any kind.
	/// </summary>
	public Waypoint ReturnFirstWaypointInPath(bool onlyInFlightPlan = false)
	{
		if (onlyInFlightPlan)
		{
			foreach (Waypoint waypoint in Waypoints)
			{
				if (waypoint.isInFlightPlan)
					return waypoint;
			}
		}

		if (Waypoints.Count == 0)
			return Waypoint.invalidWaypoint;
		return Waypoints[0];
	}

	public Waypoint ReturnIFInPath()
	{
		// Return the IF directly (only from flight plan path)
		foreach (Waypoint waypoint in Waypoints)
		{
			if (waypoint.isIF)
				return waypoint;
		}
		// If an IF is not found, find the IAF
		foreach (Waypoint waypoint in Waypoints)
		{
			if (waypoint.isIAF)
				return waypoint;
		}
		return Waypoint.invalidWaypoint;
	}

	public Waypoint ReturnLastWaypointInPath()
	{
		if (Waypoints.Count == 0)
			return Waypoint.invalidWaypoint;
		return Waypoints[^1];
	}

	public Waypoint ReturnFirstApproachWaypoint()
	{
		// Scans the whole list from the start, ignoring the current index.
		foreach (Waypoint waypoint in Waypoints)
		{
			if (waypoint.isApproach)
				return waypoint;
		}
		return Waypoint.invalidWaypoint;
	}
	
	public Vector3 ReturnPosOnCurrentSegment(Vector3 samplePos)
	{
		// Before the path starts, or once no segment remains, the sample is returned unchanged.
		if (LastWaypoint.Equals(Waypoint.invalidWaypoint))
			return samplePos;
		if (CurrentWaypoint.Equals(Waypoint.invalidWaypoint))
			return samplePos;
			
		return TransformUtilities.ReturnPositionAlongPath(LastWaypoint.worldPos.Position, CurrentWaypoint.worldPos.Position, samplePos);
	}
	
	public WorldPosition ReturnWorldPosOnCurrentSegment(WorldPosition samplePos, PlayerData playerData)
	{
		if (LastWaypoint.Equals(Waypoint.invalidWaypoint))
			return samplePos;
		if (CurrentWaypoint.Equals(Waypoint.invalidWaypoint))
			return samplePos;
			
		// Same projection as ReturnPosOnCurrentSegment, rebuilt as a WorldPosition using
		// playerData.
		return new WorldPosition(TransformUtilities.ReturnPositionAlongPath(LastWaypoint.worldPos.Position, CurrentWaypoint.worldPos.Position, samplePos.Position), playerData);
	}
}
