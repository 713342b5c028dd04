using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Tower/Request Join Request Listener")]
    public class VFR_RequestJoinRequestListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy = false)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];
                Aircraft aircraft = request.Aircraft;

                // Only the first matching request in the list is handled per evaluation; each
                // branch returns at once, and unmatched request types fall through to the next
                // entry.
                if (request is VFR_TowerJoinCheckInRequest)
                {
                    atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(request);

                    // AU/US arrival: inbound requested join, tower assigns a runway.
                    if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US || atcAI.VFRAIRegion == ControllerAI.AIRegion.AU)
                    {
                        AircraftStateFlags ft = aircraft.AircraftStateFlags;
                        // Cleared on every US/AU check-in so the arrival script starts from an
                        // empty tower value rather than a leftover one.
                        ft.usArrivalTowerCommValue = string.Empty;

                        // Ensure runway is populated on the AI instance before scripting.
                        string arrRwy = atcAI.Airport.GetArrivalRunwayForAircraft(aircraft);
                        if (!string.IsNullOrEmpty(arrRwy)) { ft.assignedRunway = arrRwy; }

                        // Determine best join type.
                        VFRJoinType joinType = VFR_RequestJoinScriptBase.DetermineBestJoinType(aircraft, atcAI.Airport, atcAI);

                        // AU uses a single unified join flow.
                        if (atcAI.VFRAIRegion == ControllerAI.AIRegion.AU)
                        {
                            return (true, new AU_VFR_JoinClearanceWithAlternativesScript(aircraft, atcAI, isProxy, joinType), aircraft);
                        }

                        // US — seed default intention if not already set.
                        if (ft.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.None
                            && !ft.lookingForVFRCircuits)
                        {
                            ft.vfrLandingIntention     = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                            ft.lastVfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                        }
                        return (true, new US_VFR_JoinClearanceWithAlternativesScript(aircraft, atcAI, isProxy, joinType), aircraft);
                    }

                    return (true, new UK_VFR_TowerJoinCheckInScript(aircraft, atcAI, isProxy), aircraft);
                }
                else if (request is VFR_ReturnToFieldRequest)
                {
                    atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(request);
                    AircraftStateFlags rtf = aircraft.AircraftStateFlags;
                    // Earlier VFR state is dropped before the return scripting so departure flags
                    // do not carry into the arrival.
                    rtf.ClearVFRForFrequencyChange();

                    // Check if the target airport is loaded — use standby if not
                    if (atcAI.Airport.airportInstance == null && !atcAI.Airport.isPlayerAirport)
                    {
                        if (!atcAI.Airport.isPlayerAirport)
                        {
                            AirportLoader.Main?.LoadAirport(atcAI.Airport.icaoId, false);
                        }
                        rtf.vfrJoinCallbackPending = true;
                        // Storing this controller's frequency makes it the hold owner, which lets
                        // the callback loop resume the join later.
                        rtf.vfrJoinHoldCommValue = atcAI.CommDetails.commValue;
                        return (true, new VFR_JoinStandbyScript(aircraft, atcAI, isProxy), aircraft);
                    }

                    // Ensure runway is populated
                    string rtfRwy = atcAI.Airport.GetArrivalRunwayForAircraft(aircraft);
                    if (!string.IsNullOrEmpty(rtfRwy)) { rtf.assignedRunway = rtfRwy; }

                    // Returning to the field means a full stop landing
                    rtf.vfrLandingIntention     = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                    rtf.lastVfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;

                    VFRJoinType rtfJoinType = VFR_RequestJoinScriptBase.DetermineBestJoinType(aircraft, atcAI.Airport, atcAI);

                    // Any region other than US or AU, not just UK, gets the UK wording.
                    switch (atcAI.VFRAIRegion)
                    {
                        case ControllerAI.AIRegion.US:
                            return (true, new US_VFR_JoinClearanceWithAlternativesScript(aircraft, atcAI, isProxy, rtfJoinType), aircraft);

                        case ControllerAI.AIRegion.AU:
                            return (true, new AU_VFR_JoinClearanceWithAlternativesScript(aircraft, atcAI, isProxy, rtfJoinType), aircraft);

                        default:
                            return (true, new UK_VFR_JoinClearanceWithAlternativesScript(aircraft, atcAI, isProxy, rtfJoinType), aircraft);
                    }
                }
                else if (request is VFR_RequestJoinRequest)
                {
                    // If departure or circuit state for a different airport is still
                    // lingering, tear it down before scripting so the new tower join
                    // doesn't inherit stale flags.
                    AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;
                    // A departure or circuit state with an empty airport ICAO is treated as not
                    // stale and is kept.
                    bool staleApproach = stateFlags.lookingForVFRDeparture
                                  && !string.IsNullOrEmpty(stateFlags.vfrDepartureAirportIcao)
                                  && atcAI.Airport != null
                                  && stateFlags.vfrDepartureAirportIcao != atcAI.Airport.icaoId;
                    bool staleCircuit = stateFlags.lookingForVFRCircuits
                                  && !string.IsNullOrEmpty(stateFlags.vfrCircuitAirportIcao)
                                  && atcAI.Airport != null
                                  && stateFlags.vfrCircuitAirportIcao != atcAI.Airport.icaoId;
                    if (staleApproach || staleCircuit)
                    {
                        // When both states are stale the log names only the departure, but the
                        // clear below tears down both.
                        EventLogger.Log(
                            $"[VFR - Debug] Join at {atcAI.Airport.icaoId} tearing down stale " +
                            $"{(staleApproach ? "departure" : "circuit")} state from another airport");
                        stateFlags.ClearVFRForFrequencyChange();
                    }

                    // Arrivals at airports with a separate approach freq are
                    // redirected to the approach freq rather than taken on tower.
                    if (IsUsBcPrimaryRedirect(atcAI, aircraft))
                    {
                        atcAI.HandleRequest(request);
                        return (true, new US_VFR_ContactApproachRedirectScript(aircraft, atcAI, isProxy), aircraft);
                    }

                    // If a join callback-pending or holding state is left over and not
                    // owned by this controller, clear it so this new request starts clean.
                    AircraftStateFlags f = aircraft.AircraftStateFlags;
                    // A hold left by another controller is reset here; otherwise the standby
                    // branch below would skip because vfrJoinCallbackPending is already true, and
                    // the callback loop would never pick the aircraft up because the hold owner
                    // does not match.
                    if ((f.vfrJoinCallbackPending || f.vfrJoinHolding || f.usArrivalAwaitingSquawk)
                        && !IsHoldOwner(atcAI, f))
                    {
                        f.ResetJoinHoldState();
                    }

                    // Clear stale guard flags so the new join always starts fresh
                    f.hasReceivedRunwayInfo = false;
                    f.hasReceivedQNH        = false;

                    // VFR join range check — reject if more than 50nm away
                    if (TransformUtilities.WorldCoordDistanceMilesFloat(atcAI.Airport.WorldCoord, aircraft.WorldPosition.worldCoord) > 50f)
                    {
                        atcAI.HandleRequest(request);
                        return (true, new VFR_RequestJoinRejectionScript(aircraft, atcAI, isProxy), aircraft);
                    }

                    // Check if the target airport is loaded — use standby if not
                    if (atcAI.Airport.airportInstance == null && !atcAI.Airport.isPlayerAirport)
                    {
                        AirportLoader.Main?.LoadAirport(atcAI.Airport.icaoId, false);
                        aircraft.AircraftStateFlags.vfrJoinCallbackPending = true;
                        aircraft.AircraftStateFlags.vfrJoinHoldCommValue = atcAI.CommDetails.commValue;
                        atcAI.AnnounceAircraft(aircraft);
                        atcAI.HandleRequest(request);
                        return (true, new VFR_JoinStandbyScript(aircraft, atcAI, isProxy), aircraft);
                    }

                    // Comms busy — the pilot is told to stand by and the controller
                    // calls back later, unless a callback is already pending.
                    if (atcAI.AreCommsBusy() && !aircraft.AircraftStateFlags.vfrJoinCallbackPending)
                    {
                        aircraft.AircraftStateFlags.vfrJoinCallbackPending = true;
                        aircraft.AircraftStateFlags.vfrJoinHoldCommValue = atcAI.CommDetails.commValue;
                        atcAI.AnnounceAircraft(aircraft);
                        atcAI.HandleRequest(request);
                        return (true, new VFR_JoinStandbyScript(aircraft, atcAI, isProxy), aircraft);
                    }

                    // Comms open and no standby needed — proceed with normal join
                    aircraft.AircraftStateFlags.vfrJoinCallbackPending = false;
                    // The script is built before AnnounceAircraft and HandleRequest, so it sees
                    // the aircraft's state as it was before announcement.
                    ScriptGenerator script = BuildJoinScript(aircraft, atcAI, isProxy, false);
                    atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(request);
                    return (true, script, aircraft);
                }
            }

            // No matching request — check for player aircraft that were on
            // standby for join callback and can now be processed if comms are
            // no longer busy.
            if (atcAI.AreCommsBusy())
            {
                return (false, null, null);
            }

            for (int ai = 0; ai < atcAI.VFR_ControlledAircraft.Count; ai++)
            {
                Aircraft candidate = atcAI.VFR_ControlledAircraft[ai];
                // Only player aircraft are resumed; an AI aircraft left with a pending callback
                // stays that way here.
                if (candidate == null || !candidate.IsPlayer) { continue; }

                AircraftStateFlags cf = candidate.AircraftStateFlags;
                // The callback also waits until the airport instance has loaded, which is the
                // other reason for giving standby.
                if (cf.isVfr && cf.vfrJoinCallbackPending
                    && IsHoldOwner(atcAI, cf)
                    && atcAI.Airport != null
                    && atcAI.Airport.airportInstance != null)
                {
                    // Cleared first so the same aircraft is not called back again on the next
                    // evaluation. Only one callback is served per call.
                    cf.vfrJoinCallbackPending = false;
                    return (true, BuildJoinScript(candidate, atcAI, isProxy, true), candidate);
                }
            }

            return (false, null, null);
        }

        /// <summary>
        /// The callback hold belongs to the controller whose frequency was stored when standby was
        /// given. An empty stored value never matches, so a hold with no recorded frequency has no
        /// owner and is cleared by any tower.
        /// </summary>
        private static bool IsHoldOwner(ControllerAI atcAI, AircraftStateFlags flags)
        {
            // Comparison is on the frequency string only, so two controllers sharing the same comm
            // value would both count as owner.
            return !string.IsNullOrEmpty(flags.vfrJoinHoldCommValue)
                && flags.vfrJoinHoldCommValue == atcAI.CommDetails?.commValue;
        }

        private static ScriptGenerator BuildJoinScript(Aircraft aircraft, ControllerAI atcAI, bool isProxy, bool afterStandby)
        {
            // Ensure runway number is populated on the AI instance before constructing
            // the join script.
            string joinRwy = atcAI.Airport.GetArrivalRunwayForAircraft(aircraft);
            if (!string.IsNullOrEmpty(joinRwy))
            {
                aircraft.AircraftStateFlags.assignedRunway = joinRwy;
            }

            switch (atcAI.VFRAIRegion)
            {
                case ControllerAI.AIRegion.US:
                    return new US_VFR_RequestJoinScript(aircraft, atcAI, isProxy, afterStandby);
                case ControllerAI.AIRegion.UK:
                    // afterStandby is passed twice to fill two separate UK script flags with the
                    // same value.
                    return new UK_VFR_RequestJoinScript(aircraft, atcAI, isProxy, afterStandby, afterStandby);
                case ControllerAI.AIRegion.AU:
                    return new AU_VFR_RequestJoinScript(aircraft, atcAI, isProxy, afterStandby);
                default:
                    EventLogger.Log("[VFR - Debug] VFR_RequestJoinRequestListener: Error.. unknown AI Region supplied");
                    // A null script with true from OnEvaluate means the request is consumed but
                    // nothing is said.
                    return null;
            }
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // No join requests while on the ground
            if (aircraft.AircraftData.IsOnGround)
            {
                return null;
            }

            // Awaiting the tower check-in: offer that action first.
            if (VFR_TowerJoinCheckInAction.IsAwaitingTowerCheckIn(aircraft, atcAI))
            {
                if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US || atcAI.VFRAIRegion == ControllerAI.AIRegion.AU)
                {
                    return new List<PlayerAction> { new US_VFR_ArrivalTowerCheckInAction(aircraft, commonData) };
                }
                return new List<PlayerAction> { new VFR_TowerJoinCheckInAction(aircraft, commonData) };
            }

            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            // Aircraft departing this airport under VFR clearance may return to the field.
            if (flags.hasVFRClearance && flags.lookingForVFRDeparture && !flags.lookingForVFRCircuits)
            {
                string currentAp = atcAI.Airport?.icaoId;
                // A departure clearance not bound to an airport counts as this airport's, so
                // return to field is offered.
                if (!string.IsNullOrEmpty(currentAp) &&
                    (string.IsNullOrEmpty(flags.vfrDepartureAirportIcao) || flags.vfrDepartureAirportIcao == currentAp))
                {
                    return new List<PlayerAction> { new VFR_ReturnToFieldAction(aircraft, commonData) };
                }
            }

            // Basic/Traffic/Flight Following services may re-request the join
            // even when the aircraft has already been announced.
            AircraftStateFlags.FlightServiceType svcType = aircraft.AircraftStateFlags.flightServiceType;
            bool isAirportAdvisory = svcType == AircraftStateFlags.FlightServiceType.Basic
                                  || svcType == AircraftStateFlags.FlightServiceType.Traffic
                                  || svcType == AircraftStateFlags.FlightServiceType.FlightFollowing;

            // If this controller has already announced the aircraft,
            // do not re-offer JoinAirfield on this same controller.
            if (atcAI.ReturnAircraftAnnounced(aircraft) && !isAirportAdvisory)
            {
                return null;
            }

            // Airport-specific VFR action visibility.
            AircraftStateFlags checkFlags = aircraft.AircraftStateFlags;
            if (checkFlags.hasVFRClearance)
            {
                string currentAp = atcAI.Airport?.icaoId;
                bool departureMatches = !string.IsNullOrEmpty(currentAp)
                    && !string.IsNullOrEmpty(checkFlags.vfrDepartureAirportIcao)
                    && checkFlags.vfrDepartureAirportIcao == currentAp;
                bool circuitMatches = !string.IsNullOrEmpty(currentAp)
                    && !string.IsNullOrEmpty(checkFlags.vfrCircuitAirportIcao)
                    && checkFlags.vfrCircuitAirportIcao == currentAp;
                // Only a clearance bound to another airport leaves the join action
                // visible; a clearance for this airport, or one not bound to any
                // airport, hides it.
                bool departureUnbound = string.IsNullOrEmpty(checkFlags.vfrCircuitAirportIcao)
                                     && string.IsNullOrEmpty(checkFlags.vfrDepartureAirportIcao);
                // With no current airport ICAO the join is always hidden for a VFR-cleared
                // aircraft.
                if (string.IsNullOrEmpty(currentAp) || circuitMatches || departureMatches || departureUnbound)
                {
                    return null;
                }
            }

            // Zone transit clearance and join are exclusive, so the join menu stays hidden.
            if (aircraft.AircraftStateFlags.isTransitingZone || aircraft.AircraftStateFlags.hasZoneTransitClearance)
            {
                return null;
            }

            if (checkFlags.lookingForVFRCircuits)
            {
                string currentAp = atcAI.Airport?.icaoId;
                // Circuits not bound to an airport hide the join too, the same as circuits at this
                // airport.
                if (string.IsNullOrEmpty(currentAp) || string.IsNullOrEmpty(checkFlags.vfrCircuitAirportIcao) || checkFlags.vfrCircuitAirportIcao == currentAp)
                {
                    // Already circuit-bound to this airport; no join menu needed.
                    return null;
                }
            }

            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US)
            {
                // US uses intention-based flow: inbound report -> intention selection
                if (aircraft.AircraftStateFlags.showJoinIntentionSubMenu)
                {
                    return new List<PlayerAction>
                    {
                        new US_VFR_RequestJoinIntentionAction(aircraft, commonData, US_VFR_RequestJoinIntentionAction.JoinIntention.Landing, "Inbound: Landing", 1),
                        new US_VFR_RequestJoinIntentionAction(aircraft, commonData, US_VFR_RequestJoinIntentionAction.JoinIntention.PatternWork, "Inbound: Pattern Work", 2),
                        new VFR_CancelSubMenuAction(aircraft, commonData)
                    };
                }
                return new List<PlayerAction> { new US_VFR_ReportInboundAction(aircraft, commonData) };
            }

            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.UK)
            {
                // Airports with a separate approach frequency don't offer the join here.
                if (HasSeparateApproachFreq(atcAI))
                {
                    return null;
                }

                // A missing or empty VRP list falls back to the plain join, so UK fields with no
                // VRPs still get a menu entry.
                List<AirportVRP> sortedVrps = SortVrpsByDistanceFromPlayer(aircraft, atcAI.Airport);
                if (sortedVrps.Count == 0)
                {
                    return new List<PlayerAction> { new VFR_RequestJoinAction(aircraft, commonData) };
                }
                // Show VRP submenu: nearest/routing VRP first, then expander/cancel.
                if (aircraft.AircraftStateFlags.showRequestJoinSubMenu)
                {
                    // The routing VRP is shown first at priority 1 and skipped in the loop below
                    // so it is never listed twice. For example, with VRPs A (2nm), B (5nm), C
                    // (9nm) and routing VRP C, the order is C=1, A=2, B=3.
                    AirportVRP targetVrp = UK_VFR_JoinClearanceScript.GetJoinRoutingVrp(aircraft, atcAI.Airport);
                    List<PlayerAction> vrpActions = new List<PlayerAction>();
                    int priority = 1;
                    if (targetVrp != null)
                    {
                        vrpActions.Add(new VFR_RequestJoinVrpAction(aircraft, commonData, targetVrp.DisplayName, priority++));
                    }
                    foreach (AirportVRP vrp in sortedVrps)
                    {
                        if (targetVrp != null && vrp == targetVrp)
                        {
                            continue;
                        }
                        vrpActions.Add(new VFR_RequestJoinVrpAction(aircraft, commonData, vrp.DisplayName, priority++));
                    }
                    vrpActions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                    return vrpActions;
                }
                return new List<PlayerAction> { new VFR_RequestJoinExpanderAction(aircraft, commonData) };
            }

            // AU and any other regions: direct join, no VRP selection needed.
            return new List<PlayerAction> { new VFR_RequestJoinAction(aircraft, commonData) };
        }

        // True when the current airport has a dedicated approach frequency that
        // is different from the frequency this controller is on.
        private static bool HasSeparateApproachFreq(ControllerAI atcAI)
        {
            if (atcAI?.Airport == null || atcAI.CommonData == null) { return false; }
            // Approach is tried first and ApproachDeparture is used only when it is empty. If
            // neither is set, no redirect happens.
            string approachFreq = atcAI.Airport.ReturnFrequencyByType(Frequency.Approach, atcAI.CommonData);
            if (string.IsNullOrEmpty(approachFreq))
            {
                approachFreq = atcAI.Airport.ReturnFrequencyByType(Frequency.ApproachDeparture, atcAI.CommonData);
            }
            if (string.IsNullOrEmpty(approachFreq)) { return false; }
            // If the controller itself sits on the approach frequency, there is nothing separate
            // to send the aircraft to.
            return approachFreq != atcAI.CommDetails?.commValue;
        }

        // True when the aircraft should be sent to a separate approach frequency
        // instead of being taken on tower freq: US Class B/C airports and AU
        // Class C airports that have a separate approach frequency.
        private static bool IsUsBcPrimaryRedirect(ControllerAI atcAI, Aircraft aircraft)
        {
            if (atcAI.Airport == null) { return false; }
            // Aircraft with a VFR zone clearance contact the tower directly.
            if (aircraft.AircraftStateFlags.hasVfrZoneClearance) { return false; }

            // US: Class B/C with a separate approach freq.
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US)
            {
                UsAirspaceInfo info = UsAirspaceClassification.Classify(atcAI.Airport);
                bool isBravoOrCharlie = info.surfaceClass == UsSurfaceClass.Bravo
                                     || info.surfaceClass == UsSurfaceClass.Charlie;
                if (!isBravoOrCharlie) { return false; }
                return HasSeparateApproachFreq(atcAI);
            }

            // AU: Class C with a separate approach freq.
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.AU)
            {
                var auInfo = AuAirspaceClassification.Classify(atcAI.Airport);
                if (auInfo.surfaceClass != AuSurfaceClass.Charlie) { return false; }
                return HasSeparateApproachFreq(atcAI);
            }

            return false;
        }

        private static List<AirportVRP> SortVrpsByDistanceFromPlayer(Aircraft aircraft, Airport airport)
        {
            if (airport == null || airport.VRPs == null || airport.VRPs.Count == 0)
            {
                return new List<AirportVRP>();
            }

            WorldCoordinate aircraftCoord = aircraft.WorldPosition.worldCoord;
            var sorted = new List<AirportVRP>(airport.VRPs.Count);
            foreach (AirportVRP vrp in airport.VRPs)
            {
                // Entries without position data are dropped so the sort comparer can read
                // VRP.Position without a null check.
                if (vrp != null && vrp.VRP != null)
                {
                    sorted.Add(vrp);
                }
            }

            // Distances are worked out again on every comparison, not cached. Ties leave the order
            // unspecified, because List.Sort is unstable.
            sorted.Sort((a, b) =>
            {
                float distA = TransformUtilities.WorldCoordDistanceMilesFloat(aircraftCoord, a.VRP.Position);
                float distB = TransformUtilities.WorldCoordDistanceMilesFloat(aircraftCoord, b.VRP.Position);
                return distA.CompareTo(distB);
            });

            return sorted;
        }
    }
}
