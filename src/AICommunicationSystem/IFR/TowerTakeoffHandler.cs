/*
 * Moves IFR departures from tower control to the next controller once they are airborne and past
 * the runway. For each IFR aircraft at this airport with an assigned runway, it first warns a
 * player aircraft that rolls faster than 50 knots on the ground without a takeoff clearance. Once
 * the aircraft is clear of the runway, it checks the transponder and reminds the pilot if needed,
 * then hands off to approach or to center. Flags set before each return stop the same message from
 * repeating on later calls. After the IFR scan, airborne VFR aircraft have their taxi instructions
 * cleared.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Tower/Takeoff Handler")]
    public class TowerTakeoffHandler : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            foreach (var aircraft in atcAI.IFR_ControlledAircraft)
            {
                var flags = aircraft.AircraftStateFlags;
                if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) continue;
                if (!flags.HasAssignedRunway) continue;
                if (flags.hasDescentInstruction) continue;
                if (flags.readyForRadarContact) continue;

                // The warning fires at most once per aircraft because of wrongfulTakeoffWarning.
                // It is checked before ReturnAircraftCanBeHandled, so it can fire even when the
                // aircraft cannot otherwise be handled.
                if (aircraft.IsPlayer && aircraft.AircraftData.IsOnGround && !flags.hasTakeoffClearance && aircraft.AircraftData.AirSpeedKnots > 50 && !flags.wrongfulTakeoffWarning)
                {
                    flags.wrongfulTakeoffWarning = true;
                    var script = new AircraftTookOffWithoutPermissionScript(aircraft, atcAI, isProxy);
                    return (true, script, aircraft);
                }

                if (!atcAI.ReturnAircraftCanBeHandled(aircraft)) continue;
                if (aircraft.AircraftData.IsOnGround) continue;

                // Taxi instructions are cleared for every airborne IFR aircraft that reaches this
                // point, even if it is skipped further down.
                aircraft.ResetAllTaxiInstructions();

                var runwayId = flags.assignedRunway;
                // An empty runway id, or one the airport does not know, skips the aircraft.
                if (string.IsNullOrEmpty(flags.assignedRunway) || !atcAI.Airport.runwaysById.ContainsKey(runwayId)) continue;

                var runway = atcAI.Airport.runwaysById[runwayId];
                var airplanePos = aircraft.WorldPosition.Position;
                var runwayEndPos = runway.ReturnEndPos(atcAI.CommonData.PlayerData);

                // The path runs from the runway start, which may be the extended threshold, to the
                // runway end.
                var percentAlongRunway = TransformUtilities.ReturnPercentAlongPath(runway.ReturnStartPos(atcAI.CommonData.PlayerData,  aircraft.AircraftStateFlags.assignedExtendedThreshold),
                    runwayEndPos, airplanePos);
                var inRangeOfEnd = PositionUtilities.DistanceWithinFeet(1320f,
                    airplanePos, runwayEndPos, 0f);

                // Below 1000 of GroundAltitude, the aircraft waits while it is short of the runway
                // end or within 1320 feet, a quarter mile, of it. For example, at 800 with a
                // fraction of 0.95 it is skipped, while at 1000 or more it always continues.
                if (aircraft.AircraftData.GroundAltitude < 1000f && (percentAlongRunway < 1f || inRangeOfEnd)) continue;

                var squawk = aircraft.FlightPlan.squawkCode;
                // Each reminder is sent only once. Once a reminder has gone out and the
                // transponder is still not right, the aircraft falls through with no script and
                // the loop continues.
                if (!aircraft.CheckTransponder())
                {
                    if (aircraft.IsTransponderOff())
                    {
                        if (!flags.transponderOffReminder)
                        {
                            flags.transponderOffReminder = true;
                            var script = new CheckTransponderModeScript(aircraft, atcAI, isProxy);
                            return (true, script, aircraft);
                        }
                    }
                    else
                    {

                        if (!flags.squawkReminder)
                        {
                            // The squawk from the flight plan is copied into assignedSquawk before
                            // the script is built.
                            flags.assignedSquawk = squawk;
                            flags.squawkReminder = true;
                            var script = new AssignSquawkCodeScript(aircraft, atcAI, isProxy);
                            return (true, script, aircraft);
                        }
                    }
                }
                else 
                {
                    // Setting readyForRadarContact makes the skip at the top of the loop exclude
                    // this aircraft on every later call.
                    if (atcAI.Airport.hasApproachFrequency)
                    {
                        flags.readyForRadarContact = true;

                        if (aircraft.IsPlayer)
                        {
                            Singleton<FlightPlanningUtilities>.main.TryUnlockMetarRegeneration(aircraft);
                        }

                        if (aircraft.IsPlayer)
                        {
                            Singleton<FlightPlanningUtilities>.main.TryUnlockRunwayRegeneration(aircraft);
                        }

                        // A proxy call still sets readyForRadarContact and unlocks regeneration,
                        // but it issues no handoff. Because of the flag, later calls skip the
                        // aircraft.
                        if (isProxy) return (false, null, null);

                        flags.handedOffTracon = true;
                        atcAI.HandoffAircraft(aircraft);
                        var script = new ApproachHandoffScript(aircraft, atcAI, isProxy, atcAI.Airport, false);
                        return (true, script, aircraft);
                    }

                    // A center handoff needs no approach frequency, no earlier handoff and a
                    // center found for the aircraft's position. If no center is found, nothing is
                    // issued and the aircraft is checked again next call.
                    if (!atcAI.Airport.hasApproachFrequency && !atcAI.ReturnAircraftHandedOff(aircraft) && atcAI.CommonData.OnReturnCenterByCoord.Invoke(aircraft) != null)
                    {
                        flags.handedOffCenter = true;
                        atcAI.HandoffAircraft(aircraft);
                        var script = new CenterHandoffScript(aircraft, atcAI, isProxy);

                        if (aircraft.IsPlayer)
                        {
                            Singleton<FlightPlanningUtilities>.main.TryUnlockMetarRegeneration(aircraft);
                            Singleton<FlightPlanningUtilities>.main.TryUnlockRunwayRegeneration(aircraft);
                        }

                        return (true, script, aircraft);
                    }
                }
            }

            // This cleanup runs only when no IFR aircraft produced a script on this call.
            foreach (var aircraft in atcAI.VFR_ControlledAircraft)
            {
                if (aircraft.AircraftData.IsOnGround) continue;
                if (!aircraft.AircraftStateFlags.hasTaxiInstructions) continue;
                aircraft.ResetAllTaxiInstructions();
            }

            return (false, null, null);
        }

        /// <summary>
        /// This task offers no player request actions.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return null;
        }
    }
}
