/*
 * Decides whether an aircraft is within the service coverage of a controller's current frequency.
 * FIS frequencies ask the FIS unit data for an in-range unit. Approach and departure frequencies
 * test the distance to the airport's airspace zone family, with a UK buffer rule. US stations can
 * also use a B or C shelf, and a fixed-radius fallback applies otherwise. Other frequencies, and
 * missing controller, airport or aircraft data, count as covered. Shelf volume lists are looked up
 * by name and class and kept in a static cache.
 */
using System.Collections.Generic;
using AICommunicationSystem.VFR;

namespace AICommunicationSystem
{
    public static class FlightServiceCoverage
    {
        public const float ApproachServiceCoverageNm = 40f;

        public static bool IsWithinServiceCoverage(ControllerAI atc, Aircraft aircraft)
        {
            // Default overload using a 5nm buffer.
            return IsWithinServiceCoverage(atc, aircraft, 5f);
        }

        public static bool IsWithinServiceCoverage(ControllerAI atc, Aircraft aircraft, float ukEdgeBufferNm)
        {
            // Missing data is treated as covered, so the caller never denies service for lack of
            // information.
            if (atc == null || atc.CommDetails == null || aircraft == null)
                return true;

            Frequency freq = atc.CommDetails.frequency;

            if (freq == Frequency.FIS)
            {
                var fis = atc.CommonData?.FisUnitData;
                if (fis == null) return true;
                return fis.TryGetInRangeUnitByFrequency(atc.CommDetails.commValue, out _);
            }
            if (freq == Frequency.Approach || freq == Frequency.ApproachDeparture
                || freq == Frequency.Departure)
            {
                if (atc.Airport == null) return true;

                // Geographic gate against the station's airspace zone family.
                // UK stations use the edge buffer; elsewhere the zone covers within 5nm.
                if (AirspaceProximity.TryGetDistanceToZoneFamilyNm(
                        atc.Airport,
                        aircraft.WorldPosition.worldCoord,
                        int.MaxValue,
                        out float zoneDistNm))
                {
                    bool coveredByZone = zoneDistNm <= 5f;

                    // UK stations return here whether inside or outside the buffer, so they never
                    // reach the 40nm fallback once a zone distance exists.
                    if (atc.VFRAIRegion == ControllerAI.AIRegion.UK)
                        return zoneDistNm <= ukEdgeBufferNm;

                    if (coveredByZone) return true;
                }

                if (atc.VFRAIRegion == ControllerAI.AIRegion.US)
                {
                    UsAirspaceInfo info = UsAirspaceClassification.Classify(atc.Airport);
                    // Applies only to US airports whose surface area is not Bravo or Charlie and
                    // that are not TRSA primary, but that lie under a Class B or C shelf. Coverage
                    // then extends to within the buffer of that shelf family.
                    if (info.surfaceClass != UsSurfaceClass.Bravo
                        && info.surfaceClass != UsSurfaceClass.Charlie
                        && !info.IsTrsaPrimary
                        && info.HasShelf
                        && (info.shelfClass == AirspaceClass.B || info.shelfClass == AirspaceClass.C))
                    {
                        var shelfFamily = GetShelfFamilyVolumes(info.shelfName, info.shelfClass);
                        if (shelfFamily != null && shelfFamily.Count > 0
                            && AirspaceProximity.TryGetDistanceToVolumesNm(
                                shelfFamily,
                                aircraft.WorldPosition.worldCoord,
                                int.MaxValue,
                                out float shelfFamilyDistNm))
                        {
                            // The same buffer argument is used here as for UK stations, 5nm by
                            // default.
                            return shelfFamilyDistNm <= ukEdgeBufferNm;
                        }
                    }
                }

                // Fallback geometric radius for non-zone approach stations.
                return TransformUtilities.WorldCoordDistanceMilesFloat(atc.Airport.WorldCoord, aircraft.WorldPosition.worldCoord) <= ApproachServiceCoverageNm;
            }
            return true;
        }

        /// <summary>
        /// Keyed by shelf name and class joined with "|". Shared across all calls and never
        /// cleared.
        /// </summary>
        private static readonly Dictionary<string, List<AirspaceVolume>> shelfFamilyCache = new Dictionary<string, List<AirspaceVolume>>();

        private static List<AirspaceVolume> GetShelfFamilyVolumes(string shelfName, AirspaceClass shelfClass)
        {
            if (string.IsNullOrEmpty(shelfName))
                return null;

            string key = shelfName + "|" + shelfClass.ToString();
            if (shelfFamilyCache.TryGetValue(key, out var cached))
                return cached;

            var volumes = AirspaceData.GetVolumesNamed(shelfName, shelfClass);
            // Only non-empty results are cached, so a name with no volumes is looked up again on
            // every call.
            if (volumes != null && volumes.Count > 0)
                shelfFamilyCache[key] = volumes;
            return volumes;
        }
    }
}
