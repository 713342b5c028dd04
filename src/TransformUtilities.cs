/*
 * Converts between latitude/longitude world coordinates and flat game-space positions, and
 * supplies the geometry and unit helpers built on them. TransformCoord projects a coordinate onto
 * the X/Z plane around an anchor coordinate, scaling longitude by the cosine of the anchor
 * latitude, and InverseTransformCoord undoes that projection. TransformPosition chains the two to
 * move a game position from one anchor's frame to another's. The remaining methods measure
 * distance, bearing and projection on the sphere, work with points and segments in game space, and
 * convert units. There is no mutable state, only the constants worldScale and shrinkScale.
 */
using System;
using UnityEngine;
public static class TransformUtilities
{
    public const float worldScale = 11132.0f; // Game units per degree of latitude

    /// <summary>
    /// Multiplier applied in LerpPositionByDistance to the p1–p2 distance and in
    /// NauticalMilesToMeters to the converted meters.
    /// </summary>
    public const float shrinkScale = 0.1f;

    public static Vector3 TransformCoord(this WorldCoordinate p, PlayerData playerData) 
    {
        return TransformCoord(p, playerData.PlayerWorldCoord);
    }

    public static Vector3 TransformCoord(this WorldCoordinate p, WorldCoordinate anchor)
    {
        // The anchor latitude converted to radians for Math.Cos; the east-west scale shrinks with
        // it, so one degree of longitude at 60° latitude gives 11132 * 0.5 = 5566 units.
        double latitudeCosine = 0.01745329238474369 * anchor.latitude;
        // Wraps the longitude difference into [-180, 180): anchor 179 and point -179 give ((-179 -
        // 179 + 540) % 360) - 180 = 2 degrees east, not -358.
        double delta_deg = ((p.longitude - anchor.longitude + 540.0) % 360.0) - 180.0;
        double x = delta_deg * worldScale * Math.Cos(latitudeCosine);
        // Latitude is scaled without a cosine term, so north-south distance per degree is the same
        // everywhere; y is always 0.
        double z = (p.latitude - anchor.latitude) * worldScale;
        return new Vector3((float)x, 0f, (float)z);
    }

    public static WorldCoordinate TransformCartToSpherical(Vector3 p1, float radius = 11132.0f)
    {
        // The input is normalized first, so its length and the radius argument cancel out; only
        // the direction decides the result.
        Vector3 cart = p1.normalized * radius;
        float lati = (Mathf.PI / 2) - Mathf.Acos(cart.y / radius);
        // Longitude is measured in the X/Z plane, matching TransformSphericalToCart, which puts
        // cos(lat)cos(lon) on x and cos(lat)sin(lon) on z; the sign of z picks the east or west
        // half.
        float longi = Mathf.Sign(cart.z) * Mathf.Acos(cart.x / Mathf.Sqrt(cart.x * cart.x + cart.z * cart.z));

        return new WorldCoordinate(lati * Mathf.Rad2Deg, longi * Mathf.Rad2Deg);
    }

    public static Vector3 TransformSphericalToCart(WorldCoordinate p1, float radius = 11132.0f)
    {
        double lati = MathUtilities.ConvertDegToRad(p1.latitude);
        double longi = MathUtilities.ConvertDegToRad(p1.longitude);

        Vector3 pos;
        pos.x = (float)(Math.Cos(lati) * Math.Cos(longi) * radius);
        pos.z = (float)(Math.Cos(lati) * Math.Sin(longi) * radius);
        // Latitude maps to height on y, so the poles lie on the y axis.
        pos.y = (float)(Math.Sin(lati) * radius);

        return pos;
    }
    public static WorldCoordinate InverseTransformCoord(Vector3 gamePos, PlayerData playerData)
    {
        return InverseTransformCoord(gamePos, playerData.PlayerWorldCoord);
    }

    public static WorldCoordinate InverseTransformCoord(Vector3 gamePos, WorldCoordinate anchor)
    {
        WorldCoordinate forward;
        forward = new WorldCoordinate();
        double latitudeCosine = 0.01745329238474369 * anchor.latitude;
        forward.latitude = gamePos.z / worldScale + anchor.latitude;
        // This inverts TransformCoord using the anchor latitude's cosine, but the longitude is not
        // wrapped, so it can pass ±180 when the anchor is near the antimeridian.
        forward.longitude = gamePos.x / (worldScale * Math.Cos(latitudeCosine)) + anchor.longitude; 
        return forward;
    }

