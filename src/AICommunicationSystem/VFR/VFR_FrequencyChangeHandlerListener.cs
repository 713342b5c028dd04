/*
 * Decides, on each evaluation, whether a tower or approach controller should release, hand off or
 * answer VFR traffic changing frequency, and builds the frequency-change menu a pilot sees.
 * OnEvaluate checks in a fixed order: US Class D auto-release, US flight-following handoff to
 * approach, UK/Australia zone-boundary handoff, then pending pilot requests. It returns at the
 * first player handoff or request it acts on; only the Class D loop can release several non-player
 * aircraft in one pass. ReturnRequestActions reads the same aircraft state flags that the request
 * handling writes (for example leaveZoneAwaitingRouting and usAirborneDepartureCoordinated), so a
 * request handled here changes which menu rows are offered next.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Tower/Frequency Change Handler Listener")]
    public class VFR_FrequencyChangeHandlerListener : AITaskBase
    {
        // US Class D reselect / auto-handoff beyond surface area (5 statute miles).
        private const float US_CLASS_D_AUTO_HANDOFF_MILES = 5f;
        // Max distance to the next station listed in the frequency-change menu (nm).
        private const float nextAirportMaxDistanceNm = 25f;
        // UK ATZ baseline radius (nm) from aerodrome reference point.
        private const float atzRadiusShortRunwayNm = 2f;
        // UK ATZ size when the longest runway exceeds 6,070 ft (nm).
        private const float atzRadiusLongRunwayNm = 2.5f;
        /// <summary>
        /// A runway must be strictly longer than this to select the 2.5 nm radius, so a longest
        /// runway of exactly 6,070 ft still gives 2 nm.
        /// </summary>
        private const float atzLongRunwayThresholdFeet = 6070f;
        // UK ATZ ceiling: 2,000 ft AGL at the visit airfield.
        private const float atzCeilingAglFeet = 2000f;
        /// <summary>
        /// Converts the mile distance from TransformUtilities to nautical miles, e.g. 3 miles ×
        /// 0.868976 ≈ 2.61 nm.
        /// </summary>
        private const float milesToNauticalMiles = 0.868976f;

        /// <summary>
        /// Returns (handled, script to play, aircraft concerned), or (false, null, null) when
        /// nothing applies; the approach handoff blocks run only when isProxy is false.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // US Class D: automatically hand off departing traffic that has
            // left the surface area so they stop calling you.
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US && atcAI.Airport != null)
            {
                // The airport position is the reference point for the 5 mile fallback distance.
                WorldCoordinate towerCoord = atcAI.Airport.WorldCoord;
                for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
                {
                    Aircraft aircraft = atcAI.VFR_ControlledAircraft[i];
                    if (aircraft == null) continue;
                    AircraftStateFlags flags = aircraft.AircraftStateFlags;
                    // Only airborne departures qualify; aircraft flying circuits or still on the
                    // ground are skipped.
                    if (!flags.lookingForVFRDeparture || flags.lookingForVFRCircuits || aircraft.AircraftData.IsOnGround) continue;
                    // An airborne departure coordinated through a request counts the same as one
                    // with a takeoff clearance.
                    if (!(flags.hasTakeoffClearance || flags.usAirborneDepartureCoordinated)) continue;
                    // Aircraft that already have a flight service type are left to that service
                    // rather than auto-released.
                    if (flags.flightServiceType != AircraftStateFlags.FlightServiceType.None) continue;
                    // Pending FF request awaiting controller approval.
                    if (flags.vfrGroundFlightFollowingRequested && !isProxy && (atcAI.Airport.hasApproachFrequency || !string.IsNullOrEmpty(flags.vfrGroundFfResolvedCommValue))) continue;

                    // The same position feeds both the volume test and the distance fallback.
                    WorldCoordinate acBubbleWorld = aircraft.WorldPosition.worldCoord;

                    // US Class D handoff rule: an aircraft is released once it has left
                    // the Class D volume (with a 1 mile lateral shelf). Without volume
                    // data, it is released beyond 5 statute miles from the tower.
                    float dist = TransformUtilities.WorldCoordDistanceMilesFloat(towerCoord, acBubbleWorld);
                    bool outsideClassDSurface;
                    // The classification is computed per aircraft inside the loop.
                    UsAirspaceInfo usClassDInfo = UsAirspaceClassification.Classify(atcAI.Airport);
                    // The volume test decides only when the airport is Delta and
                    // TryIsInsideVolumes succeeds; a non-Delta airport or a failed test falls back
                    // to the 5 mile radius.
                    if (usClassDInfo.surfaceClass == UsSurfaceClass.Delta &&
                        AirspaceProximity.TryIsInsideVolumes(
                            UsAirspaceClassification.GetComplexVolumes(usClassDInfo.surfaceAreaName, AirspaceClass.D),
                            acBubbleWorld,
                            aircraft.AircraftData.Altitude,
                            1f,
                            300,
                            out bool insideClassD))
                    {
                        outsideClassDSurface = !insideClassD;
                    }
                    else
                    {
                        // The comparison is inclusive: an aircraft at 4.9 miles is kept and one at
                        // 5.0 miles is released.
                        outsideClassDSurface = dist >= US_CLASS_D_AUTO_HANDOFF_MILES;
                    }
                    bool outsideTowerRange = outsideClassDSurface;
                    if (!outsideTowerRange) continue;

                    // A player still tuned to this controller gets a courtesy script and the
                    // method returns without clearing flags or handing the aircraft off on this
                    // path.
                    if (aircraft.IsPlayer && aircraft.TunedControllerAI == atcAI)
                    {
                        return (true, new US_VFR_LeaveDeltaCourtesyScript(aircraft, atcAI, isProxy), aircraft);
                    }

                    // Release order for other traffic: clear VFR state, drop the aircraft from the
                    // circuit manager if one exists, hand off, then refresh its actions; the loop
                    // continues, so several aircraft can be released in one evaluation.
                    flags.ClearVFRForFrequencyChange();
                    if (atcAI.Airport?.airportInstance?.CircuitManager != null)
                    {
                        atcAI.Airport.airportInstance.CircuitManager.UnregisterCircuitAircraft(aircraft);
                    }
                    atcAI.HandoffAircraft(aircraft);
                    atcAI.TryRefreshActions(aircraft);
                }
            }

            // US: hand off departures that requested flight following to approach
            // once they are at least half a mile from the airport.
            if (!isProxy && atcAI.VFRAIRegion == ControllerAI.AIRegion.US && atcAI.Airport != null)
            {
                for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
                {
                    Aircraft aircraft = atcAI.VFR_ControlledAircraft[i];
                    if (aircraft == null || !aircraft.IsPlayer) continue;
                    AircraftStateFlags flags = aircraft.AircraftStateFlags;
                    if (!flags.vfrGroundFlightFollowingRequested) continue;
                    // A handoff needs a destination: either the airport's approach frequency or a
                    // comm value already resolved for the flight-following request.
                    if (!atcAI.Airport.hasApproachFrequency && string.IsNullOrEmpty(flags.vfrGroundFfResolvedCommValue)) continue;
                    if (!flags.lookingForVFRDeparture || flags.lookingForVFRCircuits || aircraft.AircraftData.IsOnGround) continue;
                    if (!(flags.hasTakeoffClearance || flags.usAirborneDepartureCoordinated)) continue;
                    // vfrDepartureHandedToApproach is set just below before returning, which stops
                    // a repeat handoff and makes ReturnRequestActions return null for this
                    // aircraft.
                    if (flags.vfrDepartureHandedToApproach) continue;
                    // Ready once the aircraft is at least 0.5 miles from the airport.
                    if (!ReadyForApproachHandoff(aircraft, atcAI)) continue;

                    flags.vfrDepartureHandedToApproach = true;
                    atcAI.HandoffAircraft(aircraft);
                    return (true, new VFR_DepartureApproachHandoffScript(aircraft, atcAI, isProxy), aircraft);
                }
            }

            // UK / Australia: hand off departures to approach once above 2,000 ft
            // above the airfield or, below that, once clear of the ATZ radius.
            if (!isProxy && (atcAI.VFRAIRegion == ControllerAI.AIRegion.UK || atcAI.VFRAIRegion == ControllerAI.AIRegion.AU))
            {
                if (atcAI.Airport != null && atcAI.Airport.hasApproachFrequency)
                {
                    for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
                    {
                        Aircraft aircraft = atcAI.VFR_ControlledAircraft[i];
                        if (aircraft == null || !aircraft.IsPlayer) continue;
                        AircraftStateFlags flags = aircraft.AircraftStateFlags;
                        if (!flags.lookingForVFRDeparture || flags.lookingForVFRCircuits) continue;
                        if (aircraft.AircraftData.IsOnGround) continue;
                        if (!flags.hasTakeoffClearance) continue;
                        if (flags.vfrDepartureHandedToApproach) continue;
                        // Ready when above the ATZ ceiling or beyond the ATZ radius, as computed
                        // by ReadyForZoneBoundaryHandoff.
                        if (!ReadyForZoneBoundaryHandoff(aircraft, atcAI)) continue;

                        flags.vfrDepartureHandedToApproach = true;
                        atcAI.HandoffAircraft(aircraft);
                        return (true, new VFR_DepartureApproachHandoffScript(aircraft, atcAI, isProxy), aircraft);
                    }
                }
            }

            // Process pending requests
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];
                var aircraft = request.Aircraft;

                // US airborne request for closed traffic
                if (request is US_VFR_AirborneClosedTrafficRequest)
                {
                    // This request is ONLY available for US airspace so we don't need special checks for that.
                    AircraftStateFlags flags = aircraft.AircraftStateFlags;
                    // The runway is read before the flags change because both the circuit
                    // registration and the script need it.
                    string departureRunway = flags.assignedRunway;
                    // Flight-following and departure coordination are cleared so that neither US
                    // handoff loop picks up this aircraft, as both require lookingForVFRDeparture.
                    flags.vfrGroundFlightFollowingRequested = false;
                    flags.usVfrDepartureWantsFF = false;
                    flags.vfrTaxiWantsFF = false;
                    flags.vfrGroundFfResolvedCommValue = string.Empty;
                    flags.vfrGroundFfResolvedName = string.Empty;
                    flags.usAirborneDepartureCoordinated = false;
                    flags.SetLookingForVFRDeparture(false);
                    // With no airport, a null ICAO id is passed.
                    flags.SetVFRCircuitActive(departureRunway, atcAI.Airport?.icaoId);

                    if (atcAI.Airport?.airportInstance?.CircuitManager != null)
                    {
                        atcAI.Airport.airportInstance.CircuitManager.RegisterCircuitAircraft(aircraft, departureRunway);
                    }

                    // The request is marked handled only after the aircraft's state has been
                    // switched to circuits.
                    atcAI.HandleRequest(request);

                    ScriptGenerator generator = new US_VFR_AirborneClosedTrafficScript(aircraft, atcAI, isProxy, departureRunway);

                    return (true, generator, aircraft);
                }
                if (request is US_VFR_AirborneDepartureRequest airborneRequest)
                {
                    AircraftStateFlags flags = aircraft.AircraftStateFlags;
                    // The pilot's flight-following wish is honoured only if approach service
                    // exists, either at the airport or via the en-route lookup; the lookup's out
                    // values are discarded.
                    bool useFlightFollowing = airborneRequest.WantsFF
                        && atcAI.Airport != null
                        && (atcAI.Airport.hasApproachFrequency
                            || VFR_ServiceCoverageMonitorListener.TryGetUsEnRouteApproachHandoff(
                                aircraft, atcAI, out _, out _, out _));
                    if (useFlightFollowing)
                    {
                        // Drop circuit & landing state but keep the airborne departure
                        // coordinated so it can be transferred to approach for FF.
                        flags.ResetCircuitHoldState();
                        flags.hasLandingClearance = false;
                        flags.isLandingPhase = false;
                        flags.hasReportedFinal = false;
                        flags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.None;
                        flags.isVfrGoAround = false;
                        flags.lookingForVFRCircuits = false;
                        flags.SetLookingForVFRDeparture(true);
                        // This flag stands in for a takeoff clearance in the US handoff loops, and
                        // it makes the US menu in ReturnRequestActions return null for this
                        // aircraft.
                        flags.usAirborneDepartureCoordinated = true;
                        if (atcAI.Airport?.airportInstance?.CircuitManager != null)
                        {
                            atcAI.Airport.airportInstance.CircuitManager
                                .UnregisterCircuitAircraft(aircraft);
                        }
                        atcAI.HandleRequest(request);
                        ScriptGenerator ffGenerator =
                            new US_VFR_AirborneDepartureScript(
                                aircraft, atcAI, isProxy, airborneRequest.Direction, true);
                        return (true, ffGenerator, aircraft);
                    }
                    // No flight following wanted or available: release the aircraft.
                    flags.ClearVFRForFrequencyChange();
                    if (atcAI.Airport?.airportInstance?.CircuitManager != null)
                    {
                        atcAI.Airport.airportInstance.CircuitManager
                            .UnregisterCircuitAircraft(aircraft);
                    }
                    atcAI.HandoffAircraft(aircraft);
                    atcAI.HandleRequest(request);
                    ScriptGenerator noFfGenerator =
                        new US_VFR_AirborneDepartureScript(
                            aircraft, atcAI, isProxy, airborneRequest.Direction, false);
                    return (true, noFfGenerator, aircraft);
                }
                // UK leave-frequency context: take routing preferences before
                // releasing the aircraft.
                if (request is VFR_FrequencyChangeRequest && IsUkRadarLeaveContext(atcAI, aircraft))
                {
                    // Setting this flag switches ReturnRequestActions to the routing menu for this
                    // aircraft.
                    aircraft.AircraftStateFlags.leaveZoneAwaitingRouting = true;
                    atcAI.HandleRequest(request);
                    ScriptGenerator leaveQuery = new UK_VFR_LeaveZoneRoutingQueryScript(
                        aircraft, atcAI, isProxy, isCancel: false);
                    return (true, leaveQuery, aircraft);
                }
                // UK radar leave-zone routing choice (VRP / compass point).
                if (request is UK_VFR_LeaveZoneRoutingRequest leaveRoutingRequest)
                {
                    // The request is marked handled before branching, so both cancel and clearance
                    // consume it.
                    atcAI.HandleRequest(request);
                    if (leaveRoutingRequest.IsCancel)
                    {
                        // Clearing the flag on cancel returns the aircraft to the normal menus.
                        aircraft.AircraftStateFlags.leaveZoneAwaitingRouting = false;
                        ScriptGenerator cancelQuery = new UK_VFR_LeaveZoneRoutingQueryScript(
                            aircraft, atcAI, isProxy, isCancel: true);
                        return (true, cancelQuery, aircraft);
                    }
                    ScriptGenerator leaveClearance = new UK_VFR_LeaveZoneClearanceScript(
                        aircraft, atcAI, isProxy,
                        leaveRoutingRequest.RoutingClause,
                        leaveRoutingRequest.RoutingClauseSpoken,
                        leaveRoutingRequest.RoutingDisplay);
                    return (true, leaveClearance, aircraft);

                }

                // Generic release: one script per region; for an unknown region the error is
                // logged and the generator stays null, but the aircraft is still released and
                // (true, null, aircraft) is returned.
                if (request is VFR_FrequencyChangeRequest)
                {
                    ScriptGenerator generator = null;
                    switch (atcAI.VFRAIRegion)
                    {
                        case ControllerAI.AIRegion.US: generator = new US_VFR_RequestFrequencyChangeScript(aircraft, atcAI, isProxy, false); break;
                        case ControllerAI.AIRegion.UK: generator = new UK_VFR_RequestFrequencyChangeScript(aircraft, atcAI, isProxy, false); break;
                        case ControllerAI.AIRegion.AU: generator = new AU_VFR_RequestFrequencyChangeScript(aircraft, atcAI, isProxy, false); break;
                        default:
                            EventLogger.Log("[VFR - Debug] VFR_FrequencyChangeHandlerListener: Error.. unknown AI Region supplied", true);
                            break;
                    }

                    // Release the aircraft from this controller.
                    aircraft.AircraftStateFlags.ClearVFRForFrequencyChange();
                    if (atcAI.Airport?.airportInstance?.CircuitManager != null)
                    {
                        atcAI.Airport.airportInstance.CircuitManager.UnregisterCircuitAircraft(aircraft);
                    }
                    atcAI.HandoffAircraft(aircraft);
                    atcAI.HandleRequest(request);
                    return (true, generator, aircraft);
                }
            }
            // No handoff or request applied on this evaluation.
            return (false, null, null);
        }

        /// <summary>
        /// Returns the menu rows this task offers the pilot; null means no rows from this task.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // The UK routing menu is checked before the ground, clearance and airport checks
            // below, so it depends only on these four conditions.
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.UK
                && aircraft.AircraftStateFlags.leaveZoneAwaitingRouting
                && IsUkRadarLeaveContext(atcAI, aircraft)
                && !aircraft.AircraftData.IsOnGround)
            {
                AircraftStateFlags routingFlags = aircraft.AircraftStateFlags;
                var routingActions = new List<PlayerAction>();
                var vrpPoints = new List<AirportVRP>();
                // Only VRP entries with a non-null VRP are kept; with no VRP list the VRP menus
                // stay empty.
                if (atcAI.Airport?.VRPs != null)
                {
                    foreach (AirportVRP vrp in atcAI.Airport.VRPs)
                    {
                        if (vrp == null || vrp.VRP == null)
                            continue;
                        vrpPoints.Add(vrp);
                    }

                    WorldCoordinate aircraftCoord = aircraft.WorldPosition.worldCoord;
                    // Sorted nearest-first by distance from the aircraft, then trimmed to the
                    // nearest four; e.g. six VRPs leave RemoveRange(4, 2).
                    vrpPoints.Sort(
                        (a, b) => TransformUtilities.WorldCoordDistanceMilesFloat(aircraftCoord, a.VRP.Position)
                            .CompareTo(TransformUtilities.WorldCoordDistanceMilesFloat(aircraftCoord, b.VRP.Position)));
                    if (vrpPoints.Count > 4)
                    {
                        vrpPoints.RemoveRange(4, vrpPoints.Count - 4);
                    }
                }

                string[] compassLabels = { "Northeast", "Southeast", "Southwest", "Northwest", "North", "East", "South", "West" };
                // If both submenu flags are set, the VRP menu wins and the compass menu is not
                // shown.
                bool showVrpMenu = routingFlags.showLeaveZoneVrpMenu;
                bool showCompassMenu = !showVrpMenu && routingFlags.showLeaveZoneCompassMenu;
                int actionSortOrder = 1;

                if (showVrpMenu)
                {
                    foreach (AirportVRP vrp in vrpPoints)
                    {
                        routingActions.Add(new UK_VFR_LeaveZoneRoutingAction(
                            aircraft, commonData, UK_VFR_LeaveZoneRoutingAction.Kind.Vrp,
                            vrp.DisplayName, actionSortOrder++));
                    }
                    routingActions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                }
                else if (showCompassMenu)
                {
                    foreach (string label in compassLabels)
                    {
                        routingActions.Add(new UK_VFR_LeaveZoneRoutingAction(
                            aircraft, commonData, UK_VFR_LeaveZoneRoutingAction.Kind.Compass,
                            label, actionSortOrder++));
                    }
                    routingActions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                }
                else
                {
                    // The VRP expander appears only when at least one VRP is available.
                    if (vrpPoints.Count > 0)
                    {
                        routingActions.Add(new UK_VFR_LeaveZoneRoutingAction(
                            aircraft, commonData, UK_VFR_LeaveZoneRoutingAction.Kind.VrpExpander, null, actionSortOrder++));
                    }
                    routingActions.Add(new UK_VFR_LeaveZoneRoutingAction(
                        aircraft, commonData, UK_VFR_LeaveZoneRoutingAction.Kind.CompassExpander, null, actionSortOrder++));
                    routingActions.Add(new UK_VFR_LeaveZoneRoutingAction(
                        aircraft, commonData, UK_VFR_LeaveZoneRoutingAction.Kind.Cancel, null, actionSortOrder++));
                }

                // Rows for submenus that are not open are still added, hidden, with sort orders
                // continuing after the visible ones; e.g. top level with three VRPs gives visible
                // rows 1–3, hidden VRPs 4–6 and hidden compass points 7–14.
                if (!showVrpMenu)
                {
                    foreach (AirportVRP vrp in vrpPoints)
                    {
                        routingActions.Add(new UK_VFR_LeaveZoneRoutingAction(
                            aircraft, commonData, UK_VFR_LeaveZoneRoutingAction.Kind.Vrp,
                            vrp.DisplayName, actionSortOrder++,
                            visible: false));
                    }
                }
                if (!showCompassMenu)
                {
                    foreach (string label in compassLabels)
                    {
                        routingActions.Add(new UK_VFR_LeaveZoneRoutingAction(
                            aircraft, commonData, UK_VFR_LeaveZoneRoutingAction.Kind.Compass,
                            label, actionSortOrder++,
                            visible: false));
                    }
                }
                return routingActions;
            }

            // From here each failed condition returns null, so this task offers nothing to that
            // aircraft.
            if (VFR_TowerJoinCheckInAction.IsAwaitingTowerCheckIn(aircraft, atcAI))
            {
                return null;
            }

            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft))
            {
                return null;
            }

            if (aircraft.AircraftData.IsOnGround)
            {
                return null;
            }

            if (!aircraft.AircraftStateFlags.hasVFRClearance)
            {
                return null;
            }

            // Already handed off to approach — this controller no longer has the aircraft.
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (flags.vfrDepartureHandedToApproach)
            {
                return null;
            }
            // A full-stop lander that already has VRP join routing or a zone clearance gets no
            // leave option.
            if (flags.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.FullStopLanding)
            {
                if (flags.hasVrpJoinRouting || flags.hasVfrZoneClearance)
                {
                    return null;
                }
            }

            // UK / Australia with an approach frequency: the primary leave path is the
            // automatic approach handoff once clear of the ATZ. Suppress the leave
            // frequency menu item on tower so a pilot can't manually release a departure.
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.UK || atcAI.VFRAIRegion == ControllerAI.AIRegion.AU)
            {
                if (atcAI.Airport != null && atcAI.Airport.hasApproachFrequency)
                {
                    // The suppression applies only while tuned to the Tower frequency and
                    // departing; other frequencies still get the menu.
                    if (atcAI.CommDetails?.frequency == Frequency.Tower
                        && flags.lookingForVFRDeparture
                        && !flags.lookingForVFRCircuits)
                    {
                        return null;
                    }
                }
            }

            // UK: if the pilot opened the change freq submenu, use next ATC list
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.UK && aircraft.AircraftStateFlags.showChangingFrequencySubMenu)
            {
                // Lists stations within 25 nm; each tuple becomes a numbered row starting at 1,
                // followed by a row with no station and a cancel row.
                var nextAirports = VFR_NextStationDirectory.CollectNextStations(
                    atcAI, commonData, nextAirportMaxDistanceNm);
                var leaveRequests = new List<PlayerAction>();
                int idx = 1;
                foreach (var na in nextAirports)
                {
                    leaveRequests.Add(new VFR_DepartureFreqChangeStationAction(aircraft, commonData, atcAI, na.Item1, na.Item2, na.Item3, idx++));
                }
                leaveRequests.Add(new VFR_DepartureFreqChangeStationAction(aircraft, commonData, atcAI, null, null, null, idx++));
                leaveRequests.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                return leaveRequests;
            }

            // US: when the pilot opened the airborne departure submenu, show the
            // direction list. Otherwise offer the expanders and keep the direction
            // rows hidden. Airborne aircraft already coordinated for departure
            // get no actions from this controller.
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US)
            {
                if (flags.usAirborneDepartureCoordinated)
                {
                    return null;
                }

                // Uses the same availability test as the airborne departure request handling, so
                // flight-following rows appear only when that handling can honour them.
                bool hasApproachFf = atcAI.Airport != null
                    && (atcAI.Airport.hasApproachFrequency
                        || VFR_ServiceCoverageMonitorListener.TryGetUsEnRouteApproachHandoff(
                            aircraft, atcAI, out _, out _, out _));

                // (direction label, actionSortOrder). Diagonals listed first.
                var directions = new[]
                {
                    ("northeast", 2), ("southeast", 4), ("southwest", 6), ("northwest", 8),
                    ("north", 1), ("east", 3), ("south", 5), ("west", 7)
                };

                // Circuit traffic cleared to land or in the landing phase loses any open departure
                // submenu: both flags are reset as a side effect of building the menu, and null is
                // returned.
                if (flags.lookingForVFRCircuits)
                {
                    if (flags.hasLandingClearance || flags.isLandingPhase)
                    {
                        flags.showUsAirborneDepartureMenu = false;
                        flags.usAirborneDepartureWantsFF = false;
                        return null;
                    }
                }

                // With the submenu open: eight direction rows at sort 1–8, a row with no direction
                // at 9, then cancel; flight following is used only if wanted and available.
                if (flags.showUsAirborneDepartureMenu)
                {
                    bool useFf = flags.usAirborneDepartureWantsFF && hasApproachFf;
                    var requests = new List<PlayerAction>();
                    foreach ((string dir, int sort) in directions)
                    {
                        requests.Add(new US_VFR_AirborneDepartureAction(
                            aircraft, commonData, US_VFR_AirborneDepartureAction.Kind.Direction, dir, useFf, sort));
                    }
                    requests.Add(new US_VFR_AirborneDepartureAction(
                        aircraft, commonData, US_VFR_AirborneDepartureAction.Kind.Direction, null, useFf, 9));
                    requests.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                    return requests;
                }

                bool lookingForCircuits = flags.lookingForVFRCircuits;
                // Departure counts only when the aircraft is not also flying circuits, so the two
                // cases below never both apply.
                bool lookingForDeparture = flags.lookingForVFRDeparture && !flags.lookingForVFRCircuits;

                // Aircraft neither in circuits nor departing get only the plain frequency-change
                // row.
                if (!lookingForCircuits && !lookingForDeparture)
                {
                    return new List<PlayerAction>
                    {
                        new VFR_FrequencyChangeRequestAction(aircraft, commonData, atcAI)
                    };
                }

                var actions = new List<PlayerAction>();
                // Circuit traffic gets the plain expander at 9 and, when available, the
                // flight-following expander at 10.
                if (lookingForCircuits)
                {
                    actions.Add(new US_VFR_AirborneDepartureAction(
                        aircraft, commonData, US_VFR_AirborneDepartureAction.Kind.PlainExpander, null, false, 9));
                    if (hasApproachFf)
                    {
                        actions.Add(new US_VFR_AirborneDepartureAction(
                            aircraft, commonData, US_VFR_AirborneDepartureAction.Kind.FfExpander, null, true, 10));
                    }
                }
                bool freqChangeAdded = false;
                // A departure with an assigned runway is offered closed traffic; without one it is
                // offered a visible frequency change instead.
                if (lookingForDeparture)
                {
                    if (!string.IsNullOrEmpty(flags.assignedRunway))
                    {
                        actions.Add(new US_VFR_RequestClosedTrafficAction(aircraft, commonData));
                    }
                    else
                    {
                        actions.Add(new VFR_FrequencyChangeRequestAction(aircraft, commonData, atcAI));
                        freqChangeAdded = true;
                    }
                }

                // Expanded direction sub-rows (hidden until submenu is opened).
                int actionSortOrder = 90;
                foreach ((string dir, int _) in directions)
                {
                    actions.Add(new US_VFR_AirborneDepartureAction(
                        aircraft, commonData, US_VFR_AirborneDepartureAction.Kind.Direction, dir, false,
                        actionSortOrder++, nameOverride: $"Dep {dir}")
                    {
                        showAction = false
                    });
                }
                if (hasApproachFf)
                {
                    foreach ((string dir, int _) in directions)
                    {
                        actions.Add(new US_VFR_AirborneDepartureAction(
                            aircraft, commonData, US_VFR_AirborneDepartureAction.Kind.Direction, dir, true,
                            actionSortOrder++, nameOverride: $"FF Dep {dir}")
                        {
                            showAction = false
                        });
                    }
                }
                // When no visible frequency-change row was added, a hidden one is still included.
                if (!freqChangeAdded)
                {
                    actions.Add(new VFR_FrequencyChangeRequestAction(aircraft, commonData, atcAI)
                    {
                        showAction = false
                    });
                }
                return actions;
            }

            // UK and Australia traffic that reaches here gets the plain frequency-change row.
            return new List<PlayerAction>
            {
                new VFR_FrequencyChangeRequestAction(aircraft, commonData, atcAI)
            };
        }
        /// <summary>
        /// True only for a UK controller working a radar-controlled aircraft on an approach or
        /// departure frequency.
        /// </summary>
        private static bool IsUkRadarLeaveContext(ControllerAI atcAI, Aircraft aircraft)
        {
            if (atcAI.VFRAIRegion != ControllerAI.AIRegion.UK)
                return false;
            if (aircraft.AircraftStateFlags.flightServiceType != AircraftStateFlags.FlightServiceType.RadarControl)
                return false;
            // With no CommDetails the frequency is null and none of the comparisons match, so the
            // result is false.
            Frequency? freq = atcAI.CommDetails?.frequency;
            return freq == Frequency.Approach
                || freq == Frequency.ApproachDeparture
                || freq == Frequency.Departure;
        }


        // UK / Australia: a departure more than 2,000 ft above the airfield is ready
        // for handoff; below that it must be beyond the ATZ radius (2.0 nm, or 2.5 nm
        // when the longest runway exceeds 6,070 ft) from the airport reference point.
        private static bool ReadyForZoneBoundaryHandoff(Aircraft aircraft, ControllerAI atcAI)
        {
            // With no airport this falls through to ReadyForApproachHandoff, which returns false
            // when there is no airport.
            if (atcAI.Airport == null)
                return ReadyForApproachHandoff(aircraft, atcAI);

            // Strictly above 2,000 ft; at exactly 2,000 ft the radius test still applies.
            if (aircraft.AircraftData.GroundAltitude > atzCeilingAglFeet)
                return true;

            float longestRunwayFeet = 0f;
            // Null runways are skipped; an airport with no runways leaves 0 ft and so the 2 nm
            // radius.
            foreach (RunwayDetails runway in atcAI.Airport.runwaysById.Values)
            {
                if (runway != null && runway.lengthFeet > longestRunwayFeet)
                    longestRunwayFeet = runway.lengthFeet;
            }

            float atzRadiusNm = longestRunwayFeet > atzLongRunwayThresholdFeet
                ? atzRadiusLongRunwayNm
                : atzRadiusShortRunwayNm;

            float distanceMiles = TransformUtilities.WorldCoordDistanceMilesFloat(
                atcAI.Airport.WorldCoord,
                aircraft.WorldPosition.worldCoord);
            // Example: 3 miles converts to about 2.61 nm, which is beyond a 2.5 nm ATZ but not
            // beyond one of 3 nm.
            float distanceNm = distanceMiles * milesToNauticalMiles;

            return distanceNm > atzRadiusNm;
        }

        /// <summary>
        /// Ready once at least 0.5 miles from the airport reference point (inclusive); false when
        /// there is no airport.
        /// </summary>
        private static bool ReadyForApproachHandoff(Aircraft aircraft, ControllerAI atcAI)
        {
            if (atcAI.Airport == null)
                return false;

            float radarClearanceMiles = 0.5f;
            float distanceMiles = TransformUtilities.WorldCoordDistanceMilesFloat(
                atcAI.Airport.WorldCoord,
                aircraft.WorldPosition.worldCoord);

            return distanceMiles >= radarClearanceMiles;
        }

    }
}
