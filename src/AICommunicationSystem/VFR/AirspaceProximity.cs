using System;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Position tests against sets of 3D airspace volumes: inside (with lateral and vertical
    /// margins), distance to the union of their footprints, the shortest way out, and the same
    /// questions asked of an airport's terminal zone family.
    ///
    /// Containment uses the volume's own projected polygon, as <see cref="AirspaceVolumeIndex"/>
    /// does, so "inside" here agrees with <see cref="AirspaceData.GetAirspacesAt(WorldCoordinate)"/>.
    /// Distances are measured on a local flat projection centred on the tested position, which is
    /// exact enough over the tens of miles a terminal area spans.
    ///
    /// Every Try method returns false when there is nothing to test against (no volumes, no
    /// airport, or an airport without a zone family), so callers can fall back to a radius.
    /// </summary>
    public static class AirspaceProximity
    {
        /// <summary>
        /// Nautical miles per game unit of <see cref="TransformUtilities.TransformCoord(WorldCoordinate, WorldCoordinate)"/>:
        /// one degree of latitude is 11132 units and 60 NM.
        /// </summary>
        private const float NmPerUnit = 60f / TransformUtilities.worldScale;

        /// <summary>
        /// How far past a candidate boundary point the "is it really outside" probe is placed.
        /// </summary>
        private const float BoundaryProbeNm = 0.05f;

        /// <summary>
        /// Classes that make up an airport's terminal zone family.
        /// </summary>
        private static readonly AirspaceClass[] zoneClasses = { AirspaceClass.A, AirspaceClass.B, AirspaceClass.C, AirspaceClass.D };

        /// <summary>
        /// Zone family per airport ICAO. Airspace data does not change at run time, so an empty
        /// family is kept as well.
        /// </summary>
        private static readonly Dictionary<string, List<AirspaceVolume>> zoneFamilyCache = new Dictionary<string, List<AirspaceVolume>>();

        // ------------------------------------------------------------------ volumes

        /// <summary>
        /// Whether the position and altitude lie inside any of the volumes. A volume counts when
        /// the altitude is within its floor and ceiling widened by <paramref name="verticalMarginFeet"/>,
        /// and the position is inside its footprint or within <paramref name="lateralMarginNm"/> of it.
        /// False when there are no volumes to test.
        /// </summary>
        public static bool TryIsInsideVolumes(IReadOnlyList<AirspaceVolume> volumes, WorldCoordinate coord,
            double altitudeFeetMsl, float lateralMarginNm, double verticalMarginFeet, out bool inside)
        {
            inside = false;
            if (!HasAny(volumes)) return false;

            Vector3 point = TransformUtilities.TransformSphericalToCart(coord, TransformUtilities.worldScale);
            for (int i = 0; i < volumes.Count; i++)
            {
                AirspaceVolume volume = volumes[i];
                if (volume == null) continue;

                if (altitudeFeetMsl < volume.FloorFeetMsl(coord) - verticalMarginFeet) continue;
                double ceiling = volume.CeilingFeetMsl(coord);
                if (ceiling < double.MaxValue && altitudeFeetMsl > ceiling + verticalMarginFeet) continue;

                if (FootprintContains(volume, point)
                    || (lateralMarginNm > 0f && DistanceToFootprintEdgeNm(volume, coord) <= lateralMarginNm))
                {
                    inside = true;
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Horizontal distance from the position to the union of the volumes' footprints, 0 when
        /// the position lies inside one of them. Volumes whose floor is above
        /// <paramref name="maxFloorFeet"/> are left out. False when no volume is left to measure.
        /// </summary>
        public static bool TryGetDistanceToVolumesNm(IReadOnlyList<AirspaceVolume> volumes, WorldCoordinate coord,
            int maxFloorFeet, out float distanceNm)
        {
            distanceNm = float.MaxValue;
            if (!HasAny(volumes)) return false;

            Vector3 point = TransformUtilities.TransformSphericalToCart(coord, TransformUtilities.worldScale);
            bool measured = false;
            for (int i = 0; i < volumes.Count; i++)
            {
                AirspaceVolume volume = volumes[i];
                if (volume == null || volume.MinAlt > maxFloorFeet) continue;
                measured = true;
                if (FootprintContains(volume, point))
                {
                    distanceNm = 0f;
                    return true;
                }
                distanceNm = Mathf.Min(distanceNm, DistanceToFootprintEdgeNm(volume, coord));
            }
            return measured;
        }

        /// <summary>
        /// The shortest horizontal way out of the volumes at the aircraft's altitude: the true
        /// bearing and distance to the nearest point of their union's edge, and the floor below
        /// which the aircraft would be out of them over its present position. False when the
        /// aircraft is not inside any of the volumes.
        /// </summary>
        public static bool TryGetExitVectorFromVolumes(IReadOnlyList<AirspaceVolume> volumes, WorldCoordinate coord,
            double altitudeFeetMsl, out float exitBearingTrue, out float clearanceDistanceNm, out int shelfFloorFeet)
        {
            exitBearingTrue = 0f;
            clearanceDistanceNm = 0f;
            shelfFloorFeet = 0;
            if (!HasAny(volumes)) return false;

            Vector3 point = TransformUtilities.TransformSphericalToCart(coord, TransformUtilities.worldScale);
            var atAltitude = new List<AirspaceVolume>();
            var overhead = new List<AirspaceVolume>();
            bool inside = false;
            for (int i = 0; i < volumes.Count; i++)
            {
                AirspaceVolume volume = volumes[i];
                if (volume == null) continue;
                bool bandContains = volume.ContainsAltitude(altitudeFeetMsl, coord);
                if (bandContains) atAltitude.Add(volume);
                if (!FootprintContains(volume, point)) continue;
                overhead.Add(volume);
                if (bandContains) inside = true;
            }
            if (!inside) return false;

            if (!TryGetNearestUnionBoundary(atAltitude, coord, true, out Vector2 exitPoint, out float exitDistance))
                return false;
            exitBearingTrue = BearingOf(exitPoint);
            clearanceDistanceNm = exitDistance;

            // Walk down the stack over this position: starting from the volumes holding the
            // altitude, any volume whose band reaches the current floor carries it lower.
            double floor = altitudeFeetMsl;
            bool lowered = true;
            while (lowered)
            {
                lowered = false;
                foreach (AirspaceVolume volume in overhead)
                {
                    double volumeFloor = volume.FloorFeetMsl(coord);
                    if (volumeFloor < floor && volume.CeilingFeetMsl(coord) >= floor)
                    {
                        floor = volumeFloor;
                        lowered = true;
                    }
                }
            }
            shelfFloorFeet = (int)floor;
            return true;
        }

        /// <summary>
        /// The position reached by flying <paramref name="distanceNm"/> from
        /// <paramref name="coord"/> on the true heading <paramref name="headingDegrees"/>.
        /// </summary>
        public static WorldCoordinate ProjectCoordinateNm(WorldCoordinate coord, float headingDegrees, float distanceNm)
        {
            return TransformUtilities.WorldCoordProjectionByBearingMeters(coord, headingDegrees, distanceNm * 1852f);
        }

        // ------------------------------------------------------------------ zone family

        /// <summary>
        /// <see cref="TryIsInsideVolumes"/> against the airport's zone family. False when the
        /// airport has none.
        /// </summary>
        public static bool TryIsInsideZoneFamily(Airport airport, WorldCoordinate coord, double altitudeFeetMsl,
            float lateralMarginNm, double verticalMarginFeet, out bool inside)
        {
            return TryIsInsideVolumes(GetZoneFamily(airport), coord, altitudeFeetMsl, lateralMarginNm, verticalMarginFeet, out inside);
        }

        /// <summary>
        /// <see cref="TryGetDistanceToVolumesNm"/> against the airport's zone family: 0 inside,
        /// otherwise the distance to its nearest edge. False when the airport has none.
        /// </summary>
        public static bool TryGetDistanceToZoneFamilyNm(Airport airport, WorldCoordinate coord, int maxFloorFeet, out float distanceNm)
        {
            return TryGetDistanceToVolumesNm(GetZoneFamily(airport), coord, maxFloorFeet, out distanceNm);
        }

        /// <summary>
        /// Distance from the position to the outer boundary of the airport's zone family, from
        /// inside or outside alike. False when the airport has no zone family.
        /// </summary>
        public static bool TryGetDistanceToZoneBoundaryNm(Airport airport, WorldCoordinate coord, out float distanceNm)
        {
            distanceNm = float.MaxValue;
            List<AirspaceVolume> family = GetZoneFamily(airport);
            if (!HasAny(family)) return false;

            Vector3 point = TransformUtilities.TransformSphericalToCart(coord, TransformUtilities.worldScale);
            bool inside = false;
            foreach (AirspaceVolume volume in family)
            {
                if (FootprintContains(volume, point))
                {
                    inside = true;
                    break;
                }
            }
            if (!TryGetNearestUnionBoundary(family, coord, inside, out _, out float boundary))
                return false;
            distanceNm = boundary;
            return true;
        }

        /// <summary>
        /// The airport's terminal zone family: the controlled volume over the field with the lowest
        /// floor (its CTR or surface area) and the volumes sharing its name family, each widened to
        /// its whole complex. Empty when no controlled zone covers the field.
        /// </summary>
        internal static List<AirspaceVolume> GetZoneFamily(Airport airport)
        {
            if (airport == null) return null;
            string key = airport.icaoId;
            if (!string.IsNullOrEmpty(key) && zoneFamilyCache.TryGetValue(key, out List<AirspaceVolume> cached))
                return cached;

            var family = new List<AirspaceVolume>();
            foreach (AirspaceVolume member in AirspaceData.GetTerminalAirspaceFamilyAt(airport.WorldCoord, zoneClasses))
            {
                // Sectors of one complex may carry one and the same name, which the prefix
                // search above does not gather.
                foreach (AirspaceVolume volume in UsAirspaceClassification.GetComplexVolumes(member.Name, member.Class))
                {
                    if (!family.Contains(volume)) family.Add(volume);
                }
                if (!family.Contains(member)) family.Add(member);
            }

            if (!string.IsNullOrEmpty(key)) zoneFamilyCache[key] = family;
            return family;
        }

        // ------------------------------------------------------------------ geometry

        private static bool HasAny(IReadOnlyList<AirspaceVolume> volumes)
        {
            if (volumes == null) return false;
            for (int i = 0; i < volumes.Count; i++)
            {
                if (volumes[i] != null) return true;
            }
            return false;
        }

        /// <summary>
        /// Footprint test on the volume's projected polygon; <paramref name="point"/> is the
        /// position on the same sphere the polygon was built on.
        /// </summary>
        private static bool FootprintContains(AirspaceVolume volume, Vector3 point)
        {
            return PointInPolygon.Check(CoordinateUtilities.ProjectIn2D(point, volume.Center), volume.Polygon);
        }

        /// <summary>
        /// The volume's footprint on a flat projection centred on <paramref name="anchor"/>, in
        /// nautical miles (x east, y north).
        /// </summary>
        private static Vector2[] LocalFootprint(AirspaceVolume volume, WorldCoordinate anchor)
        {
            IReadOnlyList<WorldCoordinate> coords = volume.Coords;
            var local = new Vector2[coords.Count];
            for (int i = 0; i < coords.Count; i++)
            {
                Vector3 p = TransformUtilities.TransformCoord(coords[i], anchor);
                local[i] = new Vector2(p.x, p.z) * NmPerUnit;
            }
            return local;
        }

        private static float DistanceToFootprintEdgeNm(AirspaceVolume volume, WorldCoordinate coord)
        {
            Vector2[] footprint = LocalFootprint(volume, coord);
            float best = float.MaxValue;
            for (int i = 0; i < footprint.Length; i++)
            {
                Vector2 a = footprint[i];
                Vector2 b = footprint[(i + 1) % footprint.Length];
                best = Mathf.Min(best, TransformUtilities.PointToLineSegmentDist(Vector2.zero, a, b));
            }
            return best;
        }

        private static Vector2 ClosestPointOnSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float lengthSq = ab.sqrMagnitude;
            if (lengthSq < 1e-12f) return a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / lengthSq);
            return a + ab * t;
        }

        private static float BearingOf(Vector2 localPoint)
        {
            float bearing = Mathf.Atan2(localPoint.x, localPoint.y) * Mathf.Rad2Deg;
            return (bearing + 360f) % 360f;
        }

        /// <summary>
        /// The nearest point of the outer edge of the union of the volumes' footprints, in the
        /// local frame centred on <paramref name="coord"/>. Edge points are tried nearest first;
        /// one counts when a probe just beyond it, away from the position, leaves the union (the
        /// position <paramref name="fromInside"/> it) or enters it (the position outside).
        /// Shared edges between adjacent volumes are thereby skipped.
        /// </summary>
        private static bool TryGetNearestUnionBoundary(List<AirspaceVolume> volumes, WorldCoordinate coord, bool fromInside,
            out Vector2 boundaryPoint, out float distanceNm)
        {
            boundaryPoint = Vector2.zero;
            distanceNm = float.MaxValue;

            var footprints = new List<Vector2[]>();
            foreach (AirspaceVolume volume in volumes)
            {
                if (volume == null) continue;
                Vector2[] footprint = LocalFootprint(volume, coord);
                if (footprint.Length >= 3) footprints.Add(footprint);
            }
            if (footprints.Count == 0) return false;

            var candidates = new List<(float distance, Vector2 point, Vector2 edgeNormal)>();
            foreach (Vector2[] footprint in footprints)
            {
                for (int i = 0; i < footprint.Length; i++)
                {
                    Vector2 a = footprint[i];
                    Vector2 b = footprint[(i + 1) % footprint.Length];
                    Vector2 edge = b - a;
                    if (edge.sqrMagnitude < 1e-12f) continue;
                    Vector2 closest = ClosestPointOnSegment(Vector2.zero, a, b);
                    candidates.Add((closest.magnitude, closest, new Vector2(-edge.y, edge.x).normalized));
                }
            }
            candidates.Sort((x, y) => x.distance.CompareTo(y.distance));

            foreach (var candidate in candidates)
            {
                // The probe steps across the edge along the line from the position; when the
                // position sits on the edge, across the edge itself, whichever side answers.
                Vector2 direction = candidate.distance > 1e-4f
                    ? candidate.point / candidate.distance
                    : candidate.edgeNormal;

                if (!UnionContains(footprints, candidate.point + direction * BoundaryProbeNm) == fromInside
                    || (candidate.distance <= 1e-4f
                        && !UnionContains(footprints, candidate.point - direction * BoundaryProbeNm) == fromInside))
                {
                    boundaryPoint = candidate.point;
                    distanceNm = candidate.distance;
                    return true;
                }
            }
            return false;
        }

        private static bool UnionContains(List<Vector2[]> footprints, Vector2 point)
        {
            foreach (Vector2[] footprint in footprints)
            {
                if (PointInPolygon.Check(point, footprint)) return true;
            }
            return false;
        }
    }
}
