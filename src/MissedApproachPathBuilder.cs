using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Turns published missed-approach legs into a climb-out path of waypoints.
/// </summary>
public static class MissedApproachPathBuilder
{
    // Placeholder climb gradient used until per-aircraft climb data is wired in.
    private const float ClimbFeetPerNm = 800f;
    private const float ClimbMinNm = 0.3f;
    private const float ClimbMaxNm = 8f;
    // Vertical S-turn guard: a climb leg that jumps over the next charted fix carries the
    // climb only to that fix, so a tight next turn can snap shut rather than overshoot.
    private const float ClimbNextFixFraction = 0.5f;
    // Nominal leg length for legs whose length cannot be derived from the chart data.
    private const float CourseLegFallbackNm = 3f;
    // Maximum distance searched ahead along a course when intercepting the next fix.
    private const float InterceptMaxNm = 25f;
    // Consecutive collocated missed-approach fixes (FCF == MAW) collapse onto one point.
    private const float MapConsumeNm = 0.05f;

    /// <summary>
    /// Leg codes with no charted fix are grouped by how their length is derived. Codes outside
    /// every set get the fallback length.
    /// </summary>
    private static readonly HashSet<string> ClimbToAltitudeLegs = new HashSet<string> { "CA", "VA", "FA" };
    private static readonly HashSet<string> InterceptLegs = new HashSet<string> { "VI", "CI", "CD", "VD", "CR", "VR" };
    private static readonly HashSet<string> CourseForDistanceLegs = new HashSet<string> { "FD", "FC" };
    private static readonly HashSet<string> ManualTerminationLegs = new HashSet<string> { "VM", "FM" };
    /// <summary>
    /// From-fix legs start at their own charted fix rather than going to it.
    /// </summary>
    private static readonly HashSet<string> FromFixLegs = new HashSet<string> { "FA", "FD", "FC", "FM" };

    public enum Termination
    {
        EndOfLegs,
        Hold,
        ManualVectors,
    }

