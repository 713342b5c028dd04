/*
 * Serialisable data shapes for SIDs, STARs and approaches, built from legs. Each leg names a fix
 * with its type and region, altitude and speed limits, position, theta and course, plus flags for
 * its approach fix role. ApproachLeg, FinalApproachLeg and MissedApproachLeg declare identical
 * fields, and Approach keeps final and missed segments in separate typed lists. Sid and Star both
 * group legs into runway transitions, a common leg list and en-route transitions. Each transition
 * and procedure stores a count next to each of its lists.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class ApproachLeg
{
    public string legType;
    public string fixICAO;
    public string fixRegion;
    public string fixType;
    public string altDescription;
    public int alt1;
    public int alt2;
    public double speedLimit;
    public string speedDescription;
    public double fixLatitude;
    public double fixLongitude;
    public double theta;
    public double course;

    public bool isIAF; // Initial Approach Fix
    public bool isIF;  // Intermediate Fix
    public bool isFAF; // Final Approach Fix
    public bool isMAP; // Missed Approach Point
}

[System.Serializable]
public class FinalApproachLeg
{
    public string legType;
    public string fixICAO;
    public string fixRegion;
    public string fixType;
    public string altDescription;
    public int alt1;
    public int alt2;
    public double speedLimit;
    public string speedDescription;
    public double fixLatitude;
    public double fixLongitude;
    public double theta;
    public double course;

    public bool isIAF; // Initial Approach Fix
    public bool isIF;  // Intermediate Fix
    public bool isFAF; // Final Approach Fix
    public bool isMAP; // Missed Approach Point
}

[System.Serializable]
public class MissedApproachLeg
{
    public string legType;
    public string fixICAO;
    public string fixRegion;
    public string fixType;
    public string altDescription;
    public int alt1;
    public int alt2;
    public double speedLimit;
    public string speedDescription;
    public double fixLatitude;
    public double fixLongitude;
    public double theta;
    public double course;

    public bool isIAF; // Initial Approach Fix
    public bool isIF;  // Intermediate Fix
    public bool isFAF; // Final Approach Fix
    public bool isMAP; // Missed Approach Point
}

[System.Serializable]
public class ApproachTransition
{
    public string name;
    public string approachType;
    /// <summary>
    /// numberLegs is a separate field from legs.Count, and nothing here keeps the two equal.
    /// </summary>
    public int numberLegs;
    public List<ApproachLeg> legs;
}

[System.Serializable]
public class Approach
{
    public bool isVisual;
    public string runwayIdentifier;
    public string approachType;
    public string approachSuffix;
    /// <summary>
    /// These counts sit beside the three lists, and nothing in this class keeps them in step with
    /// the list sizes.
    /// </summary>
    public int numberTransitions;
    public int numberFinalApproachLegs;
    public int numberMissedApproachLegs;
    public List<ApproachTransition> approachTransitions;
    public List<FinalApproachLeg> finalApproachLegs;
    public List<MissedApproachLeg> missedApproachLegs;
}

[System.Serializable]
public class EnrouteTransition
{
    public string name;
    public int numberLegs;
    /// <summary>
    /// En-route and runway transitions reuse ApproachLeg for their legs, as do the common leg lists
    /// of Sid and Star.
    /// </summary>
    public List<ApproachLeg> legs;
}

[System.Serializable]
public class RunwayTransition
{
    public string runwayIdentifier;
    public int numberLegs;
    public List<ApproachLeg> legs;
}

[System.Serializable]
public class Sid
{
    public string name;
    /// <summary>
    /// As with Approach, these counts are plain fields independent of the lists below.
    /// </summary>
    public int numberEnrouteTransitions;
    public int numberRunwayTransitions;
    public int numberApproachLegs;

    public List<RunwayTransition> runwayTransitions;
    public List<ApproachLeg> approachLegs;
    public List<EnrouteTransition> enrouteTransitions;
}

[System.Serializable]
public class Star
{
    /// <summary>
    /// Star has the same members as Sid in a different order; binding by name makes the order
    /// irrelevant to serialised data.
    /// </summary>
    public string name;
    public int numberEnrouteTransitions;
    public int numberRunwayTransitions;
    public int numberApproachLegs;
    public List<EnrouteTransition> enrouteTransitions;
    public List<ApproachLeg> approachLegs;
    public List<RunwayTransition> runwayTransitions;
}
