using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An area of airspace: its boundary, the planar polygon and centre used to find it, and the
/// frequency centres that serve it.
/// </summary>
public interface IRegion
{
    string Name { get; }
    Vector3 Center { get; }
    float Range { get; }
    IReadOnlyList<WorldCoordinate> Coords { get; }
    IReadOnlyList<FrequencyCenter> FrequencyCenters { get; }
    Vector2[] Polygon { get; }
    FrequencyCenter FindClosestCenter(WorldCoordinate coordinate, double frequency);
}