    /// <summary>
    /// Walks the CIFP missed-approach sequence into an ordered waypoint list.
    /// - The pull-up (first) fix is the charted missed-approach point when one is given,
    ///   else the walk starts at the runway start position.
    /// - Legs without a charted fix are placed by projection from the previous position
    ///   along the leg course.
    /// - The climb gradient is a placeholder constant until per-aircraft climb data is wired.
    /// Fixed terminations (hold/vectors) stop the walk early and report how it ended.
    /// </summary>
    public static List<Waypoint> Build(List<MissedApproachLeg> legs, Airport airport, RunwayDetails runway,
        CommonData commonData, out Termination termination, FinalApproachLeg mapLeg = null)
    {
        termination = Termination.EndOfLegs;
        List<Waypoint> waypoints = new List<Waypoint>();
        if (legs == null || legs.Count == 0 || runway == null || airport == null)
        {
            return waypoints;
        }

        // Pull-up fix: the charted missed-approach point when available, else the runway start.
        bool hasMapFix = mapLeg != null && mapLeg.fixLatitude != 0d && mapLeg.fixLongitude != 0d;
        Vector3 pos = hasMapFix
            ? TransformUtilities.TransformCoord(
                new WorldCoordinate(mapLeg.fixLatitude, mapLeg.fixLongitude), commonData.PlayerData)
            : runway.ReturnStartPos(commonData.PlayerData);
        // Initial track along the runway direction.
        float trueHeading = PositionUtilities.ReturnHeadingFromVector(runway.ReturnRunwayDir(commonData.PlayerData));

        // The starting altitude is alt1 when positive, else alt2. If neither is set, the airport
        // elevation is used, so climb lengths start from there.
        int pullUpAlt = hasMapFix ? (mapLeg.alt1 > 0 ? mapLeg.alt1 : mapLeg.alt2) : 0;
        int currentAltFeet = pullUpAlt > 0 ? pullUpAlt : airport.elevationFeet;
        int ceilingAlt = 0;
        int lastIssuedAlt = 0;
        // This is true when the last waypoint added was a projected point, which a collocated
        // charted fix may then replace.
        bool previousHadCharted = false;

        // The charted missed-approach point leads the path as the go-around waypoint.
        if (hasMapFix)
        {
            Waypoint mapWaypoint = new Waypoint(
                new WorldPosition(new WorldCoordinate(mapLeg.fixLatitude, mapLeg.fixLongitude), commonData.PlayerData), true);
            mapWaypoint.isGoAround = true;
            mapWaypoint.SetName(
                string.IsNullOrEmpty(mapLeg.fixICAO) ? "MAP" : mapLeg.fixICAO, string.Empty, commonData);
            waypoints.Add(mapWaypoint);
        }

        for (int i = 0; i < legs.Count; i++)
        {
            MissedApproachLeg leg = legs[i];
            string code = leg.legType ?? string.Empty;
            bool hasCharted = leg.fixLatitude != 0d && leg.fixLongitude != 0d;

            if (hasCharted && FromFixLegs.Contains(code))
            {
                // From-fix legs restart the walk at their fix; a fix already passed is left
                // behind rather than walked back to (DB 09L: FD MAW then CF IIS, DRAKE behind to the north).
                Vector3 fromPos = TransformUtilities.TransformCoord(
                    new WorldCoordinate(leg.fixLatitude, leg.fixLongitude), commonData.PlayerData);
                // A from-fix is jumped to only if it lies within 60 degrees of the current track
                // and more than 0.2 NM away. Otherwise the walk continues from where it is.
                int fromTrackDelta = (int)ReturnAngleDifference(
                    PositionUtilities.ReturnHeadingFromVector((fromPos - pos).normalized), trueHeading);
                if (fromTrackDelta < 60 && ReturnDistanceNm(pos, fromPos) > 0.2f)
                {
                    pos = fromPos;
                }
                // After this, the leg is handled as uncharted: it is projected along its course
                // from the position now set.
                hasCharted = false;
            }

            if (hasCharted)
            {
                Vector3 fixPos = TransformUtilities.TransformCoord(
                    new WorldCoordinate(leg.fixLatitude, leg.fixLongitude), commonData.PlayerData);
                float dist = ReturnDistanceNm(pos, fixPos);

                bool isHold = code == "HM" || code == "HF" || code == "HA";

                // The first fix stands in for the pull-up (or rides on it): snap to its
                // position and re-align the track to the charted leg course.
                if (waypoints.Count == (hasMapFix ? 1 : 0) && dist < MapConsumeNm)
                {
                    if (isHold)
                    {
                        termination = Termination.Hold;
                        break;
                    }
                    pos = fixPos;
                    trueHeading = ReturnTrueCourse(leg, airport, trueHeading);
                    continue;
                }

                // Collocated charted fix: it replaces the preceding projected point,
                // else it is skipped.
                if (dist < MapConsumeNm)
                {
                    if (isHold)
                    {
                        termination = Termination.Hold;
                        break;
                    }
                    // A projected point that lands on the next charted fix is replaced by that
                    // fix. The projected point's altitude is kept if the fix has none.
                    if (previousHadCharted && waypoints.Count > 0)
                    {
                        Waypoint chartedFix = ProcedureDataExtractor.ReturnMissedWaypoint(leg, commonData, lastIssuedAlt);
                        if (chartedFix.plannedAlt == 0)
                        {
                            chartedFix.plannedAlt = waypoints[waypoints.Count - 1].plannedAlt;
                        }
                        waypoints[waypoints.Count - 1] = chartedFix;
                        previousHadCharted = false;
                        if (chartedFix.plannedAlt != 0)
                        {
                            lastIssuedAlt = chartedFix.plannedAlt;
                        }
                    }
                    continue;
                }

                Waypoint chartedWaypoint = ProcedureDataExtractor.ReturnMissedWaypoint(leg, commonData, lastIssuedAlt);
                if (chartedWaypoint.plannedAlt != 0)
                {
                    lastIssuedAlt = chartedWaypoint.plannedAlt;
                }
                // The track becomes the bearing flown to the fix, not the charted course.
                // Uncharted legs that follow use it when they have no course.
                trueHeading = PositionUtilities.ReturnHeadingFromVector((fixPos - pos).normalized);
                pos = fixPos;

                if (chartedWaypoint.plannedAlt > 0)
                {
                    ceilingAlt = Mathf.Max(ceilingAlt, chartedWaypoint.plannedAlt);
                }
                // Altitude only ratchets upward. A lower charted altitude never reduces the climb
                // base.
                currentAltFeet = Mathf.Max(currentAltFeet, chartedWaypoint.plannedAlt);
                waypoints.Add(chartedWaypoint);
                previousHadCharted = false;
                if (isHold)
                {
                    termination = Termination.Hold;
                    break;
                }
                continue;
            }

            if (ManualTerminationLegs.Contains(code))
            {
                // Manual-termination legs end the path with no waypoint for the leg itself.
                termination = Termination.ManualVectors;
                break;
            }

            float legCourse = ReturnTrueCourse(leg, airport, trueHeading);
            float legLength;
            if (ClimbToAltitudeLegs.Contains(code))
            {
                int targetAltitude = leg.alt1 > 0 ? leg.alt1 : leg.alt2;
                // Climb legs are sized by altitude gain at 800 ft/NM and clamped between 0.3 and 8
                // NM. For example, climbing from 500 to 3000 ft gives 3.125 NM.
                legLength = Mathf.Clamp(Mathf.Max(0f, targetAltitude - currentAltFeet) / ClimbFeetPerNm, ClimbMinNm, ClimbMaxNm);
                // S-turn guard: never let the climb run past the next charted fix, so its
                // charted leg starts right there (a vertical S-turn).
                float toNextFix = ReturnDistanceToNextChartedFixNm(legs, i, pos, commonData);
                if (toNextFix > 0f)
                {
                    // When a charted fix follows, the climb covers at most half the distance to
                    // it. For example, with a fix 4 NM ahead the leg is capped at 2 NM.
                    legLength = Mathf.Min(legLength, toNextFix * ClimbNextFixFraction);
                }

                if (targetAltitude > currentAltFeet)
                {
                    currentAltFeet = targetAltitude;
                }
                if (targetAltitude > 0)
                {
                    ceilingAlt = Mathf.Max(ceilingAlt, targetAltitude);
                }
            }
            else if (InterceptLegs.Contains(code))
            {
                legLength = ReturnInterceptDistanceNm(legs, i, pos, legCourse, airport, commonData);
            }
            else
            {
                legLength = CourseLegFallbackNm;
            }

            pos = PositionUtilities.ReturnPositionFromBearingAndDistance(
                pos, TransformUtilities.NauticalMilesToMeters(legLength), legCourse);
            trueHeading = legCourse;

            Waypoint waypoint = ProcedureDataExtractor.ReturnMissedWaypoint(leg, commonData, lastIssuedAlt);
            waypoint.worldPos = new WorldPosition(
                TransformUtilities.InverseTransformCoord(pos, commonData.PlayerData), commonData.PlayerData);
            // A projected point with no altitude of its own takes the highest altitude seen so
            // far.
            if (waypoint.plannedAlt == 0 && ceilingAlt > 0)
            {
                waypoint.plannedAlt = ceilingAlt;
            }
            if (waypoint.plannedAlt != 0)
            {
                lastIssuedAlt = waypoint.plannedAlt;
            }

            // The name is the leg code plus its index, such as "CA2", so projected names stay
            // unique within one build.
            waypoint.SetName($"{code}{i}", string.Empty, commonData);
            waypoints.Add(waypoint);
            previousHadCharted = true;
        }

        return waypoints;
    }

