using System;
using System.Collections.Generic;
using UnityEngine;

/* The enroute_sector layer, loaded from the database shipped with the client.
 *
 * Lookup has to run on every position report, so the layer keeps a coarse
 * lat/lon grid index.  A boundary that straddles the antimeridian is indexed
 * under both sides, so each lookup still walks one cell only.
 *
 * Only CENTRE sectors ('CTR') are hit-tested; among several hits, a real
 * sector beats a fallback and the smaller area wins.
 */
public class EnrouteSectorLayer {
    /// <summary>
    /// Grid cells are one degree square; a lookup only ever reads the single cell under the
    /// position, so every sector must be registered in each cell its box touches.
    /// </summary>
    private const int CellDegrees = 1;

    private readonly List<EnrouteSector> sectors = new();
    private readonly Dictionary<long, List<int>> grid = new();

    public int Count => sectors.Count;
    public IReadOnlyList<EnrouteSector> All => sectors;

    public static EnrouteSectorLayer Load() {
        var layer = new EnrouteSectorLayer();
        // The connection is disposed when Load returns, after both queries and before the index is
        // built.
        using var db = new DatabaseConnection();

        // A database cached by an older client has no logon-code column; read
        // that layer without codes rather than failing the whole load on it.
        bool hasCpdlc = false;
        db.ExecuteQuery("PRAGMA table_info(enroute_sector)", reader => {
            if (string.Equals(reader[1] as string, "cpdlc_logon_code", StringComparison.OrdinalIgnoreCase)) {
                hasCpdlc = true;
            }
        });

        db.ExecuteQuery(
            "SELECT region, sector_id, group_name, callsign, pos_type, frequency,\n" +
            "                     min_alt, max_alt, min_lonx, min_laty, max_lonx, max_laty, geometry" +
            (hasCpdlc ? ", cpdlc_logon_code" : "") + "\n" +
            "              FROM enroute_sector", reader => {
                // Column 12 is always the geometry, whether or not the logon-code column is
                // appended as column 13.
                var boundary = BinaryGeometryDecoder.DecodeLittleEndian(reader[12] as byte[]);
                // Fewer than three points cannot enclose an area, so such rows are dropped before
                // indexing and never get an index.
                if (boundary.Count < 3) {
                    return;
                }

                layer.sectors.Add(new EnrouteSector(
                    reader[0] as string,
                    reader[1] as string,
                    reader[2] as string,
                    reader[3] as string,
                    reader[4] as string,
                    reader[5] as string,
                    Convert.ToInt32(reader[6]),
                    Convert.ToInt32(reader[7]),
                    Convert.ToDouble(reader[8]),
                    Convert.ToDouble(reader[9]),
                    Convert.ToDouble(reader[10]),
                    Convert.ToDouble(reader[11]),
                    boundary,
                    hasCpdlc ? reader[13] as string : null));
            });

        // The index stores positions into the sectors list, so it is built only once every row has
        // been added.
        layer.BuildIndex();
        return layer;
    }

    /* The CENTRE sector whose volume contains this position, or null. */
    public EnrouteSector GetControllingSector(WorldCoordinate coordinate, double altitudeFeetMsl) {
        // No bucket for this cell means no sector box reaches it, so the result is null without
        // any geometry work.
        if (!grid.TryGetValue(CellKey(coordinate.latitude, coordinate.longitude), out var indices)) {
            return null;
        }

        Vector3 worldPosition = TransformUtilities.TransformSphericalToCart(coordinate, 11132f);

        EnrouteSector best = null;
        foreach (int index in indices) {
            var candidate = sectors[index];
            if (candidate.PosType != "CTR") {
                continue;
            }

            if (!candidate.ContainsAltitude(altitudeFeetMsl)) {
                continue;
            }

            if (!candidate.BoundsContain(coordinate.latitude, coordinate.longitude)) {
                continue;
            }

            // The point is projected into each candidate's own plane around its Center, so it must
            // be recomputed per sector to match that sector's Polygon.
            var planar = CoordinateUtilities.ProjectIn2D(worldPosition, candidate.Center);
            if (!PointInPolygon.Check(planar, candidate.Polygon)) {
                continue;
            }

            // Buckets can hold a sector twice when its box spans both dateline halves; a repeat
            // never wins IsBetter because Area is not smaller than itself.
            if (IsBetter(candidate, best)) {
                best = candidate;
            }
        }

        return best;
    }

    /* The nearest CENTRE whose declared frequency equals `frequencyMhz`,
     * within maxDistanceNm (measured to the sector's bounding box). */
    public EnrouteSector GetNearestSectorByFrequency(WorldCoordinate coordinate, float frequencyMhz, float maxDistanceNm) {
        EnrouteSector best = null;
        // Starting at maxDistanceNm makes that the cap; a sector at exactly the cap still
        // qualifies.
        float bestDist = maxDistanceNm;

        foreach (var candidate in sectors) {
            if (candidate.PosType != "CTR") {
                continue;
            }

            // A frequency of zero or less is treated as undeclared and never matches; otherwise
            // equality allows 0.001 MHz of float error.
            if (candidate.Frequency <= 0f || Mathf.Abs(candidate.Frequency - frequencyMhz) >= 0.001f) {
                continue;
            }

            float dist = DistanceToBoundsNm(candidate, coordinate);
            // Written as !(>) so a NaN distance is accepted; on equal distances the later sector
            // in load order wins.
            if (!(dist > bestDist)) {
                bestDist = dist;
                best = candidate;
            }
        }

        return best;
    }

