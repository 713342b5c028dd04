using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Containment index over the volume footprints.
///
/// Unlike the flat centers case, this cannot be solved with a nearest-region lookup: airspaces
/// overlap, so an aircraft can be inside several at once. A caller needs EVERY volume holding
/// both the position and the altitude.
///
/// Each volume is bucketed into a coarse longitude/latitude grid at load, and a query tests
/// only the volumes registered for its cell.
/// </summary>
public class AirspaceVolumeIndex
{
    /// <summary>
    /// Grid cell size, degrees. A cell holds all volumes overlapping it, so a lookup scans only those.
    /// </summary>
    private const int CellDegrees = 1;

    private readonly List<AirspaceVolume> volumes;

    /// <summary>
    /// Cell -> indices of volumes whose bounding box covers it.
    /// </summary>
    private readonly Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();

    public AirspaceVolumeIndex(IEnumerable<AirspaceVolume> source)
    {
        // This copies the source, so the stored indices stay valid even if the caller's collection
        // changes.
        volumes = new List<AirspaceVolume>(source);

        for (int i = 0; i < volumes.Count; i++)
        {
            Register(i, volumes[i]);
        }
    }

    /// <summary>
    /// Number of volumes held, for the load log line.
    /// </summary>
    public int Count => volumes.Count;

    /// <summary>
    /// Every volume, in load order. Consumers that need the whole catalogue, rather than
    /// what is over one position, read from here.
    /// </summary>
    public IReadOnlyList<AirspaceVolume> All => volumes;

    /// <summary>
    /// Volumes containing the position, ignoring altitude.
    ///
    /// The grid cell is the cheap reject and the polygon the exact test. A footprint crossing
    /// the antimeridian is indexed on both sides of it.
    /// </summary>
    public List<AirspaceVolume> GetContaining(WorldCoordinate coordinate)
    {
        var matches = new List<AirspaceVolume>();

        // A position in a cell no volume touches returns at once, without projecting.
        if (!grid.TryGetValue(CellKey(coordinate.latitude, coordinate.longitude), out List<int> candidates))
        {
            return matches;
        }

        // The radius must match the one used to build each volume's Polygon, or the projected test
        // point will not line up with it.
        Vector3 point = TransformUtilities.TransformSphericalToCart(coordinate, 11132f);

        foreach (int index in candidates)
        {
            AirspaceVolume volume = volumes[index];
            if (PointInPolygon.Check(CoordinateUtilities.ProjectIn2D(point, volume.Center), volume.Polygon))
            {
                matches.Add(volume);
            }
        }

        return matches;
    }

    /// <summary>
    /// Volumes containing the position AND the altitude (ft MSL), floor-ascending.
    /// Floors and ceilings are resolved at THIS position, because an AGL datum rises and
    /// falls with the terrain under the volume.
    /// </summary>
    public List<AirspaceVolume> GetContaining(WorldCoordinate coordinate, double altitudeFeetMsl)
    {
        List<AirspaceVolume> horizontal = GetContaining(coordinate);
        var matches = new List<AirspaceVolume>();

        foreach (AirspaceVolume volume in horizontal)
        {
            if (volume.ContainsAltitude(altitudeFeetMsl, coordinate))
            {
                matches.Add(volume);
            }
        }

        // Floor-ascending; List.Sort is unstable, so the order of volumes tying on floor is unspecified.
        matches.Sort((a, b) =>
            a.FloorFeetMsl(coordinate).CompareTo(b.FloorFeetMsl(coordinate)));

        return matches;
    }

    // ------------------------------------------------------------------ internals

    private void Register(int index, AirspaceVolume volume)
    {
        int latLo = CellIndex(volume.MinLat);
        int latHi = CellIndex(volume.MaxLat);

        // MinLon greater than MaxLon marks a box that wraps the antimeridian, e.g. 170 to -170.
        if (volume.MinLon <= volume.MaxLon)
        {
            RegisterLonSpan(index, latLo, latHi, volume.MinLon, volume.MaxLon);
            return;
        }

        // Crosses the antimeridian: bucket both flanks.
        RegisterLonSpan(index, latLo, latHi, volume.MinLon, 180);
        // Cell index 180 also gets a bucket. A lookup only reaches it at exactly longitude 180.
        RegisterLonSpan(index, latLo, latHi, -180, volume.MaxLon);
    }

    private void RegisterLonSpan(int index, int latLo, int latHi, double lonMin, double lonMax)
    {
        int lonLo = CellIndex(lonMin);
        int lonHi = CellIndex(lonMax);

        for (int latCell = latLo; latCell <= latHi; latCell++)
        {
            for (int lonCell = lonLo; lonCell <= lonHi; lonCell++)
            {
                long key = PackCell(latCell, lonCell);

                if (!grid.TryGetValue(key, out List<int> bucket))
                {
                    bucket = new List<int>();
                    grid[key] = bucket;
                }

                bucket.Add(index);
            }
        }
    }

    private static int CellIndex(double degrees)
        => Mathf.FloorToInt((float)degrees / CellDegrees);

    // Cell indices are biased by 1000 and packed, latitude and longitude, into one long,
    // so the dict costs nothing for empty cells.
    private static long CellKey(double lat, double lon)
        => PackCell(CellIndex(lat), CellIndex(lon));

    private static long PackCell(int latCell, int lonCell)
    {
        // The +1000 bias keeps negative cells non-negative before packing. With cells in -180..180
        // the high and low halves never collide.
        long lat = latCell + 1000;
        long lon = lonCell + 1000;
        return (lat << 32) | (uint)lon;
    }
}