    public static Vector2 InverseTransformCoordVector2(Vector3 gamePos, PlayerData playerData)
    {
        WorldCoordinate wc = playerData.PlayerWorldCoord;
        // Float copy of InverseTransformCoord against the player's anchor, returning latitude in x
        // and longitude in y.
        float latitudeCosine = 0.01745329238474369f * wc.LatitudeFloat;
        float retLat = gamePos.z / worldScale + wc.LatitudeFloat;
        float retLong = gamePos.x / (worldScale * Mathf.Cos(latitudeCosine)) + wc.LongitudeFloat;
        return new Vector2(retLat, retLong);

    }

    public static Vector3 TransformPosition(WorldCoordinate anchorFrom, WorldCoordinate anchorTo, Vector3 position)
    {
        // Converts to a world coordinate with the old anchor and back with the new one, so the
        // point stays on the same spot on Earth; the projection sets y to 0, so the original
        // height is restored on the next line.
        Vector3 retVec = TransformUtilities.TransformCoord(TransformUtilities.InverseTransformCoord(position, anchorFrom), anchorTo);
        retVec.y = position.y;
        return retVec;
    }

    public static Vector3 TransformDirection(WorldCoordinate anchorFrom, WorldCoordinate anchorTo, Vector3 direction)
    {
        float latitudeCosineAlpha = Mathf.Cos(0.01745329238474369f * (float)anchorFrom.latitude);
        float latitudeCosineBeta = Mathf.Cos(0.01745329238474369f * (float)anchorTo.latitude);
        // Near a pole the source cosine is close to zero and the ratio would blow up, so the
        // direction is returned unchanged.
        if (Mathf.Abs(latitudeCosineAlpha) < 1.0E-06f)
        {
            return direction;
        }
        // Only the east-west component is rescaled: going from latitude 0 to 60 multiplies x by
        // 0.5 / 1 = 0.5.
        direction.x *= latitudeCosineBeta / latitudeCosineAlpha;
        return direction;
    }

    public static Vector3 LerpPosition(Vector3 p1, Vector3 p2, float t)
    {
        float retX = Mathf.Lerp(p1.x, p2.x, t);
        float retZ = Mathf.Lerp(p1.z, p2.z, t);
        // Height is dropped to 0 and t is clamped to [0, 1] by Mathf.Lerp.
        return new Vector3(retX, 0f, retZ);
    }

    /// <summary>
    /// Moves from p1 towards p2 by a distance, clamped to the scaled distance between them.
    /// </summary>
    /// <param name="p1"></param>
    /// <param name="p2"></param>
    /// <param name="distance">Distance to move from p1</param>
    /// <returns></returns>
    public static Vector3 LerpPositionByDistance(Vector3 p1, Vector3 p2, float distance)
    {
        float p1_p2_dist = Vector3.Distance(p1, p2);
        p1_p2_dist = p1_p2_dist * shrinkScale;
        Vector3 directionVec = (p2 - p1).normalized;
        // The step is clamped to the distance scaled by shrinkScale, not the raw distance: with p1
        // at the origin, p2 at (100, 0, 0) and distance 50, the limit is 10 and the result is (10,
        // 0, 0).
        distance = Mathf.Clamp(distance, 0f, p1_p2_dist);
        return p1 + (directionVec * distance);
    }

    public static WorldCoordinate LerpWorldCoords(WorldCoordinate p1, WorldCoordinate p2, float t)
    {
        return LerpWorldCoordsDouble(p1, p2, t);
    }

