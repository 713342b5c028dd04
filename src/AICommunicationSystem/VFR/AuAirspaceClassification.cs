using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Reads the surface airspace around an Australian airport from the airspace volumes: the
    /// Class C or Class D zone that reaches the ground at the field.
    /// </summary>
    public static class AuAirspaceClassification
    {
        /// <summary>
        /// A volume whose floor at the field is no more than this above the field elevation is a
        /// surface area.
        /// </summary>
        private const int SurfaceToleranceFeet = 200;

        private static readonly Dictionary<string, AuAirspaceInfo> classificationCache = new Dictionary<string, AuAirspaceInfo>();

        public static AuAirspaceInfo Classify(Airport airport)
        {
            var info = new AuAirspaceInfo { surfaceClass = AuSurfaceClass.None };
            if (airport == null) return info;

            string key = airport.icaoId;
            if (!string.IsNullOrEmpty(key) && classificationCache.TryGetValue(key, out AuAirspaceInfo cached))
                return cached;
            if (AirspaceData.VolumeCount == 0) return info;

            WorldCoordinate coord = airport.WorldCoord;
            double surfaceLimit = airport.elevationFeet + SurfaceToleranceFeet;
            AirspaceVolume surface = null;
            foreach (AirspaceVolume volume in AirspaceData.GetAirspacesAt(coord))
            {
                if (volume == null || (volume.Class != AirspaceClass.C && volume.Class != AirspaceClass.D)) continue;
                if (volume.FloorFeetMsl(coord) > surfaceLimit) continue;
                // Class C over Class D where both reach the ground.
                if (surface == null || (surface.Class == AirspaceClass.D && volume.Class == AirspaceClass.C))
                    surface = volume;
            }
            if (surface != null)
            {
                info.surfaceClass = surface.Class == AirspaceClass.C ? AuSurfaceClass.Charlie : AuSurfaceClass.Delta;
                info.surfaceAreaName = surface.Name;
            }

            if (!string.IsNullOrEmpty(key)) classificationCache[key] = info;
            return info;
        }

        /// <summary>
        /// The volumes of the airport's surface zone complex; empty when it has none.
        /// </summary>
        public static List<AirspaceVolume> GetSurfaceComplexVolumes(AuAirspaceInfo info)
        {
            switch (info.surfaceClass)
            {
                case AuSurfaceClass.Charlie: return UsAirspaceClassification.GetComplexVolumes(info.surfaceAreaName, AirspaceClass.C);
                case AuSurfaceClass.Delta: return UsAirspaceClassification.GetComplexVolumes(info.surfaceAreaName, AirspaceClass.D);
                default: return new List<AirspaceVolume>();
            }
        }
    }
}
