using System;
using System.Collections.Generic;
using System.Data;

/// <summary>
/// Reads 3D airspace volumes out of the "airspace" table
/// into <see cref="AirspaceVolume"/> objects.
///
/// This is the volumetric counterpart of <see cref="AirspaceRegionExtractor"/>: that one
/// groups a region's vertex rows into one footprint; this one decodes one binary
/// boundary per volume row.
/// </summary>
public static class AirspaceVolumeExtractor
{
    private const string tableName = "airspace";

    /// <summary>
    /// Extracts every volume. Each row carries its footprint inline (no per-volume
    /// second query), so the result is in a single pass.
    /// </summary>
    public static List<AirspaceVolume> GetAllVolumes()
    {
        // No ORDER BY needed: each volume is self-contained, unlike the grouped
        // center regions.
        string query =
                    @"SELECT name, category, airspace_class, is_hazard,
                              min_alt, min_alt_type, max_alt, max_alt_type,
                              min_lonx, min_laty, max_lonx, max_laty, geometry
                       FROM airspace";

        List<AirspaceVolume> volumes = new List<AirspaceVolume>();

        using (DatabaseConnection conn = new DatabaseConnection())
        {
            conn.ExecuteQuery(query, (IDataRecord record) =>
            {
                // Footprint first - a boundary with under three valid points is not a usable
                // polygon, and no other field on the row is worth keeping on its own.
                List<WorldCoordinate> coords = BinaryGeometryDecoder.DecodeLittleEndian(record[12] as byte[]);
                // This also drops a row whose blob failed to decode, because the decoder returns
                // an empty list for bad input.
                if (coords.Count < 3)
                {
                    return;
                }

                AirspaceVolume volume = new AirspaceVolume(
                    name: record[0] as string,
                    category: AirspaceEnumParsing.ParseCategory(record[1] as string),
                    airspaceClass: AirspaceEnumParsing.ParseClass(record[2] as string),
                    isHazard: Convert.ToInt32(record[3]) != 0,
                    minAlt: Convert.ToInt32(record[4]),
                    minDatum: AirspaceEnumParsing.ParseDatum(record[5] as string),
                    maxAlt: Convert.ToInt32(record[6]),
                    maxDatum: AirspaceEnumParsing.ParseDatum(record[7] as string),
                    minLon: Convert.ToDouble(record[8]),
                    minLat: Convert.ToDouble(record[9]),
                    maxLon: Convert.ToDouble(record[10]),
                    maxLat: Convert.ToDouble(record[11]),
                    coordinates: coords);

                volumes.Add(volume);
            });
        }

        return volumes;
    }
}
