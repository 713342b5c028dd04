using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// This is the main implementation of AirspaceData.
///
/// It builds the Airspace regions on extraction from SQL and registers concrete IRegion objects.
/// </summary> 
public static class AirspaceData
{
    /// <summary>
    /// Built once in the static constructor from the "centers" table; every frequency lookup reads
    /// this instance.
    /// </summary>
    private static ConcreteAirspaceData airspaceData;
    /// <summary>
    /// Only referenced here; nothing in this class reads it.
    /// </summary>
    private static InformationRegion.RegionType[] regionTypes = new InformationRegion.RegionType[] { InformationRegion.RegionType.FIR, InformationRegion.RegionType.Both};

    /// <summary>
    /// Null until the Volumes property first runs; from then on it is the cached index.
    /// </summary>
    private static AirspaceVolumeIndex volumeIndex;
    private static EnrouteSectorLayer enrouteSectors;

    /// <summary>
    /// Opt-in: when true, frequency lookups resolve controlling frequencies from the
    /// en-route sector layer. Off by default.
    /// </summary>
    public static bool UseEnrouteSectors = false;

    /// <summary>
    /// Lets UI bootstrap decide whether en-route sector data should be preloaded before it is needed.
    /// </summary>
    public static void Initialize(bool useEnrouteSectors = false)
    {
        UseEnrouteSectors = useEnrouteSectors;

        // Pay the layer's first-load cost now, off the Unity main thread, so later
        // coordinate lookups stay cheap. Touching the property below builds the layer on
        // first use and caches it; every subsequent caller reuses the already-warm layer.
        if (useEnrouteSectors && enrouteSectors == null)
        {
            // The preload runs on a thread-pool thread. The property it touches has no lock, so a
            // main-thread caller arriving during the preload can also build the layer.
            Task.Run(() =>
            {
                try
                {
                    // Reading the property is enough, because its getter loads and caches the
                    // layer.
                    _ = EnrouteSectors;
                }
                catch (Exception ex)
                {
                    // A preload failure is only logged. The next read of EnrouteSectors tries the
                    // load again on the calling thread.
                    EventLogger.Log("[Airspace] En-route sector preload failed: " + ex.Message, true);
                }
            });
        }
    }

    /// <summary>
    /// Runs before the first use of any member, so a database failure here surfaces as a
    /// type-initialisation error on that first call.
    /// </summary>
    static AirspaceData()
    {
        airspaceData = new ConcreteAirspaceData(AirspaceRegionExtractor.GetAllRegions());
    }

    public static FrequencyCenter GetFrequencyCenter(WorldCoordinate coordinate, double frequency = 0)
    {
        return airspaceData.GetFrequencyCenter(coordinate, frequency);
    }

    /// <summary>
    /// CPDLC logon code of the frequency center controlling this position.
    /// </summary>
    public static string GetCpdlcLogonCodeAt(WorldCoordinate coordinate) => GetFrequencyCenter(coordinate).CpdlcLogonCode;

    /// <summary>
    /// The region covering this position, or the closest one in range when none contains it.
    /// Null when no regions are loaded.
    /// </summary>
    public static IRegion GetRegion(WorldCoordinate coordinate) => airspaceData.GetRegion(coordinate);

    /// <summary>
    /// Volumetric airspace (3D), backed by the "airspace" table.
    /// Distinct from the centers above: a volume owns a horizontal footprint AND an
    /// altitude band (floor..ceiling), so each query takes the aircraft's altitude.
    ///
    /// The index is built on first use, so consumers that never call these pay nothing.
    /// </summary>
    private static AirspaceVolumeIndex Volumes
    {
        get
        {
            // Check-then-assign with no lock. Two threads hitting this first at the same time can
            // each build an index.
            if (volumeIndex == null)
            {
                volumeIndex = new AirspaceVolumeIndex(AirspaceVolumeExtractor.GetAllVolumes());
                EventLogger.Log($"[Airspace] Loaded {volumeIndex.Count} airspace volumes.", true);
            }
            return volumeIndex;
        }
    }

    /// <summary>
    /// The en-route sector layer, built on first use.
    /// </summary>
    private static EnrouteSectorLayer EnrouteSectors
    {
        get
        {
            // The same unlocked lazy build as Volumes. The Initialize preload and a main-thread
            // call can race here.
            if (enrouteSectors == null)
            {
                enrouteSectors = EnrouteSectorLayer.Load();
                EventLogger.Log($"[Airspace] Loaded {enrouteSectors.Count} en-route sectors (prototype).", true);
            }
            return enrouteSectors;
        }
    }