    public static WorldCoordinate LerpWorldCoordsDouble(WorldCoordinate p1, WorldCoordinate p2, double t)
    {
        double latitude = LerpDouble(p1.latitude, p2.latitude, t);
        double longitude1 = p1.longitude;
        double longitude2 = p2.longitude;

        // Handle the wrap-around case
        double difference = longitude2 - longitude1;
        // A difference over 180 degrees means the short way crosses the antimeridian, so the
        // smaller longitude is lifted by 360 before interpolating.
        if (difference > 180)
        {
            longitude1 += 360;
        }
        else if (difference < -180)
        {
            longitude2 += 360;
        }

        double longitude = LerpDouble(longitude1, longitude2, t);

        // Normalize longitude to the range (-180, 180)
        longitude = ((longitude + 540) % 360) - 180;

        // Trace: longitudes 170 and -170 give difference -340, so longitude2 becomes 190; t = 0.5
        // gives 180, and ((180 + 540) % 360) - 180 = -180.
        return new WorldCoordinate(latitude, longitude);
    }

    public static double LerpDouble(double a, double b, double t)
    {
        // t is clamped to [0, 1], so the result never goes past a or b.
        t = Math.Max(0, Math.Min(1, t));
        return a + (b - a) * t;
    }

    public static Vector3 ReturnPositionAlongPath(Vector3 v1, Vector3 v2, Vector3 vPoint)
    {
        Vector3 vAP = vPoint - v1; // Vector from A to P
        Vector3 vAB = (v2 - v1).normalized; // Unit vector from A to B
        float segmentLength = Vector3.Distance(v1, v2);

        // Project vector vAP onto vector vAB
        float t = Vector3.Dot(vAB, vAP);

        // If point is behind the start of the line
        if (t <= 0.0f)
        {
            return v1;
        }
        // If point is beyond the end of the line
        else if (t >= segmentLength)
        {
            return v2;
        }
        else
        {
            // Calculate the position along the line
            Vector3 translationVector = vAB * t;

            return v1 + translationVector;
        }
    }

    public static Vector3 ReturnIntersectionAlongPlane(Vector3 A, Vector3 B, Vector3 C)
    {
        Vector3 AB = B - A;
        // t is not limited here, so the result lies on the infinite line through A and B and can
        // fall outside the segment.
        float t = Vector3.Dot(C - A, AB) / Vector3.Dot(AB, AB);
        Vector3 projection = A + t * AB;

        return projection;
    }

    /// <summary>
    /// Projects vPoint onto the segment v1–v2 and clamps the result to the nearer end when the
    /// projection falls outside.
    /// </summary>
    public static Vector3 PointAlongPath(Vector3 v1, Vector3 v2, Vector3 vPoint)
    {
        Vector3 vAP = vPoint - v1; // Vector from A to P
        Vector3 vAB = (v2 - v1).normalized; // Unit vector from A to B
        float segmentLength = Vector3.Distance(v1, v2);

        // Project vector vAP onto vector vAB
        float t = Vector3.Dot(vAB, vAP);

        // If point is behind the start of the line
        if (t <= 0.0f)
        {
            return v1;
        }
        // If point is beyond the end of the line
        else if (t >= segmentLength)
        {
            return v2;
        }
        else
        {
            // Calculate the position along the line
            Vector3 translationVector = vAB * t;

            return v1 + translationVector;
        }
    }

    public static float PointToLineSegmentDist(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        Vector2 ap = p - a;

        float abLenSq = ab.sqrMagnitude;
        // For a zero-length segment t would divide by zero, so the distance to that single point
        // is returned instead.
        if (abLenSq < 1e-12f)
            return Vector2.Distance(p, a); // segment ends are the same point

        // t is the projection as a fraction of ab: below 0 or above 1 the nearest point is an
        // endpoint, otherwise the perpendicular foot.
        float t = Vector2.Dot(ap, ab) / abLenSq;
        if (t < 0f) return Vector2.Distance(p, a);
        if (t > 1f) return Vector2.Distance(p, b);

        Vector2 proj = a + t * ab;
        return Vector2.Distance(p, proj);
    }

    public static float ReturnPercentAlongPath(Vector3 v1, Vector3 v2, Vector3 vPoint)
    {
        Vector3 vAP = ReturnPositionAlongPath(v1, v2, vPoint);
        // The point is first clamped onto the segment, so the fraction is also limited to [0, 1];
        // Clamp01 keeps it there.
        return Mathf.Clamp01(InverseLerp(v1, v2, vAP));
    }

