using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Reads the airspace around a US airport from the airspace volumes: the Bravo, Charlie or
    /// Delta surface area it sits in, the TRSA around it and whether the airport is that TRSA's
    /// primary, and a Bravo or Charlie shelf above it. Also gathers a named complex's volumes and
    /// turns complex names into the words a controller says.
    /// </summary>
    public static class UsAirspaceClassification
    {
        /// <summary>
        /// A volume whose floor at the field is no more than this above the field elevation is a
        /// surface area.
        /// </summary>
        private const int SurfaceToleranceFeet = 200;

        /// <summary>
        /// A TRSA is searched this far from the field when none lies over it.
        /// </summary>
        private const float TrsaSearchNm = 5f;

        /// <summary>
        /// A TRSA centred within this distance of a towered field is that field's own.
        /// </summary>
        private const float TrsaPrimaryCentreNm = 5f;

        private static readonly Dictionary<string, UsAirspaceInfo> classificationCache = new Dictionary<string, UsAirspaceInfo>();
        private static readonly Dictionary<string, List<AirspaceVolume>> complexCache = new Dictionary<string, List<AirspaceVolume>>();

        /// <summary>
        /// Sector designators that tell the parts of one complex apart, e.g. "AREA A".
        /// </summary>
        private static readonly Regex sectorSuffix = new Regex(@"\s+(\(\s*\w+\s*\)|(AREA|SECTOR|SUBAREA|PART|SEGMENT)\s+\S+)$", RegexOptions.Compiled);

        /// <summary>
        /// Everything from the class or type designator on, e.g. "CLASS B AREA A" or "TRSA".
        /// </summary>
        private static readonly Regex typeSuffix = new Regex(@"\s+(CLASS\s+[A-G]|TRSA|CTR|CTA|TMA|CTZ|ATZ|TCA|AREA|SECTOR)\b.*$", RegexOptions.Compiled);

        public static UsAirspaceInfo Classify(Airport airport)
        {
            var info = new UsAirspaceInfo { surfaceClass = UsSurfaceClass.Uncontrolled, shelfClass = AirspaceClass.None };
            if (airport == null) return info;

            string key = airport.icaoId;
            if (!string.IsNullOrEmpty(key) && classificationCache.TryGetValue(key, out UsAirspaceInfo cached))
                return cached;
            if (AirspaceData.VolumeCount == 0) return info;

            WorldCoordinate coord = airport.WorldCoord;
            double surfaceLimit = airport.elevationFeet + SurfaceToleranceFeet;
            List<AirspaceVolume> overField = AirspaceData.GetAirspacesAt(coord);

            // Surface area: Bravo over Charlie over Delta.
            AirspaceVolume surface = null;
            foreach (AirspaceVolume volume in overField)
            {
                if (volume == null || SurfaceRank(volume.Class) == 0) continue;
                if (volume.FloorFeetMsl(coord) > surfaceLimit) continue;
                if (surface == null || SurfaceRank(volume.Class) > SurfaceRank(surface.Class))
                    surface = volume;
            }
            if (surface != null)
            {
                info.surfaceClass = surface.Class == AirspaceClass.B ? UsSurfaceClass.Bravo
                    : surface.Class == AirspaceClass.C ? UsSurfaceClass.Charlie
                    : UsSurfaceClass.Delta;
                info.surfaceAreaName = surface.Name;
            }

            // Shelf: the lowest Bravo or Charlie floor above the field outside its own surface complex.
            string surfaceKey = surface != null ? ComplexKey(surface.Name) : null;
            AirspaceVolume shelf = null;
            foreach (AirspaceVolume volume in overField)
            {
                if (volume == null || (volume.Class != AirspaceClass.B && volume.Class != AirspaceClass.C)) continue;
                if (volume.FloorFeetMsl(coord) <= surfaceLimit) continue;
                if (surfaceKey != null && volume.Class == surface.Class && ComplexKey(volume.Name) == surfaceKey) continue;
                if (shelf == null || volume.FloorFeetMsl(coord) < shelf.FloorFeetMsl(coord))
                    shelf = volume;
            }
            if (shelf != null)
            {
                info.HasShelf = true;
                info.shelfName = shelf.Name;
                info.shelfClass = shelf.Class;
                info.shelfBaseFeet = (int)shelf.FloorFeetMsl(coord);
            }

            // TRSA: only where no Bravo or Charlie surface area already gives the service.
            if (info.surfaceClass != UsSurfaceClass.Bravo && info.surfaceClass != UsSurfaceClass.Charlie)
            {
                AirspaceVolume trsa = FindTrsa(overField, coord);
                if (trsa != null)
                {
                    info.trsaName = trsa.Name;
                    info.IsTrsaPrimary = info.surfaceClass == UsSurfaceClass.Delta && IsTrsaPrimaryFor(airport, trsa);
                }
            }

            if (!string.IsNullOrEmpty(key)) classificationCache[key] = info;
            return info;
        }

        /// <summary>
        /// Every volume of the named complex in the given class: volumes carrying that name, or
        /// the name with another sector designator ("AREA A", "AREA B"...).
        /// </summary>
        public static List<AirspaceVolume> GetComplexVolumes(string name, AirspaceClass airspaceClass)
        {
            if (string.IsNullOrEmpty(name)) return new List<AirspaceVolume>();

            string complexKey = ComplexKey(name);
            string cacheKey = airspaceClass + "|" + complexKey;
            if (complexCache.TryGetValue(cacheKey, out List<AirspaceVolume> cached))
                return cached;

            var volumes = new List<AirspaceVolume>();
            foreach (AirspaceVolume volume in AirspaceData.AllVolumes)
            {
                if (volume == null || volume.Class != airspaceClass || string.IsNullOrEmpty(volume.Name)) continue;
                if (ComplexKey(volume.Name) == complexKey) volumes.Add(volume);
            }
            complexCache[cacheKey] = volumes;
            return volumes;
        }

        /// <summary>
        /// The volumes of the airport's surface area complex; empty for an uncontrolled field.
        /// </summary>
        public static List<AirspaceVolume> GetSurfaceComplexVolumes(UsAirspaceInfo info)
        {
            switch (info.surfaceClass)
            {
                case UsSurfaceClass.Bravo: return GetComplexVolumes(info.surfaceAreaName, AirspaceClass.B);
                case UsSurfaceClass.Charlie: return GetComplexVolumes(info.surfaceAreaName, AirspaceClass.C);
                case UsSurfaceClass.Delta: return GetComplexVolumes(info.surfaceAreaName, AirspaceClass.D);
                default: return new List<AirspaceVolume>();
            }
        }

        /// <summary>
        /// The spoken name of the airport's surface area, e.g. "San Francisco"; the airport's own
        /// name when it has none.
        /// </summary>
        public static string SpokenSurfaceName(Airport airport)
        {
            if (airport == null) return string.Empty;
            string spoken = SpokenComplexName(Classify(airport).surfaceAreaName);
            return !string.IsNullOrEmpty(spoken) ? spoken : (airport.name ?? string.Empty);
        }

        /// <summary>
        /// A complex name as a controller says it: the class or type designator and anything after
        /// it dropped, in title case. "SAN FRANCISCO CLASS B AREA A" gives "San Francisco".
        /// </summary>
        public static string SpokenComplexName(string complexName)
        {
            if (string.IsNullOrWhiteSpace(complexName)) return string.Empty;
            string name = complexName.Trim().ToUpperInvariant();
            string stripped = typeSuffix.Replace(name, string.Empty).Trim();
            // A name that is nothing but a designator keeps its words.
            if (stripped.Length == 0) stripped = name;
            return StringUtilities.CapitalizeFirstLetterInAllWords(stripped);
        }

        /// <summary>
        /// The name shared by every sector of a complex: upper case, sector designators removed.
        /// </summary>
        internal static string ComplexKey(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            string key = name.Trim().ToUpperInvariant();
            string previous;
            do
            {
                previous = key;
                key = sectorSuffix.Replace(key, string.Empty).TrimEnd();
            } while (key != previous && key.Length > 0);
            return key.Length > 0 ? key : previous;
        }

        private static int SurfaceRank(AirspaceClass airspaceClass)
        {
            switch (airspaceClass)
            {
                case AirspaceClass.B: return 3;
                case AirspaceClass.C: return 2;
                case AirspaceClass.D: return 1;
                default: return 0;
            }
        }

        private static bool IsTrsa(AirspaceVolume volume)
        {
            return volume != null && !string.IsNullOrEmpty(volume.Name)
                && Regex.IsMatch(volume.Name, @"\bTRSA\b", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The TRSA over the field, else the nearest one within <see cref="TrsaSearchNm"/>: a TRSA
        /// commonly rings its primary's Delta surface area without covering it.
        /// </summary>
        private static AirspaceVolume FindTrsa(List<AirspaceVolume> overField, WorldCoordinate coord)
        {
            foreach (AirspaceVolume volume in overField)
            {
                if (IsTrsa(volume)) return volume;
            }

            AirspaceVolume nearest = null;
            float nearestNm = TrsaSearchNm;
            double latSpan = TransformUtilities.MilesToDegreesLatitude(TrsaSearchNm);
            foreach (AirspaceVolume volume in AirspaceData.AllVolumes)
            {
                if (!IsTrsa(volume)) continue;
                if (volume.MaxLat < coord.latitude - latSpan || volume.MinLat > coord.latitude + latSpan) continue;
                if (AirspaceProximity.TryGetDistanceToVolumesNm(new[] { volume }, coord, int.MaxValue, out float distanceNm)
                    && distanceNm <= nearestNm)
                {
                    nearest = volume;
                    nearestNm = distanceNm;
                }
            }
            return nearest;
        }

        /// <summary>
        /// A TRSA is the airport's own when it is named after the airport or centred on it.
        /// </summary>
        private static bool IsTrsaPrimaryFor(Airport airport, AirspaceVolume trsa)
        {
            string stem = SpokenComplexName(trsa.Name).ToUpperInvariant();
            if (!string.IsNullOrEmpty(stem) && !string.IsNullOrEmpty(airport.name)
                && airport.name.ToUpperInvariant().Contains(stem))
                return true;

            List<AirspaceVolume> complex = GetComplexVolumes(trsa.Name, trsa.Class);
            if (complex.Count == 0) return false;
            double lat = 0, lon = 0;
            foreach (AirspaceVolume volume in complex)
            {
                lat += (volume.MinLat + volume.MaxLat) / 2;
                lon += (volume.MinLon + volume.MaxLon) / 2;
            }
            var centre = new WorldCoordinate(lat / complex.Count, lon / complex.Count);
            return TransformUtilities.WorldCoordDistanceMilesFloat(airport.WorldCoord, centre) <= TrsaPrimaryCentreNm;
        }
    }
}