    /// <summary>
    /// The altitude-aware sibling of <see cref="GetFrequencyCenter"/>. Resolution order:
    ///
    ///   1. the en-route sector covering this position at this altitude, when the
    ///      overlay is switched on in <see cref="UseEnrouteSectors"/> and carries a
    ///      frequency matching <paramref name="frequency"/> (or any, when none is given);
    ///   2. otherwise the <see cref="GetFrequencyCenter"/> legacy lookup - unchanged.
    /// </summary>
    public static FrequencyCenter GetCenterFrequencyAt(WorldCoordinate coordinate,
                                                       double altitudeFeetMsl,
                                                       double frequency = 0)
    {
        if (UseEnrouteSectors)
        {
            // Reading EnrouteSectors here may trigger the full layer load on the calling thread if
            // the preload has not finished.
            EnrouteSector sector = EnrouteSectors.GetControllingSector(coordinate, altitudeFeetMsl);
            // A sector whose frequency failed to parse is stored as 0, so it never wins here and
            // the legacy lookup is used.
            if (sector != null && sector.Frequency > 0)
            {
                // When the caller asked for a specific frequency, only trust the matching sector.
                if (frequency <= 0 || Mathf.Abs((float)frequency - sector.Frequency) < 0.001f)
                {
                    return sector.ToFrequencyCenter();
                }
            }
        }
        // Reached when the overlay is off, no sector covers this point, or the covering sector
        // carries another frequency.
        return GetFrequencyCenter(coordinate, frequency);
    }

    /// <summary>
    /// The nearest en-route sector transmitting the requested frequency, within a range - the
    /// altitude-free sibling of <see cref="GetCenterFrequencyAt"/>, for a caller that holds a
    /// frequency rather than a position. Empty when the overlay is off, the frequency is not
    /// positive, or nothing transmits it within range.
    /// </summary>
    public static FrequencyCenter GetCenterFrequencyNear(WorldCoordinate coordinate, double frequency, float maxDistanceNm)
    {
        // default is a zero-initialised FrequencyCenter, or null if FrequencyCenter is a class.
        // Callers must test for both.
        if (!UseEnrouteSectors || frequency <= 0) return default;
        EnrouteSector sector = EnrouteSectors.GetNearestSectorByFrequency(coordinate, (float)frequency, maxDistanceNm);
        return sector != null ? sector.ToFrequencyCenter() : default;
    }

    /// <summary>All 3D volumes containing the position AND at the given altitude (ft MSL).</summary>
    public static List<AirspaceVolume> GetAirspacesAt(WorldCoordinate coordinate, double altitudeFeetMsl)
    {
        return Volumes.GetContaining(coordinate, altitudeFeetMsl);
    }

    /// <summary>All 3D volumes whose footprint contains the position, any altitude.</summary>
    public static List<AirspaceVolume> GetAirspacesAt(WorldCoordinate coordinate)
    {
        return Volumes.GetContaining(coordinate);
    }

    /// <summary>
    /// Human-readable one-line summary of a volume, eg. "LONDON CTA 1 [C] 1500ft - FL100".
    /// </summary>
    public static string DescribeVolume(AirspaceVolume volume)
    {
        string Bound(int value)
        {
            // FL is integer hundreds of feet: 10000 gives "FL100", 12550 gives "FL125". Anything
            // below 10000 stays in feet, e.g. "1500ft".
            if (value >= 10000) return $"FL{value / 100}";
            return $"{value}ft";
        }

        // A floor of 0 or below reads "SFC" whatever its datum. The datum is not shown for any
        // bound.
        string floor = volume.MinAlt <= 0 ? "SFC" : Bound(volume.MinAlt);
        // A ceiling that is not above the floor prints "?". This includes an Unlimited ceiling
        // stored with MaxAlt 0.
        string ceiling = volume.MaxAlt <= volume.MinAlt ? "?" : Bound(volume.MaxAlt);

        return $"{volume.Name} [{volume.Class}] {floor} - {ceiling}";
    }