    private static float DistanceToBoundsNm(EnrouteSector sector, WorldCoordinate coordinate) {
        // Inside the bounding box is distance zero; outside clamps to the
        // nearer edge, with longitude wrapped when the box crosses the dateline.
        double lat = coordinate.latitude;
        double lon = coordinate.longitude;

        double cLat = Math.Clamp(lat, sector.MinLat, sector.MaxLat);

        // For a box crossing the dateline the inside test becomes lon >= MinLon or lon <= MaxLon;
        // e.g. MinLon 170, MaxLon -170 contains 179 and -175.
        double cLon = sector.MinLon <= sector.MaxLon
            ? lon >= sector.MinLon && lon <= sector.MaxLon ? lon : (Math.Abs(lon - sector.MinLon) <= Math.Abs(lon - sector.MaxLon) ? sector.MinLon : sector.MaxLon)
            : lon >= sector.MinLon || lon <= sector.MaxLon ? lon : (WrappedLonDeltaDeg(lon, sector.MinLon) < WrappedLonDeltaDeg(lon, sector.MaxLon) ? sector.MinLon : sector.MaxLon);

        return TransformUtilities.WorldCoordDistanceMilesFloat(coordinate, new WorldCoordinate(cLat, cLon));
    }

    private static double WrappedLonDeltaDeg(double a, double b) {
        double d = Math.Abs(a - b);
        // Shortest way round the circle: 170 and -170 differ by 340 raw, 20 wrapped.
        return d > 180 ? 360 - d : d;
    }

    // A real sector beats a fallback, so a fallback must not mask a staffed
    // volume when they overlap.  Then a centre beats a non-centre, and the
    // tighter volume wins.
    private static bool IsBetter(EnrouteSector candidate, EnrouteSector current) {
        if (current == null) {
            return true;
        }

        if (candidate.IsFallback != current.IsFallback) {
            return !candidate.IsFallback;
        }

        // Callers here only pass CTR sectors, so this tier only matters for other inputs.
        bool candidateIsCenter = candidate.PosType == "CTR";
        bool currentIsCenter = current.PosType == "CTR";
        if (candidateIsCenter != currentIsCenter) {
            return candidateIsCenter;
        }

        return candidate.Area < current.Area;
    }

    /* A boundary is indexed against the grid as its [min,max] box per axis.
     * A box that straddles the antimeridian has MinLon > MaxLon, so each side
     * of the dateline indexes its own half. */
    private void BuildIndex() {
        for (int index = 0; index < sectors.Count; index++) {
            var sector = sectors[index];
            int latLo = CellIndex(sector.MinLat);
            int latHi = CellIndex(sector.MaxLat);

            if (sector.MinLon <= sector.MaxLon) {
                RegisterLonSpan(index, latLo, latHi, sector.MinLon, sector.MaxLon);
            } else {
                // Example: MinLon 170, MaxLon -170 registers cells 170..180 and -180..-171.
                RegisterLonSpan(index, latLo, latHi, sector.MinLon, 180);
                RegisterLonSpan(index, latLo, latHi, -180, sector.MaxLon);
            }
        }
    }

    private void RegisterLonSpan(int index, int latLo, int latHi, double lonMin, double lonMax) {
        int lonLo = CellIndex(lonMin);
        int lonHi = CellIndex(lonMax);

        for (int latCell = latLo; latCell <= latHi; latCell++) {
            for (int lonCell = lonLo; lonCell <= lonHi; lonCell++) {
                long key = PackCell(latCell, lonCell);
                if (!grid.TryGetValue(key, out var bucket)) {
                    bucket = new List<int>();
                    grid[key] = bucket;
                }

                bucket.Add(index);
            }
        }
    }

    private static int CellIndex(double degrees) {
        // Floor, not truncation, so -0.5 falls in cell -1 and 0.5 in cell 0, giving each cell one
        // sign.
        return Mathf.FloorToInt((float)(degrees / CellDegrees));
    }

    private static long CellKey(double lat, double lon) {
        return PackCell(CellIndex(lat), CellIndex(lon));
    }

    // Offset into the non-negative range so the int pair packs into one long.
    private static long PackCell(int latCell, int lonCell) {
        // The +1000 offset keeps both halves non-negative for any cell between -1000 and about
        // 2^31; the uint cast stops sign extension from overwriting the latitude half.
        return ((long)(latCell + 1000) << 32) | (uint)(lonCell + 1000);
    }
}
