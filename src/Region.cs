/*
 * Holds a boundary as world coordinates, turned once at construction into a planar polygon, a
 * centre and a range, plus a growable list of frequency centres. FindClosestCenter picks the
 * centre nearest a position, optionally only those on one frequency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Region : IRegion {
    private readonly List<WorldCoordinate> coordinates;

    public virtual string Name { get; }
    public Vector3 Center { get; }
    public float Range { get; }
    public IReadOnlyList<WorldCoordinate> Coords {
        get {
            return coordinates;
        }
    }
    public IReadOnlyList<FrequencyCenter> FrequencyCenters {
        get {
            return frequencyCenters;
        }
    }

    private readonly List<FrequencyCenter> frequencyCenters = new List<FrequencyCenter>();

    public Vector2[] Polygon { get; }

    public Region(IEnumerable<WorldCoordinate> coordinates, IEnumerable<FrequencyCenter> centers) {
        frequencyCenters.AddRange(centers);
        this.coordinates = new List<WorldCoordinate>(coordinates);
        // Polygon, Center and Range all come from the same scaled world points, so callers must
        // project positions with that same factor before testing them.
        Vector3[] world = CoordinateUtilities.FromSphericalTo3D(this.coordinates, 11132f).ToArray();
        Polygon = CoordinateUtilities.GetPlanar(world).ToArray();
        Center = CoordinateUtilities.GetCenter(world);
        Range = CoordinateUtilities.GetRange(world, Center);
    }

    public virtual FrequencyCenter FindClosestCenter(WorldCoordinate coordinate, double frequency) {
        IEnumerable<FrequencyCenter> targets = frequencyCenters;
        // Zero or a negative frequency searches every centre; otherwise only centres approximately
        // equal to it.
        if (frequency > 0) {
            targets = frequencyCenters.Where(c => Mathf.Approximately(c.Frequency, (float)frequency));
        }

        Vector3 worldPosition = TransformUtilities.TransformSphericalToCart(coordinate, 11132f);
        float minDistance = float.MaxValue;
        // With no candidates the result is FirstOrDefault's default; the strict comparison keeps
        // the earlier centre on ties.
        FrequencyCenter best = targets.FirstOrDefault();
        foreach (var target in targets) {
            Vector3 worldTarget = TransformUtilities.TransformSphericalToCart(target.Coords, 11132f);
            float distance = Vector3.Distance(worldPosition, worldTarget);
            if (minDistance > distance) {
                minDistance = distance;
                best = target;
            }
        }
        return best;
    }

    public void AddFrequencyCenter(FrequencyCenter center) {
        frequencyCenters.Add(center);
    }
}
