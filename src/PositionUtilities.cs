/*
 * Static geometry helpers for a flat Unity world where headings are compass degrees (0 along +Z,
 * 90 along +X) and one Unity unit stands for 10 metres, since feet and metres are scaled by 0.1
 * and nautical miles are recovered through 1852 m. Bearing helpers wrap angles and classify a
 * target as front, behind, left, right, by clock position or by relative motion. Vector helpers
 * turn headings into directions and project aircraft forward. A parser reads ARINC 424
 * latitude/longitude strings, and the ground-navigation section builds rectilinear XZ waypoint
 * lists that CollapseColinear then thins. Every method is static and keeps no state, so calls can
 * come in any order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Splines;

public static class PositionUtilities
{
    // Cone from the aircraft nose forward (direct placement / factor==1 visibility).
    public const float FieldInSightConeHalfAngleDeg = 30f;

    // Wider nose-forward cone.
    public const float FieldInSightFacingMaxAngleDeg = 70f;

    #region Bearings
    /// <summary>
    /// Subtracts the bearings and adds 360 once if the result is negative; referenceBearing is
    /// taken modulo 360 before the subtraction. Example: reference 350 and target 10 give 10 - 350
    /// = -340, which becomes 20.
    /// </summary>
    public static float ReturnRelativeBearing(float referenceBearing, float targetBearing)
    {
        float relative = (targetBearing - referenceBearing % 360);
        if (relative < 0) relative += 360;
        return relative;
    }
    /// <summary>
    /// Works on the aircraft's horizontal offset from the threshold. It returns false beyond
    /// visibilityNm, and otherwise true only if that offset lies within halfAngleDeg of the
    /// direction opposite runwayDir.
    /// </summary>
    public static bool IsInRunwayVisibilityCone(Vector3 thresholdPos, Vector3 runwayDir, Vector3 aircraftPos, float visibilityNm, float halfAngleDeg)
    {
        Vector3 toAircraft      = aircraftPos - thresholdPos;
        toAircraft.y = 0;

        // Units become nautical miles by dividing by 0.1 to get metres and then by 1852. Example:
        // visibilityNm 5 allows up to 926 units.
        if ((toAircraft.magnitude / 0.1f / 1852f) > visibilityNm)
            return false;
        // An aircraft on the threshold has no direction to test, so it counts as inside.
        if (toAircraft.sqrMagnitude < 0.0001f)
            return true;

        // The runway direction is flattened and normalised, so a sloped runwayDir does not change
        // the angle.
        Vector3 runwayFlat  = new Vector3(runwayDir.x, 0, runwayDir.z).normalized;

        // Forward = away from threshold
        Vector3 expectedDir = (-runwayFlat);
        return Vector3.Angle(toAircraft.normalized, expectedDir) <= halfAngleDeg;
    }

    /// <summary>
    /// Each clock hour spans 30 degrees of relative bearing, so the bearing is divided by the 30 in
    /// FieldInSightConeHalfAngleDeg and rounded. Example: heading 90 and target bearing 185 give a
    /// relative 95, and 95/30 = 3.17 gives 3 o'clock; a relative 350 rounds to 12.
    /// </summary>
    public static int ReturnClockPosition(float observerHeading, float bearingToTarget)
    {
        float relativeBearing = ReturnRelativeBearing(observerHeading, bearingToTarget);
        int clock = Mathf.RoundToInt(relativeBearing / FieldInSightConeHalfAngleDeg);
        // Relative bearings under 15 degrees round to 0, which is reported as 12.
        if (clock == 0)
            clock = 12; // 12 o'clock is straight ahead

        if (clock > 12)
            clock -= 12; // Adjust for clock position

        return clock;
    }

    /// <summary>
    /// Headings within 30 degrees of each other are SameDirection and headings 150 or more apart
    /// are Opposite. Otherwise the side the target is on is compared with the side its heading
    /// points toward.
    /// </summary>
    public static RelativeMovement ReturnRelativeMovement(
    float observerHeading,
    float targetHeading,
    float bearingToTarget)
    {
        // DeltaAngle gives the shortest difference, so headings 350 and 10 are 20 apart.
        float delta = Mathf.Abs(Mathf.DeltaAngle(observerHeading, targetHeading));

        if (delta <= FieldInSightConeHalfAngleDeg)
            return RelativeMovement.SameDirection;

        if (delta >= 150f)
            return RelativeMovement.Opposite;

        // Relative bearings from 0 up to 180 place the target on the observer's right.
        bool fieldRight = ReturnRelativeBearing(observerHeading, bearingToTarget) < 180f;
        // right receives the observer's forward vector, which toRight below turns a quarter turn
        // clockwise.
        Vector3 right = ReturnVectorFromHeading(observerHeading);
        Vector3 targetForward = ReturnVectorFromHeading(targetHeading);

        // 90° right of observer forward: (z, 0, -x)
        Vector3 toRight = new Vector3(right.z, 0f, -right.x);
        // True when the target's heading has a component toward the observer's right. Example:
        // observer 0 and target 90 give targetForward (1,0,0) against toRight (1,0,0), so true.
        bool headingRight = Vector3.Dot(targetForward, toRight) > 0f;

        if (fieldRight && !headingRight)
            return RelativeMovement.CrossingRightToLeft;

        if (!fieldRight && headingRight)
            return RelativeMovement.CrossingLeftToRight;

        // Reached when the target is on the right heading right, or on the left heading left.
        return RelativeMovement.Converging;
    }

    /// <summary>True when the nose points at the runway reference (half-angle from forward).</summary>
    public static bool IsNoseTowardThreshold(
        Vector3 aircraftPos,
        Vector3 aircraftForward,
        Vector3 thresholdPos,
        float maxAngleDeg)
    {
        // Height is dropped so only the horizontal angle counts. A threshold directly below the
        // aircraft, or a vertical forward vector, is treated as facing it.
        Vector3 toThreshold = thresholdPos - aircraftPos;
        toThreshold.y = 0f;
        if (toThreshold.sqrMagnitude < 0.0001f)
            return true;

        Vector3 af = new Vector3(aircraftForward.x, 0f, aircraftForward.z);
        if (af.sqrMagnitude < 0.0001f)
            return true;

        return Vector3.Angle(af.normalized, toThreshold.normalized) <= maxAngleDeg;
    }

    /// <summary>
    /// Takes the larger of the two figures. Zero, negative, or 10 and above all map to 15 nm;
    /// anything else gets 2 added. Example: 5 miles and 0 km give 7.
    /// </summary>
    public static float ResolveFieldInSightVisibilityNm(int visibilityMiles, int visibilityKms)
    {
        int v = Mathf.Max(visibilityMiles, visibilityKms);
        if (v <= 0 || v >= 10)
            return 15f;
        return v + 2f;
    }

    /// <summary>
    /// Tests a clockwise half-open arc from min up to but excluding max. When min &gt; max the arc
    /// crosses north: min 350 and max 10 accept 355 and 5 but not 10. Equal min and max accept
    /// every bearing.
    /// </summary>
    public static bool IsBearingBetween(int bearing, int min, int max)
    {
        // Adding 360 before % 360 maps any input from -360 upward into 0..359.
        bearing = (bearing + 360) % 360;
        min = (min + 360) % 360;
        max = (max + 360) % 360;

        if (min < max)
            return bearing >= min && bearing < max;
        else
            return bearing >= min || bearing < max;
    }

    #endregion
    #region Direction Vectors

    //Front or back direction globally 
    public enum FrontBehind
    {
        Front,
        Behind
    }
    public enum LeftRight
    {
        Front,
        Left,
        Right
    }
    public enum RelativeMovement
    {
        SameDirection,
        Opposite,
        CrossingRightToLeft,
        CrossingLeftToRight,
        Converging
    }
    /// <summary>
    /// Turns the bearing into a unit XZ vector with 0 along +Z, then compares it with dir2 by dot
    /// product.
    /// </summary>
    public static FrontBehind ReturnFrontBehindFromBearing(float bearing, Vector3 dir2)
    {
        Vector3 dir1 = Quaternion.Euler(0, bearing, 0) * Vector3.forward;
        return ReturnFrontBehind(dir1, dir2);
    }
    /// <summary>
    /// Checks in the XZ plane whether point lies in a rectangle whose long axis runs from rectStart
    /// to rectEnd. widthFeet is the allowed distance either side of that axis, because the
    /// converted width is doubled and then halved. Example: widthFeet 150 allows 4.572 units each
    /// side.
    /// </summary>
    public static bool ReturnPointWithinRectangle(Vector3 point, Vector3 rectStart, Vector3 rectEnd, float widthFeet)
    {
        Vector2 landingPosition = new Vector2(point.x, point.z);
        Vector2 runwayThreshold = new Vector2(rectStart.x, rectStart.z);
        Vector2 runwayEnd = new Vector2(rectEnd.x, rectEnd.z);

        // Convert width from feet to Unity units
        float runwayWidth = PositionUtilities.ConvertFeetToUnityUnits(widthFeet, 0f) * 2;

        // Calculate the direction and length of the runway
        Vector2 runwayDirection = (runwayEnd - runwayThreshold).normalized;
        float runwayLength = Vector2.Distance(runwayThreshold, runwayEnd);

        // Half dimensions
        Vector2 halfSize = new Vector2(runwayLength * 0.5f, runwayWidth * 0.5f);

        // Runway center
        Vector2 center = (runwayThreshold + runwayEnd) * 0.5f;

        // Rotation (to align runway along X)
        float rotationAngle = -Mathf.Atan2(runwayDirection.y, runwayDirection.x);

        // Vector from center to landing position
        Vector2 localPoint = landingPosition - center;

        // Rotate point into runway-aligned space
        float rotatedX = localPoint.x * Mathf.Cos(rotationAngle) - localPoint.y * Mathf.Sin(rotationAngle);
        // Together with rotatedX, this rotates the offset by -atan2 of the runway direction, which
        // puts the runway axis on +X so the bounds test is axis-aligned.
        float rotatedY = localPoint.x * Mathf.Sin(rotationAngle) + localPoint.y * Mathf.Cos(rotationAngle);

        Vector2 rotatedPoint = new Vector2(rotatedX, rotatedY);

        // Check if within rectangle bounds
        return Mathf.Abs(rotatedPoint.x) <= halfSize.x && Mathf.Abs(rotatedPoint.y) <= halfSize.y;
    }
    /// <summary>
    /// With includeFront, a near-parallel cross-product result is split by dot product. A dir2
    /// pointing the same way stays Front, and one pointing back is reported as Right, so a reversed
    /// direction is never returned as Front.
    /// </summary>
    public static LeftRight ReturnLeftRightFromBearing(float bearing, Vector3 dir2, bool includeFront = true)
    {
        Vector3 dir1 = Quaternion.Euler(0, bearing, 0) * Vector3.forward;
        if (!includeFront) return ReturnLeftRightFromVectors(dir1, dir2, includeFront);

        LeftRight out1 = ReturnLeftRightFromVectors(dir1, dir2, includeFront);
        if (out1 != LeftRight.Front) return out1;

        FrontBehind front = ReturnFrontBehindFromBearing(bearing, dir2);
        return (front == FrontBehind.Behind) ? LeftRight.Right : LeftRight.Front;
    }
    //Side of the cock pit of the aircraft, left or right, based on bearing input
    public static LeftRight ReturnLeftRightFromVectors(Vector3 primaryDirection, Vector3 checkDirection, bool includeFront = true)
    {
        // The Y of the cross product is positive when checkDirection lies clockwise of
        // primaryDirection seen from above; for example, forward (0,0,1) and check (1,0,0) give
        // +1, which is Right. Inputs are not normalised, so the 0.1 dead zone scales with their
        // lengths; for unit vectors it is about 5.7 degrees.
        float cross = Vector3.Dot(Vector3.Cross(primaryDirection, checkDirection), Vector3.up);
        float threshold = includeFront ? 0.1f : 0f;
        if (cross > threshold) return LeftRight.Right;
        // With includeFront false the threshold is 0, so an exactly parallel pair (cross 0) falls
        // through to Left.
        if (cross <= -threshold) return LeftRight.Left;
        return LeftRight.Front;
    }
    //Front or back direction
    public static FrontBehind ReturnFrontBehind(Vector3 dir1, Vector3 dir2)
    {
        // A dot of exactly zero, which is a perpendicular pair, counts as Behind.
        float dot = Vector3.Dot(dir1, dir2);
        if (dot > 0)
        {
            return FrontBehind.Front;
        }
        else
        {
            return FrontBehind.Behind;
        }
    }
    /// <summary>
    /// Adds value to bearing and wraps the sum into 0..359; the second modulo handles negative
    /// sums. Examples: 350 + 20 gives 10, and 5 - 20 gives 345.
    /// </summary>
    public static int ConstrainBearing(int bearing, int value)
    {
        //Constrain bearing between 0 and 359
        return ((bearing + value) % 360 + 360) % 360;
    }
    /// <summary>
    /// Steps valueBearing through offsets from -tolorance to tolorance-1 and looks for
    /// targetBearing. Example: tolorance 5 checks value-5 through value+4. A tolorance of zero or
    /// less passes only on exact equality.
    /// </summary>
    public static bool ValueWithinBearing(int targetBearing, int valueBearing, int tolorance)
    {
        if (targetBearing == valueBearing)
            return true;

        int totalModulus = tolorance * 2;
        int iteration = -tolorance;
        for (int i = 0; i < totalModulus; i++)
        {
            if (ConstrainBearing(valueBearing, iteration) == targetBearing)
                return true;
            iteration++;
        }
        return false;
    }
    #endregion
    #region Positions
    /// <summary>
    /// Takes the yaw of the look rotation from fromPos to toPos (0 along +Z, increasing clockwise),
    /// offsets it by the declination and wraps it to 0..360.
    /// </summary>
    public static float ReturnBearingToPosition(Vector3 toPos, Vector3 fromPos, int magneticDeclination = 0)
    {
        Quaternion lookRotation = Quaternion.LookRotation((toPos - fromPos).normalized, Vector3.up);
        return AdjustHeadingWithDeclination(lookRotation.eulerAngles.y, magneticDeclination);
    }
    public static float ReturnHeadingFromVector(Vector3 dir, int magneticDeclination = 0)
    {
        return AdjustHeadingWithDeclination(Quaternion.LookRotation(dir, Vector3.up).eulerAngles.y, magneticDeclination);
    }
    /// <summary>
    /// The counterpart of ReturnHeadingFromVector on the flat plane: 0 gives (0,0,1) and 90 gives
    /// (1,0,0).
    /// </summary>
    public static Vector3 ReturnVectorFromHeading(float heading)
    {
        return (Quaternion.Euler(0, heading, 0) * Vector3.forward).normalized;
    }
    //Get projected position of aircraft based on speed and available time
    public static Vector3 ProjectAircraftPositionBySpeed(Aircraft aircraft, float projectionTimeSeconds = 10f)
    {
        // Outside play mode no aircraft data is read and the origin is returned.
        if (!Application.isPlaying) return Vector3.zero;
        var speed = aircraft.AircraftData.GroundSpeedKnots;
        // Non-player aircraft whose ground speed differential is zero are projected on airspeed
        // instead of ground speed.
        if (!aircraft.IsPlayer &&
            aircraft.AircraftData.GroundSpeedDifferentialKnots == 0)
            speed = aircraft.AircraftData.AirSpeedKnots;
        // Speed is clamped to 70..500 knots; the lower bound is the value of
        // FieldInSightFacingMaxAngleDeg.
        float clampedSpeed = Mathf.Clamp(speed, PositionUtilities.FieldInSightFacingMaxAngleDeg, 500f);

        Vector3 startPos = aircraft.WorldPosition.Position;
        Vector3 forwardDir = ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue);
        float speedMetersPerSecond = clampedSpeed * 0.5144444f; // Convert knots to m/s
        // Metres are scaled by 0.1 to Unity units and laid along the true heading, with height
        // unchanged. Example: 120 knots for 10 s is 61.73 m/s, which is 617.3 m or 61.73 units.
        Vector3 projectedPos = startPos + projectionTimeSeconds * speedMetersPerSecond
                                    * 0.1f * forwardDir;
        return projectedPos;
    }
    #endregion
    #region Distances
    public static float ConvertFeetToUnityUnits(float feet, float extraDistanceMeters)
    {
        // Feet become metres through 0.3048, the extra metres are added, and the sum is scaled to
        // units. Example: 1000 ft with 0 m gives 30.48 units.
        return (feet * 0.3048f + extraDistanceMeters) * 0.1f;
    }
    public static bool DistanceWithinFeet(float feet, Vector3 p1, Vector3 p2, float extraDistanceMeters = 0f)
    {
        float convertedValue = ConvertFeetToUnityUnits(feet, extraDistanceMeters);
        return Vector3.Distance(p1, p2) <= convertedValue;
    }
    public static bool DistanceWithinMeters(float meters, Vector3 p1, Vector3 p2)
    {
        float convertedValue = meters * 0.1f;
        return Vector3.Distance(p1, p2) <= convertedValue;
    }
    #endregion
    #region Misc
    /// <summary>
    /// Returns magnetic minus true, wrapped into -180..180, which is the value
    /// AdjustHeadingWithDeclination adds to a true heading. Example: true 10 and magnetic 350 give
    /// -340, inverted to 340 and wrapped to -20; then 10 + (-20) normalises back to 350.
    /// </summary>
    public static int CalculateMagneticDeclination(int trueHeading, int magneticHeading)
    {
        int d = trueHeading - magneticHeading; //large corrections may cause heading to traverse zero
        d *= -1; //invert
        if (d > 180) //map back to between -180 (left) to + 180 (right)
        {
            d -= 360;
        }
        else if (d < -180)
        {
            d += 360;
        }
        return d;
    }
    /// <summary>
    /// Heading in Globally a true measurement in degrees of the headings direction.  Declination is the adjustment for magnetic adjustment.
    /// To adjust to magnetic you need to adjust the declination, magnetic headings are adjusted.
    /// Declination values are Plus for incremental readings, and negative to -360 for decremental readings.
    /// </summary>
    /// <param name="trueHeading"></param>
    /// <param name="declination"></param>
    /// <returns></returns>
    public static float AdjustHeadingWithDeclination(float trueHeading, float declination)
    {
        return NormalizeAngleTo360(trueHeading + declination);
    }
    public static Vector3 ReturnPositionFromBearingAndDistance(Vector3 startPosition, float distance, float bearing)
    {
        // Converts degrees to radians. Sine feeds x and cosine feeds z, so bearing 0 moves along
        // +Z and 90 along +X, in whatever units distance uses; y is kept.
        float bearingRadians = 0.01745329252f * bearing;

        float x = distance * Mathf.Sin(bearingRadians);
        float z = distance * Mathf.Cos(bearingRadians);

        return new Vector3(startPosition.x + x, startPosition.y, startPosition.z + z);
    }
    private static float NormalizeAngleTo360(float angle)
    {
        // C# % keeps the sign of the dividend, so -30 stays -30 and is then lifted to 330.
        angle %= 360f;
        if (angle < 0f) angle += 360f;
        return angle;
    }

    public static double GetReverseBearing(double bearing)
    {
        // Example: 270 gives 90, and 90 gives 270.
        return (bearing + 180) % 360;
    }
    #endregion

    #region Response Logic
    /// <summary>
    /// Parses an ARINC424 latitude/longitude string into a WorldCoordinate.
    /// - Throws if the input is not valid ARINC424.
    /// - Supports Lat: DD or DDMM + N/S; Lon: DDD or DDDMM + E/W.
    /// </summary>
    public static WorldCoordinate ParseAIRNC424toWorldcoord(string waypoint)
    {
        if (string.IsNullOrWhiteSpace(waypoint))
            throw new System.ArgumentException("Waypoint cannot be null or empty.", nameof(waypoint));

        // Split into lat and lon parts
        int idxLat = waypoint.IndexOfAny(new[] { 'N', 'S' });
        // Latitude ends at the first N or S in the string, and everything before it is the
        // latitude part.
        if (idxLat < 0) throw new System.FormatException("Invalid waypoint: missing 'N' or 'S'.");
        string latPart = waypoint.Substring(0, idxLat);
        char latDir = waypoint[idxLat];

        int degLat, minLat;
        if (latPart.Length == 2)
        {
            degLat = int.Parse(latPart);
            minLat = 0;
        }
        else if (latPart.Length == 4)
        {
            degLat = int.Parse(latPart.Substring(0, 2));
            minLat = int.Parse(latPart.Substring(2, 2));
        }
        else
        {
            throw new System.FormatException($"Invalid latitude format: expected 2 (DD) or 4 (DDMM) digits before '{latDir}'.");
        }

        // Minutes become a decimal fraction, and S makes the value negative. Example: 1230N04515E
        // gives latitude 12.5 and longitude 45.25.
        double latitude = degLat + (minLat / 60.0);
        if (latDir == 'S') latitude = -latitude;

        // The E/W search starts after the latitude letter, so the longitude digits are exactly
        // those between the two letters; characters after E or W are not read.
        int idxLon = waypoint.IndexOfAny(new[] { 'E', 'W' }, idxLat + 1);
        if (idxLon < 0) throw new System.FormatException("Invalid waypoint: missing 'E' or 'W'.");
        string lonPart = waypoint.Substring(idxLat + 1, idxLon - (idxLat + 1));
        char lonDir = waypoint[idxLon];

        int degLon, minLon;
        if (lonPart.Length == 3)
        {
            degLon = int.Parse(lonPart);
            minLon = 0;
        }
        else if (lonPart.Length == 5)
        {
            degLon = int.Parse(lonPart.Substring(0, 3));
            minLon = int.Parse(lonPart.Substring(3, 2));
        }
        else
        {
            throw new System.FormatException($"Invalid longitude format: expected 3 (DDD) or 5 (DDDMM) digits before '{lonDir}'.");
        }

        double longitude = degLon + (minLon / 60.0);
        if (lonDir == 'W') longitude = -longitude;

        return new WorldCoordinate(latitude, longitude);
    }
    /// <summary>
    /// The pattern is anchored at both ends, so it accepts only the four digit-length combinations
    /// with nothing before or after.
    /// </summary>
    public static bool IsValidArinc424LatLon(string waypoint)
    {
        string pattern = @"^(?:\d{4}|\d{2})[NS](?:\d{5}|\d{3})[EW]$";
        return Regex.IsMatch(waypoint, pattern);
    }

    #endregion
    #region Paths and Directions
    /// <summary>
    /// Expresses the direction to the target in the heading's own frame: headingRight is the flat
    /// right vector and upDir completes the frame. Each unit component is compared with ±0.5,
    /// roughly a 60 degree cone. Example: a target 45 degrees to the front right has forward and
    /// right components of 0.71 and gives "front right".
    /// </summary>
    public static (string, string) ReturnDirectionStrings(Vector3 originPos, Vector3 targetPos, Vector3 headingDirection)
    {
        Vector3 headingDir =  headingDirection.normalized;
        Vector3 toTarget = (targetPos - originPos).normalized;

        Vector3 headingRight = Vector3.Cross(Vector3.up, headingDir).normalized;
        Vector3 upDir = Vector3.Cross(headingDir, headingRight).normalized;

        float forwardDot = Vector3.Dot(toTarget, headingDir);
        float rightDot = Vector3.Dot(toTarget, headingRight);
        float upDot = Vector3.Dot(toTarget, upDir);

        // Vertical
        string verticalClock = "level";
        // Dot products of unit vectors lie in -1..1; the same 0.5 threshold as the horizontal
        // components is used.
        if (upDot > 0.5f) verticalClock = "above";
        else if (upDot < -0.5f) verticalClock = "below";

        // A target at the origin, or one mostly above or below, keeps "same position" because no
        // horizontal component passes ±0.5.
        string horizontalClock = "same position";
        bool inFront = forwardDot > 0.5f;
        bool behind = forwardDot < -0.5f;
        bool toLeft = rightDot < -0.5f;
        bool toRight = rightDot > 0.5f;

        if (inFront && toLeft) horizontalClock = "front left";
        else if (inFront && toRight) horizontalClock = "front right";
        else if (behind && toLeft) horizontalClock = "back left";
        else if (behind && toRight) horizontalClock = "back right";
        else if (inFront) horizontalClock = "front";
        else if (behind) horizontalClock = "behind";
        else if (toLeft) horizontalClock = "left";
        else if (toRight) horizontalClock = "right";

        return ( horizontalClock, verticalClock );
    }

    #endregion

    #region Ground Navigation

    /// <summary>
    /// Builds an orthogonal path in the XZ plane from <paramref name="start"/> to <paramref name="end"/>:
    /// a forward leg along the initial heading (null = toward the destination), a lateral leg, then the destination.
    /// The first waypoint is the start position.
    /// </summary>
    public static bool TryBuildOrthogonalPathXZ(
        Vector3 start,
        Vector3 end,
        float totalDistance,
        out List<Vector3> waypoints,
        float? initialHeadingDegrees = null,
        float maxTurnDeg = 90f,
        float minUTurnLateral = 1f,
        bool cullFirstWp = false,
        bool cullLastWp = false,
        float epsilon = 0.001f)
    {
        // waypoints stays null whenever false is returned.
        waypoints = null;
        //Cull 482.802 unity units
        totalDistance -= 482.802f;
        // A totalDistance of 482.802 or less leaves no budget, so no path is built.
        if (totalDistance <= 0f)
            return false;

        Vector2 start2 = new Vector2(start.x, start.z);
        Vector2 end2 = new Vector2(end.x, end.z);

        // Every waypoint is placed at the start's height; end.y is never read.
        float y = start.y;

        // Forward from compass heading (+X east, +Z north — matches ReturnVectorFromHeading / Quaternion.Euler yaw).
        Vector2 forward = initialHeadingDegrees.HasValue
            ? HeadingToXZ(initialHeadingDegrees.Value)
            : (end2 - start2).sqrMagnitude < epsilon * epsilon ? Vector2.right : (end2 - start2).normalized;

        // Any other maxTurnDeg is replaced by 90, and the value is not read after this.
        if (Mathf.Abs(maxTurnDeg - 90f) > 0.01f)
            maxTurnDeg = 90f;

        // Right-hand side of travel direction in 2D
        Vector2 right = new Vector2(forward.y, -forward.x);

        // along and lateral are the destination's offsets in the forward/right frame. Example:
        // heading 0 with the end 600 north and 800 east gives along 600 and lateral 800.
        Vector2 toEnd = end2 - start2;
        float along = Vector2.Dot(toEnd, forward);
        float lateral = Vector2.Dot(toEnd, right);

        // isStationary means start and end coincide. isPerpendicular means the end lies straight
        // behind on the forward line, where the general case would have no lateral leg.
        bool isStationary = toEnd.sqrMagnitude < epsilon * epsilon;
        bool isPerpendicular = Mathf.Abs(lateral) < epsilon && along < -epsilon;

        // Local path: start → … → final = `end` (real destination last).
        List<Vector3> pts = new List<Vector3>
        {
            new Vector3(start2.x, y, start2.y)
        };

        // Builds an out-and-back path: half the budget forward, then back to start. No culling or
        // collapsing is applied here.
        if (isStationary)
        {
            float halfLegForward = totalDistance * 0.5f;
            Vector2 midStationary = start2 + forward * halfLegForward;
            pts.Add(new Vector3(midStationary.x, y, midStationary.y));
            pts.Add(new Vector3(start2.x, y, start2.y));
            waypoints = pts;
            return true;
        }

        if (isPerpendicular)
        {
            // Perpendicular stub: forward → lateral → back along forward, then a perpendicular lateral ramp
            // into the destination (clamped to >= 1m so Bézier tangents are not degenerate / over-sharp).
            float stubHalf = Mathf.Max(minUTurnLateral, 1f);
            // Trace with both values at 1 and the end 50 behind: end1 is 1 ahead, end2Leg is 1 to
            // the right, end3 is 50 behind and still 1 right, and cp4 steps left onto the forward
            // line at the destination's own position.
            float rampLateral = Mathf.Max(minUTurnLateral, 1f);
            Vector2 end1 = start2 + forward * stubHalf;
            Vector2 end2Leg = end1 + right * rampLateral;
            Vector2 end3 = end2Leg - forward * (stubHalf + Mathf.Abs(along));
            Vector2 cp4 = end3 - right * rampLateral;

            pts.Add(new Vector3(end1.x, y, end1.y));
            pts.Add(new Vector3(end2Leg.x, y, end2Leg.y));
            pts.Add(new Vector3(end3.x, y, end3.y));
            pts.Add(new Vector3(cp4.x, y, cp4.y));
            pts.Add(new Vector3(end2.x, y, end2.y));
            waypoints = pts;
            return true;
        }

        // forwardSpan is the rectilinear distance to the end, and spare is whatever budget remains
        // after it, never negative.
        float forwardSpan = Mathf.Abs(along) + Mathf.Abs(lateral);
        float spare = Mathf.Max(0f, totalDistance - forwardSpan);
        // Half the spare lengthens the forward leg. An end behind the start adds -along, so the
        // leg ends spare/2 ahead rather than behind. Example: budget 2000, along 600 and lateral
        // 800 give spare 600 and forwardHalf 300, so end1Along is 900 and the final leg runs 300
        // back.
        float forwardHalf = Mathf.Max(0f, -along) + spare * 0.5f;

        float end1Along = along + forwardHalf;
        // The lateral leg is at least 482.802 units, signed toward the destination's side.
        // Mathf.Sign returns 1 for zero, so a lateral of 0 goes right.
        float end2Lateral = Mathf.Max(Mathf.Abs(lateral), 482.802f) * Mathf.Sign(lateral);

        Vector2 end1A = start2 + forward * end1Along;
        Vector2 end2LegA = end1A + right * end2Lateral;

        pts.Add(new Vector3(end1A.x, y, end1A.y));
        pts.Add(new Vector3(end2LegA.x, y, end2LegA.y));
        pts.Add(new Vector3(end2.x, y, end2.y));

        // Drops degenerate or straight-through corners first, so the cull flags act on the thinned
        // list.
        CollapseColinear(ref pts, epsilon);

        waypoints = pts;

        // Culling needs more than two points, so start and destination are never both lost; it
        // applies only in this general case.
        if (waypoints.Count > 2 && cullFirstWp)
            waypoints.Remove(waypoints.First());
        if (waypoints.Count > 2 && cullLastWp)
            waypoints.Remove(waypoints.Last());

        return true;
    }

    /// <summary>
    /// Keeps the first and last points and each middle point that forms a real corner. A point is
    /// dropped when either adjoining leg is shorter than eps, or when the 2D cross of the legs is
    /// under eps, which covers both straight continuation and straight reversal. Legs are measured
    /// from the last kept point, and the cross is unnormalised, so eps scales with leg lengths.
    /// </summary>
    private static void CollapseColinear(ref List<Vector3> pts, float eps)
    {
        if (pts.Count <= 2) return;

        List<Vector3> cleaned = new List<Vector3>(pts.Count);
        cleaned.Add(pts[0]);

        for (int i = 1; i < pts.Count - 1; i++)
        {
            Vector2 a = new Vector2(cleaned[cleaned.Count - 1].x, cleaned[cleaned.Count - 1].z);
            Vector2 b = new Vector2(pts[i].x, pts[i].z);
            Vector2 c = new Vector2(pts[i + 1].x, pts[i + 1].z);

            Vector2 ab = b - a;
            Vector2 bc = c - b;

            if (ab.magnitude < eps || bc.magnitude < eps)
                continue;

            float cross = ab.x * bc.y - ab.y * bc.x;
            if (Mathf.Abs(cross) < eps)
                continue;

            cleaned.Add(pts[i]);
        }

        cleaned.Add(pts[pts.Count - 1]);
        // The list is passed by ref because it is replaced, not edited in place.
        pts = cleaned;
    }

    /// <summary>
    /// Converts a compass heading to an XZ direction with x = sin, and with the Vector2 y standing
    /// for world z: 0 gives (0,1) and 90 gives (1,0).
    /// </summary>
    private static Vector2 HeadingToXZ(float headingDeg)
    {
        float r = headingDeg * Mathf.Deg2Rad;
        return new Vector2(Mathf.Sin(r), Mathf.Cos(r)).normalized;
    }
    #endregion
}
