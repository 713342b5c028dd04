/*
 * Geodesy helpers on WorldCoordinate values in degrees. Two methods offset a position by metres
 * north and east: one takes a flat small-angle step on a sphere, and the other uses the iterative
 * Vincenty direct formula on the WGS84 ellipsoid. A haversine great-circle distance is returned in
 * metres or miles. The methods share only the constants below.
 */
using System;
using UnityEngine;

public static class SphericalUtilities
{
    /// <summary>
    /// Equatorial radius in kilometres, equal to a / 1000.
    /// </summary>
    public const double EarthRadius = 6378.137;
    public const double EarthRadiusMeters = 6371000.0;

    // WGS84 ellipsoid parameters for Vincenty formula
    public const double a = 6378137.0;             // Semi-major axis (equatorial radius) in meters
    public const double f = 0.0033528106647474805;              // Flattening
    public const double b = 6356752.314245179;           // Semi-minor axis (polar radius) in meters

    /// <summary>
    /// Treats offsetLat as metres north and offsetLong as metres east on a sphere of
    /// EarthRadiusMeters. The east step is divided by cos(latitude) because meridians converge.
    /// Example: 1000 m north adds about 0.009 degrees. Results are not wrapped into ±90 or ±180.
    /// </summary>
    public static WorldCoordinate CalculateNewPositionLatLong(WorldCoordinate source, double offsetLat, double offsetLong)
    {
        // Convert source coordinates from degrees to radians
        double sourceLatRad = source.latitude * (Math.PI / 180.0);
        double sourceLonRad = source.longitude * (Math.PI / 180.0);

        // Calculate the angular offsets in radians
        double deltaLat = offsetLat / EarthRadiusMeters;
        double deltaLon = offsetLong / EarthRadiusMeters;

        // Calculate the new latitude and longitude in radians
        double newLatRad = sourceLatRad + deltaLat;
        double newLonRad = sourceLonRad + deltaLon / Math.Cos(sourceLatRad);

        // Convert the new latitude and longitude back to degrees
        double newLatDeg = newLatRad * (180.0 / Math.PI);
        double newLonDeg = newLonRad * (180.0 / Math.PI);

        return new WorldCoordinate(newLatDeg, newLonDeg);
    }

    public static WorldCoordinate CalculateNewPositionLatLongVincenty(WorldCoordinate source, double offsetLat, double offsetLong)
    {
        // Convert initial coordinates to radians
        double initialLatRad = source.latitude * (Math.PI / 180.0);
        double initialLonRad = source.longitude * (Math.PI / 180.0);

        // Calculate distance and azimuth
        double distance = Math.Sqrt(offsetLat * offsetLat + offsetLong * offsetLong);
        // Atan2(east, north) gives the azimuth clockwise from north. Example: 3000 m north and
        // 4000 m east give 5000 m at about 53.13 degrees.
        double azimuth = Math.Atan2(offsetLong, offsetLat);

        double sinAlpha1 = Math.Sin(azimuth);
        double cosAlpha1 = Math.Cos(azimuth);

        double tanU1 = (1 - f) * Math.Tan(initialLatRad);
        double cosU1 = 1 / Math.Sqrt(1 + tanU1 * tanU1);
        double sinU1 = tanU1 * cosU1;

        double sigma1 = Math.Atan2(tanU1, cosAlpha1);
        double sinAlpha = cosU1 * sinAlpha1;
        double cosSqAlpha = 1 - sinAlpha * sinAlpha;
        // uSq, A and B are Vincenty's series terms for this azimuth and latitude; they stay fixed
        // while sigma converges.
        double uSq = cosSqAlpha * (a * a - b * b) / (b * b);
        double A = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
        double B = uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq)));

        double sigma = distance / (b * A);
        double sigmaPrime;
        double cos2SigmaM, sinSigma, cosSigma, deltaSigma;

        // Refines the angular distance sigma until two successive values differ by at most 1e-12
        // radians.
        do
        {
            cos2SigmaM = Math.Cos(2 * sigma1 + sigma);
            sinSigma = Math.Sin(sigma);
            cosSigma = Math.Cos(sigma);
            deltaSigma = B * sinSigma * (cos2SigmaM + B / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM) -
                B / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));

            sigmaPrime = sigma;
            sigma = distance / (b * A) + deltaSigma;

        } while (Math.Abs(sigma - sigmaPrime) > 1e-12);

        double tmp = sinU1 * sinSigma - cosU1 * cosSigma * cosAlpha1;
        double finalLat = Math.Atan2(
            sinU1 * cosSigma + cosU1 * sinSigma * cosAlpha1,
            (1 - f) * Math.Sqrt(sinAlpha * sinAlpha + tmp * tmp)
        );

        double lambda = Math.Atan2(sinSigma * sinAlpha1, cosU1 * cosSigma - sinU1 * sinSigma * cosAlpha1);
        double C = f / 16 * cosSqAlpha * (4 + f * (4 - 3 * cosSqAlpha));
        double L = lambda - (1 - C) * f * sinAlpha * (
            sigma + C * sinSigma * (cos2SigmaM + C * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));

        // Longitude is offset by L and is not normalised, so results can pass 180.
        double finalLon = initialLonRad + L;

        // Convert back to degrees
        double finalLatDeg = finalLat * (180.0 / Math.PI);
        double finalLonDeg = finalLon * (180.0 / Math.PI);

        return new WorldCoordinate(finalLatDeg, finalLonDeg);
    }

    /// <summary>
    /// Haversine in float precision on the mean radius. Here a is a local variable that shadows the
    /// ellipsoid constant.
    /// </summary>
    public static float SpericalDistanceMeters(WorldCoordinate source, WorldCoordinate target)
    {
        float lat1Rad = Mathf.Deg2Rad * source.LatitudeFloat;
        float lat2Rad = Mathf.Deg2Rad * target.LatitudeFloat;

        float longDifference = Mathf.Deg2Rad * (target.LongitudeFloat - source.LongitudeFloat);
        float latDifference = Mathf.Deg2Rad * (target.LatitudeFloat - source.LatitudeFloat);

        float a = Mathf.Pow(Mathf.Sin(latDifference / 2), 2) + Mathf.Cos(lat1Rad) * Mathf.Cos(lat2Rad) * Mathf.Pow(Mathf.Sin(longDifference / 2), 2);
        float c = 2 * Mathf.Atan2(Mathf.Sqrt(a), Mathf.Sqrt(1 - a));

        // Value is in metres.
        var distance = (float)EarthRadiusMeters * c;
        return distance;
    }
    /// <summary>
    /// Example: 10000 m becomes about 6.21 miles.
    /// </summary>
    public static float SpericalDistanceMiles(WorldCoordinate source, WorldCoordinate target)
    {
        // Converts the metres value to miles.
        return SpericalDistanceMeters(source, target) / 1000f * 0.621371f;
    }
}
