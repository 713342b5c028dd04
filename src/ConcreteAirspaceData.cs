using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Concrete IRegions extracted from AirspaceData.
/// Finds the region containing a position, checking the closest regions in range first.
/// </summary>
public class ConcreteAirspaceData
{
    List<IRegion> regions = new List<IRegion>();

    /// <summary>
    /// Use the extracted IRegions at runtime
    /// </summary>
    /// <param name="regions"></param>
    public ConcreteAirspaceData(IEnumerable<IRegion> regions)
    {
        this.regions.AddRange(regions);
    }
    
    public IRegion GetRegion(WorldCoordinate coordinate)
    {
        if (regions.Count == 0)
        {
            return null;
        }

        // The radius must match the one used to build the Polygon and Center of each region.
        Vector3 point = TransformUtilities.TransformSphericalToCart(coordinate, 11132f);

        // This query is deferred, so the filtering and sorting run again for the FirstOrDefault
        // fallback below.
        var matchingRegions = regions
            .Where(region => Vector3.Distance(region.Center, point) < region.Range)
            .OrderBy(region => Vector3.Distance(region.Center, point));
        
        foreach (var region in matchingRegions)
        {
            var projPolygon = region.Polygon;

            if (PointInPolygon.Check(CoordinateUtilities.ProjectIn2D(point, region.Center), projPolygon))
            {
                return region;
            }
        }

        // No polygon contains the point: fall back to the closest region in range
        EventLogger.Log($"[Airspace] Could not find matching region for {coordinate.latitude}, {coordinate.longitude} - returning closest one", false);

        // Null when no region has the point within its Range.
        return matchingRegions.FirstOrDefault();
    }

    public FrequencyCenter GetFrequencyCenter(WorldCoordinate coordinate, double frequency = 0)
    {
        var region = GetRegion(coordinate);
        if (region == null)
        {
            return default(FrequencyCenter);
        }
        return region.FindClosestCenter(coordinate, frequency);
    }
}
