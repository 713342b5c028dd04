/*
 * Turns a flight plan's planned SID, STAR and approach into waypoint lists built from the
 * airport's procedure data, and stores the results back on the FlightPlan. The SID and STAR
 * generators each run a cascade of ever looser searches (exact name, four-character prefix,
 * transition name, fix membership, runway only), then convert the chosen procedure's legs into
 * Waypoints through ReturnWaypoint and wrap them in a ProcedureRoute. The approach generator takes
 * the last waypoint of the assigned STAR, route or SID, in that priority, as the joining fix. It
 * picks an approach in Constants.ApproachOrder priority, splices it onto that procedure, inserts
 * vector waypoints after FM legs and builds the missed approach path. It reads plan.assignedStar
 * and plan.assignedSid, which the two generators fill. The three Return*Waypoint builders share
 * one altitude-description mapping but each chooses plannedAlt in its own way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WebSocketSharp;
using ATC;


public static class ProcedureDataExtractor
{
    /// <summary>
    /// Any text not listed, including null, falls to the default and becomes AtBelow, the same
    /// result as "AT OR BELOW".
    /// </summary>
    static Waypoint.SpeedRestriction MapSpeedDescription(string speedDescription)
    {
        switch (speedDescription)
        {
            case "AT":
                return Waypoint.SpeedRestriction.At;
            case "AT OR ABOVE":
                return Waypoint.SpeedRestriction.AtAbove;
            case "AT OR BELOW":
                return Waypoint.SpeedRestriction.AtBelow;
            default:
                return Waypoint.SpeedRestriction.AtBelow;
        }
    }

    /// <summary>
    /// Every return path in this method yields (true, empty string); a SID that cannot be resolved
    /// is signalled by clearing planHasSid and the planned SID fields rather than by the tuple.
    /// </summary>
    public static (bool, string) GenerateSidBasedOnFlightPlan(FlightPlan plan, CommonData commonData,
        AircraftPerformance.AircraftPerformanceData performanceData, bool logOutput = true)
    {
        string airportIcao = plan.planDepartureIcao;
        // Replaces any SID from an earlier call with an empty route first, so each early return
        // below leaves the plan with no stale SID.
        plan.assignedSid = new ProcedureRoute(airportIcao, default, string.Empty, new List<Waypoint>(), commonData);

        // With no planned SID there is nothing to resolve, and the empty route assigned above
        // stays in place.
        if (string.IsNullOrEmpty(plan.plannedSid))
            return (true, string.Empty);

        // Decides at the end whether targetTransition is kept as the route's transition name
        // (blobPath) or whether waypoints with that name are removed from the en-route path.
        bool foundFacilityRunwayFix = false;

        string targetProcedure = plan.plannedSid;

        // FMS codes send 13 characters, but the AIRAC cycle only has the first 4 characters
        string targetProcedureShort =
            targetProcedure.Length >= 4 ? targetProcedure.Substring(0, 4) : targetProcedure;
        // The transition and the departure runway drive most of the search steps below, since FMS
        // names often do not match the AIRAC procedure name exactly.
        string targetTransition = plan.plannedSidX;
        string targetRunway = plan.planDepartRunway;


        Airport airport = commonData.AirportData.ReturnAirportByIcao(plan.planDepartureIcao);

        // An unknown departure airport clears all SID fields and still returns success, so the
        // rest of planning carries on without a SID.
        if (airport == null)
        {
            plan.planHasSid = false;
            plan.plannedSid = string.Empty;
            plan.plannedSidX = string.Empty;
            return (true, string.Empty);
        }

        // First step of the search cascade: exact name plus a runway transition for the planned
        // runway. Each later step runs only while targetSid is still null, so the order of these
        // blocks sets their priority.
        Sid targetSid = airport.sids.Find(
            aSid => aSid.name == targetProcedure && aSid.runwayTransitions.Exists(
                aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway));

        // If we can't find an exact match, try for sid contains (some FMS will send X-Plane a code that has an extra trailing number)
        if (targetSid == null)
        {
            // Example: a planned SID of "CHOKY5A" gives the short form "CHOK", so the first SID in
            // airport.sids order whose name starts with "CHOK" and that serves the runway is
            // taken.
            targetSid = airport.sids.Find(
                aSid => aSid.name.StartsWith(targetProcedureShort) && aSid.runwayTransitions.Exists(
                             aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway));
        }


        // This option wouldn't happen likely, but just in case
        if (targetSid == null)
        {
            // Ignores the SID name entirely and matches on an enroute transition named like the
            // planned transition, still requiring the runway.
            targetSid = airport.sids.Find(
                aSid => aSid.enrouteTransitions.Exists(anEnrouteTransistion =>
                    anEnrouteTransistion.name == targetTransition && aSid.runwayTransitions.Exists(
                        aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway)));
        }

        // Do a sid runway trans contains match
        if (targetSid == null)
        {
            // Matches a runway transition for this runway whose final leg ends at the planned
            // transition fix.
            targetSid = airport.sids.Find(
                aSid => aSid.runwayTransitions.Exists(aRunwayTransistion =>
                    aRunwayTransistion.runwayIdentifier == targetRunway &&
                    aRunwayTransistion.legs.Count > 0 &&
                    aRunwayTransistion.legs.Last().fixICAO == targetTransition));
        }


        // Do a sid approach transition contains match (i.e., CHOKY5 RW08L with fix RW08L)
        if (targetSid == null)
        {
            targetSid = airport.sids.Find(
                aSid => aSid.runwayTransitions.Exists(aRunwayTransistion =>
                    aRunwayTransistion.runwayIdentifier == targetRunway &&
                    aRunwayTransistion.legs.Exists(anApproachLeg => anApproachLeg.fixICAO == targetTransition)));
        }

        // Do a sid runway trans contains match
        if (targetSid == null)
        {
            // Among SIDs serving the runway, sorts by the number of common legs in ascending
            // order; OrderBy is stable, so ties keep list order, and the shortest common segment
            // that contains the transition fix wins.
            targetSid = airport.sids
                .FindAll(aSid => aSid.runwayTransitions.Exists(aRunwayTransition =>
                    aRunwayTransition.runwayIdentifier == targetRunway))
                .OrderBy(sid => sid.approachLegs.Count)
                .FirstOrDefault(sid =>
                    sid.approachLegs.Exists(anApproachLeg => anApproachLeg.fixICAO == targetTransition));
        }

        if (targetSid == null)
        {
            // Last exact-style step: the runway matches and the transition fix appears anywhere
            // inside one of the SID's enroute transitions.
            targetSid = airport.sids.Find(
                aSid => aSid.runwayTransitions.Exists(aRunwayTransition =>
                    aRunwayTransition.runwayIdentifier == targetRunway) && aSid.enrouteTransitions.Exists(
                    anEnrouteTransition => anEnrouteTransition.legs.Exists(anEnrouteLeg =>
                        anEnrouteLeg.fixICAO == targetTransition)));
        }


        // Starts as an empty object rather than null; the check before building legs uses its
        // empty runwayIdentifier to tell whether the distance search below chose a transition.
        RunwayTransition targetRunwayTransition = new RunwayTransition();

        // We found no SID at the given exact airport
        if (targetSid == null)
        {
            // See if we have a SID that has a runway / fix transition that is close to the route
            List<Sid> targetSids = airport.sids.FindAll(
                aSid => aSid.runwayTransitions.Exists(aRunwayTransistion =>
                    aRunwayTransistion.runwayIdentifier == targetRunway));

            // The first route waypoint whose name differs from the planned transition becomes the
            // reference point that each runway transition's end fix is measured against.
            Waypoint sidFacilityWaypoint =
                plan.route.Waypoints.Find(aWaypoint => aWaypoint.nameId != targetTransition);
            if (sidFacilityWaypoint != Waypoint.invalidWaypoint)
            {
                // See if we have any available to match to the route to
                double closestDistance = 999999;
                // Starts as null because targetSid is null here; if no candidate transition has
                // legs, targetSid stays null and the name-only searches further down still get
                // their chance.
                Sid closestSid = targetSid;
                string alternateTransition = targetTransition;
                RunwayTransition closestRunwayTransition = new RunwayTransition();

                foreach (Sid aSid in targetSids)
                {
                    foreach (RunwayTransition aTransition in aSid.runwayTransitions)
                    {
                        // A transition without legs has no end fix to measure, so it can never be
                        // chosen.
                        if (aTransition.legs.Count == 0)
                            continue;

                        // The end of a runway transition is its last leg's fix, and that is the
                        // point compared with the route's reference waypoint.
                        WorldCoordinate sidWaypointLocation = new WorldCoordinate(aTransition.legs.Last().fixLatitude,
                            aTransition.legs.Last().fixLongitude);
                        double distanceToFix =
                            TransformUtilities.WorldCoordDistanceMiles(sidFacilityWaypoint.worldPos.worldCoord,
                                sidWaypointLocation);


                        // Strict less-than, so with equal distances the first transition found is
                        // kept.
                        if (distanceToFix < closestDistance)
                        {
                            closestDistance = distanceToFix;
                            closestSid = aSid;
                            closestRunwayTransition = aTransition;
                            alternateTransition = aTransition.legs.Last().fixICAO;
                        }
                    }
                }


                // We found a match, so we modify the flight plan to have the replaced SID and the appropriate fix based on it
                if (!string.IsNullOrEmpty(targetTransition) && !string.IsNullOrEmpty(alternateTransition) &&
                    targetTransition != alternateTransition)
                {
                    plan.route.Waypoints.RemoveAll(aWaypoint => aWaypoint.nameId == targetTransition);
                }

                // These assignments run even when no candidate was found, so
                // foundFacilityRunwayFix becomes true and the transition name is kept unchanged in
                // that case.
                targetSid = closestSid;
                targetTransition = alternateTransition;
                targetRunwayTransition = closestRunwayTransition;
                foundFacilityRunwayFix = true;
            }
        }

        // Name-only fallbacks that ignore the runway; the SID found here may have no transition
        // for the planned runway at all.
        if (targetSid == null)
        {
            targetSid = airport.sids.Find(
                aSid => aSid.name == targetProcedure);
        }


        // This option wouldn't happen likely, but just in case
        if (targetSid == null)
        {
            targetSid = airport.sids.Find(
                aSid => aSid.name.StartsWith(targetProcedureShort));
        }

        // Nothing matched by any route: the SID fields are cleared, the switch is logged, and the
        // method still reports success.
        if (targetSid == null)
        {
            plan.planHasSid = false;
            plan.plannedSid = string.Empty;
            plan.plannedSidX = string.Empty;

            EventLogger.Log(
                $"[Procedures] Planned SID not found in AIRAC data and no alternative available for runway {targetRunway}, switching to vectors",
                logOutput);

            return (true, string.Empty);
        }

        // When the distance search did not pick a transition, the one for the planned runway is
        // looked up on the chosen SID. The result can be null for a SID found by name only, which
        // the null checks further down allow for.
        if (string.IsNullOrEmpty(targetRunwayTransition.runwayIdentifier))
        {
            targetRunwayTransition =
                targetSid.runwayTransitions.Find(aTransition => aTransition.runwayIdentifier == targetRunway);
        }

        // Three separate lists keep the runway, common and enroute segments apart so they can be
        // joined in departure order once all three are built.
        List<Waypoint> sidEnrouteWaypoints = new List<Waypoint>();
        List<Waypoint> sidApproachWaypoints = new List<Waypoint>();
        List<Waypoint> sidRunwayWaypoints = new List<Waypoint>();

        List<Waypoint> fullSidList = new List<Waypoint>();

        EventLogger.Log(
            $"[Procedures] SID is {targetSid.name} for transition {targetTransition} using runway {targetRunway}",
            logOutput);
        // The plan now carries the name as stored in the AIRAC data rather than the FMS form that
        // was sent.
        plan.plannedSid = targetSid.name;
        targetProcedure = targetSid.name;

        // Enroute legs are added only when the transition fix is not already on the runway
        // transition, so the same fix is not reached by two segments.
        if (!string.IsNullOrEmpty(targetTransition))
        {
            if (targetRunwayTransition == null ||
                !targetRunwayTransition.legs.Exists(aTransition => aTransition.fixICAO == targetTransition))
            {
                EnrouteTransition enrouteTransition =
                    targetSid.enrouteTransitions.Find(aTransition => aTransition.name == targetTransition);
                if (enrouteTransition != null)
                {
                    // Holds the last positive planned altitude so that ReturnWaypoint can give a
                    // leg without its own altitude the one from the previous leg.
                    int prevAlt = 0;

                    // Enrte transition is unique in we use its original order
                    for (int j = 0; j < enrouteTransition.legs.Count; j++)
                    {
                        if (enrouteTransition.legs[j].legType == "IF" && enrouteTransition.legs[j].fixType == "V")
                        {
                            // simbrief, fms etc aren't on correct regions so the legs don't seem useful to the resulting flight plan
                            continue;
                        }

                        Waypoint legWaypoint = ReturnWaypoint(enrouteTransition.legs[j], commonData, true, false, prevAlt);
                        sidEnrouteWaypoints.Add(legWaypoint);

                        if (legWaypoint.plannedAlt > 0)
                        {
                            prevAlt = legWaypoint.plannedAlt;
                        }

                        // Set on every leg that is kept, so it overwrites any earlier value,
                        // including the true from the distance search, with whether the SID lists
                        // any enroute transitions.
                        foundFacilityRunwayFix = targetSid.numberEnrouteTransitions > 0;
                    }
                }
            }
        }


        // SID now Ordered correctly, but needs legs combined to transition
        if (targetRunwayTransition != null)
        {
            if (targetRunwayTransition.legs.Count > 0)
            {
                int prevAlt = 0;

                // Enrte transition is unique in we use its original order
                for (int j = 0; j < targetRunwayTransition.legs.Count; j++)
                {
                    if (targetRunwayTransition.legs[j].legType == "IF" && targetRunwayTransition.legs[j].fixType == "V")
                    {
                        // simbrief, fms etc aren't on correct regions so the legs don't seem useful to the resulting flight plan
                        continue;
                    }

                    Waypoint legWaypoint = ReturnWaypoint(targetRunwayTransition.legs[j], commonData, true, false, prevAlt);
                    sidRunwayWaypoints.Add(legWaypoint);

                    if (legWaypoint.plannedAlt > 0)
                    {
                        prevAlt = legWaypoint.plannedAlt;
                    }
                }

                // Keeps an earlier true, or becomes true when the transition fix lies on the
                // runway transition itself.
                foundFacilityRunwayFix = foundFacilityRunwayFix ||
                                         targetRunwayTransition.legs.Exists(anApproachLeg =>
                                             anApproachLeg.fixICAO == targetTransition);
            }
        }

        // SID now Ordered correctly, but needs legs combined to transition
        if (targetSid.approachLegs.Count > 0)
        {
            // The common segment restarts altitude inheritance at zero, so a leg here never takes
            // an altitude from the runway transition.
            int prevAlt = 0;

            // Enrte transition is unique in we use its original order
            for (int j = 0; j < targetSid.approachLegs.Count; j++)
            {
                if (targetSid.approachLegs[j].legType == "IF" && targetSid.approachLegs[j].fixType == "V")
                {
                    // simbrief, fms etc aren't on correct regions so the legs don't seem useful to the resulting flight plan
                    continue;
                }

                Waypoint legWaypoint = ReturnWaypoint(targetSid.approachLegs[j], commonData, true, false, prevAlt);
                sidApproachWaypoints.Add(legWaypoint);

                if (legWaypoint.plannedAlt > 0)
                {
                    prevAlt = legWaypoint.plannedAlt;
                }
            }
        }

        // Final departure order is runway transition, then common legs, then enroute transition.
        fullSidList.AddRange(sidRunwayWaypoints);
        fullSidList.AddRange(sidApproachWaypoints);
        fullSidList.AddRange(sidEnrouteWaypoints);


        List<Waypoint> sidWaypoints = new List<Waypoint>();

        bool sidIsManual = false;
        bool sidIsRandom = false;

        // The runway object supplies the start position and direction used to test whether the
        // first SID waypoint lies ahead of the runway.
        RunwayDetails targetRunwayObj =
            airport.runways.Find(aRunway => aRunway.runwayIdentifier == targetRunway);
        Vector3 targetRunwayDir = targetRunwayObj.ReturnRunwayDir(commonData.PlayerData);

        // Only the first iteration tests the runway position, so completeRwMatch can be true only
        // for the first waypoint in the list; it is reset at the start of every iteration.
        bool checkRunwayPosition = true;
        bool completeRwMatch = false;

        // Once set it is never cleared, so it affects every later waypoint in the loop as well.
        bool manualSidNext = false;

        for (int i = 0; i < fullSidList.Count; i++)
        {
            Waypoint sidWaypoint = fullSidList[i];
            Waypoint nextSidWaypoint = Waypoint.invalidWaypoint;

            // The look-ahead needs two more entries: i+1 is checked for a VM leg and i+2 becomes
            // the target for vectors. For the last two waypoints nextSidWaypoint stays invalid, so
            // no vectors are added after them.
            if (i + 2 < fullSidList.Count)
            {
                nextSidWaypoint = fullSidList[i + 1];

                if (nextSidWaypoint.legType == "VM")
                {
                    // If it doesn't have a valid name, this is a legit SID, otherwise it is a procedure vector
                    if (nextSidWaypoint.nameId.IsNullOrEmpty())
                    {
                        // Sid waypoint is a VM
                        sidWaypoint.isManualLeg = true;
                        sidWaypoint.leavingHeading = nextSidWaypoint.leavingHeading;
                        manualSidNext = true;
                    }
                }


                // Next waypoint info for moving on
                nextSidWaypoint = fullSidList[i + 2];
            }

            completeRwMatch = false;

            if (checkRunwayPosition)
            {
                (string, string) runwayDirection = PositionUtilities.ReturnDirectionStrings(
                    targetRunwayObj.ReturnStartPos(commonData.PlayerData),
                    sidWaypoint.worldPos.Position, targetRunwayDir);

                // Only the first string of the pair is used; "front" means the waypoint lies ahead
                // of the runway start along its direction.
                completeRwMatch = runwayDirection.Item1 == "front";
                checkRunwayPosition = false;
            }


            // Because | binds tighter than &&, this evaluates as !manualSidNext && (VM-or-FM |
            // sidIsManual), so the value is true only while manualSidNext is false and either this
            // leg or an earlier one was VM or FM.
            sidIsManual = !manualSidNext && (sidWaypoint.legType == "VM" || sidWaypoint.legType == "FM") |
                          sidIsManual;
            // IF legs, and DF legs at FAA-region airports, also count toward a manual SID, but
            // only before any W fix has been seen and when this waypoint is not the first waypoint
            // found ahead of the runway.
            if (!sidIsRandom && !completeRwMatch)
            {
                sidIsManual = !manualSidNext && (sidWaypoint.legType == "IF" ||
                                           (sidWaypoint.legType == "DF" && airport.region == Phraseology.FAA)) |
                          sidIsManual;
            }

            // Latches true once any waypoint has fix type "W" and stays true for the remaining
            // iterations.
            sidIsRandom = sidWaypoint.fixType == "W" || sidIsRandom;

            // Keeps only named waypoints not already added under the same name, and skips any with
            // a latitude or longitude of exactly 0 or -1; with duplicate names the earliest one in
            // departure order wins.
            if (!string.IsNullOrEmpty(sidWaypoint.nameId) && !sidWaypoints.Any(c => c.nameId == sidWaypoint.nameId)
                && sidWaypoint.worldPos.worldCoord.longitude != -1 && sidWaypoint.worldPos.worldCoord.latitude != -1 &&
                sidWaypoint.worldPos.worldCoord.longitude != 0 && sidWaypoint.worldPos.worldCoord.latitude != 0)
            {
                sidWaypoints.Add(sidWaypoint);

                // A manual leg with a valid look-ahead target gets the generated vector waypoints
                // inserted right after it; a null result adds nothing.
                if (sidWaypoint.isManualLeg && nextSidWaypoint != Waypoint.invalidWaypoint)
                {
                    List<Waypoint> vectors = Singleton<FlightPlanningUtilities>.main.ReturnVectorsBetweenWaypoints(
                        sidWaypoint, nextSidWaypoint, performanceData, true, silent: true);

                    if (vectors != null)
                    {
                        sidWaypoints.AddRange(vectors);
                    }
                }
            }
        }

        // No usable waypoints: the SID is dropped, but plannedSid and plannedSidX keep the values
        // set above.
        if (sidWaypoints.Count == 0)
        {
            plan.planHasSid = false;
            return (true, string.Empty);
        }

        TextSpeakPhrase procedureSpeakName = StringUtilities.ParseProcedureName(targetProcedure, commonData);


        // The transition name is kept only when the transition fix was tied to the SID; otherwise
        // blobPath is empty and waypoints with that name are stripped from the route.
        string blobPath = foundFacilityRunwayFix ? targetTransition : string.Empty;

        if (!foundFacilityRunwayFix && plan.planHasRoute)
        {
            plan.route.Waypoints.RemoveAll(aWaypoint => aWaypoint.nameId == targetTransition);
        }

        plan.plannedSidX = blobPath;
        // The last argument passes the number of enroute transitions on the chosen SID, and the
        // flags carry the manual and random results from the loop.
        ProcedureRoute sidRoute = new ProcedureRoute(airportIcao, procedureSpeakName,
            blobPath, sidWaypoints, commonData, true, sidIsManual, sidIsRandom,
            targetSid.enrouteTransitions.Count);

        plan.assignedSid = sidRoute;

        return (true, string.Empty);
    }

    /// <summary>
    /// Unlike the SID method, this one returns false with a message when the destination airport is
    /// unknown or when the chosen STAR has neither a runway transition for the runway nor common
    /// legs.
    /// </summary>
    public static (bool, string) GenerateStarBasedOnFlightPlan(FlightPlan plan, CommonData commonData, bool logOutput = true)
    {
        string airportIcao = plan.planDestinationIcao;

        plan.assignedStar = new ProcedureRoute(airportIcao, default, string.Empty, new List<Waypoint>(), commonData);

        // Skips only when both the STAR name and its transition are empty; a transition alone is
        // enough to start the search.
        if (string.IsNullOrEmpty(plan.plannedStarX) && string.IsNullOrEmpty(plan.plannedStar))
            return (true, string.Empty);

        bool foundFacilityRunwayFix = false;

        string targetProcedure = plan.plannedStar;

        // FMS codes send 13 characters, but the AIRAC cycle only has the first 4 characters
        string targetProcedureShort =
            targetProcedure.Length >= 4 ? targetProcedure.Substring(0, 4) : targetProcedure;
        string targetTransition = plan.plannedStarX;
        string targetRunway = plan.planDestRunway;

        string possibleDestination = plan.planDestinationIcao;

        Airport airport = commonData.AirportData.ReturnAirportByIcao(possibleDestination);

        if (airport == null)
        {
            return (false, "Could not find target airport");
        }

        // The arrival runway is needed only for scoring candidates, and the approaches for this
        // runway are used by one of the search steps.
        RunwayDetails targetArrivalRunway = airport.runways.Find(aRunway => aRunway.runwayIdentifier == targetRunway);


        List<Approach> possibleApproaches = airport.approaches.FindAll(
            aApproach => aApproach.runwayIdentifier == targetRunway);


        // This is where we actually have to skip out logic because we don't have an exact match on the procedure
        List<Star> targetStars = new List<Star>();

        // The STAR cascade uses FindAll so that several candidates can survive and be scored
        // against the runway afterwards; each step runs only while the list is still empty.
        targetStars = airport.stars.FindAll(
            aStar => aStar.name == targetProcedure && aStar.runwayTransitions.Exists(
                aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway &&
                                      aRunwayTransistion.numberLegs > 0));

        // If we can't find an exact match, try for sid contains (some FMS will send X-Plane a code that has an extra trailing number)
        if (targetStars == null || targetStars.Count == 0)
        {
            targetStars = airport.stars.FindAll(
                aStar => aStar.name.StartsWith(targetProcedureShort) && aStar.runwayTransitions.Exists(
                    aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway &&
                                          aRunwayTransistion.numberLegs > 0));
        }


        // Matches STARs with no runway transitions whose common legs start the transition fix as
        // an IF or IAF leg.
        if (targetStars == null || targetStars.Count == 0)
        {
            targetStars = airport.stars.FindAll(
                aStar => aStar.name == targetProcedure && aStar.numberRunwayTransitions == 0 &&
                         aStar.numberApproachLegs > 0 && aStar.approachLegs.Exists(anApproachLeg =>
                             anApproachLeg.fixICAO == targetTransition &&
                             (anApproachLeg.legType == "IF" || anApproachLeg.legType == "IAF")));
        }


        if (targetStars == null || targetStars.Count == 0)
        {
            targetStars = airport.stars.FindAll(
                aStar => aStar.name.StartsWith(targetProcedureShort) && aStar.numberRunwayTransitions == 0 &&
                         aStar.numberApproachLegs > 0 && aStar.approachLegs.Exists(anApproachLeg =>
                             anApproachLeg.fixICAO == targetTransition &&
                             (anApproachLeg.legType == "IF" || anApproachLeg.legType == "IAF")));
        }


        // Ignores the STAR name and matches an enroute transition name together with a usable
        // runway transition for the runway.
        if (targetStars == null || targetStars.Count == 0)
        {
            targetStars = airport.stars.FindAll(
                aStar => aStar.enrouteTransitions.Exists(anEnrouteTransistion =>
                    anEnrouteTransistion.name == targetTransition && aStar.runwayTransitions.Exists(
                        aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway &&
                                              aRunwayTransistion.numberLegs > 0)));
        }

        // Name plus enroute transition, with no runway requirement.
        if (targetStars == null || targetStars.Count == 0)
        {
            targetStars = airport.stars.FindAll(
                aStar => aStar.name == targetProcedure
                         && aStar.enrouteTransitions.Exists(anEnrouteTransition =>
                             anEnrouteTransition.name == targetTransition));
        }

        // This option wouldn't happen likely, but just in case
        if (targetStars == null || targetStars.Count == 0)
        {
            // Accepts a STAR whose enroute transition matches and whose common legs touch a named
            // transition of any approach to the target runway.
            targetStars = airport.stars.FindAll(
                aStar => aStar.enrouteTransitions.Exists(anEnrouteTransistion =>
                    anEnrouteTransistion.name == targetTransition &&
                    possibleApproaches.Exists(anApproach => anApproach.approachTransitions.Exists(aTransition =>
                        aStar.approachLegs.Exists(aLeg => aLeg.fixICAO == aTransition.name)))));
        }

        if (targetStars == null || targetStars.Count == 0)
        {
            targetStars = airport.stars
                .FindAll(aStar => aStar.name == targetProcedure && aStar.runwayTransitions.Exists(
                    aRunwayTransit => aRunwayTransit.runwayIdentifier == targetRunway
                                      && aRunwayTransit.numberLegs > 0));
        }

        if (targetStars == null || targetStars.Count == 0)
        {
            targetStars = airport.stars
                .FindAll(aStar => aStar.name.StartsWith(targetProcedureShort) && aStar.runwayTransitions.Exists(
                    aRunwayTransit => aRunwayTransit.runwayIdentifier == targetRunway
                                      && aRunwayTransit.numberLegs > 0));
        }

        // From here the name is mostly dropped, and matching falls back to where the transition
        // fix appears: runway transition legs, common legs, or the first enroute leg.
        if (targetStars == null || targetStars.Count == 0)
        {
            targetStars = airport.stars.FindAll(
                aStar => aStar.runwayTransitions.Exists(aRunwayTransistion =>
                    aRunwayTransistion.runwayIdentifier == targetRunway &&
                    aRunwayTransistion.legs.Exists(anApproachLeg => anApproachLeg.fixICAO == targetTransition)));
        }


        if (targetStars == null || targetStars.Count == 0)
        {
            targetStars = airport.stars.FindAll(
                aStar => aStar.name.StartsWith(targetProcedureShort) && aStar.runwayTransitions.Exists(
                    aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway) &&
                         aStar.approachLegs.Exists(anApproachLeg => anApproachLeg.fixICAO == targetTransition));
        }

        if (targetStars == null || targetStars.Count == 0)
        {
            targetStars = airport.stars.FindAll(
                aStar => aStar.name == targetProcedure && aStar.runwayTransitions.Exists(
                    aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway) &&
                         aStar.approachLegs.Exists(anApproachLeg => anApproachLeg.fixICAO == targetTransition));
        }

        if (targetStars == null || targetStars.Count == 0)
        {
            targetStars = airport.stars.FindAll(
                aStar => aStar.runwayTransitions.Exists(
                    aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway) &&
                         aStar.approachLegs.Exists(anApproachLeg => anApproachLeg.fixICAO == targetTransition));
        }

        if (targetStars == null || targetStars.Count == 0)
        {
            targetStars = airport.stars.FindAll(
                aStar => aStar.approachLegs.Exists(anApproachLeg => anApproachLeg.fixICAO == targetTransition) &&
                         aStar.runwayTransitions.Count == 0);
        }

        if (targetStars == null || targetStars.Count == 0)
        {
            targetStars = airport.stars.FindAll(
                aStar => aStar.enrouteTransitions.Exists(anEnroute => anEnroute.legs[0].fixICAO == targetTransition) &&
                         aStar.runwayTransitions.Count == 0 && aStar.approachLegs.Count > 0);
        }


        // Last resorts: any STAR serving the runway, then any STAR whose common legs contain the
        // transition fix, whatever the runway.
        if (targetStars == null || targetStars.Count == 0)
        {
            targetStars = airport.stars.FindAll(
                aStar => aStar.runwayTransitions.Exists(
                    aRunwayTransit => aRunwayTransit.runwayIdentifier == targetRunway));
        }

        if (targetStars == null || targetStars.Count == 0)
        {
            targetStars = airport.stars.FindAll(
                aStar => aStar.approachLegs.Exists(anApproachLeg => anApproachLeg.fixICAO == targetTransition));
        }

        // No candidate at all: the STAR fields are cleared and success is returned, so planning
        // continues without a STAR.
        if (targetStars == null || targetStars.Count == 0)
        {
            plan.planHasStar = false;
            plan.plannedStar = string.Empty;
            plan.plannedStarX = string.Empty;
            plan.plannedStarX = string.Empty;
            return (true, string.Empty);
        }


        Star closestMatchingStar = null;
        // Scores from RunwayAlignmentScore are compared with strict greater-than, so a candidate
        // scoring negative infinity can never replace this starting value.
        float highestScore = float.NegativeInfinity;

        // runwayForward points from the runway centre toward its landing coordinate, flattened to
        // the horizontal plane, and fixes are measured from the landing coordinate.
        Vector3 runwayPos =
            TransformUtilities.TransformCoord(targetArrivalRunway.ReturnLandCoord(), commonData.PlayerData);

        Vector3 runwayCenterPos =
            TransformUtilities.TransformCoord(targetArrivalRunway.ReturnCenterCoord(), commonData.PlayerData);

        Vector3 runwayForward = runwayPos - runwayCenterPos;
        runwayForward.y = 0;

        // A single candidate is taken without scoring, even if its end fix would have been
        // rejected.
        if (targetStars.Count == 1)
        {
            closestMatchingStar = targetStars[0];
        }
        else
        {
            foreach (Star star in targetStars)
            {
                // STARs with common legs are scored only by their last common leg; the others are
                // scored by the end of each runway transition, for every runway and not just the
                // target one.
                if (star.numberApproachLegs > 0)
                {
                    ApproachLeg lastLeg = star.approachLegs.Last();

                    Vector3 fixPos = TransformUtilities.TransformCoord(
                        new WorldCoordinate(lastLeg.fixLatitude, lastLeg.fixLongitude),
                        commonData.PlayerData);

                    float score = RunwayAlignmentScore(runwayPos, runwayForward, fixPos);

                    if (score > highestScore)
                    {
                        highestScore = score;
                        closestMatchingStar = star;
                    }
                }
                else
                {
                    foreach (RunwayTransition approachTransition in star.runwayTransitions)
                    {
                        if (approachTransition.legs.Count == 0)
                            continue;

                        ApproachLeg lastLeg = approachTransition.legs.Last();

                        Vector3 fixPos = TransformUtilities.TransformCoord(
                            new WorldCoordinate(lastLeg.fixLatitude, lastLeg.fixLongitude),
                            commonData.PlayerData);

                        float score = RunwayAlignmentScore(runwayPos, runwayForward, fixPos);

                        if (score > highestScore)
                        {
                            highestScore = score;
                            closestMatchingStar = star;
                        }
                    }
                }
            }


            // When every candidate was rejected by the scorer, the first candidate in search order
            // is used.
            if (closestMatchingStar == null && targetStars != null && targetStars.Count != 0)
            {
                closestMatchingStar = targetStars.FirstOrDefault();
            }
        }

        // Can be null when the chosen STAR came from a step that did not require the target
        // runway.
        RunwayTransition targetTransitionObj =
            closestMatchingStar.runwayTransitions.Find(
                aTransition => aTransition.runwayIdentifier == targetRunway);

        // We found no STAR at the given exact airport
        if (targetTransitionObj == null && closestMatchingStar.numberApproachLegs == 0)
        {
            return (false,
                $"The STAR {targetProcedure} is not available for active runway {targetRunway} at {possibleDestination} and an alternative couldn't be found. Please ensure you have the latest AIRAC cycle and your scenery contains the selected procedure. Your flight plan has not been downloaded.");
        }

        List<Waypoint> starEnrouteWaypoints = new List<Waypoint>();
        List<Waypoint> starApproachWaypoints = new List<Waypoint>();
        List<Waypoint> starArrivalWaypoints = new List<Waypoint>();

        List<Waypoint> fullStarWaypoints = new List<Waypoint>();

        EventLogger.Log(
            $"[Procedures] STAR is {closestMatchingStar.name} for transition {targetTransition} using runway {targetRunway}",
            logOutput);
        // As with the SID, the plan is rewritten to carry the AIRAC name of the STAR actually
        // chosen.
        plan.plannedStar = closestMatchingStar.name;
        targetProcedure = closestMatchingStar.name;


        if (!string.IsNullOrEmpty(targetTransition) && closestMatchingStar.numberEnrouteTransitions > 0)
        {
            EnrouteTransition enrouteTransition =
                closestMatchingStar.enrouteTransitions.Find(aTransition => aTransition.name == targetTransition);
            if (enrouteTransition != null)
            {
                // STAR legs are walked last to first, so prevAlt carries an altitude backward from
                // a later leg to an earlier one. Example: legs A (no altitude) then B (8000) make
                // A inherit 8000.
                int prevAlt = 0;

                // Star enroute is ordered in reverse
                for (int i = enrouteTransition.legs.Count - 1; i >= 0; i--)
                {

                    Waypoint legWaypoint = ReturnWaypoint(enrouteTransition.legs[i], commonData, false, true, prevAlt);
                    starEnrouteWaypoints.Add(legWaypoint);

                    if (legWaypoint.plannedAlt > 0)
                    {
                        prevAlt = legWaypoint.plannedAlt;
                    }

                    // Set as soon as the matching enroute transition has any legs.
                    foundFacilityRunwayFix = true;
                }

                // Revert our STAR to its original ordering
                starEnrouteWaypoints.Reverse();
            }
        }

        if (closestMatchingStar.approachLegs.Count > 0)
        {
            int prevAlt = 0;

            // Star enroute is ordered in reverse
            for (int i = closestMatchingStar.approachLegs.Count - 1; i >= 0; i--)
            {
                Waypoint legWaypoint = ReturnWaypoint(closestMatchingStar.approachLegs[i], commonData, false, true,
                    prevAlt);
                starApproachWaypoints.Add(legWaypoint);

                if (legWaypoint.plannedAlt > 0)
                {
                    prevAlt = legWaypoint.plannedAlt;
                }
            }

            // Revert our STAR to its original ordering
            starApproachWaypoints.Reverse();
        }


        // STAR now Ordered correctly, but needs legs combined to transition
        if (targetTransitionObj != null)
        {
            if (targetTransitionObj.legs.Count > 0)
            {
                int prevAlt = 0;

                for (int j = targetTransitionObj.legs.Count - 1; j >= 0; j--)
                {
                    Waypoint legWaypoint = ReturnWaypoint(targetTransitionObj.legs[j], commonData, false, true, prevAlt);

                    starArrivalWaypoints.Add(legWaypoint);

                    if (legWaypoint.plannedAlt > 0)
                    {
                        prevAlt = legWaypoint.plannedAlt;
                    }
                }

                // Revert our STAR to its original ordering
                starArrivalWaypoints.Reverse();


                // Keeps an earlier true, or becomes true when the transition fix is one of the
                // runway transition's legs.
                foundFacilityRunwayFix = foundFacilityRunwayFix ||
                                         targetTransitionObj.legs.Exists(aLeg => aLeg.fixICAO == targetTransition);
            }
        }

        // Final arrival order is enroute transition, then common legs, then runway transition.
        fullStarWaypoints.AddRange(starEnrouteWaypoints);
        fullStarWaypoints.AddRange(starApproachWaypoints);
        fullStarWaypoints.AddRange(starArrivalWaypoints);


        List<Waypoint> starWaypoints = new List<Waypoint>();

        // Keeps named, non-FM waypoints with a latitude and longitude other than 0 and -1,
        // dropping later duplicates by name, and clears their IAF and IF flags.
        foreach (Waypoint starWaypoint in fullStarWaypoints)
        {
            // We trimmed down our STAR to the entry point, so mark the last point as in flight plan
            // Make sure we mark our Waypoint as in flight plan if it is an entry point

            if (!string.IsNullOrEmpty(starWaypoint.nameId)
                && !(starWaypoint.legType == "FM") // we don't need FMs in our procedure list
                && !starWaypoints.Any(c => c.nameId == starWaypoint.nameId)
                && starWaypoint.worldPos.worldCoord.longitude != -1 && starWaypoint.worldPos.worldCoord.latitude != -1
                &&
                starWaypoint.worldPos.worldCoord.longitude != 0 && starWaypoint.worldPos.worldCoord.latitude != 0)
            {
                Waypoint state = starWaypoint;
                state.isIAF = false;
                state.isIF = false;

                starWaypoints.Add(state);
            }
        }

        TextSpeakPhrase procedureSpeakName = StringUtilities.ParseProcedureName(targetProcedure, commonData);

        // As in the SID method, the transition name survives only when its fix was tied to the
        // STAR.
        string blobPath = foundFacilityRunwayFix ? targetTransition : string.Empty;

        ProcedureRoute starRoute = new ProcedureRoute(airportIcao, procedureSpeakName,
            blobPath, starWaypoints, commonData, false, false, false,
            closestMatchingStar.enrouteTransitions.Count);

        plan.assignedStar = starRoute;

        return (true, string.Empty);
    }


    /// <summary>
    /// Returns (false, message) when the plan has no STAR, route or SID; (useVisualApproach, empty)
    /// when no instrument approach is chosen or a visual one applies; and (true, empty) after
    /// building one. The joining fix comes from the STAR first, then the route, then the SID.
    /// </summary>
    public static (bool, string) GenerateApproachFromRunwayFacilities(string runwayId, FlightPlan plan, Airport airport,
        CommonData commonData)
    {
        plan.planHasApproach = false;
        bool planHasSid = plan.planHasSid;
        bool planHasStar = plan.planHasStar;
        bool planHasRoute = plan.planHasRoute;

        Waypoint finalFix = Waypoint.invalidWaypoint;

        if (planHasStar)
        {
            finalFix = plan.assignedStar.ReturnLastWaypointInProcedure();
        }
        else if (planHasRoute)
        {
            finalFix = plan.route.ReturnLastWaypointInPath();
        }
        else if (planHasSid)
        {
            finalFix = plan.assignedSid.ReturnLastWaypointInProcedure();
        }
        else
        {
            return (false, "You flight plan contains no waypoints. Your flight plan has not been downloaded.");
        }

        // Clears any earlier approach and its names before a new one is picked, so an early return
        // leaves them empty.
        plan.assignedApproach = new WaypointPath();
        plan.approachName.text = string.Empty;
        plan.approachName.speak = string.Empty;
        plan.approachNameRaw = string.Empty;

        string approachName = string.Empty;

        Airport currentAirport = commonData.AirportData.ReturnAirportByIcao(airport.icaoId);

        // The airport's default approach type sets the visual flag, and a selected approach
        // overrides it either way.
        bool useVisualApproach = currentAirport.approachType == Airport.ApproachType.Visual;

        if (plan.hasSelectedApproach)
        {
            useVisualApproach = plan.selectedApproach.isVisual;
        }


        // A selected approach is used as it is, with no check that it reaches the joining fix.
        Approach targetApproach = (plan.hasSelectedApproach) ? plan.selectedApproach : null;

        if (targetApproach == null)
        {
            // See if an approach exists on the target run way and grab the first action at hand
            List<Approach> possibleApproaches = currentAirport.approaches.FindAll(
                aApproach => aApproach.runwayIdentifier == runwayId);

            // ILS and Visual X / Y are allowed to not have a runway in the ident
            if (possibleApproaches.Count() == 0)
            {
                possibleApproaches = currentAirport.approaches.FindAll(
                    aApproach => !currentAirport.runways.Any(r => r.runwayIdentifier == aApproach.runwayIdentifier));
            }

            // For each approach type in Constants.ApproachOrder, candidates are sorted by suffix
            // in descending order, and the first one that reaches the joining fix through a final
            // leg, a transition name or a transition leg is taken. All comparisons ignore case.
            foreach (string anApproachOrder in Constants.ApproachOrder)
            {
                targetApproach = possibleApproaches
                    .OrderByDescending(a => a.approachSuffix)
                    .ToList().Find(approach => string.Equals(approach.approachType, anApproachOrder,
                                                   StringComparison.OrdinalIgnoreCase) && (approach.finalApproachLegs.Any(
                                                   leg => string.Equals(leg.fixICAO, finalFix.nameId,
                                                       StringComparison.OrdinalIgnoreCase))
                                               || approach.approachTransitions.Any(trans =>
                                                   string.Equals(trans.name, finalFix.nameId,
                                                       StringComparison.OrdinalIgnoreCase) ||
                                                   trans.legs.Count > 0 && trans.legs.Any(transLeg =>
                                                       string.Equals(transLeg.fixICAO, finalFix.nameId,
                                                           StringComparison.OrdinalIgnoreCase))))
                    );

                if (targetApproach != null)
                    break;
            }


            // fall back onto an ILS
            if (targetApproach == null)
            {
                foreach (string anApproachOrder in Constants.ApproachOrder)
                {
                    targetApproach = possibleApproaches.OrderByDescending(a => a.approachSuffix).ToList().Find(
                        anApproach => anApproach.approachType.ToLower() == anApproachOrder.ToLower());

                    if (targetApproach != null)
                        break;
                }
            }
        }

        // With no approach found at a non-visual airport this returns (false, empty), and
        // planHasApproach stays false.
        if (targetApproach == null || (plan.hasSelectedApproach && plan.selectedApproach.isVisual) ||
            useVisualApproach)
        {
            return (useVisualApproach, string.Empty);
        }


        List<Waypoint> approachWaypoints = new List<Waypoint>();
        List<Waypoint> finalApproachWaypoints = new List<Waypoint>();

        List<Waypoint> fullApproachRoute = new List<Waypoint>();

        // The transition that starts at the joining fix, found by name or by its first leg; null
        // when the approach has no transitions or none match.
        ApproachTransition targetTransition = targetApproach.approachTransitions?.Find(
            anApproachTransition => anApproachTransition.name == finalFix.nameId ||
                                    anApproachTransition.numberLegs > 0 &&
                                    anApproachTransition.legs[0].fixICAO == finalFix.nameId);

        bool foundIf = false;

        // Final legs are built last to first. ReturnFinalWaypoint never plans below the altitude
        // carried from a later leg, so altitudes do not rise toward the runway.
        if (targetApproach != null && targetApproach.finalApproachLegs.Count > 0)
        {
            int prevAlt = 0;

            for (int i = targetApproach.finalApproachLegs.Count - 1; i >= 0; i--)
            {
                FinalApproachLeg leg = targetApproach.finalApproachLegs[i];
                Waypoint finalLegWaypoint = ReturnFinalWaypoint(leg, commonData, false, false, prevAlt, false);

                // The FAF's alt2 is preferred over alt1 for the plan's shelf altitude.
                if (leg.isFAF)
                {
                    if (leg.alt2 > 0)
                    {
                        plan.shelfAltitide = leg.alt2;
                    }
                    else if (leg.alt1 > 0)
                    {
                        plan.shelfAltitide = leg.alt1;
                    }
                }

                finalLegWaypoint.isRunway = finalLegWaypoint.nameId.StartsWith("RW");

                if (finalLegWaypoint.isIF)
                {
                    foundIf = true;
                }

                if (finalLegWaypoint.isIF &&
                    approachWaypoints.Exists(aWaypoint => aWaypoint.legType == "HF" &&
                                                          aWaypoint.nameId == finalLegWaypoint.nameId))
                {
                    int waypointIndex = approachWaypoints.FindIndex(aWaypoint => aWaypoint.isIF);
                    if (waypointIndex != -1)
                    {
                        // Replace Waypoint to modify its isIF state
                        Waypoint state = approachWaypoints[waypointIndex];
                        state.isIF = false;
                        approachWaypoints[waypointIndex] = state;
                    }
                }

                finalApproachWaypoints.Add(finalLegWaypoint);

                if (finalLegWaypoint.plannedAlt != 0)
                {
                    prevAlt = finalLegWaypoint.plannedAlt;
                }
            }

            finalApproachWaypoints.Reverse();
        }

        if (targetTransition != null && targetTransition.legs.Count > 0)
        {
            int prevAlt = 0;

            for (int i = targetTransition.legs.Count - 1; i >= 0; i--)
            {
                Waypoint approachWaypoint = ReturnWaypoint(targetTransition.legs[i], commonData, false, false, prevAlt,
                    false);
                approachWaypoint.isProcedure = true;

                // When the final segment already holds an IF, an IF in the transition is demoted
                // to IAF so that only one IF remains; the non-short-circuit & gives the same
                // result here as &&.
                if (approachWaypoint.isIF & foundIf)
                {
                    approachWaypoint.isIF = false;
                    approachWaypoint.isIAF = true;
                }

                approachWaypoints.Add(approachWaypoint);


                if (approachWaypoint.plannedAlt != 0)
                {
                    prevAlt = approachWaypoint.plannedAlt;
                }
            }

            approachWaypoints.Reverse();
            plan.plannedApproachX = targetTransition.name;
            plan.plannedApproachTransitionCount =
                targetApproach.approachTransitions != null ? targetApproach.approachTransitions.Count : 0;
        }

        // Approach flying order: transition legs first, then final approach legs.
        fullApproachRoute.AddRange(approachWaypoints);
        fullApproachRoute.AddRange(finalApproachWaypoints);

        if (fullApproachRoute.Count > 0)
        {
            bool addedInFlight = false;

            if (plan.planHasStar)
            {
                // Finds the STAR's last fix inside the approach; everything before it is dropped
                // and the fix itself stays at index 0. If an IF was among the dropped waypoints,
                // the joining fix takes over the IF flag.
                int trimIndex =
                    fullApproachRoute.FindIndex(aWaypoint =>
                        aWaypoint.nameId == plan.assignedStar.ReturnLastWaypointInProcedure().nameId);


                if (trimIndex >= 0)
                {
                    // Replace Waypoint to modify its isIF state
                    Waypoint state = fullApproachRoute[trimIndex];

                    if (fullApproachRoute.GetRange(0, trimIndex).Exists(aWaypoint => aWaypoint.isIF))
                    {
                        state.isIF = true;
                        fullApproachRoute[trimIndex] = state;
                    }


                    fullApproachRoute.RemoveRange(0, trimIndex);

                    // The joining fix's record, now flagged as STAR and in flight plan, replaces
                    // the STAR's last waypoint after the restrictions are merged below.
                    plan.lastInStarIsFirstInApproach = true;
                    state.isStar = true;
                    state.isInFlightPlan = true;

                    // Swap appropriate speed transition if needed, but don't override if STAR has higher max spd
                    if (plan.assignedStar.Path.Waypoints[plan.assignedStar.Path.Waypoints.Count - 1].speedRestriction >
                        0)
                    {
                        // The lower speed wins. Example: STAR limit 210 and approach limit 230
                        // give 210; an approach limit of 0 also takes the STAR's 210.
                        if (state.speedRestriction == 0 || (state.speedRestriction >
                                                            plan.assignedStar.Path.Waypoints[
                                                                plan.assignedStar.Path.Waypoints.Count - 1]
                                                                .speedRestriction))
                        {
                            state.speedRestriction =
                                plan.assignedStar.Path.Waypoints[plan.assignedStar.Path.Waypoints.Count - 1]
                                    .speedRestriction;
                            state.speedRestrictionType =
                                plan.assignedStar.Path.Waypoints[plan.assignedStar.Path.Waypoints.Count - 1]
                                    .speedRestrictionType;
                        }
                    }

                    // Swap appropriate alt transition if needed, but don't override if STAR is higher alt constrained
                    if (plan.assignedStar.Path.Waypoints[plan.assignedStar.Path.Waypoints.Count - 1]
                            .altitudeRestrictionType != Waypoint.AltitudeRestriction.None &&
                        state.altitudeRestrictionType == Waypoint.AltitudeRestriction.None)
                    {
                        state.altitudeRestrictionType = plan.assignedStar
                            .Path.Waypoints[plan.assignedStar.Path.Waypoints.Count - 1]
                            .altitudeRestrictionType;
                        state.altRestrictionLower = plan.assignedStar.Path.Waypoints[
                            plan.assignedStar.Path.Waypoints.Count - 1].altRestrictionLower;
                        state.altRestrictionUpper = plan.assignedStar.Path.Waypoints[
                            plan.assignedStar.Path.Waypoints.Count - 1].altRestrictionUpper;
                    }


                    plan.assignedStar.Path.Waypoints[plan.assignedStar.Path.Waypoints.Count - 1] = state;
                    addedInFlight = true;
                }
            }
            else if (plan.planHasRoute)
            {
                // Same splice as for the STAR, joined at the last waypoint of the en-route path.
                int trimIndex =
                    fullApproachRoute.FindIndex(aWaypoint =>
                        aWaypoint.nameId == plan.route.ReturnLastWaypointInPath().nameId);
                if (trimIndex >= 0)
                {
                    // Replace Waypoint to modify its isIF state
                    Waypoint state = fullApproachRoute[trimIndex];

                    if (fullApproachRoute.GetRange(0, trimIndex).Exists(aWaypoint => aWaypoint.isIF))
                    {
                        state.isIF = true;
                        fullApproachRoute[trimIndex] = state;
                    }


                    fullApproachRoute.RemoveRange(0, trimIndex);

                    plan.lastInRouteIsFirstInApproach = true;
                    state.isRoute = true;
                    state.isInFlightPlan = true;
                    plan.route.Waypoints[plan.route.Waypoints.Count - 1] = state;
                    addedInFlight = true;
                }
            }
            else if (plan.planHasSid)
            {
                // Same splice, joined at the SID's last waypoint when there is neither a STAR nor
                // a route.
                int trimIndex =
                    fullApproachRoute.FindIndex(aWaypoint =>
                        aWaypoint.nameId == plan.assignedSid.ReturnLastWaypointInProcedure().nameId);

                if (trimIndex >= 0)
                {
                    // Replace Waypoint to modify its isIF state
                    Waypoint state = fullApproachRoute[trimIndex];

                    if (fullApproachRoute.GetRange(0, trimIndex).Exists(aWaypoint => aWaypoint.isIF))
                    {
                        state.isIF = true;
                        fullApproachRoute[trimIndex] = state;
                    }


                    fullApproachRoute.RemoveRange(0, trimIndex);

                    plan.lastInSidIsFirstInApproach = true;
                    state.isSid = true;
                    state.isInFlightPlan = true;
                    plan.assignedSid.Path.Waypoints[plan.assignedSid.Path.Waypoints.Count - 1] = state;
                    addedInFlight = true;
                }
            }

            // Once joined to the plan, every remaining approach waypoint is marked as part of the
            // flight plan.
            if (addedInFlight)
            {
                for (int i = 0; i < fullApproachRoute.Count; i++)
                {
                    Waypoint state = fullApproachRoute[i];
                    state.isInFlightPlan = true;
                    fullApproachRoute[i] = state;
                }
            }
        }


        // Reversed so the filter walks back from the runway; a duplicate name keeps the copy
        // nearest the runway, and the walk stops at the first IF unless the last flight plan fix
        // starts the approach.
        fullApproachRoute.Reverse();

        List<Waypoint> approachRoute = new List<Waypoint>();

        // Build our approach ensuring we only have one of each waypoint (i.e., multiple taxiway mappings for
        // the same location)
        foreach (Waypoint aWaypoint in fullApproachRoute)
        {
            if (!approachRoute.Any(c => c.nameId == aWaypoint.nameId) &&
                aWaypoint.worldPos.worldCoord.longitude != -1 && aWaypoint.worldPos.worldCoord.latitude != -1 &&
                aWaypoint.worldPos.worldCoord.longitude != 0 && aWaypoint.worldPos.worldCoord.latitude != 0)
            {
                approachRoute.Add(aWaypoint);

                if (aWaypoint.isIF && !plan.lastInFpIsFirstInApproach)
                {
                    // We need to trim our approach to go until its IF waypoint unless its the last in a flight plan
                    break;
                }
            }
        }

        // Restores flying order after the backward trim.
        approachRoute.Reverse();

        for (int i = 0; i < approachRoute.Count; i++)
        {
            Waypoint aWaypoint = approachRoute[i];

            // An FM leg that is last in the list gets no vector handling and ends the loop.
            if (aWaypoint.legType == "FM")
            {
                if (i == approachRoute.Count - 1)
                {
                    break;
                }

                // In this instance, we have two legs back to back. In certain instances, we need to inject an additional waypoint that
                // only serves as a routing if both of these waypoints have a pseudo heading for leaving. In real life, the FMS usually
                // predicts where the pilot is likely going based on the previous heading, although that may not be explicit so there
                // is nuance. Generally, we are mostly dealing with CF's which aren't accounted for by Xplane and DF's. An inital DF
                // typically comes after some other fix and the path has been already calculated. Regardless, we could miss TAA legs
                // or CF's in places we where we shouldn't have. For now, we just float a **CF segment, but this solution isn't great. Perhaps
                // we could just find the segment mid-point if the last waypoint, but I don't care to think about that too much.
                aWaypoint.isInFlightPlan = false;
                aWaypoint.isVectorBetweenLegs = true;
                approachRoute[i] = aWaypoint;

                Waypoint cWaypoint = approachRoute[i + 1];
                cWaypoint.isVectorBetweenLegs = true;
                approachRoute[i + 1] = cWaypoint;

                // A waypoint is inserted between B (the FM leg) and C (the next waypoint) when C
                // is a course-to-fix leg or when a third waypoint follows C.
                if (cWaypoint.isCourseToFix || (i + 2 < approachRoute.Count))
                {
                    Vector3 bPos = aWaypoint.worldPos.Position;
                    Vector3 cPos = cWaypoint.worldPos.Position;
                    Vector3 insertedPosition;


                    if (cWaypoint.isCourseToFix)
                    {
                        // CF leg: midpoint offset perpendicular to the leg incoming course
                        float courseRad = cWaypoint.courseToFixDegrees * Mathf.Deg2Rad;
                        Vector3 dir = new Vector3(
                            Mathf.Sin(courseRad),
                            0f,
                            Mathf.Cos(courseRad)
                        ).normalized;

                        Vector3 cb = bPos - cPos;
                        cb.y = 0;
                        // The sign of this cross product matches the sign of side dotted with CB,
                        // so multiplying by it puts the inserted point on the same side of the
                        // course line as B.
                        float angle1 = Mathf.Sign(Vector3.Cross(dir, cb).y);

                        Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;

                        float angle = 0.25f * Mathf.PI;
                        float dist = Vector3.Distance(bPos, cPos) * 0.6f;

                        // Example: |BC| = 10 gives dist 6, and the point lies about 4.24 back
                        // along the course from C and 4.24 to B's side, at 45 degrees.
                        insertedPosition =
                            cPos - dir * dist * Mathf.Cos(angle)
                            + side * angle1 * dist * Mathf.Sin(angle);
                    }
                    else
                    {
                        // DF/TF leg: perpendicular projection of B onto the A->C path.
                        // Gives an exact intercept of the lateral offset and uses B's true altitude.
                        Vector3 aPos = approachRoute[i + 2].worldPos.Position; // A (fix before C)
                        // A is approachRoute[i + 2], the waypoint after C in the list, and ac is
                        // the flattened unit direction from C toward it.
                        Vector3 ac = aPos - cPos;
                        ac.y = 0;
                        ac = ac.normalized;

                        Vector3 cb = bPos - cPos;
                        cb.y = 0;
                        float tOnAc = Vector3.Dot(cb, ac);
                        Vector3 perpFoot = cPos + ac * tOnAc;

                        // Moves 30% from the foot of the perpendicular toward B. Example: B 10
                        // units off the line places the point 3 units off it.
                        insertedPosition = Vector3.Lerp(perpFoot, bPos, 0.3f);
                    }

                    // The inserted point takes C's height and C's planned altitude, not B's.
                    insertedPosition.y = cWaypoint.worldPos.Position.y;

                    WorldPosition insertedWorldPosition = new WorldPosition(
                        TransformUtilities.InverseTransformCoord(insertedPosition, commonData.PlayerData),
                        commonData.PlayerData
                    );

                    Waypoint insertedWaypoint = new Waypoint(insertedWorldPosition, false);
                    // Named with the index it will occupy; i++ then skips the inserted entry, so
                    // the loop resumes at C.
                    insertedWaypoint.SetVectorName("VBL", i + 1);
                    insertedWaypoint.isVectorBetweenLegs = true;
                    insertedWaypoint.isInFlightPlan = false;
                    insertedWaypoint.plannedAlt = cWaypoint.plannedAlt;

                    approachRoute.Insert(i + 1, insertedWaypoint);
                    i++;
                }
            }
        }

        // The path is filled only after the splice, trim and vector insertion above, so it holds
        // the final waypoint order.
        plan.assignedApproach.PopulatePath(approachRoute);
        plan.planHasApproach = true;

        // Example: type "RNAV", suffix "Y" and runway "08L" give "RNAV Y RW 08L"; an empty runway
        // or "00" adds no runway part.
        approachName = targetApproach.approachType;

        // Handle if we have a name or runway associated with approach
        if (targetApproach.approachSuffix != "")
        {
            approachName = approachName + " " + targetApproach.approachSuffix;
        }

        if (targetApproach.runwayIdentifier != "" && targetApproach.runwayIdentifier != "00")
        {
            approachName = approachName + " RW " + targetApproach.runwayIdentifier;
        }

        plan.approachNameRaw = approachName;
        plan.approachName = StringUtilities.ParseApproachProcedureNameFacilities(targetApproach.approachType,
            targetApproach.approachSuffix, targetApproach.runwayIdentifier, commonData.PhoneticAlphabet, airport.region);

        List<Waypoint> missedWaypoints = new List<Waypoint>();

        // The missed approach is built only when legs exist and the runway is found by id; the
        // first final leg flagged isMAP is passed as the missed approach point.
        if (targetApproach != null && targetApproach.missedApproachLegs.Count > 0
                                   && airport.runwaysById.TryGetValue(runwayId, out RunwayDetails runway))
        {
            FinalApproachLeg mapLeg = null;
            if (targetApproach.finalApproachLegs != null)
            {
                for (int i = 0; i < targetApproach.finalApproachLegs.Count; i++)
                {
                    if (targetApproach.finalApproachLegs[i].isMAP) { mapLeg = targetApproach.finalApproachLegs[i]; break; }
                }
            }
            missedWaypoints = MissedApproachPathBuilder.Build(
                targetApproach.missedApproachLegs, airport, runway, commonData, out var term, mapLeg);
            EventLogger.Log($"[Planning] MissedApproach {airport.icaoId}/{runwayId}" +
                            $"|legs={targetApproach.missedApproachLegs.Count}|nodes={missedWaypoints.Count}|termination={term}|map={(mapLeg != null ? mapLeg.fixICAO : "none")}",
                false);
        }

        // A go-around path without waypoints is cleared, and the charted missed approach always
        // copies whatever the go-around holds afterwards.
        if (missedWaypoints.Count > 0)
        {
            plan.goAround.PopulatePath(missedWaypoints, false);
        }
        else
        {
            // Path has no geometry so do not draw it
            plan.goAround.ClearPath();
        }

        plan.chartedMissedApproach = new List<Waypoint>(plan.goAround.Waypoints);

        return (true, string.Empty);
    }

    /// <summary>
    /// Builds a SID, STAR or approach waypoint from a leg. The code treats -1 as an unset
    /// restriction: AT and AT OR BELOW store one value as the lower bound (alt2 preferred), and the
    /// other types store alt1 as upper and alt2 as lower.
    /// </summary>
    public static Waypoint ReturnWaypoint(ApproachLeg aLeg, CommonData commonData, bool setAsSid = false,
        bool setAsStar = false, int previousAlt = 0, bool setInFlightPlan = true)
    {
        WorldCoordinate worldCoord = new WorldCoordinate();
        worldCoord.latitude = aLeg.fixLatitude;
        worldCoord.longitude = aLeg.fixLongitude;

        WorldPosition worldPoint = new WorldPosition(worldCoord, commonData.PlayerData);

        Waypoint waypoint = new Waypoint(worldPoint, setInFlightPlan);
        waypoint.isSid = setAsSid;
        waypoint.isStar = setAsStar;
        waypoint.isIAF = aLeg.isIAF;
        // A leg flagged both IAF and IF counts only as IAF.
        waypoint.isIF = aLeg.isIF && !aLeg.isIAF;

        // Neither a SID nor a STAR means an approach leg, which also gets the top-of-descent
        // clamp.
        if (!setAsSid && !setAsStar)
        {
            waypoint.isApproach = true;
            waypoint.isTodClamp = true;
        }

        Waypoint.AltitudeRestriction altRestrictionType =
            ReturnAltitudeRestrictionTypeFacilities(aLeg.altDescription);

        if (altRestrictionType == Waypoint.AltitudeRestriction.BelowLower ||
            altRestrictionType == Waypoint.AltitudeRestriction.AtLower)
        {
            if (aLeg.alt2 > 0)
            {
                waypoint.altRestrictionLower = aLeg.alt2.RoundToNearestHundred();
            }
            else if (aLeg.alt1 > 0)
            {
                waypoint.altRestrictionLower = aLeg.alt1.RoundToNearestHundred();
            }
        }
        else
        {
            if (aLeg.alt1 > 0)
            {
                waypoint.altRestrictionUpper = aLeg.alt1.RoundToNearestHundred();
            }

            if (aLeg.alt2 > 0)
            {
                waypoint.altRestrictionLower = aLeg.alt2.RoundToNearestHundred();
            }
        }

        if (waypoint.altRestrictionLower != -1 || waypoint.altRestrictionUpper != -1)
        {
            waypoint.altitudeRestrictionType = altRestrictionType;

            // When both bounds exist, the lower bound is the altitude that gets planned.
            int legalAlt;

            if (waypoint.altRestrictionLower == -1)
            {
                legalAlt = waypoint.altRestrictionUpper.RoundToNearestHundred();
            }
            else
            {
                legalAlt = waypoint.altRestrictionLower.RoundToNearestHundred();
            }

            if (waypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.AtLower ||
                waypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.AboveUpper)
            {
                waypoint.plannedAlt = legalAlt;
            }

            // For AT OR BELOW, a SID waypoint always plans the limit, while others plan it only
            // when descending. Example: limit 5000 with previousAlt 7000 plans 5000; with 4000
            // nothing is set here, and the fallback below inherits 4000.
            if (waypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.BelowLower)
            {
                bool setAlt = false;

                // We should be descending, so set our alt if our current alt is higher than the below min alt
                if (!waypoint.isSid && previousAlt > legalAlt)
                {
                    setAlt = true;
                }
                else if (waypoint.isSid)
                {
                    setAlt = true;
                }

                if (setAlt)
                {
                    waypoint.plannedAlt = legalAlt;
                }
            }

            if (waypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.WithinUpperLower)
            {
                // In-between restrictions change the plan only when the carried altitude falls
                // outside the range.
                if (previousAlt > waypoint.altRestrictionUpper || previousAlt < waypoint.altRestrictionLower)
                {
                    waypoint.plannedAlt = legalAlt;
                }
            }
        }

        if (aLeg.speedLimit > 0)
        {
            waypoint.speedRestriction = (int)aLeg.speedLimit;
        }

        // The restriction type is mapped only when a speed limit was set above.
        if (waypoint.speedRestriction != -1)
        {
            waypoint.speedRestrictionType =
                MapSpeedDescription(aLeg.speedDescription);
        }

        waypoint.transitionIdentifier = aLeg.fixICAO;
        waypoint.isVor = aLeg.fixType == "V";
        waypoint.descriptionCode = aLeg.fixICAO;
        waypoint.fixType = aLeg.fixType;
        waypoint.legType = aLeg.legType;
        // The course is stored as the leaving heading for every leg type; the SID builder copies
        // it from VM legs onto the preceding waypoint.
        waypoint.leavingHeading = (int)aLeg.course;
        
        if (aLeg.legType == "CF")
        {
            waypoint.isCourseToFix = true;
            waypoint.courseToFixDegrees = (int)aLeg.course;
        }
        
        // Any leg still without a planned altitude inherits the carried one, which gives the
        // chained behaviour in the callers' loops.
        if (waypoint.plannedAlt == 0 && previousAlt > 0)
        {
            waypoint.plannedAlt = previousAlt;
        }


        waypoint.SetName(aLeg.fixICAO, string.Empty, commonData);

        return waypoint;
    }


    /// <summary>
    /// Builds a go-around waypoint that always belongs to the flight plan. Any restriction becomes
    /// the planned altitude regardless of type, without the previous-altitude checks or the second
    /// rounding that ReturnWaypoint applies.
    /// </summary>
    public static Waypoint ReturnMissedWaypoint(MissedApproachLeg aLeg, CommonData commonData, int previousAlt = 0)
    {
        WorldCoordinate worldCoord = new WorldCoordinate();
        worldCoord.latitude = aLeg.fixLatitude;
        worldCoord.longitude = aLeg.fixLongitude;

        WorldPosition worldPoint = new WorldPosition(worldCoord, commonData.PlayerData);

        Waypoint waypoint = new Waypoint(worldPoint, true);
        waypoint.isGoAround = true;

        Waypoint.AltitudeRestriction altRestrictionType =
            ReturnAltitudeRestrictionTypeFacilities(aLeg.altDescription);

        if (altRestrictionType == Waypoint.AltitudeRestriction.BelowLower ||
            altRestrictionType == Waypoint.AltitudeRestriction.AtLower)
        {
            if (aLeg.alt2 > 0)
            {
                waypoint.altRestrictionLower = aLeg.alt2.RoundToNearestHundred();
            }
            else if (aLeg.alt1 > 0)
            {
                waypoint.altRestrictionLower = aLeg.alt1.RoundToNearestHundred();
            }
        }
        else
        {
            if (aLeg.alt1 > 0)
            {
                waypoint.altRestrictionUpper = aLeg.alt1.RoundToNearestHundred();
            }

            if (aLeg.alt2 > 0)
            {
                waypoint.altRestrictionLower = aLeg.alt2.RoundToNearestHundred();
            }
        }

        if (waypoint.altRestrictionLower != -1 || waypoint.altRestrictionUpper != -1)
        {
            waypoint.altitudeRestrictionType = altRestrictionType;

            int legalAlt;

            if (waypoint.altRestrictionLower == -1)
            {
                legalAlt = waypoint.altRestrictionUpper;
            }
            else
            {
                legalAlt = waypoint.altRestrictionLower;
            }

            waypoint.plannedAlt = legalAlt;
        }

        if (aLeg.speedLimit > 0)
        {
            waypoint.speedRestriction = (int)aLeg.speedLimit;
        }

        if (waypoint.speedRestriction != -1)
        {
            waypoint.speedRestrictionType =
                MapSpeedDescription(aLeg.speedDescription);
        }

        waypoint.transitionIdentifier = aLeg.fixICAO;

        waypoint.descriptionCode = aLeg.fixICAO;
        waypoint.fixType = aLeg.fixType;
        waypoint.legType = aLeg.legType;

        if (aLeg.legType == "CF")
        {
            waypoint.isCourseToFix = true;
            waypoint.courseToFixDegrees = (int)aLeg.course;
        }

        if (waypoint.plannedAlt == 0 && previousAlt > 0)
        {
            waypoint.plannedAlt = previousAlt;
        }

        waypoint.SetName(aLeg.fixICAO, string.Empty, commonData);

        return waypoint;
    }

    /// <summary>
    /// Builds a final approach waypoint flagged as procedure and final; its planned altitude is the
    /// restriction or the carried altitude, whichever is higher.
    /// </summary>
    public static Waypoint ReturnFinalWaypoint(FinalApproachLeg aLeg, CommonData commonData, bool setAsSid = false,
        bool setAsStar = false, int previousAlt = 0, bool setAsInFlightPlan = true)
    {
        WorldCoordinate worldCoord = new WorldCoordinate();
        worldCoord.latitude = aLeg.fixLatitude;
        worldCoord.longitude = aLeg.fixLongitude;

        WorldPosition worldPoint = new WorldPosition(worldCoord, commonData.PlayerData);

        Waypoint waypoint = new Waypoint(worldPoint, setAsInFlightPlan);
        waypoint.isSid = setAsSid;
        waypoint.isStar = setAsStar;
        waypoint.isIAF = aLeg.isIAF;
        waypoint.isIF = aLeg.isIF && !aLeg.isIAF;

        if (!setAsSid && !setAsStar)
        {
            waypoint.isApproach = true;
            waypoint.isTodClamp = true;
        }


        Waypoint.AltitudeRestriction altRestrictionType =
            ReturnAltitudeRestrictionTypeFacilities(aLeg.altDescription);

        if (altRestrictionType == Waypoint.AltitudeRestriction.BelowLower ||
            altRestrictionType == Waypoint.AltitudeRestriction.AtLower)
        {
            if (aLeg.alt2 > 0)
            {
                waypoint.altRestrictionLower = aLeg.alt2.RoundToNearestHundred();
            }
            else if (aLeg.alt1 > 0)
            {
                waypoint.altRestrictionLower = aLeg.alt1.RoundToNearestHundred();
            }
        }
        else
        {
            if (aLeg.alt1 > 0)
            {
                waypoint.altRestrictionUpper = aLeg.alt1.RoundToNearestHundred();
            }

            if (aLeg.alt2 > 0)
            {
                waypoint.altRestrictionLower = aLeg.alt2.RoundToNearestHundred();
            }
        }

        if (waypoint.altRestrictionLower != -1 || waypoint.altRestrictionUpper != -1)
        {
            waypoint.altitudeRestrictionType = altRestrictionType;

            int legalAlt;
            if (waypoint.altRestrictionLower == -1)
            {
                // Example: an upper limit of 1800 with 2000 carried from the next leg plans 2000,
                // and with 1500 carried it plans 1800.
                legalAlt = (waypoint.altRestrictionUpper <= previousAlt)
                    ? previousAlt
                    : waypoint.altRestrictionUpper;
            }
            else
            {
                legalAlt = (waypoint.altRestrictionLower <= previousAlt)
                    ? previousAlt
                    : waypoint.altRestrictionLower;
                // Any lower bound turns the restriction type into AboveLower, whatever the
                // description said.
                waypoint.altitudeRestrictionType = Waypoint.AltitudeRestriction.AboveLower;
            }

            waypoint.plannedAlt = legalAlt;
        }

        if (aLeg.speedLimit > 0)
        {
            waypoint.speedRestriction = (int)aLeg.speedLimit;
        }

        if (waypoint.speedRestriction != -1)
        {
            waypoint.speedRestrictionType =
                MapSpeedDescription(aLeg.speedDescription);
        }

        waypoint.transitionIdentifier = aLeg.fixICAO;

        waypoint.fixType = aLeg.fixType;
        waypoint.legType = aLeg.legType;

        if (aLeg.legType == "CF")
        {
            waypoint.isCourseToFix = true;
            waypoint.courseToFixDegrees = (int)aLeg.course;
        }

        waypoint.descriptionCode = aLeg.fixICAO;
        waypoint.isProcedure = true;
        waypoint.isFinal = true;
        
        if (waypoint.plannedAlt == 0 && previousAlt > 0)
        {
            waypoint.plannedAlt = previousAlt;
        }

        waypoint.SetName(aLeg.fixICAO, string.Empty, commonData);

        return waypoint;
    }


    /// <summary>
    /// Drops the height component so that directions and distances are compared in the horizontal
    /// plane only.
    /// </summary>
    static Vector3 FlattenXZ(Vector3 v)
    {
        v.y = 0f;
        return v;
    }

    /// <summary>
    /// Scores how well a fix lines up beyond the landing coordinate along the runway direction: the
    /// cosine of the angle minus a small distance term. Example: straight out at 5000 units scores
    /// 0.5, while 45 degrees off at 2000 units scores about 0.507.
    /// </summary>
    public static float RunwayAlignmentScore(
        Vector3 runwayPos,
        Vector3 runwayForward,
        Vector3 fixPos
    )
    {
        Vector3 r = FlattenXZ(runwayForward).normalized;
        Vector3 fixDir = FlattenXZ(fixPos - runwayPos);

        float fixDist = fixDir.magnitude;
        // A fix on top of the landing coordinate has no direction, so it is rejected.
        if (fixDist < 0.001f)
            return float.NegativeInfinity;

        fixDir /= fixDist;

        float dot = Vector3.Dot(r, fixDir);

        if (dot <= 0f)            // reject fix behind runway heading
            return float.NegativeInfinity;

        return dot - (fixDist * 0.0001f);  // alignment + distance tie-break
    }


    /// <summary>
    /// Maps the altitude description to a restriction type; "@" and any unknown value, including
    /// null, fall to AboveUpper, which the builders treat like AT OR ABOVE.
    /// </summary>
    static Waypoint.AltitudeRestriction ReturnAltitudeRestrictionTypeFacilities(string value)
    {
        switch (value)
        {
            case "AT OR ABOVE":
                return Waypoint.AltitudeRestriction.AboveUpper;
            case "AT":
                return Waypoint.AltitudeRestriction.AtLower;
            case "AT OR BELOW":
                return Waypoint.AltitudeRestriction.BelowLower;
            case "IN BETWEEN":
                return Waypoint.AltitudeRestriction.WithinUpperLower;
            case "@":
                return Waypoint.AltitudeRestriction.AboveUpper;
            default:
                return Waypoint.AltitudeRestriction.AboveUpper;
        }
    }
}
