/*
 * Decides, for each IFR aircraft this controller may handle, whether a direct-to-airport call is
 * due, and returns the first such call as a CenterDirectToAirportScript with its aircraft. With
 * Constants.EnableStageBNonStarArrival on, it only serves routed plans without a STAR whose
 * approach has a bridge waypoint, and fires when the aircraft nears the last route waypoint. In
 * that mode every aircraft ends in a continue or return, so the segment handling below is not
 * reached. Otherwise, aircraft flagged in a cleared direct-to-airport segment get the call once.
 * On later passes they are moved onto their approach when inside their call-direct distance.
 */
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Center/Center Direct to Airport Handler")]
    public class CenterDirectToAirportHandler : AITaskBase
    {
        /// <summary>
        /// Aircraft are checked in list order and the method returns on the first one that yields a
        /// script, so at most one call is made per evaluation; (false, null, null) means nothing is
        /// due.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.IFR_ControlledAircraft.Count; i++)
            {
                Aircraft currentAircraft = atcAI.IFR_ControlledAircraft[i];
                bool PlayerPilotCanRequest = atcAI.ReturnAircraftCanBeHandled(currentAircraft);

                if (!PlayerPilotCanRequest)
                {
                    continue;
                }

                AircraftStateFlags flags = currentAircraft.AircraftStateFlags;
                FlightPlan flightPlan = currentAircraft.FlightPlan;

                // Stage B: for routed plans without a STAR whose approach has a bridge waypoint,
                // issue a direct-to-airport call at the last waypoint of the route.
                if (Constants.EnableStageBNonStarArrival)
                {
                    // Each guard moves on to the next aircraft; the hasCalledDirectToAirport check
                    // keeps the call from being issued twice.
                    if (flags.hasCalledDirectToAirport) continue;
                    if (!flightPlan.planHasRoute) continue;
                    if (flightPlan.planHasStar) continue;
                    if (flightPlan.assignedApproach == null) continue;

                    bool approachHasBridge = false;
                    var approachWaypoints = flightPlan.assignedApproach.Waypoints;
                    for (int wi = 0; wi < approachWaypoints.Count; wi++)
                    {
                        if (approachWaypoints[wi].isBridge)
                        {
                            approachHasBridge = true;
                            break;
                        }
                    }
                    if (!approachHasBridge) continue;

                    WaypointPath path = currentAircraft.WaypointPath;
                    if (path.CurrentWaypoint.Equals(Waypoint.invalidWaypoint)) continue;

                    Waypoint lastRouteWaypoint = flightPlan.route.ReturnLastWaypointInPath();
                    if (lastRouteWaypoint.Equals(Waypoint.invalidWaypoint)) continue;

                    // The current waypoint must be a route waypoint with the same nameId, so an
                    // approach waypoint sharing the name does not count.
                    bool atLastRouteWaypoint =
                        path.CurrentWaypoint.isRoute
                        && path.CurrentWaypoint.nameId == lastRouteWaypoint.nameId;

                    if (!atLastRouteWaypoint) continue;   // some other waypoint; keep cruising

                    Airport destForCheck = currentAircraft.ReturnDestAirport();
                    if (destForCheck == null) continue;

                    // Only when the last route waypoint lies far enough from the destination.
                    float distDestNm = TransformUtilities.WorldCoordDistanceMilesFloat(
                        lastRouteWaypoint.worldPos.worldCoord, destForCheck.WorldCoord);
                    // Under ICAO phraseology the last route waypoint must be at least 40 nm from
                    // the destination, otherwise at least 50 nm; nearer than that, no call is
                    // made.
                    float CenterDirectOutsideRadiusNm = atcAI.Region == Phraseology.ICAO ? 40f : 50f;
                    if (distDestNm < CenterDirectOutsideRadiusNm) continue;

                    // The aircraft must be within an arm distance of the last route waypoint.
                    float aircraftSpeedForArmKt = currentAircraft.AircraftData.GroundSpeedKnots;
                    // GA aircraft arm within 5 nm; others use 2.5 minutes at ground speed clamped
                    // to 200–500 kt, with an 8 nm floor. For example 240 kt gives 240 / 60 × 2.5 =
                    // 10 nm, 150 kt is raised to 200 kt for about 8.3 nm, and 600 kt is capped at
                    // 500 kt for about 20.8 nm.
                    float DirectToArmRadiusNm = currentAircraft.AircraftPerformanceData.isGA
                        ? 5f
                        : Mathf.Max(8f, Mathf.Clamp(aircraftSpeedForArmKt, 200f, 500f) / 60f * 2.5f);
                    float distAcToTransNm = TransformUtilities.WorldCoordDistanceMilesFloat(
                        currentAircraft.WorldPosition.worldCoord, lastRouteWaypoint.worldPos.worldCoord);
                    if (distAcToTransNm > DirectToArmRadiusNm) continue;

                    var stageBScript = new CenterDirectToAirportScript(currentAircraft, atcAI, isProxy, lastRouteWaypoint);
                    return (true, stageBScript, currentAircraft);
                }

                if (flags.isInClearedDirectToAirportSegment)
                {
                    // Until hasCalledDirectToAirport is set, each evaluation returns this call for
                    // the aircraft, with no specific waypoint.
                    if (!flags.hasCalledDirectToAirport)
                    {
                        var directToAirportScript =
                            new CenterDirectToAirportScript(currentAircraft, atcAI, isProxy, Waypoint.invalidWaypoint);
                        return (true, directToAirportScript, currentAircraft);
                    }

                    // The destination comes from the airport table by the flight plan's ICAO code,
                    // not from ReturnDestAirport as in the branch above.
                    var destAirport = atcAI.CommonData.AirportData.AirportsByIcao[flightPlan.planDestinationIcao];

                    float distToAirpNm = TransformUtilities.WorldCoordDistanceMilesFloat(currentAircraft.WorldPosition.worldCoord,
                        destAirport.WorldCoord);
                    int callDirectNm = currentAircraft.AircraftData.centerCallDirectMiles; 

                    // Once inside the call-direct radius, leave the direct-to segment and
                    // put the aircraft onto its approach.
                    if (distToAirpNm <= callDirectNm)
                    {
                        var path = currentAircraft.WaypointPath;
                        // The approach is regenerated first because PopulatePath reads
                        // FlightPlan.assignedApproach right after.
                        Singleton<FlightPlanningUtilities>.main.RegenerateApproach(destAirport, currentAircraft,
                            atcAI.CommonData, true, false);
                        path.PopulatePath(currentAircraft.FlightPlan.assignedApproach.Waypoints, true);

                        // Clearing the flag stops this branch for the aircraft; no script is
                        // returned, so the loop goes on to the next aircraft.
                        flags.isInClearedDirectToAirportSegment = false;

                        EventLogger.Log("[AirportHandler] Leaving direct to airport segment - setting approach.", false);
                    }
                }
            }

            return (false, null, null);
        }

        public override System.Collections.Generic.List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI,
            CommonData commonData)
        {
            return null;
        }
    }
}
