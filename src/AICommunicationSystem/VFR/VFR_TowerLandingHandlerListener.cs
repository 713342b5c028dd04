/*
 * Drives the tower side of VFR arrivals in three passes with a fixed priority. The first pass
 * handles plain clear-of-runway reports, the second handles clear-of-runway reports that carry an
 * arrival intention, and the third ticks each controlled aircraft through landing stages. Those
 * stages are: deferred clearance, runway blocking near the threshold, go-around when the runway is
 * occupied, touchdown and re-entry for touch-and-go style passes, and full-stop deceleration,
 * vacate and ground handoff. Every pass returns on the first aircraft that needs a script, so one
 * evaluation yields at most one script. Progress is kept in AircraftStateFlags and in the
 * airport's RunwayController and CircuitManager, so later ticks pick up where earlier ones
 * stopped. ReturnRequestActions offers the matching clear-of-runway actions to a landed full-stop
 * aircraft.
 */
using System.Collections.Generic;
using UnityEngine;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Tower/VFR Tower Landing Handler")]
    public class VFR_TowerLandingHandlerListener : AITaskBase
    {
        /// <summary>
        /// The pass order means a pending clear-of-runway report always takes precedence over
        /// tick-based landing stages for any aircraft.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase req = atcAI.PendingRequests[i];

                // ReportClearOfRunwayRequest (StandardReportClearOfRunwayAction)
                if (req is ReportClearOfRunwayRequest clearOfRunwayRequest)
                {
                    Aircraft aircraft = clearOfRunwayRequest.Aircraft;

                    // Reports from aircraft this controller does not hold under VFR control are
                    // left pending rather than handled.
                    if (!ReturnListContains(atcAI.VFR_ControlledAircraft, aircraft))
                        continue;

                    // The request is handled before the state checks, so it is consumed even when
                    // only an acknowledgement follows.
                    atcAI.HandleRequest(req);
                    AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;
                    stateFlags.hasReportedClearOfRunway = true;

                    // Not yet landed, or landed with no intention, gets a plain acknowledgement
                    // (false argument) with no ground reset or handoff.
                    if (!stateFlags.hasLanded || stateFlags.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.None)
                        return (true, new ClearOfRunwayAckScript(aircraft, atcAI, isProxy, false), aircraft);

                    // Arrival ground path: "Clear of the Runway" after landing —
                    // hand off to Ground for taxi-to-parking.
                    stateFlags.ResetForVFRGroundArrival();

                    // The landing is recorded for the player only, and only when the airport is
                    // known.
                    if (aircraft.IsPlayer && atcAI.Airport != null)
                        atcAI.CommonData.PlayerData.NotifyLandedAt(atcAI.Airport.icaoId, aircraft.FlightPlan);

                    // Safety-belt: unregister from circuit.
                    if (atcAI.Airport?.airportInstance?.CircuitManager != null)
                        atcAI.Airport.airportInstance.CircuitManager.UnregisterCircuitAircraft(aircraft);
                    // Arms the player's arrival-intention sub-menu for the next set of actions.
                    if (aircraft.IsPlayer)
                        stateFlags.showArrivalIntentionSubMenu = true;

                    // With a ground frequency the aircraft is handed off and gets the handoff
                    // script; otherwise it gets the acknowledgement with a true argument and stays
                    // with this controller.
                    if (atcAI.Airport.hasGroundFrequency)
                    {
                        atcAI.HandoffAircraft(aircraft);
                        return (true, new TowerGroundHandoffScript(aircraft, atcAI, isProxy, true, true), aircraft);
                    }

                    return (true, new ClearOfRunwayAckScript(aircraft, atcAI, isProxy, true), aircraft);
                }
            }

            // A separate loop, so every plain report in the list is served before any report
            // carrying an intention.
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase req = atcAI.PendingRequests[i];

                // VFR_ClearOfRunwayWithIntentionRequest (VFR_ClearOfRunwayIntentionAction)
                // Player said "Clear of Runway" with an arrival intention — fire the taxi
                // script for that intention.
                if (req is VFR_ClearOfRunwayWithIntentionRequest vfrRequest)
                {
                    Aircraft aircraft = vfrRequest.Aircraft;

                    if (!ReturnListContains(atcAI.VFR_ControlledAircraft, aircraft))
                        continue;

                    atcAI.HandleRequest(req);
                    AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;
                    stateFlags.hasReportedClearOfRunway = true;

                    // An aircraft that has not landed gets only the acknowledgement; its chosen
                    // intention is ignored.
                    if (!stateFlags.hasLanded)
                        return (true, new ClearOfRunwayAckScript(aircraft, atcAI, isProxy, false), aircraft);

                    // Aircraft has landed — run the base ground arrival reset then
                    // fire the taxi script for the chosen arrival intention.
                    stateFlags.ResetForVFRGroundArrival();

                    if (aircraft.IsPlayer && atcAI.Airport != null)
                        atcAI.CommonData.PlayerData.NotifyLandedAt(atcAI.Airport.icaoId, aircraft.FlightPlan);

                    // Safety-belt: unregister from circuit.
                    if (atcAI.Airport?.airportInstance?.CircuitManager != null)
                        atcAI.Airport.airportInstance.CircuitManager.UnregisterCircuitAircraft(aircraft);
                    // Circuits and Departure arm their follow-up state. Parking and any other
                    // value fall straight through, so the taxi script alone covers them.
                    switch (vfrRequest.Intention)
                    {
                        case VFR_ArrivalIntentionAction.ArrivalIntention.Circuits:
                            stateFlags.BeginCircuitSessionFromGround();
                            break;

                        case VFR_ArrivalIntentionAction.ArrivalIntention.Departure:
                            stateFlags.SetLookingForVFRDeparture(true);
                            break;
                    }

                    // Unlike the plain report, this path never hands off to ground; the taxi
                    // script comes from the arrival taxi listener.
                    return (true, VFR_ArrivalTaxiRequestListener.BuildValidatedArrivalTaxiScript(aircraft, atcAI, isProxy), aircraft);
                }
            }

            // ---- Tick-based landing pipeline ----
            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                Aircraft vfrAircraft = atcAI.VFR_ControlledAircraft[i];
                AircraftStateFlags flags = vfrAircraft.AircraftStateFlags;

                // Aircraft already handed off are left for the next controller.
                if (atcAI.ReturnAircraftHandedOff(vfrAircraft))
                    continue;

                // ---- Stage 0.25: Deferred final clearance for players waiting (no clearance) ----
                // The player is in the circuit without a landing clearance. Once close to the
                // threshold, issue the clearance, or a go-around if the runway is blocked.
                if (vfrAircraft.IsPlayer
                    && atcAI.Airport.isPlayerAirport
                    && !flags.hasLandingClearance
                    && !flags.isVfrGoAround
                    && !flags.hasLanded
                    && flags.hasVFRClearance
                    && (flags.hasReportedCircuitIntentions || flags.hasReportedFinal)
                    && !vfrAircraft.AircraftData.IsOnGround)
                {
                    // This stage needs an assigned runway that exists in the airport's runway
                    // table; otherwise it is skipped and the later gates decide.
                    string rwy025 = flags.assignedRunway;
                    if (!string.IsNullOrEmpty(rwy025)
                        && atcAI.Airport.runwaysById.TryGetValue(rwy025, out RunwayDetails rwyObj025)
                        && rwyObj025 != null)
                    {
                        var cm025Zero = atcAI.Airport.airportInstance?.CircuitManager;
                        // Without a CircuitManager the leg is taken as Base, so the stage then
                        // fires only once final has been reported.
                        CircuitLeg leg025 = cm025Zero != null ? cm025Zero.GetCircuitLeg(vfrAircraft, rwy025) : CircuitLeg.Base;

                        // Fire "final" when on final leg, or on base once final has been reported.
                        bool eligibleAtFinalLeg = leg025 == CircuitLeg.Final
                            || (leg025 == CircuitLeg.Base && flags.hasReportedFinal);
                        if (eligibleAtFinalLeg)
                        {
                            // A missing airport counts as elevation 0. Example: elevation 400 and
                            // altitude 950 give 550 AGL; at a distance of 0.4, both limits are met
                            // and the stage fires.
                            int elevationFeet025 = atcAI.Airport?.elevationFeet ?? 0;
                            float aglFeet025 = vfrAircraft.AircraftData.Altitude - elevationFeet025;
                            float distMiles025Zero = TransformUtilities.WorldCoordDistanceMilesFloat(
                                rwyObj025.ReturnLandCoord(),
                                vfrAircraft.WorldPosition.worldCoord);
                            if (aglFeet025 <= 600f && distMiles025Zero <= 0.5f) // within 600ft AGL and 0.5nm of threshold
                            {
                                var rw025 = atcAI.Airport.airportInstance.RunwayController;
                                // The runway counts as blocked if any aircraft is on it or if any
                                // aircraft holds a landing clearance for it.
                                bool runwayOccupied025 = rw025.ReturnAllAircraftOnRunwayById(rwy025, vfrAircraft).Count > 0
                                    || rw025.HasAircraftClearedToLand(rwy025);

                                if (runwayOccupied025)
                                {
                                    EventLogger.Log($"[VFR - Debug] LandingHandler Stage0.25: {vfrAircraft.AircraftData.CallsignText} at {distMiles025Zero:F2}mi final with no clearance, runway {rwy025} blocked — issuing go-around", true);
                                    // The aircraft is dropped from the runway's approaching and
                                    // assigned lists before the go-around script is built.
                                    rw025.TryRemoveAircraftApproaching(rwy025, vfrAircraft);
                                    rw025.TryRemoveAircraftAssigned(rwy025, vfrAircraft);
                                    string dir025 = atcAI.Airport.GetCircuitDirection(rwy025);
                                    ScriptGenerator go025;
                                    // Here unlisted regions, UK included, fall to the UK script.
                                    switch (atcAI.VFRAIRegion)
                                    {
                                        case ControllerAI.AIRegion.US:
                                            go025 = new US_VFR_GoAroundScript(vfrAircraft, atcAI, isProxy, dir025, trafficInfo: "traffic on the runway");
                                            break;
                                        case ControllerAI.AIRegion.AU:
                                            go025 = new AU_VFR_GoAroundScript(vfrAircraft, atcAI, isProxy, dir025, trafficInfo: "traffic on the runway");
                                            break;
                                        default:
                                            go025 = new UK_VFR_GoAroundScript(vfrAircraft, atcAI, isProxy, dir025, trafficInfo: "traffic on the runway");
                                            break;
                                    }
                                    return (true, go025, vfrAircraft);
                                }
                                else
                                {
                                    EventLogger.Log($"[VFR - Debug] LandingHandler Stage0.25: {vfrAircraft.AircraftData.CallsignText} at {distMiles025Zero:F2}mi final with no clearance, runway {rwy025} clear — issuing clearance", true);
                                    // A missing intention defaults to a full stop, because the
                                    // landing stages below skip aircraft whose intention is None.
                                    if (flags.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.None)
                                    {
                                        flags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                                        flags.lastVfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                                    }
                                    // Marking final as reported lets later ticks pass the gate
                                    // below into the landing stages.
                                    flags.hasReportedFinal = true;
                                    ScriptGenerator clearScript025;
                                    switch (atcAI.VFRAIRegion)
                                    {
                                        case ControllerAI.AIRegion.US:
                                            clearScript025 = new US_VFR_ReportFinalScript(vfrAircraft, atcAI, isProxy, skipCallsignCheck: true);
                                            break;
                                        case ControllerAI.AIRegion.AU:
                                            clearScript025 = new AU_VFR_ReportFinalScript(vfrAircraft, atcAI, isProxy, skipCallsignCheck: true);
                                            break;
                                        default:
                                            clearScript025 = new UK_VFR_ReportFinalScript(vfrAircraft, atcAI, isProxy, skipCallsignCheck: true);
                                            break;
                                    }
                                    return (true, clearScript025, vfrAircraft);
                                }
                            }
                        }
                    }
                }

                // The rest of the pipeline runs only for aircraft that have reported final, hold
                // an intention and are not going around.
                if (!flags.hasReportedFinal ||
                    flags.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.None ||
                    flags.isVfrGoAround)
                    continue;

                // Only aircraft already in the landing phase are handled below.
                if (!flags.isLandingPhase)
                    continue;

                string assignedRunway = flags.assignedRunway;
                // Without a resolvable runway there is no threshold to measure from, so the
                // aircraft is skipped this tick.
                if (string.IsNullOrEmpty(assignedRunway) ||
                    !atcAI.Airport.runwaysById.TryGetValue(assignedRunway, out RunwayDetails runwayObj) ||
                    runwayObj == null)
                    continue;

                // ---- Stage 0: Runway ready and clearance pending — issue clearance as soon as runway is clear ----
                if (!flags.hasLandingClearance)
                {
                    // Occupancy is checked only at the player airport; elsewhere the deferred
                    // clearance is issued straight away.
                    if (atcAI.Airport.isPlayerAirport)
                    {
                        var rw0 = atcAI.Airport.airportInstance.RunwayController;
                        bool occupied0 = rw0.ReturnAllAircraftOnRunwayById(assignedRunway, vfrAircraft).Count > 0
                                      || rw0.HasAircraftClearedToLand(assignedRunway);
                        if (occupied0)
                            continue;
                    }

                    EventLogger.Log($"[VFR - Debug] LandingHandler Stage0: {vfrAircraft.AircraftData.CallsignText} runway {assignedRunway} now clear — issuing deferred clearance", true);
                    ScriptGenerator clearScript0;
                    switch (atcAI.VFRAIRegion)
                    {
                        case ControllerAI.AIRegion.US:
                            clearScript0 = new US_VFR_ReportFinalScript(vfrAircraft, atcAI, isProxy, skipCallsignCheck: true);
                            break;
                        case ControllerAI.AIRegion.AU:
                            clearScript0 = new AU_VFR_ReportFinalScript(vfrAircraft, atcAI, isProxy, skipCallsignCheck: true);
                            break;
                        default:
                            clearScript0 = new UK_VFR_ReportFinalScript(vfrAircraft, atcAI, isProxy, skipCallsignCheck: true);
                            break;
                    }
                    // As long as hasLandingClearance stays false, this stage ends the aircraft's
                    // processing, either by waiting or by issuing the clearance.
                    return (true, clearScript0, vfrAircraft);
                }

                WorldCoordinate runwayLandCoord = runwayObj.ReturnLandCoord();
                WorldCoordinate aircraftCoord = vfrAircraft.WorldPosition.worldCoord;

                // Block the runway when the aircraft gets close.
                if (!flags.blockedRunwayOnLanding)
                {
                    float distMiles = TransformUtilities.WorldCoordDistanceMilesFloat(runwayLandCoord, aircraftCoord);
                    // Beyond 1 the aircraft is left alone this tick, including the go-around check
                    // below, and blocking is retried on later ticks.
                    if (distMiles > 1f)
                        continue;

                    // Skip blocking for aircraft on downwind/crosswind/upwind — runway isn't
                    // imminent; adding them to takeoffLandings blocks the runway for everyone.
                    if (vfrAircraft.IsPlayer && flags.lookingForVFRCircuits)
                    {
                        // Without a CircuitManager no leg check is made and blocking goes ahead.
                        CircuitManager cmSkip = atcAI.Airport?.airportInstance?.CircuitManager;
                        if (cmSkip != null)
                        {
                            CircuitLeg legSkip = cmSkip.GetCircuitLeg(vfrAircraft, assignedRunway);
                            // Skipping leaves blockedRunwayOnLanding false, so the check repeats
                            // each tick until the aircraft reaches base or final.
                            if (legSkip == CircuitLeg.Downwind || legSkip == CircuitLeg.Crosswind || legSkip == CircuitLeg.Upwind)
                                continue;
                        }
                    }

                    if (atcAI.Airport.isPlayerAirport)
                    {
                        // The runway is registered as blocked only at the player airport, but the
                        // flag is set everywhere so this step runs once.
                        atcAI.Airport.airportInstance.RunwayController.AddAircraftToTakeoffLandings(assignedRunway, vfrAircraft);
                    }
                    flags.blockedRunwayOnLanding = true;
                    EventLogger.Log($"[VFR - Debug] LandingHandler Stage1: {vfrAircraft.AircraftData.CallsignText} blocked runway {assignedRunway} (short final)", true);
                }

                // Go around if the runway is still occupied within 0.5nm of the threshold.
                float stageDistMiles = TransformUtilities.WorldCoordDistanceMilesFloat(runwayLandCoord, aircraftCoord);
                // This runs every tick between blocking and touchdown. Unlike stage 0.25, only
                // aircraft physically on the runway count here; other clearances do not.
                if (flags.blockedRunwayOnLanding && flags.hasLandingClearance && !flags.hasLanded && stageDistMiles <= 0.5f)
                {
                    AirportRunwayController rwController = atcAI.Airport?.airportInstance?.RunwayController;
                    if (rwController != null)
                    {
                        List<Aircraft> aircraftOnRunway = rwController.ReturnAllAircraftOnRunwayById(assignedRunway, vfrAircraft);
                        if (aircraftOnRunway.Count > 0)
                        {
                            // Only the first occupant is named, and only in the log.
                            Aircraft blocker = aircraftOnRunway[0];
                            EventLogger.Log($"[VFR - Debug] LandingHandler Stage0.5: {vfrAircraft.AircraftData.CallsignText} go-around at 0.5nm — runway {assignedRunway} not clear ({blocker.AircraftData.CallsignText} on runway)", true);

                            // Leaving the approaching and assigned lists frees the runway slot
                            // before the circuit go-around.
                            rwController.TryRemoveAircraftApproaching(assignedRunway, vfrAircraft);
                            rwController.TryRemoveAircraftAssigned(assignedRunway, vfrAircraft);

                            string circuitDir = atcAI.Airport.GetCircuitDirection(assignedRunway);
                            string goAroundReason = "traffic on the runway";
                            ScriptGenerator goAroundScript;
                            // Unlisted regions, UK included, fall to the UK script.
                            switch (atcAI.VFRAIRegion)
                            {
                                case ControllerAI.AIRegion.US:
                                    goAroundScript = new US_VFR_GoAroundScript(vfrAircraft, atcAI, isProxy, circuitDir, goAroundReason);
                                    break;
                                case ControllerAI.AIRegion.AU:
                                    goAroundScript = new AU_VFR_GoAroundScript(vfrAircraft, atcAI, isProxy, circuitDir, goAroundReason);
                                    break;
                                default:
                                    goAroundScript = new UK_VFR_GoAroundScript(vfrAircraft, atcAI, isProxy, circuitDir, goAroundReason);
                                    break;
                            }
                            return (true, goAroundScript, vfrAircraft);
                        }
                    }
                }

                // ---- T&G / LowApproach / Stop&Go / TheOption ----
                if (flags.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.TouchAndGo ||
                    flags.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.LowApproach ||
                    flags.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.StopAndGo ||
                    flags.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.TheOption)
                {
                    // Stage 1.5: detect touchdown, then re-enter the circuit once past the landing point.
                    if (flags.blockedRunwayOnLanding)
                    {
                        // Capture the touchdown (low approaches never touch down).
                        if (flags.vfrLandingIntention != AircraftStateFlags.VFRLandingIntention.LowApproach
                            && vfrAircraft.AircraftData.IsOnGround
                            && !flags.hasLanded)
                        {
                            EventLogger.Log($"[VFR - Debug] LandingHandler Stage1.5: {vfrAircraft.AircraftData.CallsignText} touchdown detected ({flags.vfrLandingIntention})", true);
                            // hasLanded now marks the touchdown, so later ticks skip this branch
                            // and go to the threshold check. Low approaches never set it here.
                            flags.hasLanded = true;
                            if (atcAI.Airport.isPlayerAirport)
                            {
                                atcAI.Airport.airportInstance.RunwayController.TryRemoveAircraftApproaching(assignedRunway, vfrAircraft);
                                atcAI.Airport.airportInstance.RunwayController.TryRemoveAircraftAssigned(assignedRunway, vfrAircraft);
                                // Wake is recorded at touchdown, and the aircraft leaves the
                                // approaching and assigned lists but stays in takeoffLandings
                                // until the pass completes.
                                atcAI.Airport.airportInstance.RunwayController.AddWakeFromAircraft(assignedRunway, vfrAircraft);
                            }
                        }
                        else if (IsAircraftPastRunwayThreshold(vfrAircraft, runwayObj, atcAI.CommonData.PlayerData))
                        {
                            // Pass complete once the aircraft is at least 50ft AGL.
                            int elevationFeet = atcAI.Airport?.elevationFeet ?? 0;
                            // Example: elevation 300 and altitude 360 give 60 AGL, which completes
                            // the pass; an aircraft still rolling below 50 waits.
                            float agl = vfrAircraft.AircraftData.Altitude - elevationFeet;
                            if (agl >= 50f)
                            {
                                // Fallback: if touchdown detection missed, assume pass complete when the
                                // aircraft is on a climb-out leg of the circuit.
                                if (flags.vfrLandingIntention != AircraftStateFlags.VFRLandingIntention.LowApproach && !flags.hasLanded)
                                {
                                    // A null CircuitManager yields a null leg, which matches none
                                    // of the three legs, so this fallback then keeps waiting.
                                    CircuitLeg? currentLeg = atcAI.Airport.airportInstance?.CircuitManager?.GetCircuitLeg(vfrAircraft, assignedRunway);
                                    if (currentLeg != CircuitLeg.Upwind && currentLeg != CircuitLeg.Crosswind && currentLeg != CircuitLeg.Downwind)
                                        continue; // not on upwind, crosswind or downwind yet

                                    EventLogger.Log($"[VFR - Debug] LandingHandler Stage1.5: {vfrAircraft.AircraftData.CallsignText} T&G fallback — {currentLeg} + {agl:F0}ft AGL, assuming pass complete ({flags.vfrLandingIntention})", true);
                                    if (atcAI.Airport.isPlayerAirport)
                                    {
                                        atcAI.Airport.airportInstance.RunwayController.TryRemoveAircraftApproaching(assignedRunway, vfrAircraft);
                                        atcAI.Airport.airportInstance.RunwayController.TryRemoveAircraftAssigned(assignedRunway, vfrAircraft);
                                        atcAI.Airport.airportInstance.RunwayController.AddWakeFromAircraft(assignedRunway, vfrAircraft);
                                    }
                                }

                                // Unblock runway and clear approaching state — they're done with the pass.
                                if (atcAI.Airport.isPlayerAirport)
                                {
                                    AirportRunwayController rw = atcAI.Airport.airportInstance.RunwayController;
                                    // Undoes the earlier runway block so other traffic can use the
                                    // runway.
                                    rw.TryRemoveAircraftFromTakeoffLandings(assignedRunway, vfrAircraft);
                                    rw.TryRemoveAircraftFromOnRunway(assignedRunway, vfrAircraft);
                                }

                                EventLogger.Log($"[VFR - Debug] LandingHandler Stage1.5: {vfrAircraft.AircraftData.CallsignText} pass complete ({flags.vfrLandingIntention}), re-entering circuit, AGL={agl:F0}ft", true);
                                // The circuit re-entry reset readies the flags for the next
                                // circuit.
                                flags.ResetForCircuitReEntry();
                            }
                        }
                    }
                }
                else if (vfrAircraft.AircraftData.IsOnGround)
                {
                    // ---- Normal landing (FullStop): reset flags on touchdown ----
                    if (!flags.hasLanded)
                    {
                        // This repeats on every ground tick until the aircraft slows enough, which
                        // is harmless because these are removal calls.
                        if (atcAI.Airport.isPlayerAirport)
                        {
                            atcAI.Airport.airportInstance.RunwayController.TryRemoveAircraftApproaching(assignedRunway, vfrAircraft);
                            atcAI.Airport.airportInstance.RunwayController.TryRemoveAircraftAssigned(assignedRunway, vfrAircraft);
                        }

                        // Controlled landing: aircraft must decelerate below the speed threshold
                        // before we declare hasLanded and issue the vacate instruction.
                        int landingSpeedThreshold = vfrAircraft.IsPlayer ? 50 : 99;
                        // The threshold is 50 kt for the player and 99 kt for AI. For example, a
                        // player at 45 kt counts as landed but one at 60 kt does not; negative
                        // speeds are never accepted.
                        if (vfrAircraft.AircraftData.GroundSpeedKnots < landingSpeedThreshold
                            && vfrAircraft.AircraftData.GroundSpeedKnots >= 0)
                        {
                            EventLogger.Log($"[VFR - Debug] LandingHandler Stage3: {vfrAircraft.AircraftData.CallsignText} landed on {assignedRunway}, gs={vfrAircraft.AircraftData.GroundSpeedKnots}kts, issuing vacate", true);
                            flags.hasLanded = true;

                            if (atcAI.Airport.isPlayerAirport)
                                atcAI.Airport.airportInstance.RunwayController.AddWakeFromAircraft(assignedRunway, vfrAircraft);

                            VacateRunwayScript vacateScript = new VacateRunwayScript(vfrAircraft, atcAI, isProxy);
                            // The vacate instruction is returned once, because hasLanded now sends
                            // later ticks to the clear-of-runway check.
                            return (true, vacateScript, vfrAircraft);
                        }
                    }
                    else
                    {
                        // Aircraft has landed — check if it has cleared the runway physically,
                        // then reset for a new circuit entry.
                        if (AirportRunwayController.ReturnIsAircraftOnRunway(vfrAircraft, runwayObj, atcAI.CommonData.PlayerData, 30f))
                            continue;

                        EventLogger.Log($"[VFR - Debug] LandingHandler Stage4: {vfrAircraft.AircraftData.CallsignText} clear of {assignedRunway}, resetting VFR state{(atcAI.Airport.hasGroundFrequency ? ", handing off to ground" : ", no ground freq")}", true);
                        // Ground reset, landing record and circuit unregister mirror the
                        // clear-of-runway report path.
                        flags.ResetForVFRGroundArrival();

                        if (vfrAircraft.IsPlayer && atcAI.Airport != null)
                            atcAI.CommonData.PlayerData.NotifyLandedAt(atcAI.Airport.icaoId, vfrAircraft.FlightPlan);
                        // Safety-belt: unregister from circuit.
                        if (atcAI.Airport?.airportInstance?.CircuitManager != null)
                            atcAI.Airport.airportInstance.CircuitManager.UnregisterCircuitAircraft(vfrAircraft);

                        // If the airport has a ground frequency, hand the aircraft off so the GC
                        // can send it to parking.
                        if (atcAI.Airport.hasGroundFrequency)
                        {
                            // Without a ground frequency no script is returned; the flags are
                            // already reset and the scan moves on to the next aircraft.
                            atcAI.HandoffAircraft(vfrAircraft);
                            TowerGroundHandoffScript groundHandoffScript = new TowerGroundHandoffScript(vfrAircraft, atcAI, isProxy, false, true);
                            return (true, groundHandoffScript, vfrAircraft);
                        }
                    }
                }
            }

            // Reached when no request or aircraft needed a script on this evaluation.
            return (false, null, null);
        }

        /// <summary>
        /// Actions appear only for an aircraft still with this controller, landed, on the ground,
        /// not yet reported clear and intending a full stop.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;
            if (atcAI.ReturnAircraftHandedOff(aircraft))
                return null;
            if (!stateFlags.hasLanded)
                return null;
            if (stateFlags.hasReportedClearOfRunway)
                return null;
            if (!aircraft.AircraftData.IsOnGround)
                return null;
            if (stateFlags.vfrLandingIntention != AircraftStateFlags.VFRLandingIntention.FullStopLanding)
                return null;

            // No-ground-frequency airports: show the intention sub-menu directly.
            bool noGroundFreq = atcAI.Airport != null && !atcAI.Airport.hasGroundFrequency;
            // The player at an airport with no ground frequency picks an arrival intention here,
            // because no ground controller will ask. US wording says "Closed Traffic" where the
            // others say "Circuits".
            if (noGroundFreq && aircraft.IsPlayer)
            {
                bool isUs = atcAI.VFRAIRegion == ControllerAI.AIRegion.US;
                string circuitPhrase = isUs ? "Closed Traffic" : "Circuits";
                string circuitCallback = isUs ? "request taxi for closed traffic" : "request taxi for circuits";
                if (stateFlags.showClearOfRunwaySubMenu)
                {
                    return new List<PlayerAction>
                    {
                        new VFR_ClearOfRunwayIntentionAction(aircraft, commonData, VFR_ArrivalIntentionAction.ArrivalIntention.Parking, "Taxi to Parking", "request taxi to parking", 1),
                        new VFR_ClearOfRunwayIntentionAction(aircraft, commonData, VFR_ArrivalIntentionAction.ArrivalIntention.Circuits, circuitPhrase, circuitCallback, 2),
                        new VFR_ClearOfRunwayIntentionAction(aircraft, commonData, VFR_ArrivalIntentionAction.ArrivalIntention.Departure, "VFR Departure", "request taxi for VFR departure", 3),
                        new VFR_CancelSubMenuAction(aircraft, commonData),
                    };
                }
                // With the sub-menu closed, the expander is offered along with the same three
                // intentions marked voiceOnly and numbered 90–92.
                return new List<PlayerAction>
                {
                    new VFR_ClearOfRunwayExpanderAction(aircraft, commonData),
                    new VFR_ClearOfRunwayIntentionAction(aircraft, commonData, VFR_ArrivalIntentionAction.ArrivalIntention.Parking, "Taxi to Parking", "request taxi to parking", 90, voiceOnly: true),
                    new VFR_ClearOfRunwayIntentionAction(aircraft, commonData, VFR_ArrivalIntentionAction.ArrivalIntention.Circuits, circuitPhrase, circuitCallback, 91, voiceOnly: true),
                    new VFR_ClearOfRunwayIntentionAction(aircraft, commonData, VFR_ArrivalIntentionAction.ArrivalIntention.Departure, "VFR Departure", "request taxi for VFR departure", 92, voiceOnly: true),
                };
            }

            // Airports with a ground frequency, and AI aircraft, get only the plain
            // clear-of-runway report.
            return new List<PlayerAction>
            {
                new ReportClearOfRunwayAction(aircraft, commonData),
            };
        }

        // Returns true if the aircraft is beyond the runway's landing point along the runway direction.
        private static bool IsAircraftPastRunwayThreshold(Aircraft aircraft, RunwayDetails runway, PlayerData playerData)
        {
            // The projection of the direction to the aircraft onto the runway direction decides
            // the result. For example, with runway direction (0,0,1) and the aircraft 100 units
            // ahead along z, the dot product is 1, so it counts as past. An aircraft exactly on
            // the landing point gives a zero vector and a dot product of 0, so it does not count
            // as past.
            Vector3 runwayMid = runway.ReturnLandPos(playerData);
            Vector3 toAircraft = (aircraft.WorldPosition.Position - runwayMid).normalized;
            Vector3 runwayDir = runway.ReturnRunwayDir(playerData);
            return Vector3.Dot(runwayDir, toAircraft) > 0f;
        }
    }
}