    /// <summary>
    /// The controlling terminal-airspace volume containing this position - eg. "READING CTR" -
    /// plus the volumes that share its name family, eg. "READING TMA 1" through "READING TMA N".
    ///
    /// The anchor is the containing volume of a requested class with the lowest floor, ignoring
    /// volumes whose floor lies above the zone anchor limit. If its name ends in " CTR" (optionally
    /// followed by a space or slash and more text), that part is cut off to form the family prefix.
    ///
    /// The matching is literal prefix-on-name, and the character that follows the prefix must be
    /// a space or a slash, so a wholly different name that merely starts with the same word is
    /// not swept in.
    ///
    /// Returns an empty list - never throws - when no such volume covers this position.
    /// </summary>
    public static List<AirspaceVolume> GetTerminalAirspaceFamilyAt(WorldCoordinate coordinate, params AirspaceClass[] classes)
    {
        return GetTerminalAirspaceFamilyAt(coordinate, classes, classes);
    }

    /// <summary>The anchor-and-family search, with the anchor search and the family search over
    /// separate class sets. The anchor must come from <paramref name="anchorClasses"/>, and only
    /// volumes of <paramref name="gatherClasses"/> that share its name family are gathered.
    /// <see cref="GetTerminalAirspaceFamilyAt(WorldCoordinate, AirspaceClass[])"/>
    /// is the single-set case.</summary>
    public static List<AirspaceVolume> GetTerminalAirspaceFamilyAt(WorldCoordinate coordinate, AirspaceClass[] anchorClasses, AirspaceClass[] gatherClasses)
    {
        // A volume whose floor is above 2500 ft never becomes the anchor. For example, a TMA based
        // at 3500 ft is ignored.
        const int maxZoneAnchorBaseFeet = 2500;

        var family = new List<AirspaceVolume>();
        // An empty or null class set returns an empty list instead of matching everything.
        if (anchorClasses == null || anchorClasses.Length == 0 ||
            gatherClasses == null || gatherClasses.Length == 0)
        {
            return family;
        }

        // The containing volume with the lowest floor becomes the anchor.
        AirspaceVolume anchor = null;
        foreach (AirspaceVolume v in Volumes.GetContaining(coordinate))
        {
            if (v == null || Array.IndexOf(anchorClasses, v.Class) < 0) continue;
            // Volumes whose floor sits well above the surface never anchor a zone.
            if (v.MinAlt > maxZoneAnchorBaseFeet) continue;
            // Strict less-than, so of two volumes sharing the lowest floor the first one returned
            // by the index wins.
            if (anchor == null || v.MinAlt < anchor.MinAlt) anchor = v;
        }
        if (anchor == null) return family;
        family.Add(anchor);

        string anchorName = anchor.Name ?? string.Empty;
        string airportPrefix = anchorName;
        // LastIndexOf is used, so in "X CTR Y CTR" only the final " CTR" is cut. A " CTR" followed
        // by a letter, as in " CTRL", is left uncut.
        int ctrIndex = anchorName.LastIndexOf(" CTR", StringComparison.Ordinal);
        if (ctrIndex >= 0)
        {
            string suffix = anchorName.Substring(ctrIndex + " CTR".Length);
            if (suffix.Length == 0 || suffix[0] == ' ' || suffix[0] == '/')
            {
                // "READING CTR" becomes "READING", and "READING CTR/ATZ" also becomes "READING".
                airportPrefix = anchorName.Substring(0, ctrIndex);
            }
        }
        // An anchor named exactly " CTR", or with no name, leaves an empty prefix. The anchor
        // alone is returned so that every volume is not swept in.
        if (string.IsNullOrEmpty(airportPrefix)) return family;

        // This scans the whole catalogue, not just this position, so family members far from the
        // coordinate are included.
        foreach (AirspaceVolume volume in Volumes.All)
        {
            if (volume == null || ReferenceEquals(volume, anchor)) continue;
            if (Array.IndexOf(gatherClasses, volume.Class) < 0) continue;
            string name = volume.Name;
            if (string.IsNullOrEmpty(name)) continue;

            // Delimiter-terminated prefix: "LONDON CTR N" and "LONDON TMA 1" belong, a wholly
            // different name that merely starts with the same word does not.
            if (name.StartsWith(airportPrefix + " ") || name.StartsWith(airportPrefix + "/"))
            {
                family.Add(volume);
            }
        }

        return family;
    }

