using System;
using System.IO;
using System.Threading;
using UnityEngine;

/// <summary>
/// Max-elevation queries against the 16-file GlobeReader terrain set.
/// A max pyramid is built (or loaded from a cache) on a background thread; until it is
/// ready every query is answered by a dense scan of the raw grid cells.
/// Samples at or below 0 m and above 8848 m are ignored (ocean / invalid).
/// Coordinates are WORLD coordinates already validated by the caller (TerrainWrapper).
/// </summary>
public static class TerrainQuery
{
    /// <summary>
    /// 43200 columns span 40,030,800 m of equator, so one column is about 927.67 m; rows use the
    /// same figure.
    /// </summary>
    private const double CellMeters = 927.6666666666666; // 30 arc-seconds at the equator

    private static readonly TerrainMaxPyramid pyramid = new TerrainMaxPyramid();
    private static int buildStarted;
    private static string cachePath;

    /// <summary>True once the pyramid is built or loaded and queries take the pyramid
    /// path. False while building (the dense scan serves every query).</summary>
    public static bool IsReady => pyramid.IsReady;

    /// <summary>
    /// Kick off the one-time background build of the max pyramid. Idempotent and safe
    /// from any thread; queries arriving before it finishes use the dense scan.
    /// A cache under <c>Application.persistentDataPath</c>, keyed by the dataset
    /// signature of the loaded tile files, is loaded instead of rebuilding when present.
    /// </summary>
    public static void WarmUp()
    {
        if (cachePath == null)
        {
            try
            {
                cachePath = Path.Combine(Application.persistentDataPath, "TerrainCache", "maxpyramid.bin");
            }
            catch { cachePath = ""; }
        }
        // Only the first caller gets 0 back and starts the thread; every later call returns here,
        // so a failed build is never retried.
        if (Interlocked.Exchange(ref buildStarted, 1) != 0) return;

        // Copied into a local so the thread reads the path that was settled before it started.
        string path = cachePath;
        var t = new Thread(() =>
        {
            try
            {
                var reader = TerrainWrapper.Reader;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                long sig = reader.GetDatasetSignature();
                // A cache counts only when its stored signature matches this one, so changed tile
                // files force a rebuild.
                if (!string.IsNullOrEmpty(path) && pyramid.TryLoadCache(path, sig))
                {
                    EventLogger.Log($"[TerrainMap] Max pyramid loaded from cache in {sw.ElapsedMilliseconds}ms",
                                    forcePrint: true);
                    return;
                }
                pyramid.Build(reader);
                EventLogger.Log($"[TerrainMap] Max pyramid built in {sw.ElapsedMilliseconds}ms",
                                forcePrint: true);
                // Saved only after a build that left the pyramid ready, so a half-built pyramid is
                // never written out.
                if (pyramid.IsReady && !string.IsNullOrEmpty(path))
                {
                    pyramid.SaveCache(path, sig);
                }
            }
            catch (Exception ex)
            {
                EventLogger.Log("[TerrainMap] Max pyramid build failed: " + ex.Message,
                                forcePrint: true);
            }
        })
        {
            Name = "TerrainMaxPyramid",
            IsBackground = true
        };
        t.Start();
    }

