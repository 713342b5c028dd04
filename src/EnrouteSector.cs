using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// One en-route sector volume: a closed lateral boundary between a floor and a
/// ceiling, controlled by one ATC group.
///
/// It IS a <see cref="Region"/> built from its boundary coordinates, and adds the
/// altitude band, the controlling frequency and the sector's identity.
/// </summary>
public class EnrouteSector : Region
{
    /// <summary>
    /// Region code - "ZAU", "ZLA", ..., or the "CENTERS" fallback rows. Stored upper-cased.
    /// </summary>
    public readonly string Region;

    /// <summary>Sector identifier inside its region - "49", "79A-1", ...</summary>
    public readonly string SectorId;

    /// <summary>ATC group the sector rolls up to.</summary>
    public readonly string GroupName;

    /// <summary>Callsign of the controlling station.</summary>
    public readonly string CallSign;

    /// <summary>Sector position type.</summary>
    public readonly string PosType;

    /// <summary>The controlling ATC frequency as published; 0 when it cannot be parsed.</summary>
    public readonly float Frequency;

    /// <summary>Floor, ft MSL</summary>
    public readonly int MinAltFt;

    /// <summary>
    /// Ceiling, ft MSL. At or above <see cref="UnlimitedFt"/> the sector has no upper bound.
    /// </summary>
    public readonly int MaxAltFt;

    /// <summary>
    /// Footprint polygon area, or float.MaxValue for a degenerate polygon.
    /// </summary>
    public readonly float Area;

    /// <summary>CPDLC logon code for the area. Never null, so consumers can test emptiness directly.</summary>
    public readonly string CpdlcLogonCode;

    /// <summary>
    /// The boundary's own bounding box - latitude/longitude. Used as the cheap reject of the
    /// containment lookup. Lon-wrapped.
    /// </summary>
    public readonly double MinLon;
    public readonly double MinLat;
    public readonly double MaxLon;
    public readonly double MaxLat;

    /// <summary>
    /// A ceiling at or above this value means no ceiling.
    /// </summary>
    public const int UnlimitedFt = 100000;

    private readonly string sectorId;
    public override string Name => sectorId;

    /// <summary>
    /// True for the "CENTERS" fallback rows.
    /// </summary>
    public bool IsFallback => Region == "CENTERS";

    public EnrouteSector(string region, string sectorId, string groupName, string callSign, string posType,
                         string frequencyText, int minAltFt, int maxAltFt,
                         double minLon, double minLat, double maxLon, double maxLat,
                         IEnumerable<WorldCoordinate> coordinates, string cpdlcLogonCode = null)
        : base(coordinates, new FrequencyCenter[0])
    {
        // Null is stored as "", so consumers can test for emptiness without a null check.
        CpdlcLogonCode = string.IsNullOrEmpty(cpdlcLogonCode) ? "" : cpdlcLogonCode;
        this.sectorId = sectorId;
        // Normalised once to upper case, so every caller reads one canonical form.
        Region = string.IsNullOrEmpty(region) ? "" : region.ToUpperInvariant();
        SectorId = sectorId;
        GroupName = groupName;
        CallSign = callSign;
        PosType = posType;
        MinAltFt = minAltFt;
        MaxAltFt = maxAltFt;
        MinLon = minLon;
        MinLat = minLat;
        MaxLon = maxLon;
        MaxLat = maxLat;

        // An unparseable or null frequency text becomes 0, which the frequency lookups treat as
        // having no frequency.
        Frequency = float.TryParse(frequencyText, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
            ? parsed : 0f;

        // This needs the Polygon the base constructor built, so it must stay after base() runs.
        Area = PolygonArea(Polygon);
    }

    /// <summary>
    /// True if this sector covers <paramref name="altitudeFeetMsl"/> - at or above the floor,
    /// below the ceiling. Unlimited ceilings (at or above <see cref="UnlimitedFt"/>)
    /// never cut it off.
    /// </summary>
    public bool ContainsAltitude(double altitudeFeetMsl)
    {
        if (altitudeFeetMsl < MinAltFt) return false;
        // A stored ceiling of 100000 or more counts as open, whatever the actual number is.
        if (MaxAltFt >= UnlimitedFt) return true;
        // The ceiling is exclusive. A sector ending at 24000 hands 24000 ft itself to the sector
        // above.
        return altitudeFeetMsl < MaxAltFt;
    }

    /// <summary>True if the position lies inside the bounding box. On a box crossing the
    /// antimeridian, longitude is inside either side of the split.</summary>
    public bool BoundsContain(double lat, double lon)
    {
        if (lat < MinLat || lat > MaxLat) return false;
        // On a wrapped box, for example MinLon 170 and MaxLon -170, a longitude of 175 or -175 is
        // inside.
        return MinLon <= MaxLon ? lon >= MinLon && lon <= MaxLon : lon >= MinLon || lon <= MaxLon;
    }

    /// <summary>
    /// Adapt this sector to the existing frequency-center data shape, so callers can tune to it
    /// without a second frequency code path.
    /// </summary>
    public FrequencyCenter ToFrequencyCenter()
    {
        // Region plus sector reads unambiguously; SectorId alone may repeat across regions.
        string remote = string.IsNullOrEmpty(Region) ? SectorId : Region + " " + SectorId;

        return new FrequencyCenter
        {
            CallSign = CallSign,
            RemoteName = remote,
            Frequency = Frequency,
            Coords = TransformUtilities.TransformCartToSpherical(Center, 11132f),
            FIR = GroupName,
            AreaCode = Region,
            CpdlcLogonCode = CpdlcLogonCode
        };
    }

    /// <summary>
    /// Unsigned area of a closed ring (shoelace formula). Not sign-corrected, so it is
    /// not used to decide a winding.
    /// </summary>
    private static float PolygonArea(Vector2[] p)
    {
        // MaxValue makes a degenerate sector lose any smallest-area comparison.
        if (p == null || p.Length < 3) return float.MaxValue;

        float sum = 0;
        for (int i = 0; i < p.Length; i++)
        {
            // The modulo closes the ring by wrapping the last vertex back to the first.
            Vector2 next = p[(i + 1) % p.Length];
            sum += (p[i].x * next.y) - (next.x * p[i].y);
        }

        return Mathf.Abs(sum) / 2;
    }
}