    /// <summary>
    /// All volumes (of any altitude band) carrying the given name and airspace class, eg.
    /// every "CHICAGO CTR" footprint.
    /// </summary>
    public static List<AirspaceVolume> GetVolumesNamed(string name, AirspaceClass airspaceClass)
    {
        var matches = new List<AirspaceVolume>();
        if (string.IsNullOrEmpty(name)) return matches;

        foreach (AirspaceVolume volume in Volumes.All)
        {
            // Exact, case-sensitive match on name. The class must match too.
            if (volume != null && volume.Class == airspaceClass && name.Equals(volume.Name))
            {
                matches.Add(volume);
            }
        }

        return matches;
    }

    /// <summary>Transitional compatibility wrapper for Class D call sites.</summary>
    public static List<AirspaceVolume> GetClassDFamilyAt(WorldCoordinate coordinate)
    {
        return GetTerminalAirspaceFamilyAt(coordinate, AirspaceClass.D);
    }

    /// <summary>Number of volumes in the index (builds it if needed).</summary>
    public static int VolumeCount => Volumes.Count;

    /// <summary>
    /// Every 3D airspace volume in the database.
    /// </summary>
    public static IReadOnlyList<AirspaceVolume> AllVolumes => Volumes.All;

    /// <summary>
    /// Every en-route sector, or null when the en-route sector overlay is disabled.
    /// </summary>
    public static IReadOnlyList<EnrouteSector> AllEnrouteSectors
        => UseEnrouteSectors ? EnrouteSectors?.All : null;

    /// <summary>
    /// The en-route sector controlling this position and altitude, or null when the
    /// overlay is off or the position lies outside every sector.
    /// </summary>
    public static EnrouteSector GetControllingSectorAt(WorldCoordinate coordinate, double altitudeFeetMsl)
        => UseEnrouteSectors ? EnrouteSectors?.GetControllingSector(coordinate, altitudeFeetMsl) : null;

    /// <summary>True if the position/altitude lies inside any volume with the given category.</summary>
    public static bool IsInCategory(WorldCoordinate coordinate, double altitudeFeetMsl, AirspaceCategory category)
    {
        foreach (AirspaceVolume volume in Volumes.GetContaining(coordinate, altitudeFeetMsl))
        {
            // Only volumes that contain both the position and the altitude are tested.
            if (volume.Category == category) return true;
        }
        return false;
    }

    /// <summary>True if inside prohibited airspace.</summary>
    public static bool IsInProhibited(WorldCoordinate coordinate, double altitudeFeetMsl)
    {
        return IsInCategory(coordinate, altitudeFeetMsl, AirspaceCategory.Prohibited);
    }

    /// <summary>True if inside restricted airspace.</summary>
    public static bool IsInRestricted(WorldCoordinate coordinate, double altitudeFeetMsl)
    {
        return IsInCategory(coordinate, altitudeFeetMsl, AirspaceCategory.Restricted);
    }

    /// <summary>True if inside danger airspace.</summary>
    public static bool IsInDanger(WorldCoordinate coordinate, double altitudeFeetMsl)
    {
        return IsInCategory(coordinate, altitudeFeetMsl, AirspaceCategory.Danger);
    }

    /// <summary>True if inside any volume flagged as a hazard - an OR over the hazard flag,
    /// not a single category lookup.</summary>
    public static bool IsInHazard(WorldCoordinate coordinate, double altitudeFeetMsl)
    {
        foreach (AirspaceVolume volume in Volumes.GetContaining(coordinate, altitudeFeetMsl))
        {
            if (volume.IsHazard) return true;
        }
        return false;
    }

    /// <summary>
    /// The controlling airspace class at a position and altitude - among the controlled volumes
    /// containing it, the one with the highest floor at that position wins.
    /// </summary>
    public static AirspaceClass GetControllingClass(WorldCoordinate coordinate, double altitudeFeetMsl)
    {
        AirspaceClass best = AirspaceClass.None;
        // MinValue makes the first controlled volume always win, even one with a negative floor.
        double bestFloor = double.MinValue;
        foreach (AirspaceVolume volume in Volumes.GetContaining(coordinate, altitudeFeetMsl))
        {
            if (volume.Category != AirspaceCategory.Controlled) continue;
            if (volume.Class == AirspaceClass.None) continue;

            // Evaluate the floor at this column - an AGL-based floor rises with the terrain.
            double floor = volume.FloorFeetMsl(coordinate);
            // Strict greater-than, so on equal floors the earlier volume in the floor-ascending
            // list keeps the win.
            if (floor > bestFloor)
            {
                bestFloor = floor;
                best = volume.Class;
            }
        }
        return best;
    }
}