    /// <summary>
    /// Max elevation along the straight segment start -> end, in feet.
    ///
    /// `lateralBufferMeters` widens the scanned boxes on each side of the segment.
    ///
    /// Returns -2 when the terrain files are unavailable.
    /// </summary>
    public static int GetMaxAlongSegmentFeet(WorldCoordinate start, WorldCoordinate end,
                                             double lateralBufferMeters = 0.0)
    {
        GlobeReader reader = TerrainWrapper.Reader;
        if (!reader.IsValid) return -2;

        // Start the background build if needed; until it is ready the dense scan below answers.
        WarmUp();

        // Grid coordinates are fractional cells: column 0 at 180°W, row 0 at 90°N, rows growing
        // southward.
        double gx0 = ToGridX(start.longitude), gy0 = ToGridY(start.latitude);
        double gx1 = ToGridX(end.longitude),   gy1 = ToGridY(end.latitude);

        // Unwrap across the antimeridian (segments go the short way).
        if (gx1 - gx0 > 21600.0) gx1 -= 43200.0;
        else if (gx0 - gx1 > 21600.0) gx1 += 43200.0;

        // The lateral buffer converted to columns at the segment's mid latitude and to rows.
        double midlat = (start.latitude + end.latitude) * 0.5;
        // Floored at 0.05 so cos(lat) never reaches zero near the poles; the column buffer is then
        // at most 20 times the row buffer.
        double coslat = Math.Max(0.05, Math.Cos(midlat * Math.PI / 180.0));
        // Example: a 1852 m buffer at 60° latitude gives ceil(1852 / (927.67 × 0.5)) = 4 columns
        // and ceil(1852 / 927.67) = 2 rows.
        int xb = (int)Math.Ceiling(lateralBufferMeters / (CellMeters * coslat));
        int yb = (int)Math.Ceiling(lateralBufferMeters / CellMeters);

        if (!pyramid.IsReady)
        {
            // The dense scan walks the centre line only, so the lateral buffer has no effect until
            // the pyramid is ready.
            return MetersToFeet(DenseSegmentMax(reader, gx0, gy0, gx1, gy1));
        }

        // Cover the segment with boxes spanning at most 8 cells along its longer axis
        // and take the pyramid max of each box.
        double span = Math.Max(Math.Abs(gx1 - gx0), Math.Abs(gy1 - gy0));
        // Example: a segment 100 cells long gives ceil(100 / 8) = 13 boxes; a zero-length segment
        // still gives one box.
        int steps = Math.Max(1, (int)Math.Ceiling(span / 8.0));

        // Starts at 0, so an all-ocean route reports 0 ft, not a negative number.
        int maxMeters = 0;
        for (int s = 0; s < steps; s++)
        {
            double t0 = (double)s / steps;
            double t1 = (double)(s + 1) / steps;
            double ax = gx0 + (gx1 - gx0) * t0;
            double ay = gy0 + (gy1 - gy0) * t0;
            double bx = gx0 + (gx1 - gx0) * t1;
            double by = gy0 + (gy1 - gy0) * t1;
            // Each box covers both of its end points and is then widened by the buffer on every
            // side, so neighbouring boxes overlap by a cell.
            int c0 = (int)Math.Floor(Math.Min(ax, bx)) - xb;
            int c1 = (int)Math.Floor(Math.Max(ax, bx)) + xb;
            int r0 = (int)Math.Floor(Math.Min(ay, by)) - yb;
            int r1 = (int)Math.Floor(Math.Max(ay, by)) + yb;
            int m = pyramid.MaxInGridRect(reader, c0, r0, c1, r1);
            if (m > maxMeters) maxMeters = m;
        }
        return MetersToFeet(maxMeters);
    }

    /// <summary>
    /// Max elevation within a radius of a coordinate, in feet: the pyramid once it is
    /// ready, a dense scan of the bounding box while it builds.
    /// Returns -2 when the terrain files are unavailable.
    /// </summary>
    public static int GetMaxInRadiusFeet(WorldCoordinate center, double radiusMeters)
    {
        GlobeReader reader = TerrainWrapper.Reader;
        if (!reader.IsValid) return -2;

        WarmUp();

        double gx = ToGridX(center.longitude), gy = ToGridY(center.latitude);

        // Bounding box of the radius in grid cells: the east-west extent grows with
        // 1/cos(lat). Rows are clamped to the grid, columns wrap.
        double coslat = Math.Max(0.05, Math.Cos(center.latitude * Math.PI / 180.0));
        // Example: a 1 nm radius at the equator gives ceil(1852 / 927.67) = 2 cells each way, a 5
        // by 5 cell box.
        int dxc = (int)Math.Ceiling(radiusMeters / (CellMeters * coslat));
        int dyc = (int)Math.Ceiling(radiusMeters / CellMeters);
        int c0 = (int)Math.Floor(gx) - dxc;
        int c1 = (int)Math.Floor(gx) + dxc;
        int r0 = (int)Math.Floor(gy) - dyc;
        int r1 = (int)Math.Floor(gy) + dyc;

        if (pyramid.IsReady)
        {
            return MetersToFeet(pyramid.MaxInGridRect(reader, c0, r0, c1, r1));
        }

        // Dense exact scan while the pyramid is being built.
        int max = 0;
        // Rows are clamped here so the scan does not read the edge rows again and again; columns
        // may run past the seam and are wrapped on each read.
        int rStart = Math.Max(r0, 0), rEnd = Math.Min(r1, GlobeReader.GRID_ROWS - 1);
        for (int r = rStart; r <= rEnd; r++)
        {
            for (int c = c0; c <= c1; c++)
            {
                short e = reader.GetSampleMeters(WrapCol(c), r);
                if (e <= 0 || e > 8848) continue;   // ocean / invalid
                if (e > max) max = e;
            }
        }
        return MetersToFeet(max);
    }

