/*
 * Writes diagnostic snapshots of the running simulation to the Unity console: the player aircraft,
 * AI aircraft found by callsign, runway occupancy, ATC controller state, the procedures loaded for
 * an airport, and US airspace classes for a list of airports. Each public entry point finds the
 * scene objects it needs afresh with FindObjectOfType or FindObjectsOfType, checks for nulls, then
 * passes the result to a private formatter that builds one pipe-delimited "key=value" line under a
 * bracketed tag. Private dictionaries of AirportRunwayController and private fields of
 * ControllerAI are read through reflection by name, so a renamed field quietly becomes an empty or
 * default value rather than an error. The only shared state is one callsign string, and no call
 * order is needed, except that LogProcedureState may start an airport load and must then be called
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using AICommunicationSystem;
using Pathing;
using TrafficAI;

namespace Debugging
{
    public static class DebugAircraftStateLogger
    {
        /// <summary>
        /// Starts as an empty string and is changed only by SetMcpTarget.
        /// </summary>
        private static string s_mcpCallsignTarget = "";
        /// <summary>
        /// Stores the argument exactly as given, null or empty included, and replaces any earlier
        /// callsign.
        /// </summary>
        public static void SetMcpTarget(string callsign) => s_mcpCallsignTarget = callsign;

        /// <summary>
        /// Logs the player aircraft only; AI aircraft go through LogAircraftState instead.
        /// </summary>
        public static void LogPlayerState()
        {
            // FindObjectOfType returns a single active instance, so if several PlayerAircraft
            // exist only that one is logged; when none exists a short message is logged instead of
            // throwing.
            var player = UnityEngine.Object.FindObjectOfType<PlayerAircraft>();
            if (player == null)
            {
                UnityEngine.Debug.Log("[PlayerState] PlayerAircraft not found");
                return;
            }
            LogPlayerStateFlags(player);
        }

#pragma warning disable CS0618
        /// <summary>
        /// The planHasSid flag is checked before the SID object, so "None" is printed whenever the
        /// flag is false, even if assignedSid is set; a null assignedSid or a null name text also
        /// gives "None".
        /// </summary>
        private static string GetSidName(FlightPlan fp)
        {
            if (!fp.planHasSid) return "None";
            return fp.assignedSid?.ProcedureName.text ?? "None";
        }

        /// <summary>
        /// Same pattern as GetSidName, gated on planHasStar and reading the assigned STAR's
        /// procedure name.
        /// </summary>
        private static string GetStarName(FlightPlan fp)
        {
            if (!fp.planHasStar) return "None";
            return fp.assignedStar?.ProcedureName.text ?? "None";
        }

        /// <summary>
        /// Has three outcomes: "None" when the plan has no approach, "Yes" when it has one but none
        /// is selected or the selected one has a null type, and otherwise the approach type string.
        /// </summary>
        private static string GetApproachName(FlightPlan fp)
        {
            if (!fp.planHasApproach) return "None";
            if (!fp.hasSelectedApproach) return "Yes";
            return fp.selectedApproach.approachType ?? "Yes";
        }
#pragma warning restore CS0618

        /// <summary>
        /// FlightPlan, AircraftData and AircraftStateFlags are dereferenced without null checks, so
        /// all three must exist on the player; only PlayerData and the tuned controller and
        /// waypoint path are handled through null-conditional access.
        /// </summary>
        private static void LogPlayerStateFlags(PlayerAircraft player)
        {
            var fp = player.FlightPlan;
            var ad = player.AircraftData;
            var sf = player.AircraftStateFlags;
            // When PlayerData is missing, each pd?.x interpolates as an empty value, so the line
            // shows "indicatedAlt=|" rather than failing.
            var pd = player.CommonData?.PlayerData;

#pragma warning disable CS0618
            UnityEngine.Debug.Log($"[PlayerState] callsign={fp.planCallsign}|type={ad.IcaoType}|route={fp.planDepartureIcao}->{fp.planDestinationIcao}|" +
                $"cruise={fp.planCruiseLevelFeet}|sid={GetSidName(fp)}|star={GetStarName(fp)}|approach={GetApproachName(fp)}|" +
                $"alt={ad.Altitude:F0}|indicatedAlt={pd?.altitude:F0}|pressureAlt={pd?.pressureAltitude:F0}|trueAlt={pd?.trueAltitude:F0}|" +
                $"baroOffsetRaw={pd?.BaroDatumOffsetRawFeet:F0}|baroOffset={pd?.BaroDatumOffsetFeet:F0}|" +
                $"ias={ad.AirSpeedKnots}|gs={ad.GroundSpeedKnots}|hdg={ad.HeadingTrue:F0}|" +
                $"onGround={ad.IsOnGround}|parked={ad.IsParked}|inSim={ad.InSim}|" +
                $"controller={player.TunedControllerAI?.name}|wpIndex={player.WaypointPath?.WaypointIndex}|wpTotal={player.WaypointPath?.Waypoints?.Count}|wpProgress={player.WaypointPath?.CurrentSegmentProgress:F2}|" +
                $"assignedAltitude={sf.assignedAltitude}|assignedSpeed={sf.assignedSpeed}|assignedSquawk={sf.assignedSquawk}|assignedRunway={sf.assignedRunway}|assignedExtendedThreshold={sf.assignedExtendedThreshold}|" +
                $"gateAssignmentComplete={sf.gateAssignmentComplete}|clearedDirectWaypointId={sf.clearedDirectWaypointId}|distanceToTod={sf.distanceToTod}|gateDoesNotExist={sf.gateDoesNotExist}|realWorldGate={sf.realWorldGate}|waitingCallReadyDescent={sf.waitingCallReadyDescent}|" +
                $"hasDescentInstruction={sf.hasDescentInstruction}|hasApproachInstruction={sf.hasApproachInstruction}|hasEnteredStar={sf.hasEnteredStar}|forceExpectStar={sf.forceExpectStar}|clearedDescentWaypointId={sf.clearedDescentWaypointId}|descentWaypointSeen={sf.descentWaypointSeen}|wasInVectorInstruction={sf.wasInVectorInstruction}|" +
                $"hasEnteredVectorBetweenLegs={sf.hasEnteredVectorBetweenLegs}|hasEnteredManualTurnLeg={sf.hasEnteredManualTurnLeg}|safteyPathNotStartedAtCruise={sf.safteyPathNotStartedAtCruise}|safteyLoadedDescent={sf.safteyLoadedDescent}|safteyLoadedApproach={sf.safteyLoadedApproach}|hasEnteredSpeedRestriction={sf.hasEnteredSpeedRestriction}|instructionOnSpeed={sf.instructionOnSpeed}|" +
#pragma warning restore CS0618
                $"isIfr={sf.isIfr}|isVfr={sf.isVfr}|ifrType={sf.ifrType}|hasFlightPlan={sf.hasFlightPlan}|hasIfrClearance={sf.hasIfrClearance}|hasChangedDescent={sf.hasChangedDescent}|finalDescentPathComplete={sf.finalDescentPathComplete}|stateNewRunwayInIfrClearance={sf.stateNewRunwayInIfrClearance}|" +
                $"pushbackHalt={sf.pushbackHalt}|waitingPushbackClearance={sf.waitingPushbackClearance}|hasPushbackClearance={sf.hasPushbackClearance}|taxiHoldShort={sf.taxiHoldShort}|hasTaxiInstructions={sf.hasTaxiInstructions}|wrongfulPushbackWarning={sf.wrongfulPushbackWarning}|" +
                $"isWaitingRunwayCrossing={sf.isWaitingRunwayCrossing}|waitingRunwayCrossingTime={sf.waitingRunwayCrossingTime:F1}|holdShortRunwayInstruction={sf.holdShortRunwayInstruction}|holdShortRunwayBacktrackInstruction={sf.holdShortRunwayBacktrackInstruction}|lineupAndWaitInstruction={sf.lineupAndWaitInstruction}|" +
                $"isReadyForDeparture={sf.isReadyForDeparture}|hasTakeoffClearance={sf.hasTakeoffClearance}|wrongfulTakeoffWarning={sf.wrongfulTakeoffWarning}|squawkReminder={sf.squawkReminder}|transponderOffReminder={sf.transponderOffReminder}|readyForRadarContact={sf.readyForRadarContact}|givenRadarContact={sf.givenRadarContact}|" +
                $"isBacktrackDeparture={sf.isBacktrackDeparture}|hasBacktrackInstruction={sf.hasBacktrackInstruction}|noDelayTakeoff={sf.noDelayTakeoff}|hasSpokenContinue={sf.hasSpokenContinue}|" +
                $"isLandingPhase={sf.isLandingPhase}|hasLandingClearance={sf.hasLandingClearance}|hasLanded={sf.hasLanded}|isGoingAround={sf.isGoingAround}|wasGoingAround={sf.wasGoingAround}|isGoingAroundFromVisual={sf.isGoingAroundFromVisual}|isAssignedGoAroundPath={sf.isAssignedGoAroundPath}|hasGoAroundPassedAirport={sf.hasGoAroundPassedAirport}|" +
                $"traconHandlesApproach={sf.traconHandlesApproach}|isOnApproach={sf.isOnApproach}|isClearedIaf={sf.isClearedIaf}|isClearedIf={sf.isClearedIf}|calledEstablished={sf.calledEstablished}|refreshedOnHoldForRelease={sf.refreshedOnHoldForRelease}|hasApproachChanged={sf.hasApproachChanged}|" +
                $"waitingCallFieldInSight={sf.waitingCallFieldInSight}|calledFieldInSight={sf.calledFieldInSight}|centerRadarContact={sf.centerRadarContact}|centerAcknowledgeGoAround={sf.centerAcknowledgeGoAround}|" +
                $"hasReachedCruise={sf.hasReachedCruise}|isInClearedDirectToAirportSegment={sf.isInClearedDirectToAirportSegment}|" +
#pragma warning disable CS0618
                $"hasSpokenRadarContact={sf.hasSpokenRadarContact}|hasSpokenVectorsForApproach={sf.hasSpokenVectorsForApproach}|hasSpokenVectorsAirport={sf.hasSpokenVectorsAirport}|hasSpokenOffCourse={sf.hasSpokenOffCourse}|hasSpokenClearedLocalizer={sf.hasSpokenClearedLocalizer}|hasSpokenLeavingStar={sf.hasSpokenLeavingStar}|needsSpeakLeavingStar={sf.needsSpeakLeavingStar}|hasSpokenExpectStar={sf.hasSpokenExpectStar}|" +
                $"hasSpokenDescendViaStar={sf.hasSpokenDescendViaStar}|descentRegime={fp.arrivalDescentRegime}|hasCalledDirectToAirport={sf.hasCalledDirectToAirport}|lastSpokenAltitude={sf.lastSpokenAltitude}|lastSpokenSpeed={sf.lastSpokenSpeed}|lastSpokenAltimeter={sf.lastSpokenAltimeter}|trafficCommunicationStarted={sf.trafficCommunicationStarted}|trafficCommunicationComplete={sf.trafficCommunicationComplete}|" +
                $"handedOffTower={sf.handedOffTower}|handedOffTracon={sf.handedOffTracon}|handedOffCenter={sf.handedOffCenter}|ifrClearanceRequestSubmitted={sf.ifrClearanceRequestSubmitted}|takeoffRequestSubmitted={sf.takeoffRequestSubmitted}|taxiToRunwayRequestSubmitted={sf.taxiToRunwayRequestSubmitted}|taxiToGateRequestSubmitted={sf.taxiToGateRequestSubmitted}|pushbackRequestSubmitted={sf.pushbackRequestSubmitted}|" +
                $"isWaitingRunwayHoldShort={sf.isWaitingRunwayHoldShort}|blockedRunwayOnLanding={sf.blockedRunwayOnLanding}|clearOfRunwayLanding={sf.clearOfRunwayLanding}|enteredGoAroundState={sf.enteredGoAroundState}|isWaitingRunwayThreshold={sf.isWaitingRunwayThreshold}|lastAnnouncedFrequency={sf.lastAnnouncedFrequency}|" +
#pragma warning restore CS0618
                $"destroyAtRunwayTurnoff={sf.destroyAtRunwayTurnoff}|hasNoTaxiPath={sf.hasNoTaxiPath}|blockSpeedInstructions={sf.blockSpeedInstructions}|" +
                $"groundHoldSource={sf.groundHoldSource}|groundInteraction={sf.groundInteraction}|groundHoldOther={sf.groundHoldOther}|groundArmedHatch={sf.groundArmedHatch}|groundHatchCountdown={sf.groundHatchCountdown:F0}|groundResolverKind={sf.groundResolverKind}|groundResolverInteraction={sf.groundResolverInteraction}|groundResolverOther={sf.groundResolverOther}|groundResolverVocalize={sf.groundResolverVocalize}");

            // The on and ident states are read from the tuned controller's CommonData, not the
            // player's, so with no tuned controller those fields print "?" while the squawk code
            // and IsTransponderOff still come from the player.
            var ad2 = player.TunedControllerAI != null ? player.TunedControllerAI.CommonData : null;
            // Logged as a second, separate line tagged PlayerState-Transponder, so filters on
            // "[PlayerState]" alone will not catch it.
            UnityEngine.Debug.Log($"[PlayerState-Transponder] xpndrCode={ad.TransponderValue}|xpndrOn={(ad2 != null ? ad2.PlayerData.transponderOn.ToString() : "?")}|xpndrIdent={(ad2 != null ? ad2.PlayerData.transponderIdent.ToString() : "?")}|cockpitRadios={(ad2 != null ? ad2.CockpitRadioControls.Value.ToString() : "?")}|IsTransponderOff={player.IsTransponderOff()}");
        }

        /// <summary>
        /// Logs the first AI aircraft whose callsign contains the search text and falls back to a
        /// full roster when nothing matches.
        /// </summary>
        public static void LogAircraftState(string callsignSearch)
        {
            var ai = UnityEngine.Object.FindObjectOfType<AIAircraftManager>();
            if (ai == null)
            {
                UnityEngine.Debug.Log("[DebugAircraftState] AIAircraftManager not found");
                return;
            }

            // FirstOrDefault stops at the first match in ActiveAircraft order, so an ambiguous
            // search logs only one aircraft; LogAllMatchingAircraft logs them all.
            var aircraft = ai.ActiveAircraft.FirstOrDefault(a => {
#pragma warning disable CS0618
                // Both sides are upper-cased before a substring test, so the match ignores case
                // and is partial: "12" matches both "BAW12" and "DAL120"; an empty search matches
                // the first aircraft.
                return a.FlightPlan.planCallsign.ToUpper().Contains(callsignSearch.ToUpper());
#pragma warning restore CS0618
            });
            if (aircraft == null)
            {
                UnityEngine.Debug.Log($"[DebugAircraftState] No aircraft found matching '{callsignSearch}'");
                // After a miss, the sorted roster is printed so the correct callsign can be copied
                // for the next call.
                ListAllAircraft();
                return;
            }

            LogAircraftDetails(aircraft);
        }

        /// <summary>
        /// Same matching rule as LogAircraftState, but every match is logged as its own line in
        /// ActiveAircraft order, and a miss prints no roster.
        /// </summary>
        public static void LogAllMatchingAircraft(string callsignSearch)
        {
            var ai = UnityEngine.Object.FindObjectOfType<AIAircraftManager>();
            if (ai == null)
            {
                UnityEngine.Debug.Log("[DebugAircraftState] AIAircraftManager not found");
                return;
            }
            
            var matching = ai.ActiveAircraft.Where(a => {
#pragma warning disable CS0618
                return a.FlightPlan.planCallsign.ToUpper().Contains(callsignSearch.ToUpper());
#pragma warning restore CS0618
            }).ToList();
            // An empty match list only logs the miss, unlike LogAircraftState, which also lists
            // all aircraft.
            if (matching.Count == 0)
            {
                UnityEngine.Debug.Log($"[DebugAircraftState] No aircraft found matching '{callsignSearch}'");
                return;
            }
            
            foreach(var a in matching)
            {
                LogAircraftDetails(a);
            }
        }

        /// <summary>
        /// Builds the roster as one multi-line string so it appears as a single console entry; the
        /// header count is the full ActiveAircraft count.
        /// </summary>
        public static void ListAllAircraft()
        {
            var ai = UnityEngine.Object.FindObjectOfType<AIAircraftManager>();
            if (ai == null)
            {
                UnityEngine.Debug.Log("[DebugAircraftState] AIAircraftManager not found");
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine($"[DebugAircraftState] Active Aircraft ({ai.ActiveAircraft.Count}):");
            // Sorted by callsign with the default string comparer, so "AAL1" lists before "BAW2".
            foreach (var a in ai.ActiveAircraft.OrderBy(a => {
#pragma warning disable CS0618
                return a.FlightPlan.planCallsign;
#pragma warning restore CS0618
            }))
            {
                var controller = a.AILogicController;
                // An aircraft without a logic controller prints "None/None"; a controller with a
                // null Substate prints its state followed by "/None".
                string flightState = controller?.CurrentFlightState.ToString() ?? "None";
                string substate = controller?.Substate ?? "None";
#pragma warning disable CS0618
                sb.AppendLine($"  {a.FlightPlan.planCallsign} | {a.FlightPlan.planDepartureIcao}->{a.FlightPlan.planDestinationIcao} | State: {flightState}/{substate}");
#pragma warning restore CS0618
            }
            UnityEngine.Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Prints the same core fields as the player line, plus the controller's flight and logic
        /// state, altitude conversions, taxi routing, VFR circuit and live-fix data, all in one
        /// pipe-delimited line.
        /// </summary>
        private static void LogAircraftDetails(Aircraft aircraft)
        {
            var fp = aircraft.FlightPlan;
            var ad = aircraft.AircraftData;
            var sf = aircraft.AircraftStateFlags;
            // The controller may be null; every use goes through ?., so flightState, substate and
            // logicState print empty and the taxi node count falls back to the readback path.
            var controller = aircraft.AILogicController;

#pragma warning disable CS0618
            // injectAlt and simBaroAlt print "-" when no TrafficInjector is attached, and
            // simBaroAlt also does when SimPlaneAltitude is -1 or lower; taxiPathNodeCount tries
            // the spline path, then the readback path, then -1; the live-fix fields print "-"
            // unless HasLiveFix is true.
            UnityEngine.Debug.Log($"[AircraftState] callsign={fp.planCallsign}|type={ad.IcaoType}|route={fp.planDepartureIcao}->{fp.planDestinationIcao}|" +
                $"cruise={fp.planCruiseLevelFeet}|sid={GetSidName(fp)}|star={GetStarName(fp)}|approach={GetApproachName(fp)}|" +
                $"flightState={controller?.CurrentFlightState}|substate={controller?.Substate}|logicState={controller?.CurrentLogicState?.GetType().Name}|alt={ad.Altitude:F0}|injectAlt={(ad.TrafficInjector != null ? ad.TrafficInjector.ReturnTrueAltitudeForInjection(aircraft, ad.Altitude).ToString("F0") : "-")}|simPlaneAlt={ad.SimPlaneAltitude:F0}|simBaroAlt={(ad.TrafficInjector != null && ad.SimPlaneAltitude > -1 ? ad.TrafficInjector.ReturnBaroAltitudeFromSimTrueAltitude(ad.SimPlaneAltitude).ToString("F0") : "-")}|ias={ad.AirSpeedKnots}|gs={ad.GroundSpeedKnots}|hdg={ad.HeadingTrue:F0}|" +
                $"onGround={ad.IsOnGround}|parked={ad.IsParked}|inSim={ad.InSim}|simId={ad.SimObjectId}|controller={aircraft.TunedControllerAI?.name}|wpIndex={aircraft.WaypointPath?.WaypointIndex}|wpTotal={aircraft.WaypointPath?.Waypoints?.Count}|wpProgress={aircraft.WaypointPath?.CurrentSegmentProgress:F2}|" +
                $"assignedAltitude={sf.assignedAltitude}|assignedSpeed={sf.assignedSpeed}|assignedSquawk={sf.assignedSquawk}|assignedRunway={sf.assignedRunway}|assignedExtendedThreshold={sf.assignedExtendedThreshold}|" +
                $"gateAssignmentComplete={sf.gateAssignmentComplete}|clearedDirectWaypointId={sf.clearedDirectWaypointId}|distanceToTod={sf.distanceToTod}|gateDoesNotExist={sf.gateDoesNotExist}|realWorldGate={sf.realWorldGate}|waitingCallReadyDescent={sf.waitingCallReadyDescent}|" +
                $"hasDescentInstruction={sf.hasDescentInstruction}|hasApproachInstruction={sf.hasApproachInstruction}|hasEnteredStar={sf.hasEnteredStar}|" +
                $"forceExpectStar={sf.forceExpectStar}|clearedDescentWaypointId={sf.clearedDescentWaypointId}|descentWaypointSeen={sf.descentWaypointSeen}|wasInVectorInstruction={sf.wasInVectorInstruction}|" +
                $"hasEnteredVectorBetweenLegs={sf.hasEnteredVectorBetweenLegs}|hasEnteredManualTurnLeg={sf.hasEnteredManualTurnLeg}|safteyPathNotStartedAtCruise={sf.safteyPathNotStartedAtCruise}|safteyLoadedDescent={sf.safteyLoadedDescent}|safteyLoadedApproach={sf.safteyLoadedApproach}|" +
                $"hasEnteredSpeedRestriction={sf.hasEnteredSpeedRestriction}|instructionOnSpeed={sf.instructionOnSpeed}|isIfr={sf.isIfr}|isVfr={sf.isVfr}|ifrType={sf.ifrType}|hasFlightPlan={sf.hasFlightPlan}|" +
                $"hasIfrClearance={sf.hasIfrClearance}|hasChangedDescent={sf.hasChangedDescent}|finalDescentPathComplete={sf.finalDescentPathComplete}|stateNewRunwayInIfrClearance={sf.stateNewRunwayInIfrClearance}|" +
                $"pushbackHalt={sf.pushbackHalt}|waitingPushbackClearance={sf.waitingPushbackClearance}|hasPushbackClearance={sf.hasPushbackClearance}|taxiHoldShort={sf.taxiHoldShort}|hasTaxiInstructions={sf.hasTaxiInstructions}|wrongfulPushbackWarning={sf.wrongfulPushbackWarning}|" +
                $"isWaitingRunwayCrossing={sf.isWaitingRunwayCrossing}|waitingRunwayCrossingTime={sf.waitingRunwayCrossingTime:F1}|holdShortRunwayInstruction={sf.holdShortRunwayInstruction}|holdShortRunwayBacktrackInstruction={sf.holdShortRunwayBacktrackInstruction}|lineupAndWaitInstruction={sf.lineupAndWaitInstruction}|" +
                $"isReadyForDeparture={sf.isReadyForDeparture}|hasTakeoffClearance={sf.hasTakeoffClearance}|wrongfulTakeoffWarning={sf.wrongfulTakeoffWarning}|squawkReminder={sf.squawkReminder}|transponderOffReminder={sf.transponderOffReminder}|readyForRadarContact={sf.readyForRadarContact}|givenRadarContact={sf.givenRadarContact}|" +
                $"isBacktrackDeparture={sf.isBacktrackDeparture}|hasBacktrackInstruction={sf.hasBacktrackInstruction}|noDelayTakeoff={sf.noDelayTakeoff}|hasSpokenContinue={sf.hasSpokenContinue}|" +
                $"isLandingPhase={sf.isLandingPhase}|hasLandingClearance={sf.hasLandingClearance}|hasLanded={sf.hasLanded}|isGoingAround={sf.isGoingAround}|wasGoingAround={sf.wasGoingAround}|isGoingAroundFromVisual={sf.isGoingAroundFromVisual}|isAssignedGoAroundPath={sf.isAssignedGoAroundPath}|hasGoAroundPassedAirport={sf.hasGoAroundPassedAirport}|" +
                $"traconHandlesApproach={sf.traconHandlesApproach}|isOnApproach={sf.isOnApproach}|" +
                $"isClearedIaf={sf.isClearedIaf}|isClearedIf={sf.isClearedIf}|calledEstablished={sf.calledEstablished}|refreshedOnHoldForRelease={sf.refreshedOnHoldForRelease}|hasApproachChanged={sf.hasApproachChanged}|hasDescentApproachTransition={sf.hasDescentApproachTransition}|" +
                $"waitingCallFieldInSight={sf.waitingCallFieldInSight}|calledFieldInSight={sf.calledFieldInSight}|" +
                $"centerRadarContact={sf.centerRadarContact}|centerAcknowledgeGoAround={sf.centerAcknowledgeGoAround}|" +
                $"hasReachedCruise={sf.hasReachedCruise}|isInClearedDirectToAirportSegment={sf.isInClearedDirectToAirportSegment}|" +
                $"hasSpokenRadarContact={sf.hasSpokenRadarContact}|hasSpokenVectorsForApproach={sf.hasSpokenVectorsForApproach}|hasSpokenVectorsAirport={sf.hasSpokenVectorsAirport}|hasSpokenOffCourse={sf.hasSpokenOffCourse}|" +
                $"hasSpokenClearedLocalizer={sf.hasSpokenClearedLocalizer}|hasSpokenLeavingStar={sf.hasSpokenLeavingStar}|needsSpeakLeavingStar={sf.needsSpeakLeavingStar}|hasSpokenExpectStar={sf.hasSpokenExpectStar}|hasSpokenDescendViaStar={sf.hasSpokenDescendViaStar}|descentRegime={fp.arrivalDescentRegime}|hasCalledDirectToAirport={sf.hasCalledDirectToAirport}|" +
                $"lastSpokenAltitude={sf.lastSpokenAltitude}|lastSpokenSpeed={sf.lastSpokenSpeed}|lastSpokenAltimeter={sf.lastSpokenAltimeter}|trafficCommunicationStarted={sf.trafficCommunicationStarted}|trafficCommunicationComplete={sf.trafficCommunicationComplete}|handedOffTower={sf.handedOffTower}|handedOffTracon={sf.handedOffTracon}|handedOffCenter={sf.handedOffCenter}|" +
                $"ifrClearanceRequestSubmitted={sf.ifrClearanceRequestSubmitted}|takeoffRequestSubmitted={sf.takeoffRequestSubmitted}|taxiToRunwayRequestSubmitted={sf.taxiToRunwayRequestSubmitted}|taxiToGateRequestSubmitted={sf.taxiToGateRequestSubmitted}|pushbackRequestSubmitted={sf.pushbackRequestSubmitted}|isWaitingRunwayHoldShort={sf.isWaitingRunwayHoldShort}|blockedRunwayOnLanding={sf.blockedRunwayOnLanding}|clearOfRunwayLanding={sf.clearOfRunwayLanding}|enteredGoAroundState={sf.enteredGoAroundState}|isWaitingRunwayThreshold={sf.isWaitingRunwayThreshold}|lastAnnouncedFrequency={sf.lastAnnouncedFrequency}|" +
                $"destroyAtRunwayTurnoff={sf.destroyAtRunwayTurnoff}|hasNoTaxiPath={sf.hasNoTaxiPath}|" +
                $"takeoffPitchTimer={sf.takeoffPitchTimer:F1}|startedTakeoffPitch={sf.startedTakeoffPitch}|isTakeoffPitchComplete={sf.isTakeoffPitchComplete}|flareTimer={sf.flareTimer:F1}|startedFlare={sf.startedFlare}|isFlareComplete={sf.isFlareComplete}|hasRoomToEnterHoldShortRunway={sf.hasRoomToEnterHoldShortRunway}|" +
                $"isWaitingForTaxiAircraft={sf.isWaitingForTaxiAircraft}|holdingForTaxiAircraft={sf.holdingForTaxiAircraft?.FlightPlan.planCallsign}|waitingForTaxiAircraftTime={sf.waitingForTaxiAircraftTime:F1}|hasIssuedBlockedTaxiWarning={sf.hasIssuedBlockedTaxiWarning}|" +
                $"blockSpeedInstructions={sf.blockSpeedInstructions}|splineRegenerating={sf.splineRegnerating}|forceSplineRegeneration={sf.forceSplineRegeneration}|isToldToHoldTaxiPosition={sf.isToldToHoldTaxiPosition}|skipPushback={sf.skipPushback}|isInDepartureQueue={sf.isInDepartureQueue}|" +
                $"finalTaxiPoint={(sf.finalTaxiPoint != null ? sf.finalTaxiPoint.InstanceId.ToString() : "NULL")}|finalTaxiPointIcao={(sf.finalTaxiPoint != null ? sf.finalTaxiPoint.ReturnFirstConnectionWithIcao() : "NULL")}|finalTaxiPointIsHoldShort={sf.finalTaxiPoint?.IsRunwayHoldShort.ToString() ?? "NULL"}|finalTaxiPointPos={(sf.finalTaxiPoint != null ? sf.finalTaxiPoint.Position.ToString("F1") : "NULL")}|" +
                $"taxiPathNodeCount={controller?.SplineController?.TaxiPath?.Count ?? aircraft.TaxiReadback?.taxiPointPath?.Count ?? -1}|isWaitingForTaxiBlocker={sf.isWaitingForTaxiBlocker}|waitingForBlockerAircraft={sf.waitingForBlockerAircraft}|waitReason={aircraft.ReturnDebugWaitReason()}|announced={aircraft.TunedControllerAI?.ReturnAircraftAnnounced(aircraft)}|readbackHoldShortCount={aircraft.TaxiReadback?.runwayHoldShorts?.Count ?? -1}|runwayHoldShort={(sf.runwayHoldShort != null ? (sf.runwayHoldShort.IdentifierStart + "/" + sf.runwayHoldShort.IdentifierEnd) : "NULL")}|" +
                $"hasVFRClearance={sf.hasVFRClearance}|hasStartupClearance={sf.hasStartupClearance}|lookingForVFRCircuits={sf.lookingForVFRCircuits}|lookingForVFRDeparture={sf.lookingForVFRDeparture}|hasReportedCircuitIntentions={sf.hasReportedCircuitIntentions}|hasReportedFinal={sf.hasReportedFinal}|vfrHasReportFinalInstruction={sf.vfrHasReportFinalInstruction}|isOverheadJoin={sf.isOverheadJoin}|hasReportedOverhead={sf.hasReportedOverhead}|hasReportedDeadside={sf.hasReportedDeadside}|lastKnownCircuitLeg={sf.lastKnownCircuitLeg}|vfrCircuitRunway={sf.vfrCircuitRunway}|vfrLandingIntention={sf.vfrLandingIntention}|isVfrGoAround={sf.isVfrGoAround}|awaitingTrafficInSightReport={sf.awaitingTrafficInSightReport}|sequencedAwaitingClearance={sf.sequencedAwaitingClearance}|hasReceivedRunwayInfo={sf.hasReceivedRunwayInfo}|overrideCircuitDirection={sf.overrideCircuitDirection ?? "NULL"}|joinDirectionFlipped={sf.joinDirectionFlipped}|requestedRunwayChange={sf.requestedRunwayChange ?? "NULL"}|" +
                $"groundHoldSource={sf.groundHoldSource}|groundInteraction={sf.groundInteraction}|groundHoldOther={sf.groundHoldOther}|groundArmedHatch={sf.groundArmedHatch}|groundHatchCountdown={sf.groundHatchCountdown:F0}|groundResolverKind={sf.groundResolverKind}|groundResolverInteraction={sf.groundResolverInteraction}|groundResolverOther={sf.groundResolverOther}|groundResolverVocalize={sf.groundResolverVocalize}|" +
                $"isLiveFollow={sf.isLiveFollow}|hasLiveFix={ad.HasLiveFix}|liveFixAge={(ad.HasLiveFix ? ad.LiveFixAgeSeconds.ToString("F0") : "-")}|liveFixAlt={(ad.HasLiveFix ? ad.LiveFixLatest.altitudeFeet.ToString() : "-")}|liveFixVs={(ad.HasLiveFix ? ad.LiveFixLatest.verticalRateFpm.ToString() : "-")}");
#pragma warning restore CS0618
        }

        /// <summary>
        /// Accepts "ICAO" or "ICAO/RUNWAY": "egll/27" searches EGLL with filter "27", a trailing
        /// slash as in "EGLL/" gives an empty filter that keeps every runway, and text after a
        /// second slash is ignored.
        /// </summary>
        public static void LogRunwayState(string airportOrRunway)
        {
            string searchAirport, runwayFilter = null;
            if (airportOrRunway.Contains("/"))
            {
                var parts = airportOrRunway.Split('/');
                searchAirport = parts[0].ToUpper();
                runwayFilter = parts[1].ToUpper();
            }
            else
            {
                searchAirport = airportOrRunway.ToUpper();
            }

            // CommonData is taken from the player aircraft, so with no PlayerAircraft in the scene
            // nothing is logged even if the airport exists.
            var commonData = UnityEngine.Object.FindObjectOfType<PlayerAircraft>()?.CommonData;
            if (commonData == null)
            {
                UnityEngine.Debug.Log("[DebugRunwayState] CommonData asset not found");
                return;
            }

            var airport = commonData.AirportData.ReturnAirportByIcao(searchAirport);
            if (airport == null)
            {
                UnityEngine.Debug.Log($"[DebugRunwayState] Airport '{searchAirport}' not found in AirportData");
                return;
            }

            // airportInstance is null-conditional, so an airport that has data but no scene
            // instance ends at the "No AirportRunwayController" message.
            var runwayController = airport.airportInstance?.GetComponent<AirportRunwayController>();
            if (runwayController == null)
            {
                UnityEngine.Debug.Log($"[DebugRunwayState] No AirportRunwayController found for '{searchAirport}'");
                return;
            }

            // The six occupancy dictionaries are private, so they are read by field name; a
            // missing field or a different type (the as cast) yields null.
            var type = typeof(AirportRunwayController);
            var bindFlags = BindingFlags.NonPublic | BindingFlags.Instance;
            var aircraftTakeoffLandingRunways = type.GetField("aircraftTakeoffLandingRunways", bindFlags)?.GetValue(runwayController) as Dictionary<RunwayPath, List<Aircraft>>;
            var aircraftOnRunway = type.GetField("aircraftOnRunway", bindFlags)?.GetValue(runwayController) as Dictionary<RunwayPath, List<Aircraft>>;
            var aircraftApproaching = type.GetField("aircraftApproaching", bindFlags)?.GetValue(runwayController) as Dictionary<RunwayPath, List<Aircraft>>;
            var aircraftDeparting = type.GetField("aircraftDeparting", bindFlags)?.GetValue(runwayController) as Dictionary<RunwayPath, List<Aircraft>>;
            var aircraftAssigned = type.GetField("aircraftAssigned", bindFlags)?.GetValue(runwayController) as Dictionary<RunwayPath, List<Aircraft>>;
            var aircraftDepartureQueue = type.GetField("aircraftDepartureQueue", bindFlags)?.GetValue(runwayController) as Dictionary<RunwayPath, List<Aircraft>>;

            // Only the takeoff-landing dictionary is required, because its keys decide which
            // runways are printed; any of the other five may be null and then yields empty lists.
            if (aircraftTakeoffLandingRunways == null)
            {
                UnityEngine.Debug.Log($"[DebugRunwayState] Could not access runway controller data via reflection");
                return;
            }

            // A runway that appears in the other dictionaries but not in this one is never
            // printed.
            foreach (var kvp in aircraftTakeoffLandingRunways)
            {
                var path = kvp.Key;
                string start = path.IdentifierStart;
                string end = path.IdentifierEnd;

                // The filter is a substring test on either end's identifier, so "27" matches both
                // "09/27" and "27L/09R", and "2" matches any runway with a 2 in either name.
                if (runwayFilter != null && !start.ToUpper().Contains(runwayFilter) && !end.ToUpper().Contains(runwayFilter))
                    continue;

                // Inline version of GetAircraftCallsigns for the current entry: null aircraft are
                // skipped and a null list becomes empty.
                var takeoffLanding = kvp.Value?.Where(a => a != null).Select(a => a.FlightPlan.planCallsign).ToList() ?? new List<string>();
                var onRunway = GetAircraftCallsigns(aircraftOnRunway, path);
                var approaching = GetAircraftCallsigns(aircraftApproaching, path);
                var departing = GetAircraftCallsigns(aircraftDeparting, path);
                var assigned = GetAircraftCallsigns(aircraftAssigned, path);
                // Unlike the other lists, the queue is printed with each aircraft's position and
                // taxi details from GetDepartureQueueDetail.
                var deptQueue = GetDepartureQueueDetail(aircraftDepartureQueue, path);

                UnityEngine.Debug.Log($"[RunwayState] airport={searchAirport}|runway={start}/{end}|takeoffLanding=[{string.Join(",", takeoffLanding)}]|onRunway=[{string.Join(",", onRunway)}]|approaching=[{string.Join(",", approaching)}]|departing=[{string.Join(",", departing)}]|assigned=[{string.Join(",", assigned)}]|departureQueue=[{deptQueue}]");
            }
        }

        /// <summary>
        /// Logs every controller whose GameObject name contains the search text, ignoring case, in
        /// name order; a miss lists all controllers instead.
        /// </summary>
        public static void LogControllerState(string search)
        {
            // FindObjectsOfType skips inactive objects by default, so a disabled controller is
            // never matched.
            var controllers = UnityEngine.Object.FindObjectsOfType<ControllerAI>()
                .Where(c => c.name.ToUpper().Contains(search.ToUpper()))
                .OrderBy(c => c.name)
                .ToList();

            if (controllers.Count == 0)
            {
                UnityEngine.Debug.Log($"[ControllerState] No controller found matching '{search}'");
                ListAllControllers();
                return;
            }

            foreach (var controller in controllers)
            {
                LogControllerDetails(controller);
            }
        }

        public static void ListAllControllers()
        {
            // Gives one line per controller, with counts only; LogControllerState gives the full
            // detail.
            var controllers = UnityEngine.Object.FindObjectsOfType<ControllerAI>().OrderBy(c => c.name).ToList();
            if (controllers.Count == 0)
            {
                UnityEngine.Debug.Log("[ControllerState] No ControllerAI instances found");
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine($"[ControllerState] Active Controllers ({controllers.Count}):");
            foreach (var c in controllers)
            {
                // commsReady is private; if the field cannot be found, GetPrivateField returns
                // false.
                bool commsReady = GetPrivateField<bool>(c, "commsReady");
                sb.AppendLine($"  {c.name} | State={c.State} | commsReady={commsReady} | IFR={c.IFR_ControlledAircraft.Count} | VFR={c.VFR_ControlledAircraft.Count} | PendingReqs={c.PendingRequests.Count} | PlayerReg={c.IsPlayerRegistered} | Region={c.Region}");
            }
            UnityEngine.Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Gathers public properties, private fields read through reflection, and communication
        /// state machine details, then writes them as one line tagged ControllerState.
        /// </summary>
        private static void LogControllerDetails(ControllerAI controller)
        {
            // Missing private fields come back as false and 0, which looks the same as real
            // values, so a renamed field will not be noticed from the log.
            bool commsReady = GetPrivateField<bool>(controller, "commsReady");
            float commsReadyCooldownStartTime = GetPrivateField<float>(controller, "commsReadyCooldownStartTime");
            float commsReadyCooldownDuration = GetPrivateField<float>(controller, "commsReadyCooldownDuration");

            // Each pending request prints as its type name with the aircraft's callsign, such as
            // "TaxiRequest(BAW12)", or "null" when it has no aircraft.
            var pendingReqs = controller.PendingRequests.Count > 0
                ? string.Join(", ", controller.PendingRequests.Select(r => $"{r.GetType().Name}({r.Aircraft?.FlightPlan.planCallsign ?? "null"})"))
                : "none";

            var sm = controller.StateMachine;
            string commAircraft = "none";
            string commType = "none";
            string commScript = "none";
            int repeatCount = 0;
            int failureCount = 0;
            // Details are read from the state machine only in the Communicating state; otherwise
            // the defaults of "none" and 0 are printed, even if the state machine still holds
            // older values.
            if (sm != null && controller.State == ControllerAI.AIState.Communicating)
            {
                commAircraft = sm.CommunicatingAircraft?.FlightPlan.planCallsign ?? "null";
                commType = sm.CommType.ToString();
                commScript = sm.Script?.GetType().Name ?? "null";
                repeatCount = sm.TransmissionRepeatCount;
                failureCount = sm.TransmissionFailureCount;
            }

            var ifrCallsigns = controller.IFR_ControlledAircraft.Count > 0
                ? string.Join(",", controller.IFR_ControlledAircraft.Select(a => a?.FlightPlan.planCallsign ?? "null"))
                : "none";
            var vfrCallsigns = controller.VFR_ControlledAircraft.Count > 0
                ? string.Join(",", controller.VFR_ControlledAircraft.Select(a => a?.FlightPlan.planCallsign ?? "null"))
                : "none";
            // Counts fall back to 0 when the private sets are missing, the same as truly empty
            // sets.
            var announced = GetPrivateField<HashSet<Aircraft>>(controller, "announcedAircraft");
            var handedOff = GetPrivateField<HashSet<Aircraft>>(controller, "handedOffAircraft");
            int announcedCount = announced?.Count ?? 0;
            int handedOffCount = handedOff?.Count ?? 0;

            var currentReq = controller.CurrentRequest != null
                ? $"{controller.CurrentRequest.GetType().Name}({controller.CurrentRequest.Aircraft?.FlightPlan.planCallsign ?? "null"})"
                : "none";

            // The task list is read only for its count; a missing field prints activeTasks=0.
            var allActiveTasks = GetPrivateField<List<AITaskBase>>(controller, "allActiveTasks");

            // BUSY is checked first, so a controller reporting both busy and empty prints BUSY;
            // NORMAL means neither.
            var commsStatus = controller.AreCommsBusy() ? "BUSY" :
                controller.AreCommsEmpty() ? "EMPTY" : "NORMAL";

            var speechState = controller.CommonData?.SpeechState?.State.ToString() ?? "unknown";
            // Defaults to false when CommonData or the push-to-talk value is missing.
            var pttDown = controller.CommonData?.PushToTalkDown?.Value ?? false;

            // Time.time is printed beside the cooldown values so elapsed time can be read off:
            // start 10.00 and currentTime 12.50 mean 2.50 s have passed.
            UnityEngine.Debug.Log($"[ControllerState] name={controller.name}|state={controller.State}|commsReady={commsReady}|radioCommsReady={controller.RadioCommsReady}|" +
                $"commsBusy={commsStatus}|isCenter={controller.IsCenter}|isUnicom={controller.IsUnicom}|region={controller.Region}|airport={controller.Airport?.icaoId ?? "null"}|" +
                $"playerRegistered={controller.IsPlayerRegistered}|speechState={speechState}|pttDown={pttDown}|commsCooldownStart={commsReadyCooldownStartTime:F2}|commsCooldownDuration={commsReadyCooldownDuration:F2}|currentTime={Time.time:F2}|" +
                $"currentRequest={currentReq}|pendingRequests={controller.PendingRequests.Count}|pendingDetail=[{pendingReqs}]|" +
                $"commAircraft={commAircraft}|commType={commType}|commScript={commScript}|repeatCount={repeatCount}|failureCount={failureCount}|" +
                $"activeTasks={allActiveTasks?.Count ?? 0}|ifrControlled={controller.IFR_ControlledAircraft.Count}|vfrControlled={controller.VFR_ControlledAircraft.Count}|announced={announcedCount}|handedOff={handedOffCount}|" +
                $"ifrCallsigns=[{ifrCallsigns}]|vfrCallsigns=[{vfrCallsigns}]");
        }

        /// <summary>
        /// Looks only at non-public instance fields declared on the runtime type; private fields of
        /// base classes are not returned by this lookup and so read as default(T).
        /// </summary>
        private static T GetPrivateField<T>(object obj, string fieldName)
        {
            var field = obj.GetType().GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null) return default(T);
            // A found field is cast straight to T, so a field of a different type throws instead
            // of returning the default.
            return (T)field.GetValue(obj);
        }

        /// <summary>
        /// Returns an empty list when the dictionary is null, the runway has no entry, or its list
        /// is null; null aircraft in the list are dropped.
        /// </summary>
        private static List<string> GetAircraftCallsigns(Dictionary<RunwayPath, List<Aircraft>> dict, RunwayPath path)
        {
            if (dict == null || !dict.TryGetValue(path, out var list) || list == null) return new List<string>();
            return list.Where(a => a != null).Select(a => a.FlightPlan.planCallsign).ToList();
        }

        /// <summary>
        /// Parses its argument the same way as LogRunwayState, then logs STARs, approaches and SIDs
        /// in that order, each block optionally narrowed to one runway.
        /// </summary>
        public static void LogProcedureState(string airportOrRunway)
        {
            string searchAirport, runwayFilter = null;
            if (airportOrRunway.Contains("/"))
            {
                var parts = airportOrRunway.Split('/');
                searchAirport = parts[0].ToUpper();
                runwayFilter = parts[1].ToUpper();
            }
            else
            {
                searchAirport = airportOrRunway.ToUpper();
            }

            var commonData = UnityEngine.Object.FindObjectOfType<PlayerAircraft>()?.CommonData;
            if (commonData == null)
            {
                UnityEngine.Debug.Log("[ProcedureState] CommonData asset not found");
                return;
            }

            // Checked separately so an uninitialised airport table gives its own message instead
            // of a null reference inside ReturnAirportByIcao.
            if (commonData.AirportData == null || commonData.AirportData.AirportsByIcao == null)
            {
                UnityEngine.Debug.Log("[ProcedureState] AirportData not initialized — scene must be running in play mode");
                return;
            }

            var airport = commonData.AirportData.ReturnAirportByIcao(searchAirport);
            if (airport == null)
            {
                // When the airport is not loaded, the load is only started and the method returns,
                // so a second call is needed once it finishes; the log message says so.
                var loader = UnityEngine.Object.FindObjectOfType<AirportLoader>();
                if (loader != null)
                {
                    UnityEngine.Debug.Log($"[ProcedureState] Airport '{searchAirport}' not loaded. Triggering load — run dump again in a few seconds.");
                    loader.LoadAirport(searchAirport, true, "", false, false);
                    return;
                }
                UnityEngine.Debug.Log($"[ProcedureState] Airport '{searchAirport}' not found and AirportLoader unavailable");
                return;
            }

            // --- STARs ---
            var stars = airport.stars;
            if (stars != null && stars.Count > 0)
            {
                // Unlike LogRunwayState, the runway filter here is an exact, case-insensitive
                // match, so "27" does not match "27L"; an empty filter from "KJFK/" matches
                // nothing and logs "0 total".
                var filtered = runwayFilter != null
                    ? stars.FindAll(s => s.runwayTransitions.Exists(rt => rt.runwayIdentifier.ToUpper() == runwayFilter))
                    : stars;
                UnityEngine.Debug.Log($"[ProcedureState] {searchAirport} STARs: {filtered.Count} total{(runwayFilter != null ? " (filtered to RWY " + runwayFilter + ")" : "")}");
                foreach (var star in filtered)
                {
                    // The stored count fields print beside the lists built from the actual
                    // transitions and legs, so a mismatch between them shows in the output.
                    var enrouteNames = star.enrouteTransitions.Select(et => et.name).ToList();
                    var runwayIds = star.runwayTransitions.Select(rt => rt.runwayIdentifier).ToList();
                    var approachFixes = star.approachLegs.Select(al => al.fixICAO).ToList();
                    UnityEngine.Debug.Log($"[ProcedureState] STAR={star.name}|enrouteTransitions={star.numberEnrouteTransitions}[{string.Join(",", enrouteNames)}]|runwayTransitions={star.numberRunwayTransitions}[{string.Join(",", runwayIds)}]|approachLegs={star.numberApproachLegs}[{string.Join(",", approachFixes)}]");
                }
            }
            else
            {
                UnityEngine.Debug.Log($"[ProcedureState] {searchAirport} has no STARs");
            }

            // --- Approaches ---
            var approaches = airport.approaches;
            if (approaches != null && approaches.Count > 0)
            {
                // Approaches carry a single runway identifier, so they are filtered on it directly
                // rather than through runway transitions.
                var filtered = runwayFilter != null
                    ? approaches.FindAll(a => a.runwayIdentifier.ToUpper() == runwayFilter)
                    : approaches;
                UnityEngine.Debug.Log($"[ProcedureState] {searchAirport} Approaches: {filtered.Count} total{(runwayFilter != null ? " (filtered to RWY " + runwayFilter + ")" : "")}");
                foreach (var approach in filtered)
                {
                    var transitionNames = approach.approachTransitions.Select(at => $"{at.name}({at.numberLegs}legs)").ToList();
                    // Each final approach fix gets its role flags in the fixed order IF, IAF, FAF,
                    // MAP; a fix that is both IAF and FAF prints as "FIX[IAF,FAF]", and one with
                    // no flags prints bare.
                    var finalFixes = approach.finalApproachLegs.Select(fl => {
                        string flags = "";
                        if (fl.isIF) flags += "IF,";
                        if (fl.isIAF) flags += "IAF,";
                        if (fl.isFAF) flags += "FAF,";
                        if (fl.isMAP) flags += "MAP,";
                        // Removes the trailing comma left by the appends above, so "IAF,FAF,"
                        // becomes "IAF,FAF".
                        if (flags.Length > 0) flags = flags.TrimEnd(',');
                        return fl.fixICAO + (flags.Length > 0 ? "[" + flags + "]" : "");
                    }).ToList();
                    // Type and suffix are joined with no separator, and the missed approach legs
                    // appear only as a count.
                    UnityEngine.Debug.Log($"[ProcedureState] APPROACH={approach.approachType}{approach.approachSuffix} RWY {approach.runwayIdentifier}|transitions={approach.numberTransitions}[{string.Join(",", transitionNames)}]|finalLegs={approach.numberFinalApproachLegs}[{string.Join(",", finalFixes)}]|missedLegs={approach.numberMissedApproachLegs}");
                }
            }
            else
            {
                UnityEngine.Debug.Log($"[ProcedureState] {searchAirport} has no approaches");
            }

            // --- SIDs ---
            var sids = airport.sids;
            if (sids != null && sids.Count > 0)
            {
                // SIDs use the same exact runway-transition filter as STARs.
                var filtered = runwayFilter != null
                    ? sids.FindAll(s => s.runwayTransitions.Exists(rt => rt.runwayIdentifier.ToUpper() == runwayFilter))
                    : sids;
                UnityEngine.Debug.Log($"[ProcedureState] {searchAirport} SIDs: {filtered.Count} total{(runwayFilter != null ? " (filtered to RWY " + runwayFilter + ")" : "")}");
                foreach (var sid in filtered)
                {
                    var enrouteNames = sid.enrouteTransitions.Select(et => et.name).ToList();
                    var runwayIds = sid.runwayTransitions.Select(rt => rt.runwayIdentifier).ToList();
                    // SIDs print only the stored approach-leg count, with no fix names.
                    UnityEngine.Debug.Log($"[ProcedureState] SID={sid.name}|enrouteTransitions={sid.numberEnrouteTransitions}[{string.Join(",", enrouteNames)}]|runwayTransitions={sid.numberRunwayTransitions}[{string.Join(",", runwayIds)}]|approachLegs={sid.numberApproachLegs}");
                }
            }
            else
            {
                UnityEngine.Debug.Log($"[ProcedureState] {searchAirport} has no SIDs");
            }
        }

        /// <summary>
        /// Takes a comma-separated ICAO list and logs the surface and shelf airspace class for each
        /// airport, using loaded airport data where it exists and a database row otherwise.
        /// </summary>
        public static void LogUsAirspaceClass(string icaoList)
        {
            var commonData = UnityEngine.Object.FindObjectOfType<PlayerAircraft>()?.CommonData;
            // The volume table is checked before any airport is looked up, so an empty table stops
            // the whole list with one message.
            if (AirspaceData.VolumeCount == 0)
            {
                UnityEngine.Debug.Log("[UsAirspace] Airspace volume table is empty — classification unavailable.");
                return;
            }

            // Entries are trimmed and upper-cased with the invariant culture, and blank ones are
            // skipped, so " ksfo,,koak " logs KSFO and KOAK.
            foreach (var raw in icaoList.Split(','))
            {
                string icao = raw.Trim().ToUpperInvariant();
                if (string.IsNullOrEmpty(icao)) continue;

                // Without a PlayerAircraft, commonData is null, so every airport goes to the
                // database fallback.
                var airport = commonData != null ? commonData.AirportData.ReturnAirportByIcao(icao) : null;
                if (airport == null)
                {
                    // Not in the airport cache — fall back to a bare stub built from taltarex.db.
                    airport = BuildAirportStubFromDb(icao);
                }
                if (airport == null)
                {
                    UnityEngine.Debug.Log($"[UsAirspace] icao={icao}|NOT FOUND (not loaded, not in taltarex.db)");
                    continue;
                }

                // The shelf class prints "None" when HasShelf is false, but shelfName and
                // shelfBase are printed either way.
                var info = AICommunicationSystem.VFR.UsAirspaceClassification.Classify(airport);
                UnityEngine.Debug.Log($"[UsAirspace] icao={icao}|surface={info.surfaceClass}|area={info.surfaceAreaName}" +
                    $"|shelf={(info.HasShelf ? info.shelfClass.ToString() : "None")}|shelfName={info.shelfName}|shelfBase={info.shelfBaseFeet}ft");
            }
        }

        /// <summary>
        /// Minimal Airport stub (icao/name/lat/lon/elevation) for a taltarex.db airport row, so
        /// UsAirspaceClassification.Classify() can be called on airports that are not cached.
        /// </summary>
        private static Airport BuildAirportStubFromDb(string icao)
        {
            // Returns null when no row matches or the query throws, so the caller can report the
            // airport as not found.
            Airport stub = null;
            try
            {
                using (var db = new DatabaseConnection())
                {
                    // Single quotes in the code are doubled so the value stays one string literal
                    // inside the query; the columns come back in the order latitude, longitude,
                    // altitude, name, and the record indexes below rely on that order.
                    db.ExecuteQuery($"SELECT laty, lonx, altitude, name FROM airport WHERE ident='{icao.Replace("'", "''")}'", record =>
                    {
                        // The stub is reassigned on each callback, so if several rows match, the
                        // last one read is kept; elevation goes through double before
                        // Convert.ToInt32, which rounds halves to even, so 12.5 becomes 12 and
                        // 13.5 becomes 14.
                        stub = new Airport
                        {
                            icaoId = icao,
                            latitude = Convert.ToDouble(record[0]),
                            longitude = Convert.ToDouble(record[1]),
                            elevationFeet = Convert.ToInt32(Convert.ToDouble(record[2])),
                            name = record[3] as string
                        };
                    });
                }
            }
            catch (Exception e)
            {
                // Any exception, from opening the database to converting a column, is logged with
                // the ICAO code and leaves the stub null.
                UnityEngine.Debug.Log($"[UsAirspace] DB stub lookup failed for {icao}: {e.Message}");
            }
            return stub;
        }

        /// <summary>
        /// Formats each queued aircraft with its list position, callsign, final taxi point and taxi
        /// path node count, for the departureQueue field of the runway line.
        /// </summary>
        private static string GetDepartureQueueDetail(Dictionary<RunwayPath, List<Aircraft>> dict, RunwayPath path)
        {
            if (dict == null || !dict.TryGetValue(path, out var list) || list == null) return "";
            var parts = new List<string>();
            // The index i is the aircraft's real list position, and null entries are skipped
            // without renumbering: for [A, null, B] the output is "#0:A(...), #2:B(...)".
            for (int i = 0; i < list.Count; i++)
            {
                var a = list[i];
                if (a == null) continue;
                var ftp = a.AircraftStateFlags.finalTaxiPoint;
                // Prints -1 when the aircraft has no logic controller, spline controller or taxi
                // path.
                var nodes = a.AILogicController?.SplineController?.TaxiPath?.Count ?? -1;
                // Only the first eight characters of the taxi point's instance id are shown, so
                // the line stays short but ids that share a prefix can look alike.
                string ftpInfo = ftp != null
                    ? $"ftp={ftp.InstanceId.ToString().Substring(0, 8)},icao={ftp.ReturnFirstConnectionWithIcao()},hs={ftp.IsRunwayHoldShort}"
                    : "ftp=NULL";
                parts.Add($"#{i}:{a.FlightPlan.planCallsign}({ftpInfo},nodes={nodes})");
            }
            return string.Join(", ", parts);
        }
    }
}
