/*
 * Holds one runway's geometry and attributes as loaded from JSON: the start, extended start,
 * centre and end positions, dimensions, procedure and active-use flags, and pad, threshold and
 * overrun sizes. Only the true bearing is serialised; SetMagneticBearing fills the magnetic
 * bearing from a declination. The Return...Coord methods wrap stored latitudes and longitudes as
 * WorldCoordinate values. The Return...Pos methods convert these to scene positions through
 * TransformCoord with the player data, and the direction vectors are built from those positions.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

[System.Serializable]
public class RunwayDetails
{
    public string runwayIdentifier;
    public double latitudeStartExtended;
    public double longitudeStartExtended;
    public double latitudeStart;
    public double longitudeStart;
    public double altitudeStart;
    public double latitudeCenter;
    public double longitudeCenter;
    public double altitudeCenter;
    public double latitudeEnd;
    public double longitudeEnd;
    public double altitudeEnd;

    // Serialised as TRUE bearing. The field keeps its historical serialised
    // name to stay compatible with existing JSON.
    [JsonProperty("magneticBearingDegrees")]
    [FormerlySerializedAs("magneticBearingDegrees")]
    public double trueBearingDegrees;

    // Magnetic bearing, derived at load time. Never serialised.
    [JsonIgnore]
    public double magneticBearingDegrees;

    public int lengthFeet;
    public int widthFeet;
    public float slope;

    public int lengthFeetLanding;
    public int lengthFeetExtended;

    public bool hasParallel;
    public bool hasIls;
    public bool hasAnyProcedure;
    public bool requiresRunwayBacktrack;
    public bool runwayBacktrackClassified;

    /// <summary>
    /// Each active flag has a matching list of type constraints beside it.
    /// </summary>
    public bool isActiveDeparture;
    public List<string> isActiveDepartureTypeContraints;
    public bool isActiveArrival;
    public List<string> isActiveArrivalTypeContraints;

    public string reverseRunwayIdentifier;
    public bool isSingleEnd;

    // Minimum straight taxi from the threshold before a backtrack entry
    // becomes usable, in whole feet; -1 = unknown.
    public int bestStraightEntryFeet = -1;

    public string vfrCircuitDirection;

    // True when the runway surface is paved.
    public bool isPaved = true;

    public float blastpadLength;
    public float blastpadWidth;
    public int blastpadEnable;

    public float thresholdLength;
    public float thresholdWidth;
    public int thresholdEnable;

    public float overrunLength;
    public float overrunWidth;
    public int overrunEnable;

    public int fafAltitude;
    public WorldPosition fafPosition;

    // Derive the magnetic bearing from the true bearing and the declination.
    public void SetMagneticBearing(int magneticDeclination)
    {
        // Normalised to [0, 360) and rounded to 5 decimals.
        var magneticDeg = ((trueBearingDegrees + magneticDeclination) % 360.0 + 360.0) % 360.0;
        // The declination is added as given. E.g. true 355 with declination 10 gives 365 % 360 =
        // 5. True 3 with -10 gives -7, then -7 + 360 = 353, and 353 % 360 = 353.
        magneticBearingDegrees = System.Math.Round(magneticDeg, 5);
    }

    public bool HasExtendedThreshold
    {
        // Any positive thresholdLength counts as an extended threshold; zero or less does not.
        get { return thresholdLength > 0; }
    }

    public WorldCoordinate ReturnStartCoord(bool extendedThreshold = false)
    {
        // The default returns the plain start; true switches to the separately stored extended
        // start.
        if (extendedThreshold == false) { return new WorldCoordinate(latitudeStart, longitudeStart); }
        return new WorldCoordinate(latitudeStartExtended, longitudeStartExtended);
    }

    public WorldCoordinate ReturnLandCoord()
    {
        // This is the same point as ReturnStartCoord(false): landing uses the plain start, never
        // the extended one.
        return new WorldCoordinate(latitudeStart, longitudeStart);
    }

    public WorldCoordinate ReturnEndCoord()
    {
        return new WorldCoordinate(latitudeEnd, longitudeEnd);
    }

    public WorldCoordinate ReturnCenterCoord()
    {
        return new WorldCoordinate(latitudeCenter, longitudeCenter);
    }

    public Vector3 ReturnStartPos(PlayerData playerData, bool extendedThreshold = false)
    {
        return TransformUtilities.TransformCoord(ReturnStartCoord(extendedThreshold), playerData);
    }

    public Vector3 ReturnLandPos(PlayerData playerData)
    {
        // Landing always uses the non-extended start position.
        return TransformUtilities.TransformCoord(ReturnStartCoord(false), playerData);
    }

    public Vector3 ReturnCenterPos(PlayerData playerData)
    {
        return TransformUtilities.TransformCoord(ReturnCenterCoord(), playerData);
    }

    public Vector3 ReturnEndPos(PlayerData playerData)
    {
        return TransformUtilities.TransformCoord(ReturnEndCoord(), playerData);
    }

    public Vector3 ReturnRunwayDir(PlayerData playerData)
    {
        Vector3 runwayStart = ReturnStartPos(playerData, false);
        // The direction runs from start to centre, not start to end, normalised to unit length; a
        // zero vector results if the two points coincide.
        return (ReturnCenterPos(playerData) - runwayStart).normalized;
    }

    public Vector3 ReturnInverseRunwayDir(PlayerData playerData)
    {
        // This direction runs from end to start without using the centre, so it is the exact
        // negation of ReturnRunwayDir only when the centre lies on the start-end line.
        Vector3 runwayStart = ReturnEndPos(playerData);
        return (ReturnStartPos(playerData, false) - runwayStart).normalized;
    }
}
