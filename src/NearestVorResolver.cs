using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Finds the closest VOR to a position by querying the vor table inside a
/// bounding box around it. The result is cached and only re-queried once the
/// position has drifted far enough, so repeated lookups near the same spot
/// pay for one query.
/// </summary>
public static class NearestVorResolver
{
    // Re-query once the position has drifted this far (nm).
    private const float requeryThresholdNm = 5f;
    // Half-size of the search box around the search origin (nm).
    private const float queryBoxNm = 100f;

    private static bool hasCache;
    private static WorldCoordinate cachedCenter;
    private static bool cachedFound;
    private static string cachedName;
    private static WorldCoordinate cachedCoord;

    /// <summary>
    /// Nearest VOR to <paramref name="position"/>, or false when none exists
    /// within <paramref name="maxNm"/> or the query fails (thrown exceptions are
    /// logged and swallowed, leaving dist = float.MaxValue).
    /// </summary>
    public static bool TryGetNearest(WorldCoordinate position, float maxNm, out string name, out WorldCoordinate coord, out float distNm)
    {
        // The cache also holds a failed lookup, so a missing VOR is not queried again until the
        // position moves more than 5 nm.
        if (!hasCache || TransformUtilities.WorldCoordDistanceMilesFloat(cachedCenter, position) > requeryThresholdNm)
            Requery(position);

        name = cachedName;
        coord = cachedCoord;
        // Distance is always recomputed from the current position, even when the cached result is
        // reused.
        distNm = cachedFound ? TransformUtilities.WorldCoordDistanceMilesFloat(cachedCoord, position) : float.MaxValue;
        // maxNm only filters the result; it never causes a new query, so a VOR beyond 100 nm is
        // missed.
        return cachedFound && distNm <= maxNm;
    }

    private static void Requery(WorldCoordinate position)
    {
        // The cache is marked valid before the query, so a failed query is not retried until the
        // position has moved.
        hasCache = true;
        cachedCenter = position;
        cachedFound = false;
        cachedName = null;

        try
        {
            // 60nm per degree of latitude; longitude degrees shrink with
            // cos(lat), so the longitude half-width is widened accordingly.
            // The box is only a prefilter: candidates are refined with the
            // true nm distance below.
            double latHalf = queryBoxNm / 60.0;
            // Cosine is floored at 0.2, limiting the longitude half-width to five times the
            // latitude half-width near the poles; the box does not wrap across 180 degrees.
            double lonHalf = latHalf / Math.Max(0.2, Math.Cos(position.latitude * Math.PI / 180.0));

            // Only numbers are formatted into the query, invariantly.
            string sql = String.Format(CultureInfo.InvariantCulture,
                @"SELECT name, laty, lonx FROM vor
                  WHERE laty BETWEEN {0} AND {1} AND lonx BETWEEN {2} AND {3}",
                position.latitude - latHalf, position.latitude + latHalf,
                position.longitude - lonHalf, position.longitude + lonHalf);

            // Pass 1: collect raw names and coordinates from the reader.
            List<(string Name, double LatyN, double LonxN)> candidates =
                new List<(string, double, double)>();

            using (DatabaseConnection db = new DatabaseConnection())
                db.ExecuteQuery(sql, delegate (IDataRecord record)
                {
                    string n = record[0]?.ToString();
                    // Rows with a null or empty name are ignored.
                    if (string.IsNullOrEmpty(n)) return;

                    candidates.Add((n, Convert.ToDouble(record[1]), Convert.ToDouble(record[2])));
                });

            // Pass 2: pick the candidate with the smallest true nm distance.
            float bestDist = float.MaxValue;

            foreach ((string rawName, double latyN, double lonxN) in candidates)
            {
                WorldCoordinate coordN = new WorldCoordinate(latyN, lonxN);
                float distN = TransformUtilities.WorldCoordDistanceMilesFloat(coordN, position);
                // The comparison is strict, so the first candidate at the lowest distance is kept.
                if (distN >= bestDist) continue;

                bestDist = distN;
                cachedFound = true;
                cachedCoord = coordN;
                cachedName = StringUtilities.CapitalizeFirstLetterInAllWords(rawName.ToLowerInvariant());
            }
        }
        catch (Exception e)
        {
            // Non-fatal: callers fall back to having no reference.
            EventLogger.Log($"[VorLookup] nearest-VOR query failed ({e.Message}) - position reference falls back", true);
        }
    }
}