    public static float InverseLerp(Vector3 a, Vector3 b, Vector3 value)
    {
        Vector3 AB = b - a;
        // Unclamped fraction of value's projection along a–b: 0 at a, 1 at b, negative behind a.
        float t = Vector3.Dot(value - a, AB) / Vector3.Dot(AB, AB);
        return t;
    }

    // Unit conversions
    public static double MetersToFeet(double feet)
    {
        return feet / 0.3048f;
    }

    public static double FeetToMeters(double feet)
    {
        // Uses 0.3048 meters per foot.
        return feet * 0.3048f;
    }

    public static double FeetToMeters(this float feet) => FeetToMeters((double)feet);

    public static float FeetToNauticalMiles(this float feet)
    {
        return feet / 6076.12f;
    }

    public static float NauticalMilesToFeet(this float miles)
    {
        return miles * 6076.12f;
    }

    public static float NauticalMilesToMeters(float miles)
    {
        // Returns game units rather than true meters, because shrinkScale is applied: 1 nautical
        // mile gives 1852 * 0.1 = 185.2.
        return miles * 1852.0f * TransformUtilities.shrinkScale;
    }

    public static float MetersToNauticalMiles(float meters)
    {
        return meters / 1852.0f;
    }

    /// <summary>
    /// This function calculates the distance in nautical miles between two world coordinates.
    /// Coordinates within 0.01 degrees of each other return 0.
    /// </summary>
    /// <param name="p1"></param>
    /// <param name="p2"></param>
    /// <returns></returns>
    public static double WorldCoordDistanceMiles(WorldCoordinate p1, WorldCoordinate p2)
    {
        float latDif = Mathf.Abs((float)p1.latitude - (float)p2.latitude);
        float longDif = Mathf.Abs((float)p1.longitude - (float)p2.longitude);
        // Both differences are checked in float degrees; anything within 0.01 degrees on both axes
        // counts as the same place.
        if (latDif <= 0.01 && longDif <= 0.01)
        {
            return 0;
        }
        double lat1Rad = System.Math.PI * p1.latitude / 180.0;
        double lat2Rad = System.Math.PI * p2.latitude / 180.0;

        double longDeltaAngle = (p1.longitude - p2.longitude);
        double deltaRad = System.Math.PI * longDeltaAngle / 180.0;

        // Spherical law of cosines; the central angle in degrees times 60 gives nautical miles, so
        // one degree of latitude along a meridian gives 60.
        double cosAngle = System.Math.Sin(lat1Rad) * System.Math.Sin(lat2Rad) +
                           System.Math.Cos(lat1Rad) * System.Math.Cos(lat2Rad) * System.Math.Cos(deltaRad);
        double angleDeg = System.Math.Acos(cosAngle) * 180.0 / System.Math.PI;
        double distInNauticalMiles = angleDeg * 60.0;
        return distInNauticalMiles;
    }

    /// <summary>
    /// This function calculates the distance in nautical miles between two world coordinates.
    /// </summary>
    /// <param name="p1"></param>
    /// <param name="p2"></param>
    /// <returns></returns>
    public static float WorldCoordDistanceMilesFloat(WorldCoordinate p1, WorldCoordinate p2)
    {
        return (float)WorldCoordDistanceMiles(p1, p2);
    }

    public static double WorldCoordDistanceKilometers(WorldCoordinate p1, WorldCoordinate p2)
    {
        return WorldCoordDistanceMiles(p1, p2) * 1.852;
    }

    public static float WorldCoordDistanceComparison(WorldCoordinate p1, WorldCoordinate p2)
    {
        // Straight-line distance in raw degrees with no cosine correction, usable only for ranking
        // nearness, not as a length.
        float v1 = Mathf.Pow(p1.LatitudeFloat - p2.LatitudeFloat, 2);
        float v2 = Mathf.Pow(p1.LongitudeFloat - p2.LongitudeFloat, 2);
        return Mathf.Abs(Mathf.Sqrt(v1 + v2));
    }

