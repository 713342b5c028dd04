/*
 * Issues speed instructions to IFR aircraft past cruise, based on the restriction on their path's
 * last fix. When that fix carries a SID or STAR restriction that the aircraft misses by more than
 * a tolerance, it assigns a speed and returns a slowing script. When the fix has no restriction
 * but the aircraft was under one, it clears the assigned speed with a clearing script. Only the
 * first aircraft needing either gets a script in a call. The state it reads and writes is
 * assignedSpeed, instructionOnSpeed and hasEnteredSpeedRestriction in AircraftStateFlags.
 */
using System.Collections.Generic;
using UnityEngine;


namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/General/Aircraft Speed Handler")]
    public class AircraftSpeedHandler : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.IFR_ControlledAircraft.Count; i++)
            {
                var aircraft = atcAI.IFR_ControlledAircraft[i];
                var flags = aircraft.AircraftStateFlags;

                // Live-follow aircraft and aircraft whose speed is set by the sequencer are
                // skipped; only aircraft that have reached cruise are checked.
                if (flags.hasReachedCruise && !flags.isLiveFollow && !flags.sequencerSpeedActive)
                {
                    // The cruise level is stored as a string in the flight plan and must parse as
                    // a number here.
                    AircraftPerformanceProcessor data = new AircraftPerformanceProcessor(aircraft.AircraftPerformanceData, float.Parse(aircraft.FlightPlan.planCruiseLevelFeet), 0);
                    // Inside this block hasReachedCruise is true, so the pending speed is the
                    // descent speed at the current altitude.
                    int sixPendingSpeed = (int)(flags.hasReachedCruise ? data.GetDescentKnots(aircraft.AircraftData.Altitude) : data.GetClimbKnots(aircraft.AircraftData.Altitude));
                    if (atcAI.ReturnAircraftCanBeHandled(aircraft) && flags.hasFlightPlan
                        && flags.waitingCallReadyDescent
                        && !flags.isGoingAround 
                        )
                    {
                        Waypoint waypoint = aircraft.WaypointPath.CurrentWaypoint;
                        var lastWaypointInPath = aircraft.WaypointPath.LastWaypoint;

                        if (!waypoint.Equals(Waypoint.invalidWaypoint))
                        {
                            // With no restriction on the last fix, an aircraft that had entered a
                            // restriction has it lifted: both speed fields are set to -1 and a
                            // clearing script is returned.
                            if (!lastWaypointInPath.HasSpeedRestriction)
                            {
                                if (flags.hasEnteredSpeedRestriction)
                                {

                                    flags.assignedSpeed = -1;
                                    flags.instructionOnSpeed = -1;
                                    // The clearing is silent once the aircraft is cleared to the
                                    // IAF or IF or has called the field in sight.
                                    bool silentSpeedClear = flags.isClearedIaf || flags.isClearedIf || flags.calledFieldInSight;
                                    var clearScript = new VectorInstructionScript(aircraft, atcAI, isProxy, false, false, true, false, silentSpeedClear, false);
                                    return (true, clearScript, aircraft);
                                }
                            }
                            else
                            {
                                // STILL EXEMEPT if aircraft is already established in their final approach path
                                if (!flags.isClearedIaf && !flags.isClearedIf && !flags.calledFieldInSight)
                                {
                                    // Only SID and STAR fixes with a positive restriction count.
                                    if (lastWaypointInPath.isSid || lastWaypointInPath.isStar)
                                    {
                                        if (lastWaypointInPath.speedRestriction > 0)
                                        {
                                            // An existing instruction at or below the restriction
                                            // is kept. No instruction (0 or -1) or a faster one
                                            // lets the check go on.
                                            if (flags.instructionOnSpeed <= 0
                                                || flags.instructionOnSpeed > lastWaypointInPath.speedRestriction)
                                            {
                                                var airport = aircraft.ReturnDestAirport();
                                                // Restriction level 2 is "at or above"; every other level is
                                                // treated as a maximum. Without speed descriptors level 3 is used.
                                                int levelToHonor = airport != null && airport.speedDescriptorsAvailable
                                                    ? (int)lastWaypointInPath.speedRestrictionType
                                                    : 3;

                                                int currentKts = Mathf.RoundToInt(aircraft.AircraftData.AirSpeedKnots);
                                                // The descent speed is the target when it is
                                                // positive; otherwise the restriction itself is the
                                                // target.
                                                int decelTargetKts = sixPendingSpeed > 0
                                                    ? sixPendingSpeed
                                                    : lastWaypointInPath.speedRestriction;

                                                int honorAt = -1;
                                                // Example: with a restriction of 250, an aircraft at
                                                // 220 kts and a pending speed of 260, both 220 < 230
                                                // and 260 > 230 hold, so honorAt is min(250, 260) =
                                                // 250.
                                                if (levelToHonor == 2)
                                                {
                                                    // "At or above" with 20 kts tolerance: push only when the
                                                    // aircraft is well below and the pending speed is higher.
                                                    bool underMin = currentKts < lastWaypointInPath.speedRestriction - 20;
                                                    bool decelOk = decelTargetKts > currentKts + 10;
                                                    if (underMin && decelOk)
                                                        honorAt = Mathf.Min(lastWaypointInPath.speedRestriction, decelTargetKts);
                                                }
                                                else
                                                {
                                                    // Maximum speed used as a ceiling.
                                                    bool overMax = currentKts > lastWaypointInPath.speedRestriction + 10;
                                                    // Example: with a restriction of 210, an aircraft at
                                                    // 225 kts (over 220) and a pending speed of 240
                                                    // gives honorAt 210. At 215 kts nothing is issued.
                                                    if (overMax)
                                                        honorAt = Mathf.Min(lastWaypointInPath.speedRestriction, decelTargetKts);
                                                }

                                                // A repeat of the speed already instructed is
                                                // skipped. Otherwise the flags record the new
                                                // instruction and this aircraft's script ends the
                                                // call.
                                                if (honorAt > 0 && flags.instructionOnSpeed != honorAt)
                                                {
                                                    flags.assignedSpeed = honorAt;
                                                    flags.hasEnteredSpeedRestriction = true;
                                                    flags.instructionOnSpeed = honorAt;
                                                    var slowScript = new VectorInstructionScript(aircraft, atcAI, isProxy, false, false, true, false, false, false);
                                                    return (true, slowScript, aircraft);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAi, CommonData commonData)
        {
            return null;
        }
    }

}
