/*
 * Finds the first announced player aircraft under IFR control that has drifted sideways from its
 * current flight-plan leg and returns an off-course script for it. If no aircraft needs one, it
 * answers the first pending next-fix or heading-to-fix request instead. Each call yields at most
 * one script, so later aircraft and requests wait for a later evaluation. The per-aircraft
 * hasSpokenOffCourse flag stops a warning from repeating until the aircraft comes back within 10
 * miles of the leg or starts flying a vector.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/General/Aircraft Off Course Handler")]
    public class AircraftOffCourseHandlerListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {

            for (int i = 0; i < atcAI.IFR_ControlledAircraft.Count; i++)
            {
                var aircraft = atcAI.IFR_ControlledAircraft[i];
                if (!atcAI.ReturnAircraftAnnounced(aircraft) || !aircraft.IsPlayer )
                    continue;

                var path = aircraft.WaypointPath;
                // Path must be active to be off course
                if (path.WaypointIndex == 0)
                    continue;
                
                var aircraftStateFlags = aircraft.AircraftStateFlags;

                // Only the most recent cleared direct waypoint should block off-course detection.
                // (Clearing direct to fix A then fix B must NOT unlock A for handler processing.)
                if (!string.IsNullOrEmpty(aircraftStateFlags.clearedDirectWaypointId))
                {
                    var currentWaypoint = path.CurrentWaypoint;
                    if (!currentWaypoint.Equals(Waypoint.invalidWaypoint) &&
                        aircraftStateFlags.clearedDirectWaypointId != currentWaypoint.nameId)
                    {
                        // Once the path's current fix is a different fix from the cleared-direct
                        // one, the id is dropped, so the direct-to check near the end of the loop
                        // no longer holds back the warning.
                        aircraftStateFlags.clearedDirectWaypointId = string.Empty;
                    }
                }

                // An aircraft flying an issued vector is not off course.
                if (aircraftStateFlags.currentVectorInstruction.IsInVectorSegment)
                {
                    // Resetting the latch here lets a new warning be spoken if the aircraft drifts
                    // again after the vector ends.
                    aircraftStateFlags.hasSpokenOffCourse = false;
                    continue;
                }

                // Legs are checked only when the plan has a STAR or no descent has been issued
                // yet; any other aircraft falls through to the next one.
                if (aircraft.FlightPlan.planHasStar || !aircraftStateFlags.hasDescentInstruction)
                {
                    var lastWaypoint = path.LastWaypoint;
                    var currentWaypoint = path.CurrentWaypoint;
                    // Both ends of the leg must be valid flight-plan fixes, because generated or
                    // invalid fixes give no reference leg to measure against.
                    if (lastWaypoint.Equals(Waypoint.invalidWaypoint) || currentWaypoint.Equals(Waypoint.invalidWaypoint) || !lastWaypoint.isInFlightPlan || !currentWaypoint.isInFlightPlan)
                        continue;

                    var distanceAlong = TransformUtilities.ReturnPercentAlongPath(lastWaypoint.worldPos.Position, currentWaypoint.worldPos.Position, aircraft.WorldPosition.Position);
                    // Only the first 60% of the leg is checked: a value of exactly 0 or, for
                    // example, 0.7 skips the aircraft, while 0.4 goes on to the distance test.
                    if (distanceAlong == 0 || distanceAlong > 0.6f)
                        continue;


                    // The nearest point on the leg is converted back into a world coordinate so it
                    // can be compared with the aircraft's coordinate in miles.
                    var pointInPath = TransformUtilities.InverseTransformCoord(TransformUtilities.PointAlongPath(lastWaypoint.worldPos.Position, currentWaypoint.worldPos.Position, aircraft.WorldPosition.Position), atcAI.CommonData.PlayerData);

                    var distance = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, pointInPath);

                    // Within 10 miles counts as on course and re-arms the warning; at 12 miles the
                    // aircraft is reported, unless it was already warned or is flying a direct-to.
                    if (distance < 10)
                    {
                        aircraftStateFlags.hasSpokenOffCourse = false;
                        continue;
                    }
                    if (aircraftStateFlags.hasSpokenOffCourse)
                        continue;

                    // A direct-to clearance makes the aircraft intentionally leave the flight plan,
                    // so it is not reported as off course.
                    if (!string.IsNullOrEmpty(aircraftStateFlags.clearedDirectWaypointId))
                        continue;

                    var offCourseScript = new OffCourseScript(aircraft, atcAI, isProxy, currentWaypoint);
                    // The flag is set before returning so the next evaluation does not speak the
                    // same warning again.
                    aircraftStateFlags.hasSpokenOffCourse = true;
                    return (true, offCourseScript, aircraft);
                }
            }
             

            // This is reached only when no aircraft needed a warning. The first matching request
            // is consumed through HandleRequest and its script is returned.
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];

                if (request is NextFixRequest nextFixRequest)
                {
                    var script = new ConfirmNextFixHeadingScript(request.Aircraft, atcAI, isProxy, false);
                    atcAI.HandleRequest(request);
                    return (true, script, request.Aircraft);
                }

                if (request is HeadingToFixRequest headingToGetwayRequest)
                {
                    var script = new HeadingToFixScript(request.Aircraft, atcAI, isProxy, false);
                    atcAI.HandleRequest(request);
                    return (true, script, request.Aircraft);
                }


            }
            
            
            return (false, null, null);
        }


        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return null;
        }

    }
}
