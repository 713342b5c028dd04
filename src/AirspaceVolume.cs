using System.Collections.Generic;

/// <summary>
/// One 3D airspace volume: a closed horizontal footprint extruded between a floor and
/// a ceiling. It IS a <see cref="Region"/>, built from the footprint coordinates, so it
/// gets the drawing geometry (Polygon/Center/Range) at no extra cost and adds the
/// altitude band the flat centers do not carry.
///
/// Sourced from the "airspace" table - one row per 3D volume.
/// </summary>
public class AirspaceVolume : Region
{
    private readonly string name;
    /// <summary>
    /// The base Region supplies Name through this override, so the table name is what the rest of
    /// the code sees.
    /// </summary>
    public override string Name => name;

    /// <summary>
    /// Intent of the volume - restricted, prohibited, danger, controlled or other.
    /// </summary>
    public readonly AirspaceCategory Category;

    /// <summary>
    /// Airspace class of the volume.
    /// </summary>
    public readonly AirspaceClass Class;

    /// <summary>
    /// True for a hazardous-activity area - independent of the Restricted/Danger split.
    /// </summary>
    public readonly bool IsHazard;

    /// <summary>
    /// Floor - numeric value, ft; its reference is <see cref="MinDatum"/>.
    /// </summary>
    public readonly int MinAlt;

    /// <summary>
    /// Floor - the reference <see cref="MinAlt"/> is expressed against.
    /// </summary>
    public readonly AltitudeDatum MinDatum;

    /// <summary>
    /// Ceiling - numeric value, ft; its reference is <see cref="MaxDatum"/>.
    /// </summary>
    public readonly int MaxAlt;

    /// <summary>
    /// Ceiling - the reference <see cref="MaxAlt"/> is expressed against. If
    /// <see cref="AltitudeDatum.Unlimited"/> the volume has no ceiling.
    /// </summary>
    public readonly AltitudeDatum MaxDatum;

    /// <summary>
    /// The footprint bounding box - longitude/latitude.
    /// </summary>
    public readonly double MinLon;
    public readonly double MinLat;
    public readonly double MaxLon;
    public readonly double MaxLat;

    public AirspaceVolume(string name, AirspaceCategory category, AirspaceClass airspaceClass,
                          bool isHazard,
                          int minAlt, AltitudeDatum minDatum, int maxAlt, AltitudeDatum maxDatum,
                          double minLon, double minLat, double maxLon, double maxLat,
                          IEnumerable<WorldCoordinate> coordinates)
        : base(coordinates, new FrequencyCenter[0])
    {
        this.name = name;
        Category = category;
        Class = airspaceClass;
        IsHazard = isHazard;
        MinAlt = minAlt;
        MinDatum = minDatum;
        MaxAlt = maxAlt;
        MaxDatum = maxDatum;
        MinLon = minLon;
        MinLat = minLat;
        MaxLon = maxLon;
        MaxLat = maxLat;
    }

    /// <summary>
    /// Floor in feet MSL at the given ground position. An AGL floor is stored as
    /// height above terrain, and terrain is not flat over a volume's footprint,
    /// so the datum must be resolved against the actual point being tested.
    /// </summary>
    public double FloorFeetMsl(WorldCoordinate coord)
    {
        if (MinDatum == AltitudeDatum.Agl)
        {
            // With 2000 ft AGL over terrain at 800 ft, the floor is 2800 ft MSL.
            return MinAlt + GroundElevationFeet(coord);
        }
        return MinAlt;
    }

    /// <summary>
    /// Ceiling in feet MSL at the given ground position.
    /// An open ceiling is <see cref="AltitudeDatum.Unlimited"/> and never cuts off.
    /// </summary>
    public double CeilingFeetMsl(WorldCoordinate coord)
    {
        // With MaxValue, the ContainsAltitude check below is true for any altitude at or above the
        // floor.
        if (MaxDatum == AltitudeDatum.Unlimited) return double.MaxValue;
        if (MaxDatum == AltitudeDatum.Agl) return MaxAlt + GroundElevationFeet(coord);
        return MaxAlt;
    }

    /// <summary>True if a pilot flying <paramref name="altitudeFeetMsl"/> at
    /// <paramref name="coord"/> is between the volume's floor and ceiling.</summary>
    public bool ContainsAltitude(double altitudeFeetMsl, WorldCoordinate coord)
        => altitudeFeetMsl >= FloorFeetMsl(coord) && altitudeFeetMsl <= CeilingFeetMsl(coord);

    private static int GroundElevationFeet(WorldCoordinate coord)
    {
        int elevation = TerrainWrapper.GetElevation(coord);

        // Treat a missing height as sea level.
        return elevation >= 0 ? elevation : 0;
    }
}
