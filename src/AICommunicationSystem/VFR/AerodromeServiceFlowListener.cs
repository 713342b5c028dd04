/*
 * Runs the VFR aerodrome service dialogue for player aircraft on information, radio and
 * flight-service frequencies. OnEvaluate first updates each aircraft's aerodromeService flags from
 * its ground and air state, even when comms are busy. It then replies to a holding aircraft once
 * traffic is clear, and finally turns one pending request into a reply script, returning at most
 * one script per call. ReturnRequestActions reads the same flags, together with the distance to
 * the airport, to build the player's menu. TryRefreshActions is called whenever OnEvaluate changes
 * those flags outside a request, so the menu follows the new stage.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/AerodromeService/Field Service Flow Listener")]
    public class AerodromeServiceFlowListener : AITaskBase
    {
        /// <summary>
        /// Distance thresholds compared against distNm in ReturnRequestActions: ground menus need
        /// the aircraft on the ground inside 4, and airborne join and traffic menus need it inside
        /// 25.
        /// </summary>
        const float groundRangeNm = 4.0f;
        /// <summary>
        /// Also used as the search radius when collecting the next stations for the
        /// changing-frequency submenu.
        /// </summary>
        const float joinRangeNm = 25.0f;
        /// <summary>
        /// Circuit position reports are offered only while airborne inside this range.
        /// </summary>
        const float circuitRangeNm = 12.0f;

        /// <summary>
        /// Returns (true, script, aircraft) for the single reply chosen on this call, or (false,
        /// null, null) when there is nothing to say.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            if (!IsAerodromeServiceFrequency(atcAI)) return (false, null, null);

            // On takeoff from taxi-out, enter the circuit or end the service stage;
            // refresh the actions whenever the ground state changes.
            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                var aircraft = atcAI.VFR_ControlledAircraft[i];
                if (aircraft == null || !aircraft.IsPlayer) continue;
                var flags = aircraft.AircraftStateFlags;
                if (!flags.isVfr) continue;
                bool onGround = aircraft.AircraftData.IsOnGround;
                // Only the first evaluation after lift-off sees an airborne aircraft still in
                // TaxiOut. Example: with aerodromeServiceCircuits true the stage becomes
                // InCircuit; with it false the stage becomes None and the service stage ends.
                if (!onGround && flags.aerodromeServiceStage == AircraftStateFlags.AerodromeServiceStage.TaxiOut)
                {
                    flags.aerodromeServiceStage = flags.aerodromeServiceCircuits
                        ? AircraftStateFlags.AerodromeServiceStage.InCircuit
                        : AircraftStateFlags.AerodromeServiceStage.None;
                    // Holding and taking-off flags are cleared so the hold-short pass below and
                    // the TaxiOut menu stop acting on them.
                    flags.aerodromeServiceHoldingPosition = false;
                    flags.aerodromeServiceTakingOffReported = false;
                    atcAI.TryRefreshActions(aircraft);
                }

                // aerodromeServiceWasOnGround works as an edge detector, so the refresh runs only
                // on a change and not on every evaluation. On the lift-off evaluation both this
                // refresh and the one above run.
                if (onGround != flags.aerodromeServiceWasOnGround)
                {
                    flags.aerodromeServiceWasOnGround = onGround;
                    atcAI.TryRefreshActions(aircraft);
                }
            }

            // The state pass above runs regardless; everything that would speak stops here while
            // the channel is in use.
            if (atcAI.AreCommsBusy()) return (false, null, null);

            // Hold-short proceed pass: fire as soon as no-traffic info is relayed
            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                var aircraft = atcAI.VFR_ControlledAircraft[i];
                if (aircraft == null || !aircraft.IsPlayer) continue;
                var flags = aircraft.AircraftStateFlags;
                // Only a player VFR aircraft that is holding, on the ground and still in TaxiOut
                // is answered here.
                if (!flags.isVfr || !flags.aerodromeServiceHoldingPosition || !aircraft.AircraftData.IsOnGround) continue;
                if (flags.aerodromeServiceStage != AircraftStateFlags.AerodromeServiceStage.TaxiOut) continue;
                // The traffic phrase is built only to test it and is not spoken; the pass goes on
                // only when it reports no traffic.
                var traffic = AerodromeServicePhrases.Traffic(atcAI, aircraft, false);
                if (!AerodromeServicePhrases.IsNoTrafficPhrase(traffic.text)) continue;
                // Clearing the flag before returning makes this reply fire once per hold.
                flags.aerodromeServiceHoldingPosition = false;
                // The same departure response script is used as for an explicit
                // ready-for-departure request.
                return (true, new AerodromeServiceDepartureResponseScript(aircraft, atcAI, isProxy), aircraft);
            }

            // Computed once, because the region test does not depend on the request.
            bool isConus = AerodromeServicePhrases.IsConusFss(atcAI);

            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];
                var aircraft = request.Aircraft;
                if (aircraft == null) continue;
                // Busy comms skip every remaining request instead of leaving the loop, so nothing
                // is answered while the channel is in use.
                if (atcAI.AreCommsBusy()) continue;

                var flags = aircraft.AircraftStateFlags;
                bool isInformation = AerodromeServicePhrases.IsInformation(atcAI);

                // On CONUS flight service only airfield info and PIREPs are served; other requests are dropped.
                if (isConus && request is not AerodromeServiceAirfieldInfoRequest
                            && request is not AerodromeServicePirepRequest)
                {
                    // On CONUS flight service these request types are consumed without a reply;
                    // other types outside the two served ones stay pending and are passed over.
                    if (request is VFR_TaxiRequest
                        || request is AerodromeServiceComboRequest
                        || request is AerodromeServiceReadyForDepartureRequest
                        || request is AerodromeServiceJoinRequest
                        || request is AerodromeServiceJoinMessageRequest
                        || request is AerodromeServiceCircuitReportRequest
                        || request is AerodromeServiceFinalReportRequest
                        || request is AerodromeServiceChangingFrequencyRequest
                        || request is AerodromeServiceTrafficInfoRequest
                        || request is AerodromeServiceTrafficInfoMessageRequest
                        || request is AerodromeServiceLiningUpRequest
                        || request is AerodromeServiceVacatedRequest)
                    {
                        atcAI.HandleRequest(request);
                        atcAI.SetCurrentRequest(null);
                        // Stepping i back makes the loop read index i again on the next pass, so
                        // if the handled request left the list, the request that moved into its
                        // place is not skipped.
                        i--;
                    }

                    continue;
                }

                if (request is AerodromeServicePirepRequest)
                {
                    // Each answered request first announces the aircraft to this controller unless
                    // it is already announced; the same check precedes most branches below.
                    if (!atcAI.ReturnAircraftAnnounced(aircraft)) atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(request);
                    return (true, new AerodromeServicePirepAckScript(aircraft, atcAI, isProxy), aircraft);
                }

                if (request is VFR_TaxiRequest)
                {
                    if (!atcAI.ReturnAircraftAnnounced(aircraft)) atcAI.AnnounceAircraft(aircraft);
                    flags.aerodromeServiceReportedLeaving = false;
                    // Copies the player's circuit intention into aerodromeServiceCircuits, which
                    // the takeoff transition in the state pass reads to choose InCircuit or None.
                    flags.aerodromeServiceCircuits = flags.lookingForVFRCircuits;
                    atcAI.HandleRequest(request);
                    return (true, new AerodromeServiceTaxiInfoScript(aircraft, atcAI, isProxy), aircraft);
                }

                if (request is AerodromeServiceAirfieldInfoRequest)
                {
                    if (!atcAI.ReturnAircraftAnnounced(aircraft)) atcAI.AnnounceAircraft(aircraft);
                    flags.aerodromeServiceReportedLeaving = false;
                    atcAI.HandleRequest(request);
                    // Passes no chained script, so only the airfield information is given.
                    return (true, new AerodromeServiceAirfieldInfoScript(aircraft, atcAI, isProxy, null), aircraft);
                }

                if (request is AerodromeServiceComboRequest combo)
                {
                    if (!atcAI.ReturnAircraftAnnounced(aircraft)) atcAI.AnnounceAircraft(aircraft);
                    flags.aerodromeServiceReportedLeaving = false;
                    atcAI.HandleRequest(request);

                    // Scripts are nested by passing the one built so far into the next
                    // constructor. The last one built is returned. Example: Startup and Taxi set
                    // gives a taxi script wrapped in a startup script, and the startup script is
                    // returned.
                    ScriptGenerator first = null;
                    if (combo.Taxi)
                    {
                        // Unlike a plain taxi request, a combo taxi always clears the circuit
                        // intention, so takeoff leads to stage None.
                        flags.aerodromeServiceCircuits = false;
                        first = new AerodromeServiceTaxiInfoScript(aircraft, atcAI, isProxy);
                    }
                    if (combo.Startup)
                    {
                        first = new AerodromeServiceStartupScript(aircraft, atcAI, isProxy, first);
                    }
                    if (combo.AirfieldInfo)
                    {
                        first = new AerodromeServiceAirfieldInfoScript(aircraft, atcAI, isProxy, first);
                    }
                    if (combo.RadioCheck)
                    {
                        first = new AerodromeServiceChainedRadioCheckScript(aircraft, atcAI, isProxy, first);
                    }

                    // No combo part was set. The request has already been handled, so the current
                    // request is cleared and the loop moves on.
                    if (first == null)
                    {
                        atcAI.SetCurrentRequest(null);
                        i--;
                        continue;
                    }

                    return (true, first, aircraft);
                }

                if (request is AerodromeServiceReadyForDepartureRequest)
                {
                    if (!atcAI.ReturnAircraftAnnounced(aircraft)) atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(request);
                    return (true, new AerodromeServiceDepartureResponseScript(aircraft, atcAI, isProxy), aircraft);
                }

                if (request is AerodromeServiceJoinRequest)
                {
                    if (!atcAI.ReturnAircraftAnnounced(aircraft)) atcAI.AnnounceAircraft(aircraft);
                    flags.aerodromeServiceReportedLeaving = false;
                    // Runway and QNH flags are cleared so the join reply gives them again.
                    flags.hasReceivedRunwayInfo = false;
                    flags.hasReceivedQNH = false;
                    atcAI.HandleRequest(request);
                    // On information frequencies the stage becomes Inbound and the pilot is asked
                    // to pass the message. The Inbound menu then offers the join message, whose
                    // request is answered further down with the join information.
                    if (isInformation)
                    {
                        flags.aerodromeServiceStage = AircraftStateFlags.AerodromeServiceStage.Inbound;
                        return (true, new VFR_PassMessageScript(aircraft, atcAI, isProxy, false), aircraft);
                    }
                    return (true, new AerodromeServiceJoinInfoScript(aircraft, atcAI, isProxy), aircraft);
                }

                if (request is AerodromeServiceTrafficInfoRequest)
                {
                    if (!atcAI.ReturnAircraftAnnounced(aircraft)) atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(request);
                    if (AerodromeServicePhrases.UsesPassYourMessage(atcAI))
                    {
                        // In pass-your-message style the flag narrows the menu to the single
                        // pass-message action until a traffic-info message request clears it
                        // below.
                        flags.aerodromeServiceAwaitingTrafficInfoMessage = true;
                        return (true, new VFR_PassMessageScript(aircraft, atcAI, isProxy, false), aircraft);
                    }
                    return (true, new AerodromeServiceTrafficInfoScript(aircraft, atcAI, isProxy), aircraft);
                }

                if (request is AerodromeServiceLiningUpRequest)
                {
                    atcAI.HandleRequest(request);
                    return (true, new AerodromeServiceRogerScript(aircraft, atcAI, isProxy,
                        reportCircuits: false, saidLeaving: false, isInLineUp: true), aircraft);
                }

                if (request is AerodromeServiceTrafficInfoMessageRequest)
                {
                    flags.aerodromeServiceAwaitingTrafficInfoMessage = false;
                    atcAI.HandleRequest(request);
                    return (true, new AerodromeServiceTrafficInfoScript(aircraft, atcAI, isProxy), aircraft);
                }

                if (request is AerodromeServiceJoinMessageRequest)
                {
                    atcAI.HandleRequest(request);
                    return (true, new AerodromeServiceJoinInfoScript(aircraft, atcAI, isProxy), aircraft);
                }

                if (request is AerodromeServiceCircuitReportRequest)
                {
                    if (!atcAI.ReturnAircraftAnnounced(aircraft)) atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(request);
                    return (true, new AerodromeServiceRogerScript(aircraft, atcAI, isProxy,
                        reportCircuits: true, saidLeaving: false, isInLineUp: false), aircraft);
                }

                if (request is AerodromeServiceFinalReportRequest finalReport)
                {
                    if (!atcAI.ReturnAircraftAnnounced(aircraft)) atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(request);
                    // The final report's TouchAndGo value is passed on to the final response
                    // script.
                    return (true, new AerodromeServiceFinalResponseScript(aircraft, atcAI, isProxy, finalReport.TouchAndGo), aircraft);
                }

                if (request is AerodromeServiceChangingFrequencyRequest)
                {
                    if (!atcAI.ReturnAircraftAnnounced(aircraft)) atcAI.AnnounceAircraft(aircraft);
                    // Leaving the frequency ends the service stage.
                    // aerodromeServiceReportedLeaving then hides the changing-frequency action in
                    // the airborne None menu until a taxi, info, combo or join request clears it.
                    flags.aerodromeServiceStage = AircraftStateFlags.AerodromeServiceStage.None;
                    flags.aerodromeServiceCircuits = false;
                    flags.aerodromeServiceReportedLeaving = true;
                    // The aircraft is unannounced after being announced just above, so the reply
                    // is still given in this exchange.
                    atcAI.UnannounceAircraft(aircraft);
                    atcAI.HandleRequest(request);
                    return (true, new AerodromeServiceRogerScript(aircraft, atcAI, isProxy,
                        reportCircuits: false, saidLeaving: true, isInLineUp: false), aircraft);
                }

                if (request is AerodromeServiceVacatedRequest)
                {
                    // ResetForVFRGroundArrival may clear the runway info and QNH flags. They are
                    // saved here and restored after the reset, so a landed aircraft keeps them.
                    bool keepRunwayInfo = flags.hasReceivedRunwayInfo;
                    bool keepQnh = flags.hasReceivedQNH;
                    flags.ResetForVFRGroundArrival();
                    flags.hasReceivedRunwayInfo = keepRunwayInfo;
                    flags.hasReceivedQNH = keepQnh;
                    flags.aerodromeServiceStage = AircraftStateFlags.AerodromeServiceStage.None;
                    flags.aerodromeServiceCircuits = false;
                    flags.hasTaxiInstructions = false;
                    flags.isReadyForDeparture = false;
                    flags.aerodromeServiceTakingOffReported = false;
                    // Record the landing in the player's data.
                    if (aircraft.IsPlayer && atcAI.Airport != null)
                    {
                        // Records the landing only for the player, and only when this controller
                        // has an airport.
                        atcAI.CommonData.PlayerData.NotifyLandedAt(atcAI.Airport.icaoId, aircraft.FlightPlan);
                    }
                    atcAI.HandleRequest(request);
                    return (true, new AerodromeServiceRogerScript(aircraft, atcAI, isProxy,
                        reportCircuits: false, saidLeaving: false, isInLineUp: false, shortAcknowledgement: true), aircraft);
                }
            }

            // No pending request produced a reply.
            return (false, null, null);
        }

        /// <summary>
        /// Builds the player's menu on aerodrome service frequencies and returns null rather than
        /// an empty list. The checks run in order of precedence: airborne changing-frequency
        /// submenu, CONUS flight-service menu, awaiting traffic message, then the stage menus.
        /// </summary>
        public override System.Collections.Generic.List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (!IsAerodromeServiceFrequency(atcAI)) return null;
            if (atcAI.Airport == null) return null;
            if (!aircraft.AircraftStateFlags.isVfr) return null;

            var flags = aircraft.AircraftStateFlags;
            bool onGround = aircraft.AircraftData.IsOnGround;
            bool isInformation = AerodromeServicePhrases.IsInformation(atcAI);
            // Distance from the controller's airport to the aircraft, used against the range
            // constants.
            float distNm = TransformUtilities.WorldCoordDistanceMilesFloat(atcAI.Airport.WorldCoord, aircraft.WorldPosition.worldCoord);

            if (flags.showChangingFrequencySubMenu && !onGround)
            {
                var changeActions = new System.Collections.Generic.List<PlayerAction>();
                // Stations take increasing priorities from 1, and the generic action takes the
                // next one. Example: two stations give priorities 1 and 2, and the generic action
                // gets 3.
                int changePriority = 1;
                var stations = VFR_NextStationDirectory.CollectNextStations(atcAI, commonData, joinRangeNm);
                foreach (var station in stations)
                {
                    var stationValue = station.stationName;
                    var stationName = station.freqText;
                    var stationFrequency = station.freqPhonetic;
                    changeActions.Add(new AerodromeServiceChangingToStationAction(aircraft, commonData, stationValue, stationName, stationFrequency, changePriority++));
                }
                changeActions.Add(new AerodromeServiceChangingFrequencyAction(aircraft, commonData, startingSubMenu: false, priority: changePriority));
                changeActions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                return changeActions;
            }

            // CONUS flight service offers airfield info at priority 1, and a PIREP at priority 2
            // only when airborne.
            if (AerodromeServicePhrases.IsConusFss(atcAI))
            {
                var fssActions = new System.Collections.Generic.List<PlayerAction>
                {
                    new AerodromeServiceAirfieldInfoAction(aircraft, commonData) { priority = 1 }
                };
                if (!onGround) fssActions.Add(new AerodromeServiceFilePirepAction(aircraft, commonData) { priority = 2 });
                return fssActions;
            }

            var actions = new System.Collections.Generic.List<PlayerAction>();

            // While waiting for the traffic-info message, the menu holds only the pass-message
            // action, with no traffic or stage actions.
            if (flags.aerodromeServiceAwaitingTrafficInfoMessage)
            {
                return new System.Collections.Generic.List<PlayerAction> { new AerodromeServicePassTrafficInfoMessageAction(aircraft, commonData) };
            }

            // Traffic information is offered in every stage when on the ground inside 4 or
            // airborne inside 25. Example: airborne at 30 gives no traffic action.
            bool inGroundMode = onGround && distNm < groundRangeNm;
            bool inBasicMode = !onGround && distNm < joinRangeNm;
            if (inGroundMode || inBasicMode) actions.Add(new AerodromeServiceRequestTrafficInfoAction(aircraft, commonData) { priority = 6 });

            switch (flags.aerodromeServiceStage)
            {
                case AircraftStateFlags.AerodromeServiceStage.None:
                    if (onGround && distNm < groundRangeNm)
                    {
                        // The taxi intention submenu replaces the other ground options while it is
                        // open.
                        if (flags.showTaxiIntentionSubMenu)
                        {
                            // FAA uses "closed traffic" wording; ICAO uses standard "circuits".
                            bool isFaa = atcAI.Region == Phraseology.FAA;
                            string circuitsLabel = isFaa ? "Taxi: Closed Traffic" : "Taxi: Circuits";
                            string circuitsCallsign = isFaa ? "for closed traffic" : "for circuits";
                            actions.Add(new VFR_TaxiIntentionAction(aircraft, commonData, VFR_TaxiIntentionAction.TaxiIntention.Circuits, circuitsLabel, 1, circuitsCallsign));
                            actions.Add(new VFR_TaxiIntentionAction(aircraft, commonData, VFR_TaxiIntentionAction.TaxiIntention.Departure, "Taxi: Departure", 2, "for circuits"));
                            actions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                        }
                        else if (!flags.hasTaxiInstructions)
                        {
                            // Before taxi instructions, options depend on what the aircraft
                            // already has: airfield info and the info combo only without runway
                            // info, and startup options only on information frequencies without
                            // startup clearance.
                            if (!flags.hasReceivedRunwayInfo)
                            {
                                actions.Add(new AerodromeServiceAirfieldInfoAction(aircraft, commonData) { priority = 1 });
                            }
                            if (!flags.hasStartupClearance && isInformation)
                            {
                                actions.Add(new AerodromeServiceComboAction(aircraft, commonData, AerodromeServiceComboAction.Combo.Startup) { priority = 2 });
                            }
                            actions.Add(new VFR_TaxiRequestAction(aircraft, commonData, false) { priority = 3 });
                            if (!flags.hasStartupClearance && isInformation)
                            {
                                actions.Add(new AerodromeServiceComboAction(aircraft, commonData, AerodromeServiceComboAction.Combo.InfoAndStartup));
                            }
                            if (!flags.hasReceivedRunwayInfo)
                            {
                                actions.Add(new AerodromeServiceComboAction(aircraft, commonData, AerodromeServiceComboAction.Combo.InfoAndTaxi));
                            }
                            actions.Add(new AerodromeServiceComboAction(aircraft, commonData, AerodromeServiceComboAction.Combo.RadioCheckAndTaxi));
                        }
                    }
                    else if (!onGround && distNm < joinRangeNm)
                    {
                        // Airborne inside the join range with no active stage: join, airfield info
                        // when it is missing, a PIREP on flight-service frequencies, and changing
                        // frequency until leaving was reported.
                        actions.Add(new AerodromeServiceRequestJoinAction(aircraft, commonData));
                        if (!flags.hasReceivedRunwayInfo) actions.Add(new AerodromeServiceAirfieldInfoAction(aircraft, commonData));
                        if (atcAI.CommDetails.frequency == Frequency.FlightService) actions.Add(new AerodromeServiceFilePirepAction(aircraft, commonData));
                        if (!flags.aerodromeServiceReportedLeaving)
                        {
                            // The changing-frequency action opens the station submenu only when at
                            // least one next station lies within the join range.
                            bool hasOtherStations = VFR_NextStationDirectory.CollectNextStations(atcAI, commonData, joinRangeNm).Count > 0;
                            actions.Add(new AerodromeServiceChangingFrequencyAction(aircraft, commonData, startingSubMenu: hasOtherStations, priority: 0));
                        }
                    }
                    break;
                case AircraftStateFlags.AerodromeServiceStage.TaxiOut:
                    // Departure actions stay until the takeoff is reported; lining up is not
                    // offered on information frequencies.
                    if (onGround && distNm < groundRangeNm && !flags.aerodromeServiceTakingOffReported)
                    {
                        actions.Add(new AerodromeServiceReadyForDepartureAction(aircraft, commonData));
                        if (!isInformation) actions.Add(new AerodromeServiceReportLiningUpAction(aircraft, commonData) { priority = 4 });
                    }
                    break;
                case AircraftStateFlags.AerodromeServiceStage.Inbound:
                    if (!onGround) actions.Add(new AerodromeServicePassJoinMessageAction(aircraft, commonData));
                    break;
                case AircraftStateFlags.AerodromeServiceStage.InCircuit:
                    if (!onGround && distNm < circuitRangeNm) AddCircuitReports(actions, aircraft, commonData);
                    break;
                case AircraftStateFlags.AerodromeServiceStage.Final:
                    // In the Final stage, being on the ground offers only the vacated report;
                    // while still airborne inside circuit range the circuit reports remain.
                    if (onGround) { actions.Add(new AerodromeServiceVacatedAction(aircraft, commonData)); }
                    else if (distNm < circuitRangeNm) AddCircuitReports(actions, aircraft, commonData);
                    break;
            }
            // An empty menu is returned as null.
            return actions.Count > 0 ? actions : null;
        }

        /// <summary>
        /// Adds five circuit actions: downwind, base, two final reports that differ only in
        /// finalTouchAndGo, and leaving the circuit.
        /// </summary>
        static void AddCircuitReports(System.Collections.Generic.List<PlayerAction> actions, Aircraft aircraft, CommonData commonData)
        {
            actions.Add(new AerodromeServiceCircuitReportAction(aircraft, commonData, "downwind", finalTouchAndGo: false));
            actions.Add(new AerodromeServiceCircuitReportAction(aircraft, commonData, "base", finalTouchAndGo: false));
            actions.Add(new AerodromeServiceCircuitReportAction(aircraft, commonData, "final", finalTouchAndGo: false));
            actions.Add(new AerodromeServiceCircuitReportAction(aircraft, commonData, "final", finalTouchAndGo: true));
            actions.Add(new AerodromeServiceLeavingCircuitAction(aircraft, commonData));
        }

        /// <summary>
        /// False when the controller or its comm details are null; otherwise true only for
        /// information, radio or flight-service frequencies.
        /// </summary>
        static bool IsAerodromeServiceFrequency(ControllerAI atcAI)
        {
            if (atcAI?.CommDetails == null) return false;
            var freq = atcAI.CommDetails.frequency;
            return freq == Frequency.Information || freq == Frequency.Radio || freq == Frequency.FlightService;
        }
    }
}
