/*
 * Altitude helpers for air traffic logic: tolerance checks and rounding, a heading rule for
 * choosing even or odd flight levels, snapping to the Chinese level tables, and along-track
 * distance estimates for climbs and descents. Climb estimates walk an aircraft's climb performance
 * rows, which are altitude bands in meters with a vertical rate and a ground speed in knots. Below
 * SpeedRestrictionAltMeters the speed is capped at SpeedRestrictionKnots. ReturnMilesForClimb and
 * ReturnAltForClimbMiles work in opposite directions over the same rows, and each hands the
 * per-row math to a private helper. Descent figures instead use a fixed glide angle, three degrees
 * by default.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using ATC;

public static class AltitudeUtilities
{
    const float SpeedRestrictionAltMeters = 3048f; // 10k ft
    const float SpeedRestrictionKnots = 250f;

    /// <summary>
    /// Both bounds are strict: with target 10000 and threshold 100, 9901 through 10099 pass but
    /// 10100 fails.
    /// </summary>
    public static bool ReturnWithinAltitude(int sampleAlt, int targetAlt, int threshold) =>
        sampleAlt > targetAlt - threshold && sampleAlt < targetAlt + threshold;

    /// <summary>
    /// Only the lower bound is checked, loosened by threshold; target 10000 with threshold 100
    /// accepts 9901 and anything higher.
    /// </summary>
    public static bool ReturnAboveAltitude(int sampleAlt, int targetAlt, int threshold) =>
        sampleAlt > targetAlt - threshold;

    /// <summary>
    /// Mirror of the check above: target 10000 with threshold 100 accepts anything below 10100.
    /// </summary>
    public static bool ReturnBelowAltitude(int sampleAlt, int targetAlt, int threshold) =>
        sampleAlt < targetAlt + threshold;

    public static int RoundToNearestTen(int x) => x.RoundToNearestTen();

    public static int RoundToNearestHundred(int x) => x.RoundToNearestHundred();

    public static int RoundToNearestThousand(int x) => x.RoundToNearestThousand();

    /// <summary>
    /// Integer ceiling to a multiple of 500: 1201 gives 1700 / 500 = 3, so 1500, while 1500 stays
    /// 1500. For negatives the division truncates toward zero, so -1 gives 0.
    /// </summary>
    public static int RoundUpToNearest500(int x) => ((x + 500 - 1) / 500) * 500;

    /// <summary>
    /// Looks up the frequency centre at the aircraft's position and picks a rule by the first two
    /// letters of its RemoteName, which must be at least two characters long or Substring throws.
    /// For the four listed prefixes, headings above 270 or below 89 count as even. For NZ the
    /// opposite band, 89 through 270, counts as even. Everywhere else, headings above 179 count as
    /// even.
    /// </summary>
    public static bool IsFlightLevelEven(float heading, Aircraft aircraft)
    {
        FrequencyCenter freq = AirspaceData.GetFrequencyCenter(aircraft.WorldPosition.worldCoord);

        if (new[] { "LI", "LF", "LE", "LP" }.Any(s => freq.RemoteName.Substring(0, 2).Equals(s)))
            return heading > 270f || heading < 89f;
        else if (freq.RemoteName.Substring(0, 2).Equals("NZ"))
            return !(heading > 270f) && !(heading < 89f);
        else
            return heading > 179f;
    }

    /// <summary>
    /// All three level tables are in ascending order, which Array.BinarySearch in
    /// SnapToChineseLevel requires; the combined table holds every entry of the east and west
    /// tables merged.
    /// </summary>
    static readonly int[] ChineseLevelsEastFeet =
    {
        1000, 3000, 4900, 6900, 8900, 10800, 12800, 14800, 16700,
        18700, 20700, 22600, 24600, 26600, 29100, 31100, 33100, 35100, 37100, 39100, 41100
    };

    static readonly int[] ChineseLevelsWestFeet =
    {
        2000, 3900, 5900, 7900, 9800, 11800, 13800, 15700, 17700,
        19700, 21700, 23600, 25600, 27600, 30100, 32100, 34100, 36100, 38100, 40100
    };

    static readonly int[] ChineseLevelsCombinedFeet =
    {
        1000,  2000,  3000,  3900,  4900,  5900,  6900,  7900,  8900,  9800,
        10800, 11800, 12800, 13800, 14800, 15700, 16700, 17700, 18700, 19700,
        20700, 21700, 22600, 23600, 24600, 25600, 26600, 27600, 29100, 30100,
        31100, 32100, 33100, 34100, 35100, 36100, 37100, 38100, 39100, 40100, 41100
    };

    /// <summary>
    /// A negative heading selects the combined table; headings below 180 select east and all others
    /// west, the same choice SnapToChineseLevel makes.
    /// </summary>
    public static int[] ReturnChineseLevels(float heading)
    {
        if (heading < 0f)
        {
            return ChineseLevelsCombinedFeet;
        }
        else
        {
            return heading < 180f ? ChineseLevelsEastFeet : ChineseLevelsWestFeet;
        }
    }

    /// <summary>
    /// Altitudes under 1000 ft come back unchanged, and anything at or above the top entry is
    /// capped to it. Otherwise BinarySearch gives an exact hit or, through its complement, the
    /// index of the first larger entry, and the nearer neighbour wins, with ties going to the lower
    /// one. For example, 5000 ft against the combined table finds 4900 and 5900; 100 is less than
    /// 900, so the result is 4900. A value below the first entry, such as 1500 ft on the west
    /// table, returns that first entry, 2000.
    /// </summary>
    public static int SnapToChineseLevel(int feet, float heading = -1f)
    {
        if (feet < 1000) return feet;

        int[] levels;
        if (heading < 0f)
        {
            levels = ChineseLevelsCombinedFeet;
        }
        else
        {
            levels = heading < 180f ? ChineseLevelsEastFeet : ChineseLevelsWestFeet;
        }

        if (feet >= levels[levels.Length - 1])
            return levels[levels.Length - 1];

        int idx = System.Array.BinarySearch(levels, feet);
        if (idx >= 0) return levels[idx];

        idx = ~idx;

        if (idx == 0) return levels[0];

        if (idx >= levels.Length) return levels[levels.Length - 1];

        int lower = levels[idx - 1];
        int upper = levels[idx];

        return (feet - lower) <= (upper - feet) ? lower : upper;
    }

    ///////////////////////////////////////
    /// Stuff For Computing The Distance For Descending / Climbing
    public static float ReturnMilesForClimb(float startAltFeet, float endAltFeet, AircraftPerformance.AircraftPerformanceData perf)
    {
        // A descent or level span needs no climb distance.
        if (endAltFeet <= startAltFeet)
        {
            return 0f;
        }

        float startAltMeters = (float)startAltFeet.FeetToMeters();
        float endAltMeters = (float)endAltFeet.FeetToMeters();

        List<AircraftPerformance.AircraftPerformanceClimbDescentData> climbTable = perf.climb;
        if (climbTable == null || climbTable.Count == 0) return 0f;

        // The sort runs in place on perf.climb itself, so the caller's list is reordered; the
        // early break in the loop relies on ascending lowerAlt.
        climbTable.Sort((a, b) => a.lowerAlt.CompareTo(b.lowerAlt));

        double totalMeters = 0;

        // Each row is clipped to the requested span: rows wholly below are skipped, and the first
        // row starting at or above the target ends the loop. Altitude covered by no row adds no
        // distance. Example: one row from 0 to 3048 m at 10 m/s and 200 kt, climbing from 0 to
        // 3048 m, takes 304.8 s at about 102.9 m/s, roughly 31360 m or 16.9 NM.
        foreach (var row in climbTable)
        {
            if (row.upperAlt <= startAltMeters) continue;
            if (row.lowerAlt >= endAltMeters) break;

            float segBottom = Mathf.Max(row.lowerAlt, startAltMeters);
            float segTop = Mathf.Min(row.upperAlt, endAltMeters);

            if (segTop - segBottom <= 0) continue;

            // The floor keeps the division by vertical rate finite when a row has a zero or
            // negative rate.
            float vs_mps = Mathf.Max(0.01f, row.vertical);
            float gs_kts = Mathf.Max(0f, row.speed);

            double dist = CalculateClimbSegmentDistance(segBottom, segTop, vs_mps, gs_kts);
            totalMeters += dist;
        }

        return (float)(totalMeters / 1852.0); // Convert Meters to NM
    }

    /// <summary>
    /// Horizontal meters are the climb time (height over vertical rate) times ground speed
    /// converted from knots to m/s. Segments wholly below the restriction altitude use a speed
    /// capped at 250 kt, and those wholly above use the row speed. A segment straddling the
    /// restriction is split at 3048 m, and each part is priced at its own speed.
    /// </summary>
    private static double CalculateClimbSegmentDistance(float segBottomM, float segTopM, float vs_mps, float gs_kts)
    {
        const double kt2mps = 0.5144444f;
        double dist = 0;

        if (segTopM <= SpeedRestrictionAltMeters)
        {
            float limitedGs = Mathf.Min(gs_kts, SpeedRestrictionKnots);
            dist = ((segTopM - segBottomM) / vs_mps) * limitedGs * kt2mps;
        }
        // Case 2: Entirely above restriction (Use actual GS)
        else if (segBottomM >= SpeedRestrictionAltMeters)
        {
            dist = ((segTopM - segBottomM) / vs_mps) * gs_kts * kt2mps;
        }
        // Case 3: Crossing 10k ft (Split segment)
        else
        {
            float limitedGs = Mathf.Min(gs_kts, SpeedRestrictionKnots);
            double distLow = (SpeedRestrictionAltMeters - segBottomM) / vs_mps;
            dist += distLow * limitedGs * kt2mps;
            double distHigh = (segTopM - SpeedRestrictionAltMeters) / vs_mps;
            dist += distHigh * gs_kts * kt2mps;
        }

        return dist;
    }

    /// <summary>
    /// Given a distance, it spends it row by row on a sorted copy of the table, so perf.climb keeps
    /// its order, and returns the altitude reached in feet. Each row is climbed to its full top. A
    /// row with zero speed stops the climb where it is. If every row is used before the distance
    /// runs out, the result is capped at perf.cruise.maxAlt, compared in meters, when that is
    /// positive.
    /// </summary>
    public static float ReturnAltForClimbMiles(float startAltFeet, float trackMiles, AircraftPerformance.AircraftPerformanceData perf)
    {
        if (trackMiles <= 0f) return startAltFeet;

        List<AircraftPerformance.AircraftPerformanceClimbDescentData> climbTable = perf.climb;
        if (climbTable == null || climbTable.Count == 0) return startAltFeet;

        // Uses 1852 m per nautical mile and 0.3048 m per foot; results go back to feet with
        // 3.28084.
        double remainingMeters = trackMiles * 1852f;
        float currentAltM = startAltFeet * 0.3048f;
        List<AircraftPerformance.AircraftPerformanceClimbDescentData> sortedTable = new List<AircraftPerformance.AircraftPerformanceClimbDescentData>(climbTable);
        sortedTable.Sort((a, b) => a.lowerAlt.CompareTo(b.lowerAlt));

        foreach (var row in sortedTable)
        {
            if (row.upperAlt <= currentAltM) continue;

            float segBottom = Mathf.Max(row.lowerAlt, currentAltM);
            float segTop = row.upperAlt;

            if (segTop <= segBottom) continue;

            float vs_mps = Mathf.Max(0.01f, row.vertical);
            float gs_kts = Mathf.Max(0f, row.speed);

            if (gs_kts <= 0) return currentAltM * 3.28084f;

            var (newAlt, newDist) = ProcessClimbSegmentWithSpeedRestriction(
                currentAltM,
                segTop,
                vs_mps,
                gs_kts,
                remainingMeters
            );

            currentAltM = newAlt;
            remainingMeters = newDist;
            if (remainingMeters <= 0) return currentAltM * 3.28084f;
        }

        if (perf.cruise.maxAlt > 0f) currentAltM = Mathf.Min(currentAltM, perf.cruise.maxAlt);
        return currentAltM * 3.28084f;
    }

    /// <summary>
    /// Returns the new altitude and the leftover distance. When the distance runs out mid-segment,
    /// the height gained is the remaining distance divided by ground speed, giving seconds, times
    /// the vertical rate. For example, 5000 m at 200 kt (about 102.9 m/s) is about 48.6 s, which at
    /// 10 m/s adds about 486 m. Starting exactly at 3048 m falls into the last branch and uses the
    /// unrestricted speed, while a segment ending exactly at 3048 m stays in the restricted branch.
    /// </summary>
    private static (float newAlt, double newRemainingMeters) ProcessClimbSegmentWithSpeedRestriction(
        float currentAltM,
        float segTopM,
        float vs_mps,
        float gs_kts,
        double remainingMeters)
    {
        const float kt2mps = 0.5144444f;

        // CASE A: Transitioning from Low -> High (Crossing 10k)
        // This is the typical climb-out scenario.
        if (currentAltM < SpeedRestrictionAltMeters && segTopM > SpeedRestrictionAltMeters)
        {
            // 1. Try to reach 10k
            float lowerGs_mps = Mathf.Min(gs_kts, SpeedRestrictionKnots) * kt2mps;
            double distToReach10k = (SpeedRestrictionAltMeters - currentAltM) / (double)vs_mps * lowerGs_mps;

            if (remainingMeters >= distToReach10k)
            {
                // Made it to 10k!
                currentAltM = SpeedRestrictionAltMeters;
                remainingMeters -= distToReach10k;
                // 2. Continue to target with Max GS
                float upperGs_mps = gs_kts * kt2mps;
                double distRemainder = (segTopM - SpeedRestrictionAltMeters) / (double)vs_mps * upperGs_mps;

                if (remainingMeters >= distRemainder)
                {
                    currentAltM = segTopM;
                    remainingMeters -= distRemainder;
                }
                else
                {
                    double timeInSec = (remainingMeters / upperGs_mps) * vs_mps;
                    currentAltM += (float)timeInSec;
                    remainingMeters = 0;
                }
            }
            else
            {
                // Run out of distance while accelerating to 10k
                double timeInSec = (remainingMeters / lowerGs_mps) * vs_mps;
                currentAltM += (float)timeInSec;
                remainingMeters = 0;
            }
        }
        // CASE B: Fully Low (< 10k)
        else if (currentAltM < SpeedRestrictionAltMeters)
        {
            float gs_mps = Mathf.Min(gs_kts, SpeedRestrictionKnots) * kt2mps;
            double dist = (segTopM - currentAltM) / (double)vs_mps * gs_mps;

            if (remainingMeters >= dist)
            {
                currentAltM = segTopM;
                remainingMeters -= dist;
            }
            else
            {
                double timeInSec = (remainingMeters / gs_mps) * vs_mps;
                currentAltM += (float)timeInSec;
                remainingMeters = 0;
            }
        }
        // CASE C: Fully High (> 10k)
        else
        {
            float gs_mps = gs_kts * kt2mps;
            double dist = (segTopM - currentAltM) / (double)vs_mps * gs_mps;

            if (remainingMeters >= dist)
            {
                currentAltM = segTopM;
                remainingMeters -= dist;
            }
            else
            {
                double timeInSec = (remainingMeters / gs_mps) * vs_mps;
                currentAltM += (float)timeInSec;
                remainingMeters = 0;
            }
        }

        return (currentAltM, remainingMeters);
    }

    public static float ReturnMilesForDescent(float altitudeDelta, float degrees = 3f)
    {
        // The tangent of the glide angle is height lost per unit of horizontal distance, so
        // dividing the altitude change by it gives horizontal feet: 3000 ft at 3 degrees is 3000 /
        // 0.0524, roughly 57,200 ft, before conversion to nautical miles.
        float multiplier = Mathf.Tan(degrees * Mathf.Deg2Rad);
        return (altitudeDelta / multiplier).FeetToNauticalMiles();
    }

    public static float ReturnAltitudeDeltaForDescentMiles(float trackMiles, float degrees = 3f)
    {
        // A zero or negative distance, or an angle whose tangent is not positive, yields no
        // altitude change.
        if (trackMiles <= 0f)
        {
            return 0f;
        }

        float multiplier = Mathf.Tan(degrees * Mathf.Deg2Rad);

        // Protect against non-positive multipliers (gradient disabled or invalid).
        if (multiplier <= 0f)
        {
            return 0f;
        }

        return trackMiles.NauticalMilesToFeet() * multiplier;
    }

    /// <summary>
    /// Always applies the three-degree path and subtracts the resulting height change from the
    /// start altitude.
    /// </summary>
    public static float ReturnAltForDescentMiles(float startAltFeet, float trackMiles)
    {
        float altitudeDelta = ReturnAltitudeDeltaForDescentMiles(trackMiles, 3f);
        return startAltFeet - altitudeDelta;
    }

}
