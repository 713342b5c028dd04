namespace AICommunicationSystem
{
    using UnityEngine;

    /// <summary>
    /// Airspace-scale QNH for area-control RPS text.
    /// Prefers an airport whose METAR is actually in range: among airports within
    /// scanRadiusNm of the query coordinate, takes the minimum QNH. If none are
    /// within that radius (e.g. sitting somewhere far from any modelled airport),
    /// falls back to the nearest airport that has METAR data at all.
    /// </summary>
    public static class AreaQnh
    {
        private const float scanRadiusNm = 40f; // ~74 km
        private const float milesToNauticalMiles = 0.868976f;

        public static string Resolve(CommonData commonData, WorldCoordinate coord)
        {
            if (commonData?.AirportData?.Airports == null)
            {
                return string.Empty;
            }

            int minimumHPa = int.MaxValue;
            int nearestHPa = 0;
            float nearestDist = float.MaxValue;

            foreach (var a in commonData.AirportData.Airports)
            {
                if (a == null)
                {
                    continue;
                }

                var qnh = a.llmMetarData.QNH;
                if (string.IsNullOrEmpty(qnh) || !int.TryParse(qnh, out var hPa))
                {
                    continue;
                }
                // QNH outside 870–1090 hPa is ignored as implausible, so it never wins the minimum
                // or the nearest pick.
                if (hPa < 870 || hPa > 1090)
                {
                    continue;
                }

                var distNm = TransformUtilities.WorldCoordDistanceMilesFloat(coord, a.WorldCoord) * milesToNauticalMiles;

                // The minimum over all in-radius airports is taken, not the nearest, so the lowest
                // pressure nearby is reported.
                if (distNm <= scanRadiusNm && hPa < minimumHPa)
                {
                    minimumHPa = hPa;
                }

                // Nearest is tracked across every valid airport regardless of radius, for use only
                // when none fall inside it.
                if (distNm < nearestDist)
                {
                    nearestDist = distNm;
                    nearestHPa = hPa;
                }
            }

            if (minimumHPa != int.MaxValue)
            {
                return minimumHPa.ToString();
            }

            // nearestHPa stays 0 only when no airport passed the checks, since any valid value is
            // at least 870.
            if (nearestHPa > 0)
            {
                // No airport has METAR data within scanRadiusNm at all — better to broadcast
                // the nearest known airport's QNH than nothing at all.
                return nearestHPa.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Named-airspace-scoped QNH: prefers an airport that both has METAR data AND is
        /// itself inside a real AsrRegions-defined named airspace, taking whichever of those
        /// has the lowest QNH (so a caller still reads that region's own lowest known barometer, not some other airport's).
        /// Falls back to plain distance-scoped Resolve() above only if no airport is both
        /// known to METAR and physically inside the region's own polygon.
        /// </summary>
        public static bool TryResolveNamed(CommonData commonData, WorldCoordinate coord, out string regionName, out string qnh)
        {
            qnh = string.Empty;
            // An empty name means the coordinate is outside every polygon; false is returned and
            // qnh stays empty.
            regionName = AsrRegions.GetRegionName(coord.latitude, coord.longitude);
            if (string.IsNullOrEmpty(regionName))
            {
                return false;
            }

            var minimumHPa = int.MaxValue;

            if (commonData?.AirportData?.Airports != null)
            {
                foreach (var airport in commonData.AirportData.Airports)
                {
                    if (airport == null)
                    {
                        continue;
                    }

                    var candidateQnh = airport.llmMetarData.QNH;
                    if (string.IsNullOrEmpty(candidateQnh) || !int.TryParse(candidateQnh, out var hPa) || hPa < 870 || hPa > 1090)
                    {
                        continue;
                    }

                    // Only airports whose own position lies in the query's region count, even if a
                    // closer airport across a boundary exists.
                    if (!AsrRegions.IsInRegion(regionName, airport.WorldCoord.latitude, airport.WorldCoord.longitude))
                    {
                        continue;
                    }

                    if (hPa < minimumHPa)
                    {
                        minimumHPa = hPa;
                    }
                }
            }

            if (minimumHPa == int.MaxValue)
            {
                // No airport both has METAR data and sits inside this region's polygon —
                // fall back rather than broadcast a wrong-named airspace's, or no, QNH.
                qnh = Resolve(commonData, coord);
                // The fallback keeps regionName, so the returned name may pair with a QNH from an
                // airport outside that region.
                return !string.IsNullOrEmpty(qnh);
            }

            qnh = minimumHPa.ToString();
            return true;
        }

        public static string FormatRps(string regionName, string qnh)
        {
            if (string.IsNullOrEmpty(regionName) || string.IsNullOrEmpty(qnh))
            {
                return string.Empty;
            }

            return regionName + " " + StringUtilities.AppendHectopascalsIfLow(qnh);
        }
    }
}
