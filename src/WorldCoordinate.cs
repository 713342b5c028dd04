/*
 * Holds a latitude and longitude pair in double precision, with float views for single-precision
 * consumers and a six-decimal text form.
 */
using System;

/// <summary>
/// A tuple of latitude and longitude expressed as doubles.
/// </summary>
[System.Serializable]
public struct WorldCoordinate
{
    public double latitude;
    public double longitude;
    public static WorldCoordinate invalidCoord;

    /// <summary>
    /// Casting to float keeps only about seven significant digits.
    /// </summary>
    public float LatitudeFloat { get { return (float)latitude; } }
    public float LongitudeFloat { get { return (float)longitude; } }

    public WorldCoordinate(double latitude, double longitude)
    {
        this.latitude = latitude;
        this.longitude = longitude;
    }

    public override string ToString()
    {
        // Example: (51.4775, -0.4614) prints as (lat 51.477500, lon -0.461400).
        return string.Format("(lat {0:N6}, lon {1:N6})", latitude, longitude);
    }

}