    private static int DenseSegmentMax(GlobeReader reader, double gx0, double gy0, double gx1, double gy1)
    {
        double dx = Math.Abs(gx1 - gx0), dy = Math.Abs(gy1 - gy0);
        // Two samples per cell along the longer axis, so the line does not step over a cell; the
        // loop runs to s == steps and includes both end points.
        int steps = Math.Max(1, (int)Math.Ceiling(2.0 * Math.Max(dx, dy)));
        int max = 0;
        for (int s = 0; s <= steps; s++)
        {
            double t = (double)s / steps;
            int col = WrapCol((int)Math.Floor(gx0 + (gx1 - gx0) * t));
            int row = (int)Math.Floor(gy0 + (gy1 - gy0) * t);
            short e = reader.GetSampleMeters(col, row);
            if (e <= 0 || e > 8848) continue;   // ocean / invalid
            if (e > max) max = e;
        }
        return max;
    }

    /// <summary>
    /// Longitude 180 maps to column 43200, one past the end; WrapCol or the reader folds it back to
    /// column 0.
    /// </summary>
    private static double ToGridX(double lon) => GlobeReader.GRID_COLUMNS * (lon + 180.0) / 360.0;
    private static double ToGridY(double lat) => GlobeReader.GRID_ROWS * (180.0 - (lat + 90.0)) / 180.0;

    private static int WrapCol(int c)
    {
        c %= GlobeReader.GRID_COLUMNS;
        if (c < 0) c += GlobeReader.GRID_COLUMNS;
        return c;
    }

    /// <summary>
    /// Truncates toward zero: 100 m gives 328.084, which becomes 328 ft.
    /// </summary>
    private static int MetersToFeet(int meters) => (int)(meters * 3.28084f);
}

/// <summary>
/// Elevation querying for the on-demand terrain reader (GlobeReader over the 16 .dat files):
/// meters to int feet conversion, and caught exceptions that return -2 (no terrain found).
/// </summary>
public static class TerrainWrapper
{
    private static GlobeReader globeReader = new GlobeReader(Constants.terrainDataPath);

    /// <summary>The single shared GlobeReader.</summary>
    public static GlobeReader Reader => globeReader;

    /// <returns>Whole feet of the interpolated elevation, or -2 when the position has no
    /// valid data, the value is above 8848 m, or the terrain files are unavailable.</returns>
    public static int GetElevation(WorldCoordinate coord)
    {
        try
        {
            // Any exception from the reader, including files that fail to open, is caught below
            // and reported as -2.
            float elevationMeters = globeReader.GetElevationBilinear(coord.longitude, coord.latitude);

            if (float.IsNaN(elevationMeters))
                return -2;

            // Slightly negative blends near coastlines are clamped to sea level rather than
            // rejected.
            if (elevationMeters < 0)
                elevationMeters = 0;

            if (elevationMeters > 8848)
                return -2;

            return (int)(elevationMeters * 3.28084f);
        }
        catch (Exception ex)
        {
            EventLogger.Log($"[TerrainMap] Error getting elevation: {ex.Message} for lat {coord.latitude}, lon {coord.longitude}", forcePrint: true);
            return -2;
        }
    }
    
    /// <summary>Max elevation within a radius of a world coordinate, in feet, via
    /// TerrainQuery. The radius is converted with 1852 m per unit.
    /// Returns -2 for missing terrain files or on error, same error code as GetElevation.</summary>
    public static int GetMaxElevationInRadius(
        WorldCoordinate coord,
        int radiusInMiles)
    {
        try
        {
            // Each radius unit is multiplied by 1852 m, so 5 gives 9260 m.
            return TerrainQuery.GetMaxInRadiusFeet(coord, radiusInMiles * 1852f);
        }
        catch (Exception ex)
        {
            EventLogger.Log($"[TerrainMap] Error getting elevation: {ex.Message} for lat {coord.latitude}, lon {coord.longitude}", forcePrint: true);
            return -2;
        }
    }

    /// <summary>
    /// Max elevation along the segment <paramref name="start"/>→<paramref name="end"/>, in feet (TerrainQuery).
    /// Returns -2 if data is unavailable or on error.
    /// </summary>
    public static int GetMaxElevationBetweenWorldCoords(
        WorldCoordinate start,
        WorldCoordinate end)
    {
        try
        {
            return TerrainQuery.GetMaxAlongSegmentFeet(start, end);
        }
        catch (Exception ex)
        {
            // Only the start point is logged, not the end point.
            EventLogger.Log($"[TerrainMap] Error getting elevation: {ex.Message} for lat {start.latitude}, lon {start.longitude}", forcePrint: true);
            return -2;
        }
    }

    public static void CloseTerrainFiles()
    {
        globeReader.CloseFiles();
    }

}
