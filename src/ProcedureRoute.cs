/*
 * Builds a departure or arrival procedure from a list of waypoints and answers altitude questions
 * about it. The constructor derives the type, transition phrase, top altitude and restriction
 * summaries once, so these fields go stale if the path is edited later. The query helpers walk
 * Path.Waypoints in order or in reverse. Most of them read an altitude bound of -1 as unset, and
 * most return -1 when nothing matches. Clear resets every derived field to the same "none" values
 * the constructor would give an empty path.
 */
using System.Linq;
using UnityEngine;

[System.Serializable]
public class ProcedureRoute
{
    public enum ProcedureType
    {
        None,
        Vectors,
        Hybrid,
        PilotNav,
        RNav,
    }
    
    [field: SerializeField]
    public ProcedureType Type { get; private set; }
    
    [field: SerializeField]
    public TextSpeakPhrase ProcedureName { get; private set; }

    [field: SerializeField]
    public TextSpeakPhrase TransitionName { get; private set; }

    [field: SerializeField]
    public int TopAltitude { get; private set; }

    [field: SerializeField]
    public bool HasAltitudeRestrictions { get; private set; }

    [field: SerializeField]
    public bool HasSpeedRestrictions { get; private set; }
    
    [field: SerializeField]
    public bool ShouldSpeakTransition { get; private set; }

    [field: SerializeField]
    public int HighestRestriction { get; private set; }

    [field: SerializeField]
    public int LowestRestriction { get; private set; }
    
    [field: SerializeField]
    public WaypointPath Path { get; private set; }
    
    private const int LOWER_ALT_THRESHOLD = 999999;

    public bool HasTransition => !string.IsNullOrEmpty(TransitionName.text);
    public bool HasTopAltitude => TopAltitude > 0;

    /// <summary>
    /// Heading legs (isManual) with RNAV fixes (isRandom) make a hybrid, heading legs alone a
    /// vectors procedure, RNAV fixes alone an RNAV one, and neither a pilot-nav one; no
    /// waypoints is None. The top altitude comes from the user top-altitude table, SIDs only.
    /// The transition is spoken only when the procedure offers more than one; without one its
    /// name is empty text, as the serializer leaves a route.
    /// </summary>
    public ProcedureRoute(string airportIcao, TextSpeakPhrase procedureName, string transition,
        System.Collections.Generic.List<Waypoint> waypoints, CommonData commonData,
        bool isSid = false, bool isManual = false, bool isRandom = false, int enrouteTransitionCount = 0)
    {
        Path = new WaypointPath(waypoints);
        ProcedureName = procedureName;

        if (Path.Waypoints.Count == 0) Type = ProcedureType.None;
        else if (isManual) Type = isRandom ? ProcedureType.Hybrid : ProcedureType.Vectors;
        else Type = isRandom ? ProcedureType.RNav : ProcedureType.PilotNav;

        if (!string.IsNullOrEmpty(transition))
        {
            // When no waypoint carries the transition name, the fix found has an empty nameId, so
            // the raw transition string is converted on its own.
            Waypoint transitionFix = Path.Waypoints.Find(x => x.nameId == transition);
            TransitionName = new TextSpeakPhrase(transition, string.IsNullOrEmpty(transitionFix.nameId)
                ? WordConverter.ConvertAsWaypoint(transition, commonData)
                : WordConverter.ConvertWaypoint(transitionFix, commonData));
        }
        else TransitionName = new TextSpeakPhrase(string.Empty);
        ShouldSpeakTransition = HasTransition && enrouteTransitionCount > 1;

        // The top altitude stays 0 unless this is a SID with both an airport code and a procedure
        // name, which keeps HasTopAltitude false.
        TopAltitude = isSid && !string.IsNullOrEmpty(airportIcao) && !string.IsNullOrEmpty(procedureName.text)
            ? commonData.CustomUserDataAsset.TryGetTopAltitude(airportIcao, procedureName.text)
            : 0;

        HasAltitudeRestrictions = Path.Waypoints.Any(x => x.HasAltRestriction);
        HasSpeedRestrictions = Path.Waypoints.Any(x => x.HasSpeedRestriction);
        // Each restricted waypoint gives the larger of its two bounds, so lower 5000 with upper -1
        // gives 5000; with no restrictions the result is 0.
        HighestRestriction = Path.Waypoints.Where(x => x.HasAltRestriction)
            .Select(x => Mathf.Max(x.altRestrictionLower, x.altRestrictionUpper)).DefaultIfEmpty(0).Max();
        LowestRestriction = ReturnLowestAltRestriction();
    }

    public void Clear()
    {
        Path.ClearPath();
        Type = ProcedureType.None;
        ProcedureName = default;
        TransitionName = default;
        HasAltitudeRestrictions = false;
        HasSpeedRestrictions = false;
        ShouldSpeakTransition = false;
        HighestRestriction = 0;
        // These values match what the constructor computes for an empty path: 0 for the highest
        // restriction and -1 for the lowest.
        LowestRestriction = -1;
        TopAltitude = 0;
    }

    // MARK: Waypoint Helpers
    public Waypoint ReturnFirstWaypointInProcedure()
    {
        if (Path.Waypoints.Count == 0) return Waypoint.invalidWaypoint;

        return Path.Waypoints[0];
    }
    
    public Waypoint ReturnLastWaypointInProcedure()
    {
        if (Path.Waypoints.Count == 0) return Waypoint.invalidWaypoint;

        return Path.Waypoints.Last();
    }

