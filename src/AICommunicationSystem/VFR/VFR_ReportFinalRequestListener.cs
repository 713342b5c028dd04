/*
 * Handles the pilot's "Report Final" call and decides when the action is offered. When a
 * VFR_ReportFinalRequest is pending, OnEvaluate fills in a full-stop intention if none was chosen
 * and consumes the request. It then marks the aircraft as on final and in the landing phase. If
 * the assigned runway at the player's airport is busy, the tower answers with a continue;
 * otherwise it uses the region's report-final script. ReturnRequestActions offers the action only
 * once circuit intentions are reported, and never while the aircraft is extending downwind or
 * orbiting.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenuAttribute(menuName = "TorriLio/AITasks/VFR/Tower/Report Final Request Listener")]
    public class VFR_ReportFinalRequestListener : AITaskBase
    {
        /// <summary>
        /// Only the first VFR_ReportFinalRequest in list order is processed per call; other request
        /// types in the list are left untouched.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var req = atcAI.PendingRequests[i];
                Aircraft ac = req.Aircraft;
                if (req is VFR_ReportFinalRequest)
                {
                    AircraftStateFlags flags = ac.AircraftStateFlags;
                    // Pattern-aware final calls imply a full-stop intent when the pilot cold-asks
                    // "Report Final". Flights that want a touch-and-go, stop-and-go, low approach
                    // or go-around state that explicitly via the standalone Intentions action.
                    if (flags.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.None)
                    {
                        // The current and the remembered intention are both set to full stop so
                        // they agree; any intention the pilot already chose is left as it is.
                        flags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                        flags.lastVfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                    }

                    string assignedRwy = flags.assignedRunway;
                    // Stays false when no runway is assigned or the airport is not the player's,
                    // so those cases always go straight to the region clearance script.
                    bool runwayOccupied = false;
                    // Only check when a runway name is known and this is the player's airport.
                    if (!string.IsNullOrEmpty(assignedRwy) && atcAI.Airport.isPlayerAirport)
                    {
                        AirportRunwayController runwayController = atcAI.Airport.airportInstance.RunwayController;
                        // Inbound landing clearances count as "occupied" because final calls
                        // happen ~2 miles out — committing another aircraft to landing now would
                        // put both aircraft on the runway simultaneously.
                        runwayOccupied = runwayController.ReturnHasAircraftTakingOffOrLanding(assignedRwy, ac) != null
                            || runwayController.HasAircraftClearedToLand(assignedRwy, ac);
                    }

                    // The request is consumed before either branch, so it is gone whether the
                    // tower clears the landing or only says continue.
                    atcAI.HandleRequest(req);      // removes & cancels refresh actions

                    // Setting hasReportedFinal hides the action on the next ReturnRequestActions
                    // call, and any earlier go-around state is cleared for this approach.
                    flags.hasReportedFinal = true;
                    flags.isLandingPhase = true;
                    flags.isVfrGoAround = false;

                    if (runwayOccupied)
                    {
                        // The tower acknowledges the pilot's report without issuing the
                        // landing clearance until the runway is free.
                        EventLogger.Log(
                            $"[VFR - Debug] ReportFinal: {ac.AircraftData.CallsignText} runway {assignedRwy} occupied — acknowledging with continue, deferring clearance", true);
                        // Records that a continue was spoken instead of a clearance, and no region
                        // script is built on this path.
                        flags.hasSpokenContinue = true;
                        ScriptGenerator holdGen = new IFR.TowerLandingContinueScript(ac, atcAI, isProxy, false);
                        return (true, holdGen, ac);
                    }

                    // For a region outside US, UK and AU, gen stays null and the method still
                    // returns (true, null, ac) after logging.
                    ScriptGenerator gen = null;
                    switch (atcAI.VFRAIRegion)
                    {
                        case ControllerAI.AIRegion.US: gen = new US_VFR_ReportFinalScript(ac, atcAI, isProxy, false, false); break;
                        case ControllerAI.AIRegion.UK: gen = new UK_VFR_ReportFinalScript(ac, atcAI, isProxy, false, false); break;
                        case ControllerAI.AIRegion.AU: gen = new AU_VFR_ReportFinalScript(ac, atcAI, isProxy, false, false); break;
                        default: EventLogger.Log("[VFR - Debug] VFR_ReportFinalRequestListener: Error.. unknown AI Region supplied", true); break;
                    }

                    return (true, gen, ac);
                }
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (aircraft.AircraftData.IsOnGround) return null;
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            if (!aircraft.AircraftStateFlags.hasVFRClearance) return null;
            // A US aircraft that is still looking for circuits gets no final action, while the
            // same flag in UK or AU does not block it.
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US && aircraft.AircraftStateFlags.lookingForVFRCircuits) return null;
            if (!aircraft.AircraftStateFlags.hasReportedCircuitIntentions) return null;
            if (aircraft.AircraftStateFlags.hasReportedFinal) return null;
            if (aircraft.AircraftStateFlags.isExtendingDownwind) return null;
            if (aircraft.AircraftStateFlags.isOrbiting) return null;

            // Only AU builds the action with automatic outbound joining; US and UK pass false.
            bool autoJoinOutbound = atcAI.VFRAIRegion == ControllerAI.AIRegion.AU;
            return new List<PlayerAction>
            {
                new VFR_ReportFinalAction(aircraft, commonData, autoJoinOutbound)
            };
        }
    }
}
