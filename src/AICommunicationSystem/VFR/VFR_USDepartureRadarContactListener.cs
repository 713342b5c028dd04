using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// US departure check-in with Approach. When a VFR departure that Tower has
    /// handed to Approach checks in, Approach gives radar contact and starts
    /// Flight Following; afterwards it advises the pilot once on leaving the
    /// Class B or Class C area.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Approach/US Departure Radar Contact Listener")]
    public class VFR_USDepartureRadarContactListener : AITaskBase
    {
        // Departure-boundary monitor: Class B uses the charted volumes with
        // lateral and vertical hysteresis, with a distance fallback where no
        // volumes exist; Class C uses its volumes or an outer-area distance.
        private const float bravoLeftHysteresisNm = 1f;
        /// <summary>
        /// Both hysteresis values are handed to TryIsInsideVolumes for the Class C check as well.
        /// </summary>
        private const double bravoLeftVerticalHysteresisFt = 300d;
        private const float bravoFallbackExitNm = 30f;
        private const float charlieOuterAreaNm = 20f;

        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            if (atcAI.VFRAIRegion != ControllerAI.AIRegion.US)
                return (false, null, null);

            // Take a pending departure check-in before anything else on the AI's
            // call — the frequency may still be busy with the take-off handoff.
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                // The loop goes forward, so HandleRequest must not remove the entry mid-loop here,
                // or the next request is skipped until the next evaluation.
                if (!(atcAI.PendingRequests[i] is VFR_DepartureCheckInRequest request))
                    continue;

                Aircraft aircraft0 = request.Aircraft;
                if (aircraft0 == null)
                    continue;

                AircraftStateFlags flags0 = aircraft0.AircraftStateFlags;
                // Stale or duplicate check-ins are consumed quietly, so they do not stay in the
                // pending list.
                if (!flags0.vfrDepartureHandedToApproach || flags0.vfrDepartureCheckedInWithApproach)
                {
                    // Not handed off (or already checked in) — ignore, don't block comms.
                    atcAI.HandleRequest(request);
                    continue;
                }

                // Only one check-in is answered per evaluation, and it returns before the
                // busy-comms check.
                atcAI.AnnounceAircraft(aircraft0);

                // Check-in starts Flight Following on this frequency.
                flags0.flightServiceType = AircraftStateFlags.FlightServiceType.FlightFollowing;
                flags0.flightServiceStartTime = Time.time;
                flags0.flightServiceCommValue = atcAI.CommDetails.commValue;
                flags0.vfrDepartureCheckedInWithApproach = true;
                atcAI.HandleRequest(request);
                return (true, new US_VFR_DepartureRadarContactScript(aircraft0, atcAI, isProxy), aircraft0);
            }

            if (atcAI.AreCommsBusy())
                return (false, null, null);

            // Departure-boundary monitor: one advisory per checked-in player
            // departure once it has left the Class B or Class C area.
            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                Aircraft aircraftB = atcAI.VFR_ControlledAircraft[i];
                if (aircraftB == null || !aircraftB.IsPlayer)
                    continue;

                AircraftStateFlags flagsB = aircraftB.AircraftStateFlags;
                if (!flagsB.usVfrDepartureClearanceIssued || !flagsB.vfrDepartureCheckedInWithApproach || flagsB.usVfrDepartureBoundaryCalled || aircraftB.AircraftData.IsOnGround)
                    continue;
                // The null-conditional lets a missing CommDetails skip the aircraft rather than
                // throw.
                if (flagsB.flightServiceCommValue != atcAI.CommDetails?.commValue)
                    continue;

                // The airport is classified again for every aircraft on every evaluation.
                UsAirspaceInfo airspace = UsAirspaceClassification.Classify(atcAI.Airport);
                WorldCoordinate coordB = aircraftB.WorldPosition.worldCoord;

                if (airspace.surfaceClass == UsSurfaceClass.Bravo)
                {
                    // Use the charted Class B volumes with hysteresis; where no
                    // volumes exist, fall back to distance from the airport.
                    bool leftBravo;
                    bool insideBravo;
                    if (AirspaceProximity.TryIsInsideVolumes(UsAirspaceClassification.GetComplexVolumes(airspace.surfaceAreaName, AirspaceClass.B), coordB, aircraftB.AircraftData.Altitude, bravoLeftHysteresisNm, bravoLeftVerticalHysteresisFt, out insideBravo))
                        leftBravo = !insideBravo;
                    else
                        leftBravo = TransformUtilities.WorldCoordDistanceMilesFloat(atcAI.Airport.WorldCoord, coordB) > bravoFallbackExitNm;

                    if (leftBravo)
                    {
                        // The called flag is set before returning, so each departure receives only
                        // one boundary advisory.
                        flagsB.usVfrDepartureBoundaryCalled = true;
                        US_VFR_DepartureBoundaryScript.Mode bMode = flagsB.usVfrDepartureWantsFF
                            ? US_VFR_DepartureBoundaryScript.Mode.BravoContinue
                            : US_VFR_DepartureBoundaryScript.Mode.BravoTerminate;
                        return (true, new US_VFR_DepartureBoundaryScript(aircraftB, atcAI, isProxy, bMode), aircraftB);
                    }
                    continue;
                }

                if (airspace.surfaceClass != UsSurfaceClass.Charlie)
                    continue;

                if (flagsB.usVfrDepartureWantsFF)
                {
                    // Flight Following wanted: resume once outside the charted
                    // Class C volumes, or at once where none exist.
                    bool insideCharlie;
                    bool hasVolumes = AirspaceProximity.TryIsInsideVolumes(UsAirspaceClassification.GetComplexVolumes(airspace.surfaceAreaName, AirspaceClass.C), coordB, aircraftB.AircraftData.Altitude, bravoLeftHysteresisNm, bravoLeftVerticalHysteresisFt, out insideCharlie);
                    // Where no Class C volumes exist, the resume call is made at once.
                    if (!(hasVolumes && insideCharlie))
                    {
                        flagsB.usVfrDepartureBoundaryCalled = true;
                        return (true, new US_VFR_DepartureBoundaryScript(aircraftB, atcAI, isProxy, US_VFR_DepartureBoundaryScript.Mode.CharlieResume), aircraftB);
                    }
                    continue;
                }

                // No Flight Following: terminate radar service once clear of the
                // Class C outer area.
                if (TransformUtilities.WorldCoordDistanceMilesFloat(atcAI.Airport.WorldCoord, coordB) <= charlieOuterAreaNm)
                    continue;

                flagsB.usVfrDepartureBoundaryCalled = true;
                return (true, new US_VFR_DepartureBoundaryScript(aircraftB, atcAI, isProxy, US_VFR_DepartureBoundaryScript.Mode.CharlieTerminate), aircraftB);
            }

            return (false, null, null);
        }

        public override System.Collections.Generic.List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (atcAI.VFRAIRegion != ControllerAI.AIRegion.US)
                return null;
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (!flags.isVfr)
                return null;
            if (!flags.vfrDepartureHandedToApproach)
                return null;
            // The check-in is only offered while airborne and before Approach has taken a
            // check-in.
            if (flags.vfrDepartureCheckedInWithApproach)
                return null;
            if (aircraft.AircraftData.IsOnGround)
                return null;

            // Offer the departure check-in, plus a radio check as an exclusive sub-menu.
            var actions = new System.Collections.Generic.List<PlayerAction>
            {
                new VFR_DepartureCheckInAction(aircraft, commonData)
            };
            RadioCheckAction negative = new RadioCheckAction(aircraft, commonData)
            {
                isExclusiveSubMenu = true
            };
            actions.Add(negative);
            return actions;
        }
    }
}
