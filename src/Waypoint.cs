/*
 * Holds one waypoint's position, naming, procedure flags, restrictions and source fields. Identity
 * rests on instanceId alone: Equals, ==, != and GetHashCode use only that Guid. Two waypoints with
 * equal fields but different ids therefore differ, while a copied struct still equals its source.
 * The constructors set restrictions to -1 and None and assign a fresh id.
 */
using System;
using Pathing;
using UnityEngine;

/* NOTES:
 *
 * Waypoint data struct which keeps note of the position
 * and various attributes of a Waypoint.
 *
 */

[Serializable]
public struct Waypoint
{
    /// <summary>
    /// The default value has an empty Guid, so it equals any waypoint whose id was never assigned.
    /// </summary>
    public static Waypoint invalidWaypoint = default;
    public Guid instanceId;
    public string nameId { get; private set; }

    private string _nameSpoken;
    /// <summary>
    /// Falls back to nameId when no spoken name is stored.
    /// </summary>
    public string nameSpoken
    {
        get
        {
            if (string.IsNullOrEmpty(_nameSpoken))
            {
                return nameId;
            }
            return _nameSpoken;
        }
    }
    /// <summary>
    /// Set only by SetVectorName, to mark its generated names.
    /// </summary>
    public bool hasInternalName { get; private set; }
    
    [Space]
    public bool isProcedure;
    
    public bool isInFlightPlan;

    public bool isTerminus;

    public bool isGoAround;

    public bool isRoute;
    
    public bool isBridge;
    
    public bool isSid;

    public bool isStar;

    public bool isApproach;

    public bool isTodClamp;

    public bool isFinal;
    
    public bool isPastIfOrIaf;
    
    public bool isPastIF;

    public bool isDepartureVector;

    public bool isApproachVector;

    public bool isVectorBetweenLegs;

    public bool isVectorBringAround;
    
    public bool isTrafficTrackingWaypoint;
    
    /// <summary>
    /// Manual Leg from a heading-type STAR, not the legType HM
    /// </summary>
    public bool isManualLeg;
    
    /// <summary>
    /// Course to Fix leg type
    /// </summary>
    public bool isCourseToFix;
    
    /// <summary>
    /// Used for CF leg type to store heading
    /// </summary>
    public int courseToFixDegrees;
    
    [Space]
    public bool isVor;

    public bool isIF;
    
    public bool isIAF;

    public bool isRunway;

    public bool isAlignedToLocalizer;

    /// <summary>
    /// AI planes will not consider this point as a valid waypoint when creating
    /// their flightplan based on a direct or LNAV request
    /// </summary>
    [Space] 
    public bool excludeFromAITrafficSpline;

    [HideInInspector] public int sequenceIndex;
    
    [HideInInspector] public string fixType;
    
    [HideInInspector] public string? transitionIdentifier;
    
    [HideInInspector] public string legType;
    
    [HideInInspector] public string? descriptionCode;

    [Space] 
    public int speedRestriction;
    public SpeedRestriction speedRestrictionType;

    public int plannedAlt;

    public int groundElevation;

    public int leavingHeading;
    
    /// <summary>
    /// Both are -1 when unset; altitudeRestrictionType decides which bound applies.
    /// </summary>
    public int altRestrictionUpper;
    public int altRestrictionLower;
    
    public AltitudeRestriction altitudeRestrictionType;

    [Space]
    public WorldPosition worldPos;

    public bool Equals(Waypoint other)
    {
        return instanceId == other.instanceId;
    }

    public override bool Equals(object obj)
    {
        if (obj is Waypoint wp)
        {
            return Equals(wp);
        }

        return false;
    }

    public override int GetHashCode()
    {
        return instanceId.GetHashCode();
    }
    
    public static bool operator ==(Waypoint left, Waypoint right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(Waypoint left, Waypoint right)
    {
        return !left.Equals(right);
    }

    /// <summary>
    /// Chains to the two-argument constructor, then sets the planned altitude.
    /// </summary>
    public Waypoint(WorldPosition worldPos, bool isInFlightPlan, int plannedAlt) : this(worldPos, isInFlightPlan)
    {
        this.plannedAlt = plannedAlt;
    }
    
    public Waypoint(WorldPosition worldPos, bool isInFlightPlan)
    {
        // Clears every field first, so fields the constructor does not set keep their defaults.
        this = default;
        this.worldPos = worldPos;
        this.isInFlightPlan = isInFlightPlan;
        
        speedRestriction = -1;
        speedRestrictionType = SpeedRestriction.None;
        
        altRestrictionUpper = -1;
        altRestrictionLower = -1;
        altitudeRestrictionType = AltitudeRestriction.None;

        // Gives each constructed waypoint its own identity for equality and hashing.
        instanceId = ObjectUtilities.GenerateUniqueID();
    }

    public void SetName(string nameId, string nameSpoken, CommonData commonData)
    {
        this.nameId = nameId;
        if (string.IsNullOrEmpty(nameSpoken))
        {
            nameSpoken = nameId;
        }

        // Computed by WordConverter.ConvertWaypoint from this waypoint after its new nameId is
        // set.
        _nameSpoken = WordConverter.ConvertWaypoint(this, commonData);
    }
    
    public void SetVectorName(string vectorName, int index)
    {
        // For example, vectorName "Left" with index 2 gives "Vector_Left_2" for both the id and
        // the spoken name.
        string subName = $"Vector_{vectorName}_{index}";
        nameId = subName;
        _nameSpoken = subName;
        
        hasInternalName = true;
    }

    public enum AltitudeRestriction
    {
        None = 0,
        AboveLower,
        BelowLower,
        AtLower,
        WithinUpperLower,
        AboveUpper
    }

    public enum SpeedRestriction
    {
        None = 0,
        At, 
        AtAbove, 
        AtBelow,
    }
    
    /// <summary>
    /// True for any restriction type other than None, whatever the bound values are.
    /// </summary>
    public bool HasAltRestriction => altitudeRestrictionType != AltitudeRestriction.None;
    public bool HasSpeedRestriction => speedRestrictionType != SpeedRestriction.None;
}
