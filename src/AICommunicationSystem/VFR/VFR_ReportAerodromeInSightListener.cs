using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Surfaces a "Aerodrome in Sight" AI query to the player once their VFR aircraft is within
    /// a configurable range of the destination field. Inert for AIRegions other than UK.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Approach/Report Aerodrome In Sight Listener")]
    public class VFR_ReportAerodromeInSightListener : AITaskBase
    {
        /// <summary>
        /// Clamped by the inspector to 2–15 NM; compared with the same distance helper used in both
        /// the watcher and the action builder, so the two always agree on the edge.
        /// </summary>
        [SerializeField, Range(2f, 15f),
         Tooltip("Surface 'Aerodrome in Sight' when the player is within this many NM of the destination field.")]
        private float reportRangeNm = 8f;

        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Both the pending-request path and the range watcher only run on Approach or combined
            // Approach/Departure frequencies; any other frequency returns no script.
            if (!IsApproachContext(atcAI))
                return (false, null, null);

            // 1) Pending request from the player → speak the acknowledgement block + handoff.
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var req = atcAI.PendingRequests[i];
                if (req is VFR_ReportAerodromeInSightRequest)
                {
                    Aircraft ac = req.Aircraft;
                    // Set before the handoff script is built so the action builder and the watcher
                    // both stop offering the report from this point on.
                    ac.AircraftStateFlags.hasReportedAerodromeInSight = true;
                    ScriptGenerator gen = new UK_VFR_AerodromeInSightHandoffScript(ac, atcAI, isProxy);
                    // Only the first matching request is answered per evaluation; any others stay
                    // queued for later passes.
                    atcAI.HandleRequest(req);
                    return (true, gen, ac);
                }
            }

            // 2) Range watcher → toggle eligibility (mirrors VFR_ReportJoinVrpListener).
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.UK && atcAI.Airport != null)
            {
                // Only runs for UK and when an airport is known, because the distance below needs
                // the airport's position.
                for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
                {
                    Aircraft ac = atcAI.VFR_ControlledAircraft[i];
                    if (ac == null) continue;
                    if (!ac.IsPlayer) continue;
                    AircraftStateFlags flags = ac.AircraftStateFlags;
                    if (!flags.hasVfrZoneClearance) continue;
                    if (flags.hasReportedAerodromeInSight) continue;
                    if (ac.AircraftData.IsOnGround) continue;
                    // VRP joiners can't fly directly at the field until they reach the VRP, so the
                    // "field in sight" transition belongs at the join-overhead step instead.
                    if (flags.hasVrpJoinRouting && !flags.hasReportedJoinVrpOverhead) continue;

                    // Once the join-overhead step has happened the query is available regardless
                    // of distance to the field.
                    bool inRange = flags.hasReportedJoinVrpOverhead
                        || TransformUtilities.WorldCoordDistanceMilesFloat(
                            ac.WorldPosition.worldCoord, atcAI.Airport.WorldCoord) <= reportRangeNm;

                    // Refresh only on a change, so an aircraft sitting inside the range does not
                    // trigger a refresh every evaluation.
                    if (inRange != flags.aerodromeInSightInRange)
                    {
                        flags.aerodromeInSightInRange = inRange;
                        atcAI.TryRefreshActions(ac);
                    }
                }
            }

            return (false, null, null);
        }

        /// <summary>
        /// Mirrors the watcher's gates so the offered action matches the aerodromeInSightInRange
        /// state, but recomputes distance itself rather than reading that flag.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (!IsApproachContext(atcAI)) return null;
            if (atcAI.VFRAIRegion != ControllerAI.AIRegion.UK) return null;
            if (aircraft.AircraftData.IsOnGround) return null;
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (!flags.hasVfrZoneClearance) return null;
            if (flags.hasReportedAerodromeInSight) return null;
            // VRP joiners can't fly directly at the field until they reach the VRP.
            if (flags.hasVrpJoinRouting && !flags.hasReportedJoinVrpOverhead) return null;

            // After the VRP overhead report the range check is skipped, so the action stays
            // available at any distance.
            if (!flags.hasReportedJoinVrpOverhead)
            {
                var airport = atcAI.Airport;
                if (airport == null) return null;
                double nm = TransformUtilities.WorldCoordDistanceMilesFloat(
                    aircraft.WorldPosition.worldCoord, airport.WorldCoord);
                if (nm > reportRangeNm) return null;
            }

            return new List<PlayerAction>
            {
                new VFR_ReportAerodromeInSightAction(aircraft, commonData)
            };
        }

        private static bool IsApproachContext(ControllerAI atcAI)
        {
            if (atcAI?.CommDetails == null) return false;
            return atcAI.CommDetails.frequency == Frequency.Approach
                || atcAI.CommDetails.frequency == Frequency.ApproachDeparture;
        }
    }
}