    /// <summary>
    /// Returns the first altitude along the route that lies above floorFeet, taking the higher
    /// restriction bound or else the planned altitude; e.g. with a floor of 3000, planned 2000 and
    /// then a restriction of 4000 gives 4000; 0 when nothing qualifies.
    /// </summary>
    public int ReturnFirstRestrictionAbove(int floorFeet)
    {
        for (int i = 0; i < Path.Waypoints.Count; i++)
        {
            Waypoint wp = Path.Waypoints[i];
            
            int alt = wp.HasAltRestriction ? Mathf.Max(wp.altRestrictionLower, wp.altRestrictionUpper) : wp.plannedAlt;
            
            if (alt > 0 && alt > floorFeet) return alt;
        }

        return 0;
    }

    /// <summary>
    /// Returns the name up to its first digit, so "ABCDE2X" gives "ABCDE"; a name with no digits
    /// comes back whole, and a leading digit gives an empty string.
    /// </summary>
    public string ReturnProcedureNameBase()
    {
        for (int i = 0; i < ProcedureName.text.Length; i++)
        {
            if (char.IsNumber(ProcedureName.text[i])) return ProcedureName.text.Substring(0, i);
        }

        return ProcedureName.text;
    }

    public int ReturnNextAltRestriction(string startingWpId)
    {
        // An unknown starting id falls back to the start of the route, and the search includes the
        // starting waypoint itself.
        int startingIndex = Path.Waypoints.FindIndex(x => x.nameId == startingWpId);
        if (startingIndex == -1) startingIndex = 0;
        
        for (int i = startingIndex; i < Path.Waypoints.Count; i++)
        {
            Waypoint wp = Path.Waypoints[i];

            if (!wp.HasAltRestriction) continue;

            // With both bounds set, the lower one is the next restriction; otherwise whichever
            // bound is not -1 is used.
            if (wp.altRestrictionUpper != -1 && wp.altRestrictionLower != -1)
            {
                return Mathf.Min(wp.altRestrictionUpper, wp.altRestrictionLower);
            }
            
            if (wp.altRestrictionUpper == -1)
            {
                return wp.altRestrictionLower;
            }

            return wp.altRestrictionUpper;
        }

        // -1 means no restricted waypoint lies at or after the start.
        return -1;
    }

    /// <summary>
    /// Applies the same per-waypoint rule as ReturnNextAltRestriction and keeps the minimum across
    /// the whole route; e.g. 6000 and then 4000 gives 4000, and -1 when nothing is restricted.
    /// </summary>
    public int ReturnLowestAltRestriction()
    {
        bool foundRestriction = false;
        int lowestValue = int.MaxValue;
        
        foreach (var wp in Path.Waypoints)
        {
            if (!wp.HasAltRestriction) continue;
            
            int alt;
            if (wp.altRestrictionUpper != -1 && wp.altRestrictionLower != -1)
            {
                alt = Mathf.Min(wp.altRestrictionUpper, wp.altRestrictionLower);
            }
            else if (wp.altRestrictionUpper == -1)
            {
                alt = wp.altRestrictionLower;
            }
            else
            {
                alt = wp.altRestrictionUpper;
            }

            if (alt <= lowestValue)
            {
                foundRestriction = true;
                lowestValue = alt;
            }
        }

        if (foundRestriction) return lowestValue;

        return -1;
    }

    public int ReturnLastAltRestriction()
    {
        // Walks backward, so only the last restricted waypoint decides the result.
        for (int i = Path.Waypoints.Count - 1; i >= 0; i--)
        {
            var wp = Path.Waypoints[i];
            
            if (!wp.HasAltRestriction) continue;

            // A BelowLower restriction on that final fix gives 0 rather than an altitude.
            if (wp.altitudeRestrictionType == Waypoint.AltitudeRestriction.BelowLower) return 0;

            int alt;
            if (wp.altRestrictionUpper != -1 && wp.altRestrictionLower != -1)
            {
                alt = Mathf.Min(wp.altRestrictionUpper, wp.altRestrictionLower);
            }
            else if (wp.altRestrictionUpper == -1)
            {
                alt = wp.altRestrictionLower;
            }
            else
            {
                alt = wp.altRestrictionUpper;
            }

            return alt;
        }

        return -1;
    }

    public int ReturnLowestPlannedAlt()
    {
        bool foundPlannedAlt = false;
        int plannedAlt = int.MaxValue;
        
        foreach (var wp in Path.Waypoints)
        {
            // Planned altitudes of 0 and -1 count as unset and are skipped.
            if (wp.plannedAlt == 0 || wp.plannedAlt == -1) continue;

            if (wp.plannedAlt <= plannedAlt)
            {
                foundPlannedAlt = true;
                plannedAlt = wp.plannedAlt;
            }
        }

        if (foundPlannedAlt) return plannedAlt;

        return -1;
    }
    
    /// <summary>
    /// Returns the highest set planned altitude, or -1 when no waypoint has one.
    /// </summary>
    public int ReturnHighestPlannedAlt()
    {
        bool foundPlannedAlt = false;
        int plannedAlt = 0;
        
        foreach (var wp in Path.Waypoints)
        {
            if (wp.plannedAlt == 0 || wp.plannedAlt == -1) continue;

            if (wp.plannedAlt >= plannedAlt)
            {
                foundPlannedAlt = true;
                plannedAlt = wp.plannedAlt;
            }
        }

        if (foundPlannedAlt) return plannedAlt;

        return -1;
    }
    
    public void UpdatePlannedAltWaypoint(string waypointId, int newAlt)
    {
        // The waypoint must be on the path: an unknown id gives an index of -1, and the list
        // indexer then throws.
        int centerIndex = Path.Waypoints.FindIndex(x => x.nameId == waypointId);
        
        Waypoint wp = Path.Waypoints[centerIndex];
        wp.plannedAlt = newAlt;
        // The changed copy is stored back into the list at the same index.
        Path.Waypoints[centerIndex] = wp;
    }
}
