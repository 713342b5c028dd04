/*
 * Scans the controller's IFR aircraft and returns the first one that needs an altitude-related
 * call, together with the script for it. For aircraft near top of descent it starts the descent.
 * ICAO controllers use two stages: an initial descent call, then the descent instruction. Other
 * controllers use one. It then corrects aircraft whose assigned altitude is near cruise but which
 * are well above it, marks when cruise is reached, and sends a player who drifts from cruise a
 * correction. AircraftStateFlags is the shared state: the flags set here keep the same aircraft
 * from triggering the same call again.
 */
using System;
using System.Collections.Generic;
using AICommunicationSystem;
using UnityEngine;
using AICommunicationSystem.IFR;

namespace AITasking.Center
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Center/Center Altitude Handler")]
    public class CenterClimbHandler
        : AITaskBase
    {
        public override
        (bool, ScriptGenerator, Aircraft)
        OnEvaluate
        (
            ControllerAI atcAI,
            bool isProxy
        )
        {
            // Returns on the first aircraft that needs a call, so at most one script is produced
            // per evaluation.
            for (int i = 0; i < atcAI.IFR_ControlledAircraft.Count; i++)
            {
                Aircraft searched = atcAI.IFR_ControlledAircraft[i];
                if (!atcAI.ReturnAircraftCanBeHandled(searched))
                {
                    continue;
                }
                
                // The plan's doNotTransferToCenter flag is stored under this name. With the two
                // IsCenter checks below, a centre controller handles aircraft with the flag false,
                // and any other controller handles those with it true.
                var controlledByCenter = searched.FlightPlan.doNotTransferToCenter;
                var aircraftStateFlags = searched.AircraftStateFlags;
                if (!aircraftStateFlags.hasFlightPlan || !aircraftStateFlags.HasAssignedAlt)
                {
                    continue;
                }

                // A centre-handled aircraft must already have centre radar contact. Aircraft
                // marked with the flag skip this requirement.
                if (!aircraftStateFlags.centerRadarContact && !controlledByCenter)
                {
                    continue;
                }

                if (aircraftStateFlags.isOnApproach)
                {
                    continue;
                }

                if (controlledByCenter && atcAI.IsCenter)
                {
                    continue;
                }

                if (!controlledByCenter && !atcAI.IsCenter)
                {
                    continue;
                }

                var currentAlt = (int)searched.AircraftData.Altitude;
                var assignedAltitude = aircraftStateFlags.assignedAltitude;
                var cruiseAlt = Int32.Parse(searched.FlightPlan.planCruiseLevelFeet);

                // When live-follow traffic owns the descent timing, the descent triggers below
                // fire on the live track descending instead of on distance to top of descent.
                var liveFollowOwnsDescentTiming = TrafficAI.LiveFollowCruiseState.LiveFollowOwnsDescentTiming(searched);
                var liveTrackIsDescending = liveFollowOwnsDescentTiming && TrafficAI.LiveFollowCruiseState.LiveTrackIsDescending(searched);

                var topOfDescent = searched.TopOfDescent;
                // First stage: top of descent exists, no descent call is pending, and the aircraft
                // is not on a direct-to-airport segment.
                if (topOfDescent != null && !aircraftStateFlags.waitingCallReadyDescent && !aircraftStateFlags.isInClearedDirectToAirportSegment)
                {
                    var isIcao = atcAI.Region == Phraseology.ICAO;
                    var todMiles = searched.ReturnTodDistance(atcAI.Region);
                    var distFromTod = TransformUtilities.WorldCoordDistanceMilesFloat(topOfDescent.worldCoord, searched.ReturnAircraftPointAlongPath());
                    // Before cruise is reached the trigger distance is a fixed 5 miles. After
                    // cruise it is the region's top-of-descent distance. The distance is measured
                    // from the aircraft's point along its path.
                    var mileToFirstWaypoint = aircraftStateFlags.hasReachedCruise ? todMiles : 5;
                    if (liveFollowOwnsDescentTiming ? liveTrackIsDescending : distFromTod < mileToFirstWaypoint)
                    {
                        TryReselectStarFromLivePosition(searched, aircraftStateFlags, liveFollowOwnsDescentTiming);

                        // ICAO sets only the waiting flag. The descent instruction then comes from
                        // the second stage below.
                        if (isIcao)
                        {
                            var initialDescentInstructionScript = new InitialDescentInstructionScript
                            (
                                searched,
                                atcAI,
                                isProxy
                            );
                            aircraftStateFlags.waitingCallReadyDescent = true;
                            return (true, initialDescentInstructionScript, searched);
                        }

                        DescentInstructionScript descentInstructionScript = new DescentInstructionScript(
                            searched, 
                            atcAI, 
                            isProxy, 
                            false
                        );
                        // Non-ICAO gives the full descent at once, so both flags are set and the
                        // second stage is skipped.
                        aircraftStateFlags.waitingCallReadyDescent = true;
                        aircraftStateFlags.hasDescentInstruction = true;
                        return (true, descentInstructionScript, searched);
                    }
                }

                // Second stage, reached only after the ICAO initial call. Here the distance is
                // taken from the aircraft's world position, with a fixed 5-mile threshold.
                if (topOfDescent != null && aircraftStateFlags.waitingCallReadyDescent && !aircraftStateFlags.hasDescentInstruction)
                {
                    var distanceToFirstWaypoint = TransformUtilities.WorldCoordDistanceMilesFloat(topOfDescent.worldCoord, searched.WorldPosition.worldCoord);
                    if (liveFollowOwnsDescentTiming ? liveTrackIsDescending : distanceToFirstWaypoint < 5f)
                    {
                        TryReselectStarFromLivePosition(searched, aircraftStateFlags, liveFollowOwnsDescentTiming);

                        var descentInstructionScript = new DescentInstructionScript(
                            searched, 
                            atcAI, 
                            isProxy,
                            false
                        );
                        aircraftStateFlags.hasDescentInstruction = true;
                        // Also marks cruise as reached, so the hasReachedCruise logic below does
                        // not react later.
                        aircraftStateFlags.hasReachedCruise = true;
                        return (true, descentInstructionScript, searched);
                    }
                }

                // Once any descent step has begun, or the aircraft is live-follow, no cruise
                // handling applies.
                if (aircraftStateFlags.hasDescentInstruction || aircraftStateFlags.waitingCallReadyDescent || aircraftStateFlags.isLiveFollow)
                {
                    continue;
                }

                if (!AltitudeUtilities.ReturnAboveAltitude(assignedAltitude, cruiseAlt, 1000)) // They're at cruise alt.
                {
                    if (AltitudeUtilities.ReturnAboveAltitude(currentAlt, assignedAltitude, 3000)) // They need to descend
                    {
                        // Metric altitude follows the airport's setting. With no airport it
                        // follows whether the area code starts with "Z", and it is used only if
                        // the build enables metric altitude.
                        var tsmetricAltitudeAirport = atcAI.Airport?.usesMetricAltitude ?? atcAI.AreaCode.StartsWith("Z");
                        aircraftStateFlags.SetAssignedAltitude(cruiseAlt, tsmetricAltitudeAirport && atcAI.CommonData.VersionMaster.BuildVersion.EnableMetricAltitude, searched.ReturnRouteBearing());

                        var vectorInstructionScript
                            = new VectorInstructionScript
                            (
                                searched,
                                atcAI,
                                isProxy,
                                false,
                                true,
                                true
                            );
                        vectorInstructionScript.SetTryHandleAsCPDLC();
                        var newInstruction = aircraftStateFlags.currentVectorInstruction;
                        // Copies the new instruction into last before the script runs, so the
                        // vector script sees them as equal.
                        aircraftStateFlags.lastVectorInstruction.CopyInstruction(newInstruction);

                        return (true, vectorInstructionScript, searched);
                    }

                    continue;
                }

                if (!aircraftStateFlags.hasReachedCruise)
                {
                    // Cruise counts as reached within 800 ft of the cruise level.
                    if (AltitudeUtilities.ReturnWithinAltitude(currentAlt, cruiseAlt, 800)) // They reached cruise alt.
                    {
                        aircraftStateFlags.hasReachedCruise = true;
                    }
                }
                else if (searched.IsPlayer && aircraftStateFlags.hasReachedCruise 
                                             && !AltitudeUtilities.ReturnWithinAltitude(currentAlt, cruiseAlt, 1000))
                {
                    CruiseAltitudeCorrectScript cruiseAltitudeCorrectScript = new CruiseAltitudeCorrectScript
                    (
                        searched,
                        atcAI,
                        isProxy
                    );
                    aircraftStateFlags.hasReachedCruise = false;
                    return (true, cruiseAltitudeCorrectScript, searched);
                }
            }

            // No aircraft needed a call on this pass.
            return (false, null, null);
        }

        /// <summary>
        /// Asks the traffic manager to reselect the STAR from the live position at most once per
        /// aircraft, and only when live-follow owns descent timing. If there is no traffic manager,
        /// the flag is still set.
        /// </summary>
        private static void TryReselectStarFromLivePosition(Aircraft aircraft, AircraftStateFlags flags, bool liveFollowOwnsDescentTiming)
        {
            if (!liveFollowOwnsDescentTiming)
            {
                return;
            }

            if (flags.liveStarReselected)
            {
                return;
            }

            flags.liveStarReselected = true;
            aircraft.AircraftData.TrafficManager?.ReselectStarFromLivePosition(aircraft);
        }

        public override
        List<PlayerAction>
        ReturnRequestActions(
            Aircraft aircraft,
            ControllerAI atcAI,
            CommonData commonData
        )
        {
            // This task offers no player-requestable actions.
            return null;
        }
    }
}