    /// <summary>
    /// Returns the distance to the first charted fix after index, or -1 when there is none.
    /// </summary>
    private static float ReturnDistanceToNextChartedFixNm(List<MissedApproachLeg> legs, int index, Vector3 pos,
        CommonData commonData)
    {
        for (int i = index + 1; i < legs.Count; i++)
        {
            MissedApproachLeg leg = legs[i];
            if (leg.fixLatitude != 0d && leg.fixLongitude != 0d)
            {
                Vector3 fixPos = TransformUtilities.TransformCoord(
                    new WorldCoordinate(leg.fixLatitude, leg.fixLongitude), commonData.PlayerData);
                return ReturnDistanceNm(pos, fixPos);
            }
        }
        return -1f;
    }

    /// <summary>
    /// A course of zero or less counts as uncharted and keeps the current track. Charted magnetic
    /// courses are turned into true headings with the airport declination.
    /// </summary>
    private static float ReturnTrueCourse(MissedApproachLeg leg, Airport airport, float fallbackTrue)
    {
        if (leg.course <= 0d)
        {
            return fallbackTrue;
        }
        return PositionUtilities.AdjustHeadingWithDeclination((float)leg.course, -airport.magneticDeclination);
    }

    // Distance along <paramref name="courseTrue"/> from <paramref name="pos"/> to the point
    // where that course crosses the next charted fix's course line. No crossing found in
    // range falls back to the nominal leg length.
    private static float ReturnInterceptDistanceNm(List<MissedApproachLeg> legs, int index, Vector3 pos,
        float courseTrue, Airport airport, CommonData commonData)
    {
        MissedApproachLeg nextFix = null;
        for (int i = index + 1; i < legs.Count; i++)
        {
            if (legs[i].fixLatitude != 0d && legs[i].fixLongitude != 0d)
            {
                nextFix = legs[i];
                break;
            }
        }
        if (nextFix == null)
        {
            return CourseLegFallbackNm;
        }

        Vector3 fixPos = TransformUtilities.TransformCoord(
            new WorldCoordinate(nextFix.fixLatitude, nextFix.fixLongitude), commonData.PlayerData);

        // The fix's inbound course when charted, else its bearing from here.
        float fixCourseTrue = nextFix.course > 0d
            ? PositionUtilities.AdjustHeadingWithDeclination((float)nextFix.course, -airport.magneticDeclination)
            : PositionUtilities.ReturnHeadingFromVector((fixPos - pos).normalized);

        float courseRad = courseTrue * Mathf.Deg2Rad;
        float fixCourseRad = fixCourseTrue * Mathf.Deg2Rad;
        Vector2 dir = new Vector2(Mathf.Sin(courseRad), Mathf.Cos(courseRad));
        Vector2 fixDir = new Vector2(Mathf.Sin(fixCourseRad), Mathf.Cos(fixCourseRad));

        // Perpendicular distance to the fix course line, converted along the walk course
        // via the angle between the two headings.
        float denom = dir.x * -fixDir.y - dir.y * -fixDir.x;
        if (Mathf.Abs(denom) < 1e-6f)
        {
            return CourseLegFallbackNm;
        }

        Vector2 toFix = new Vector2(fixPos.x - pos.x, fixPos.z - pos.z);
        // This is the Cramer's-rule solution for the distance along the walk course, in metres on
        // the x/z plane.
        float alongCourseMeters = (toFix.x * -fixDir.y - toFix.y * -fixDir.x) / denom;
        float alongCourseNm = alongCourseMeters / TransformUtilities.NauticalMilesToMeters(1f);

        // Crossings behind, at the start, or more than 25 NM ahead fall back to the nominal 3 NM.
        if (alongCourseNm <= MapConsumeNm || alongCourseNm > InterceptMaxNm)
        {
            return CourseLegFallbackNm;
        }
        return alongCourseNm;
    }

    private static float ReturnDistanceNm(Vector3 a, Vector3 b)
    {
        return Vector3.Distance(a, b) / TransformUtilities.NauticalMilesToMeters(1f);
    }

    private static float ReturnAngleDifference(float a, float b)
    {
        return Mathf.Abs(Mathf.DeltaAngle(a, b));
    }
}
