using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Sorts a UK aerodrome by the controlled airspace it lies in or next to, which decides how its
    /// tower words departures, joins and frequency changes:
    /// <list type="bullet">
    /// <item>CtrOwner - inside its own control zone, with its own radar (approach) unit;</item>
    /// <item>TowerField - inside its own control zone, controlled by the tower alone;</item>
    /// <item>Contained - inside its own control zone, which sits within larger controlled airspace of another name;</item>
    /// <item>DelegatedFull - inside another aerodrome's control zone, with its own tower;</item>
    /// <item>Regional - inside another aerodrome's control zone, without a tower of its own;</item>
    /// <item>Delegated - outside any control zone, but beside one or under a low controlled shelf;</item>
    /// <item>AtzOnly - no controlled airspace near, only its aerodrome traffic zone;</item>
    /// <item>Standard - nothing to go on (no airspace data, no runways).</item>
    /// </list>
    /// </summary>
    public static class UkTowerFieldClassification
    {
        /// <summary>
        /// Who controls at the field, by the frequencies it publishes.
        /// </summary>
        public enum FieldAuthority
        {
            NoTower,
            Tower,
            TowerWithRadar,
        }

        /// <summary>
        /// A volume whose floor at the field is no more than this above the field elevation
        /// reaches the ground there.
        /// </summary>
        private const int SurfaceToleranceFeet = 200;

        /// <summary>
        /// A control zone this close to the field (about the ATZ radius plus two miles) puts the
        /// field beside it.
        /// </summary>
        private const float DelegationRangeNm = 4.5f;

        /// <summary>
        /// A controlled shelf based no higher than this above the field caps its traffic.
        /// </summary>
        private const int DelegationShelfAglFeet = 3000;

        /// <summary>
        /// A zone centred this close to the field is the field's own even when not named after it.
        /// </summary>
        private const float OwnerCentreNm = 4f;

        /// <summary>
        /// Departures stay this far below a controlled shelf.
        /// </summary>
        private const int ShelfClearanceFeet = 500;

        private static readonly Dictionary<string, (UkTowerFieldClass fieldClass, string zoneName, int maxAltitude)> classificationCache =
            new Dictionary<string, (UkTowerFieldClass, string, int)>();

        /// <summary>
        /// The field's class. <paramref name="zoneName"/> is the spoken name of the control zone
        /// concerned (the field's own, or the neighbour's it must remain outside) and
        /// <paramref name="maxAltitudeFeet"/> the altitude departing and joining traffic stays at
        /// or below.
        /// </summary>
        public static UkTowerFieldClass Classify(Airport airport, out string zoneName, out int maxAltitudeFeet)
        {
            zoneName = airport?.name ?? string.Empty;
            maxAltitudeFeet = airport?.vfrDepartureMaxAlt ?? 0;
            if (airport == null || AirspaceData.VolumeCount == 0) return UkTowerFieldClass.Standard;

            string key = airport.icaoId;
            if (!string.IsNullOrEmpty(key) && classificationCache.TryGetValue(key, out var cached))
            {
                zoneName = cached.zoneName;
                maxAltitudeFeet = cached.maxAltitude;
                return cached.fieldClass;
            }

            UkTowerFieldClass fieldClass = ClassifyFromAirspace(airport, ref zoneName, ref maxAltitudeFeet);
            if (!string.IsNullOrEmpty(key)) classificationCache[key] = (fieldClass, zoneName, maxAltitudeFeet);
            return fieldClass;
        }

        /// <summary>
        /// A tower without a radar unit: the field publishes a tower frequency but no approach or
        /// departure frequency.
        /// </summary>
        public static bool IsNoRadarTower(Airport airport, CommonData commonData)
        {
            return GetFieldAuthority(airport, commonData) == FieldAuthority.Tower;
        }

        public static FieldAuthority GetFieldAuthority(Airport airport, CommonData commonData)
        {
            if (airport?.comms == null || string.IsNullOrEmpty(airport.ReturnFrequencyByType(Frequency.Tower, commonData)))
                return FieldAuthority.NoTower;
            bool hasRadar = !string.IsNullOrEmpty(airport.ReturnFrequencyByType(Frequency.Approach, commonData))
                || !string.IsNullOrEmpty(airport.ReturnFrequencyByType(Frequency.ApproachDeparture, commonData))
                || !string.IsNullOrEmpty(airport.ReturnFrequencyByType(Frequency.Departure, commonData));
            return hasRadar ? FieldAuthority.TowerWithRadar : FieldAuthority.Tower;
        }

        private static UkTowerFieldClass ClassifyFromAirspace(Airport airport, ref string zoneName, ref int maxAltitudeFeet)
        {
            WorldCoordinate coord = airport.WorldCoord;
            double surfaceLimit = airport.elevationFeet + SurfaceToleranceFeet;

            AirspaceVolume zone = null;
            AirspaceVolume shelf = null;
            foreach (AirspaceVolume volume in AirspaceData.GetAirspacesAt(coord))
            {
                if (!IsControlled(volume)) continue;
                double floor = volume.FloorFeetMsl(coord);
                if (floor <= surfaceLimit)
                {
                    if (zone == null || floor < zone.FloorFeetMsl(coord)) zone = volume;
                }
                else if (shelf == null || floor < shelf.FloorFeetMsl(coord))
                {
                    shelf = volume;
                }
            }

            if (zone != null)
            {
                string zoneStem = UsAirspaceClassification.SpokenComplexName(zone.Name);
                zoneName = zoneStem;
                if (IsOwnZone(airport, zone, zoneStem))
                {
                    if (HasFrequency(airport, Frequency.Approach) || HasFrequency(airport, Frequency.ApproachDeparture)
                        || HasFrequency(airport, Frequency.Departure))
                        return UkTowerFieldClass.CtrOwner;
                    // Controlled airspace of another name over the zone: the zone is a pocket of it.
                    if (shelf != null && UsAirspaceClassification.SpokenComplexName(shelf.Name) != zoneStem)
                        return UkTowerFieldClass.Contained;
                    return UkTowerFieldClass.TowerField;
                }
                return HasFrequency(airport, Frequency.Tower) ? UkTowerFieldClass.DelegatedFull : UkTowerFieldClass.Regional;
            }

            AirspaceVolume neighbour = NearestSurfaceZone(coord);
            bool lowShelf = shelf != null && shelf.FloorFeetMsl(coord) <= airport.elevationFeet + DelegationShelfAglFeet;
            if (neighbour != null || lowShelf)
            {
                zoneName = UsAirspaceClassification.SpokenComplexName((neighbour ?? shelf).Name);
                if (lowShelf)
                {
                    // Below the shelf with a margin, in whole hundreds, never below circuit height.
                    int belowShelf = ((int)shelf.FloorFeetMsl(coord) - ShelfClearanceFeet) / 100 * 100;
                    maxAltitudeFeet = System.Math.Max(airport.vfrCircuitAlt, System.Math.Min(maxAltitudeFeet, belowShelf));
                }
                return UkTowerFieldClass.Delegated;
            }

            // No controlled airspace about: the ATZ is all there is, when the field has one.
            if (AtzGeometry.TryGet(airport, out _, out _, out float atzCeilingFeet))
            {
                zoneName = string.Empty;
                maxAltitudeFeet = (int)atzCeilingFeet;
                return UkTowerFieldClass.AtzOnly;
            }
            return UkTowerFieldClass.Standard;
        }

        private static bool IsControlled(AirspaceVolume volume)
        {
            return volume != null && (volume.Class == AirspaceClass.A || volume.Class == AirspaceClass.B
                || volume.Class == AirspaceClass.C || volume.Class == AirspaceClass.D);
        }

        private static bool HasFrequency(Airport airport, Frequency frequency)
        {
            return airport.comms != null && airport.ReturnHasFrequency(frequency);
        }

        /// <summary>
        /// The zone is the field's own when named after it, or centred on it.
        /// </summary>
        private static bool IsOwnZone(Airport airport, AirspaceVolume zone, string zoneStem)
        {
            if (!string.IsNullOrEmpty(zoneStem) && !string.IsNullOrEmpty(airport.name)
                && airport.name.ToUpperInvariant().Contains(zoneStem.ToUpperInvariant()))
                return true;
            WorldCoordinate centre = TransformUtilities.TransformCartToSpherical(zone.Center, TransformUtilities.worldScale);
            return TransformUtilities.WorldCoordDistanceMilesFloat(airport.WorldCoord, centre) <= OwnerCentreNm;
        }

        /// <summary>
        /// The nearest controlled volume reaching the ground within <see cref="DelegationRangeNm"/>
        /// of the field, or null.
        /// </summary>
        private static AirspaceVolume NearestSurfaceZone(WorldCoordinate coord)
        {
            double latSpan = TransformUtilities.MilesToDegreesLatitude(DelegationRangeNm);
            double lonSpan = latSpan / System.Math.Max(0.01, System.Math.Cos(coord.latitude * System.Math.PI / 180.0));
            AirspaceVolume nearest = null;
            float nearestNm = DelegationRangeNm;
            foreach (AirspaceVolume volume in AirspaceData.AllVolumes)
            {
                if (!IsControlled(volume) || volume.MinAlt > 0) continue;
                if (volume.MaxLat < coord.latitude - latSpan || volume.MinLat > coord.latitude + latSpan) continue;
                if (volume.MinLon <= volume.MaxLon
                    && (volume.MaxLon < coord.longitude - lonSpan || volume.MinLon > coord.longitude + lonSpan)) continue;
                if (AirspaceProximity.TryGetDistanceToVolumesNm(new[] { volume }, coord, int.MaxValue, out float distanceNm)
                    && distanceNm <= nearestNm)
                {
                    nearest = volume;
                    nearestNm = distanceNm;
                }
            }
            return nearest;
        }
    }
}
