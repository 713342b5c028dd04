/*
 * Turns a space-separated route string into positions in route order. All tokens are looked up in
 * one waypoint query and one VOR query that collect every coordinate per ident, and a token with
 * no match falls back to parsing as an ARINC 424 lat/lon. For each token the candidate with the
 * shortest previous point→candidate→destination distance is kept and becomes the next starting
 * point; tokens left unresolved or with too large a detour are dropped.
 */
using System.Collections.Generic;
using System.Linq;

namespace Debugging
{
    public static class RouteFixResolver
    {
        public struct ResolvedFix
        {
            public string ident;
            public double lat;
            public double lon;
        }

        /// <summary>
        /// Largest allowed ratio of the chosen fix's two-leg distance to the direct distance from
        /// the current point to the destination; above it the fix is skipped.
        /// </summary>
        const double kMaxRouteDetourRatio = 2.0;

        public static List<ResolvedFix> ResolveSequential(
            string route, double depLat, double depLon, double destLat, double destLon)
        {
            var resolved = new List<ResolvedFix>();
            if (string.IsNullOrWhiteSpace(route)) return resolved;

            var tokens = route.Split(new[] { ' ' },
                System.StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) return resolved;

            // Each token is quoted with any single quotes doubled, which forms the list for the
            // SQL IN clauses; tokens ABC DEF become 'ABC','DEF'.
            var fmtted = string.Join(",", tokens.Select(ident => $"'{ident.Replace("'", "''")}'"));

            // Collect ALL candidate coords per ident from waypoints and VORs
            var candidates = new Dictionary<string, List<WorldCoordinate>>();

            if (!string.IsNullOrEmpty(fmtted))
            {
                using var conn = new DatabaseConnection();
                conn.ExecuteQuery($"SELECT ident, laty, lonx FROM waypoint WHERE ident IN ({fmtted})",
                    r =>
                    {
                        string ident = r[0].ToString();
                        double lat = System.Convert.ToDouble(r[1]);
                        double lon = System.Convert.ToDouble(r[2]);
                        // An ident found in several places adds one coordinate per row, and VOR
                        // matches are appended after waypoint matches under the same ident.
                        if (!candidates.ContainsKey(ident)) candidates[ident] = new List<WorldCoordinate>();
                        candidates[ident].Add(new WorldCoordinate(lat, lon));
                    });
                conn.ExecuteQuery($"SELECT ident, laty, lonx FROM vor WHERE ident IN ({fmtted})",
                    r =>
                    {
                        string ident = r[0].ToString();
                        double lat = System.Convert.ToDouble(r[1]);
                        double lon = System.Convert.ToDouble(r[2]);
                        if (!candidates.ContainsKey(ident)) candidates[ident] = new List<WorldCoordinate>();
                        candidates[ident].Add(new WorldCoordinate(lat, lon));
                    });
            }

            var destCoord = new WorldCoordinate(destLat, destLon);
            var depCoord = new WorldCoordinate(depLat, depLon);
            // A destination of exactly 0,0 counts as unknown: scoring then uses only the distance
            // from the previous point, and the detour check is skipped.
            bool hasDest = destLat != 0.0 || destLon != 0.0;

            foreach (var t in tokens)
            {
                candidates.TryGetValue(t, out var locations);

                // Not in DB -- maybe it's already a coordinate (e.g. 5217N/00504W)
                if (locations == null || locations.Count == 0)
                {
                    if (PositionUtilities.IsValidArinc424LatLon(t))
                    {
                        locations = new List<WorldCoordinate>
                        {
                            PositionUtilities.ParseAIRNC424toWorldcoord(t)
                        };
                    }
                }

                if (locations == null || locations.Count == 0)
                    continue;

                // Pick the candidate that minimizes total path: dep->fix + fix->dest
                // This prevents selecting a far-away duplicate ident
                WorldCoordinate best = locations[0];
                // Candidates with scores of 250 and 900 sharing one ident resolve to the 250 one,
                // so a far-away duplicate is not chosen.
                double bestScore = double.MaxValue;
                foreach (var loc in locations)
                {
                    double score = hasDest
                        ? TransformUtilities.WorldCoordDistanceMiles(depCoord, loc)
                          + TransformUtilities.WorldCoordDistanceMiles(loc, destCoord)
                        : TransformUtilities.WorldCoordDistanceMiles(depCoord, loc);
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = loc;
                    }
                }

                // Reject fixes that overshoot the destination (detour too large)
                if (hasDest)
                {
                    // depCoord has moved to the last accepted fix, so directDist is measured from
                    // there rather than from the departure. A direct distance of 200 and a best
                    // score of 450 give 2.25 > 2.0, so the fix is dropped and the next token is
                    // scored from the same point; under 1 unit the check is skipped.
                    double directDist = TransformUtilities.WorldCoordDistanceMiles(depCoord, destCoord);
                    if (directDist > 1.0 && bestScore / directDist > kMaxRouteDetourRatio)
                        continue;
                }

                resolved.Add(new ResolvedFix { ident = t, lat = best.latitude, lon = best.longitude });
                // The accepted fix becomes the origin for the next token's scoring and detour
                // check.
                depCoord = best;
            }

            return resolved;
        }
    }
}
