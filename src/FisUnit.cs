using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A radio service unit - UK LARS radar units and FISO stations - with its frequency,
/// callsign and coverage volume.
/// </summary>
[Serializable]
public class FisUnit
{
    [Tooltip("Display name, e.g. \"Newquay\"")]
    public string displayName;

    [Tooltip("Service provider: LARS radar unit (Basic/Traffic, identification) or FISO station " +
             "like London Information (Basic only, squawk for reference).")]
    public FisProvider provider;

    /// <summary>
    /// The 1177 fallback for an empty value is applied by code that reads this field, not by
    /// FisUnit.
    /// </summary>
    [Tooltip("FISO stations only: the fixed SSR reference code this station assigns (London FIS = " +
             "1177, Scottish FIS = 7401). Empty falls back to 1177.")]
    public string fisoReferenceSquawk;

    [Tooltip("Radio callsign as written, e.g. \"Newquay Radar\" / \"Plymouth Military\"")]
    public string radioCallsign;

    [Tooltip("Radio callsign in spoken/phonetic form for TTS")]
    public string radioCallsignSpoken;

    [Tooltip("Tunable frequency in \"XXX.XXX\" form, e.g. \"125.250\"")]
    public string frequency;

    [Tooltip("Associated airport ICAO - used for coordinate seeding and display only. Empty for units with no airfield (e.g. Plymouth Military).")]
    public string associatedIcao;

    [Tooltip("Latitude of the unit / coverage centre (decimal degrees).")]
    public double latitude;

    [Tooltip("Longitude of the unit / coverage centre (decimal degrees).")]
    public double longitude;

    [Tooltip("Coverage radius in nautical miles (LARS units vary - 25 to 60nm).")]
    public float coverageRadiusNm = 30f;

    [Tooltip("Upper vertical limit of the service in feet (FL100 = 10000).")]
    public int verticalLimitFt = 10000;

    [Tooltip("How the coverage volume is modelled. ChartDefined units are approximated by " +
             "a circle in Phase 1.")]
    public FisCoverageType coverageType;

    /// <summary>
    /// With fewer than three vertices HasChartBoundary is false, so the circle is used even when
    /// coverageType is ChartDefined.
    /// </summary>
    [Tooltip("Chart-defined coverage boundary vertices (closed loop implied). Used INSTEAD of the coverage circle when coverageType is ChartDefined and 3+ vertices are present — e.g. the Farnborough sectors, traced from the AIP ENR 6-11 LARS chart. Empty = circle.")]
    public List<FisBoundaryVertex> chartBoundary = new List<FisBoundaryVertex>();

    [Tooltip("True if the unit only operates on weekdays (or subject to NOTAM).")]
    public bool weekdayOnly;

    [Tooltip("Sector designator where a unit is split into multiple coverage areas, e.g. \"West\"/\"East\"/\"North\". Empty for single-area units.")]
    public string sector;

    [Tooltip("Raw operating-hours text from the AIP, e.g. \"Mon-Thu 0800-1800; Fri 0800-1700\". Plumbed for future use - NOT enforced in Phase 1.")]
    public string operatingHours;

    // Cached coverage region for chart-defined units, built on first use.
    // Circle units allocate nothing.
    [NonSerialized] private Region coverageRegion;
    /// <summary>
    /// A separate built flag lets a null result be cached too, so circle units are not rechecked on
    /// every call.
    /// </summary>
    [NonSerialized] private bool coverageRegionBuilt;

    /// <summary>
    /// A new WorldCoordinate is built on each access from latitude and longitude.
    /// </summary>
    public WorldCoordinate Position => new WorldCoordinate(latitude, longitude);

    /// <summary>True when this unit models horizontal coverage as a real polygon (3+
    /// chart-trace vertices), false for the circle path.</summary>
    public bool HasChartBoundary =>
        coverageType == FisCoverageType.ChartDefined && chartBoundary != null && chartBoundary.Count >= 3;

    /// <summary>
    /// The unit's coverage as a <see cref="Region"/>, or null for circle units
    /// and chart units with fewer than 3 vertices. Built once and cached.
    /// </summary>
    public Region CoverageRegion
    {
        get
        {
            // Built once; later edits to chartBoundary or coverageType are not picked up by this
            // instance.
            if (!coverageRegionBuilt)
            {
                coverageRegionBuilt = true;
                if (HasChartBoundary)
                {
                    var polygon = new List<WorldCoordinate>(chartBoundary.Count);
                    foreach (FisBoundaryVertex vertex in chartBoundary)
                        polygon.Add(new WorldCoordinate(vertex.latitude, vertex.longitude));
                    // The region carries only the polygon, with an empty frequency-centre list.
                    coverageRegion = new Region(polygon, Array.Empty<FrequencyCenter>());
                }
            }
            return coverageRegion;
        }
    }

    /// <summary>
    /// Whether a world coordinate (altitude ignored - verticalLimitFt is applied
    /// separately) falls inside the unit's horizontal coverage polygon. The point is
    /// projected to 2D relative to the region's centre.
    /// </summary>
    public bool ContainsPoint(WorldCoordinate coordinate)
    {
        Region region = CoverageRegion;
        // Circle units and short boundaries always report false here, so callers must use the
        // radius test for them, as FisRangeManager does.
        if (region == null) return false;
        Vector2 flat = CoordinateUtilities.ProjectIn2D(
            TransformUtilities.TransformSphericalToCart(coordinate, 11132f), region.Center);
        return PointInPolygon.Check(flat, region.Polygon);
    }
}