    public static float WorldCoordBearingBetween(WorldCoordinate start, WorldCoordinate end)
    {
        double lat1 = 0.01745329238474369 * start.latitude;
        double long1 = 0.01745329238474369 * start.longitude;
        double lat2 = 0.01745329238474369 * end.latitude;
        double long2 = 0.01745329238474369 * end.longitude;
        long2 -= long1;
        double num1 = Math.Cos(lat2) * Math.Sin(long2);
        double num2 = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(long2);
        // Initial great-circle bearing from start: start (0, 0) and end (0, 1) give num1 = sin(1°)
        // and num2 = 0, so atan2 returns 90, due east.
        double retVal = Math.Atan2(num1, num2);
        retVal = 57.29578f * retVal;
        // Adding 360 before the modulo maps the atan2 range (-180, 180] onto [0, 360).
        return (float)(retVal + 360.0) % 360.0f;
    }

    public static WorldCoordinate WorldCoordProjectionByBearingMeters(WorldCoordinate start, float bearing, float distance)
    {
        double lat1 = 0.01745329238474369 * start.latitude;
        double long1 = 0.01745329238474369 * start.longitude;
        // Distance in meters divided by Earth's mean radius in meters gives the angle travelled in
        // radians.
        double angularDistance = distance / 6371000.0;
        double bearingRad = 0.01745329238474369f * bearing;
        double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(angularDistance) + Math.Cos(lat1) * Math.Sin(angularDistance) * Math.Cos(bearingRad));
        double x = Math.Sin(bearingRad) * Math.Sin(angularDistance) * Math.Cos(lat1);
        double y = Math.Cos(angularDistance) - Math.Sin(lat1) * Math.Sin(lat2);
        double long2 = long1 + Math.Atan2(x, y);
        lat2 = 57.29578f * lat2;
        long2 = 57.29578f * long2;
        // The new longitude is wrapped back around ±180; the latitude from Asin already lies
        // within ±90.
        long2 = ((long2 + 540) % 360.0f) - 180.0f;
        return new WorldCoordinate(lat2, long2);
    }

    /// <summary>
    /// Returns true if two point pairs create a line and they are intersecting, false if they are not.
    /// p1 and p2 are one line, p3 and p4 are another line. This is not detecting intersection,
    /// but the intersection of line segments.
    /// </summary>
    /// <param name="p1"></param>
    /// <param name="p2"></param>
    /// <param name="p3"></param>
    /// <param name="p4"></param>
    /// <returns></returns>
    public static bool ReturnLineSegmentIntersection(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4)
    {
        Vector2 v1 = p2 - p1;
        Vector2 v2 = p3 - p4;
        Vector2 v3 = p1 - p3;
        // Solves p1 + uA·v1 = p3 + uB·(p4 - p3) with both numerators over the same denominator;
        // each segment is hit only when its fraction lies in [0, 1].
        float uANumerator = (v2.y * v3.x) - (v2.x * v3.y);
        float uADenomenator = (v1.y * v2.x) - (v1.x * v2.y);
        float uBNumerator = (v1.x * v3.y) - (v1.y * v3.x);
        float uBDenomenator = (v1.y * v2.x) - (v1.x * v2.y);
        bool doIntersect = true;
        // A zero denominator means the lines are parallel or collinear, which counts as no
        // intersection.
        if ((uADenomenator == 0f || uBDenomenator == 0f))
        {
            doIntersect = false;
        }
        else
        {
            // Comparing numerator and denominator by sign avoids dividing: for a positive
            // denominator the numerator must lie in [0, denominator], for a negative one in
            // [denominator, 0]. Endpoints touching count as an intersection.
            if (uADenomenator > 0f)
            {
                if (uANumerator < 0 || uANumerator > uADenomenator)
                {
                    doIntersect = false;
                }
            }
            else if (uANumerator > 0 || uANumerator < uADenomenator)
            {
                doIntersect = false;
            }
            if (doIntersect && uBDenomenator > 0f)
            {
                if (uBNumerator < 0 || uBNumerator > uBDenomenator)
                {
                    doIntersect = false;
                }
            }
            else if (uBNumerator > 0 || uBNumerator < uBDenomenator)
            {
                doIntersect = false;
            }
        }
        return doIntersect;
    }

    public static float MilesToDegreesLatitude(float miles)
    {
        // Sixty nautical miles per degree of latitude.
        return miles / 60;
    }

    public static float MilesToDegreesLongitude(float miles)
    {
        // A fixed divisor, so the longitude offset does not change with latitude.
        return miles / 54.6f;
    }

    public static float ReturnFeetFromMilesOfDescent(float distanceDeltaMiles, float degrees = 3f)
    {
        float tanTheta = MathF.Tan(degrees * Mathf.Deg2Rad);
        // Altitude change over a horizontal distance on a glide slope: 1 nautical mile at 3
        // degrees gives 6076.12 * tan(3°), about 318 feet.
        float altitudeDelta = TransformUtilities.NauticalMilesToFeet(distanceDeltaMiles) * tanTheta;
        return altitudeDelta;
    }

    public static Vector3 ReturnPositionOffsetFromPointByRadius(Vector3 origin, Vector3 target, float radius)
    {
        Vector3 directionVector = (target - origin).normalized;
        // The point at the given radius from origin on the line toward target; if target equals
        // origin the direction is zero and origin is returned.
        return origin + (directionVector * radius);
    }

    public static Vector3 FindIntersectionOfRadiusUsingLineVector(Vector3 sourcePos, float radius, Vector3 targetPos, Vector3 direction)
    {
        direction = direction.normalized;
        Vector3 f = targetPos - sourcePos;

        // Solves |f + t·direction| = radius for a ray from targetPos, where f is targetPos minus
        // sourcePos; a is 1 after normalization.
        float a = Vector3.Dot(direction, direction);
        float b = 2 * Vector3.Dot(f, direction);
        float c = Vector3.Dot(f, f) - (radius * radius);

        float discriminant = b * b - 4 * a * c;

        if (discriminant < 0)
        {
            return Vector3.zero; // No intersection
        }

        discriminant = Mathf.Sqrt(discriminant);

        float t1 = (-b - discriminant) / (2 * a);
        float t2 = (-b + discriminant) / (2 * a);

        // Determine which intersection point is closest to targetPos
        float t;
        // Takes the smallest t that is not negative, which is the first crossing ahead of
        // targetPos along direction.
        if (t1 >= 0 && (t1 < t2 || t2 < 0))
        {
            t = t1;
        }
        else if (t2 >= 0)
        {
            t = t2;
        }
        else
        {
            // Both roots negative means the circle lies entirely behind the ray.
            return Vector3.zero; // Both intersections are behind the direction vector
        }

        return targetPos + t * direction;
    }

    // Converts a center and a radius in miles into the four corners of a box,
    // returned as southwest, southeast, northwest, northeast.
    public static (WorldCoordinate, WorldCoordinate, WorldCoordinate, WorldCoordinate) ConvertCenterRadiusToBox(WorldCoordinate center, float radiusMiles)
    {
        float p0_longi = center.LongitudeFloat + TransformUtilities.MilesToDegreesLongitude(radiusMiles);
        float p0_lat = center.LatitudeFloat + TransformUtilities.MilesToDegreesLatitude(radiusMiles);
        WorldCoordinate coord0 = new WorldCoordinate(p0_lat, p0_longi);
        float p1_longi = center.LongitudeFloat + TransformUtilities.MilesToDegreesLongitude(radiusMiles);
        float p1_lat = center.LatitudeFloat - TransformUtilities.MilesToDegreesLatitude(radiusMiles);
        WorldCoordinate coord1 = new WorldCoordinate(p1_lat, p1_longi);
        float p2_longi = center.LongitudeFloat - TransformUtilities.MilesToDegreesLongitude(radiusMiles);
        float p2_lat = center.LatitudeFloat - TransformUtilities.MilesToDegreesLatitude(radiusMiles);
        WorldCoordinate coord2 = new WorldCoordinate(p2_lat, p2_longi);
        float p3_longi = center.LongitudeFloat - TransformUtilities.MilesToDegreesLongitude(radiusMiles);
        float p3_lat = center.LatitudeFloat + TransformUtilities.MilesToDegreesLatitude(radiusMiles);
        WorldCoordinate coord3 = new WorldCoordinate(p3_lat, p3_longi);
        // Returned as southwest, southeast, northwest, northeast: coord2, coord1, coord3, coord0.
        return (coord2, coord1, coord3, coord0);
    } 
}
