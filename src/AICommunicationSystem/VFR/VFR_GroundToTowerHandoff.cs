/*
 * Each evaluation scans the ground controller's VFR aircraft and hands the first one that has
 * reached its departure position to tower. An aircraft qualifies only if it can be handled, is on
 * the ground at this airport, has taxi instructions, is not yet ready for departure, is not
 * landing, wants circuits or a VFR departure, and has no runway hold-shorts left in its taxi
 * readback. Position is checked against the final taxi point when one is set, otherwise against
 * the start of the planned departure runway.
 */
using AICommunicationSystem;
using AICommunicationSystem.IFR;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Hands off VFR aircraft from ground to tower when they are positioned for departure.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Ground/Ground to Tower Handoff")]
    public class VFR_GroundToTowerHandoff : AITaskBase
    {
        /// <summary>
        /// Aircraft are checked in list order and the first match returns (true, script, aircraft),
        /// so others wait for a later evaluation; in proxy mode nothing is returned and the loop
        /// carries on.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                var aircraft = atcAI.VFR_ControlledAircraft[i];
                var flags = aircraft.AircraftStateFlags;

                if (!atcAI.ReturnAircraftCanBeHandled(aircraft)) continue;
                if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) continue;
                if (!aircraft.AircraftData.IsOnGround) continue;
                if (!flags.hasTaxiInstructions) continue;
                // isReadyForDeparture is set further down on both the proxy and the normal path,
                // so this check stops an aircraft from being handed off twice.
                if (flags.isReadyForDeparture) continue;
                if (flags.isLandingPhase) continue;
                if (!flags.lookingForVFRCircuits && !flags.lookingForVFRDeparture) continue;

                // Airport must have a tower frequency (circuits and VFR departures arrive via tower here).
                if (atcAI.Airport == null || !atcAI.Airport.hasTowerFrequency) continue;

                // Player position + runway check
                if (aircraft.TaxiReadback != null && aircraft.TaxiReadback.runwayHoldShorts.Count > 0) continue;
                string depRunwayName = aircraft.FlightPlan.planDepartRunway;
                if (string.IsNullOrEmpty(depRunwayName)) continue;
                // A departure runway name that is not a key in runwaysById skips the aircraft
                // quietly instead of raising an error.
                if (!atcAI.Airport.runwaysById.TryGetValue(depRunwayName, out var departRunway)) continue;

                Vector3 playerPosition = aircraft.WorldPosition.Position;

                // With a final taxi point, the aircraft must be within 300 m of it; an aircraft
                // 320 m away is skipped and tried again on a later pass.
                if (flags.finalTaxiPoint != null)
                {
                    Vector3 taxiTarget = flags.finalTaxiPoint.Position;
                    if (!PositionUtilities.DistanceWithinMeters(300f, playerPosition, taxiTarget)) continue;
                }
                else
                {
                    // Without a taxi point, the aircraft must be within 250 m of the runway start
                    // (which takes the assigned extended threshold) and within the runway width of
                    // the closest point on the start-to-end line.
                    Vector3 startPos = departRunway.ReturnStartPos(atcAI.CommonData.PlayerData, flags.assignedExtendedThreshold);
                    Vector3 endPos   = departRunway.ReturnEndPos(atcAI.CommonData.PlayerData);
                    Vector3 closest  = TransformUtilities.PointAlongPath(startPos, endPos, playerPosition);
                    if (!PositionUtilities.DistanceWithinMeters(250f, playerPosition, startPos)) continue;
                    if (!PositionUtilities.DistanceWithinFeet(departRunway.widthFeet, playerPosition, closest, 200f)) continue;
                }

                // Guarantee assignedRunway is set before handing off
                if (string.IsNullOrEmpty(flags.assignedRunway))
                    flags.assignedRunway = depRunwayName;

                // In proxy mode the aircraft is only marked ready and its actions refreshed; no
                // script is returned, so several aircraft can be marked in one pass.
                if (isProxy)
                {
                    flags.isReadyForDeparture = true;
                    atcAI.TryRefreshActions(aircraft);
                    continue;
                }

                var script = new GenericTowerHandoffScript(aircraft, atcAI, isProxy, false);
                // handedOffTower is set only for AI aircraft; a player's flag is left unchanged
                // here.
                if (!aircraft.IsPlayer) flags.handedOffTower = true;
                flags.isReadyForDeparture = true;
                atcAI.HandoffAircraft(aircraft);
                return (true, script, aircraft);
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData) => null;
    }
}
