/*
 * Handles circuit reporting for VFR aircraft at the tower. OnEvaluate runs three passes in order
 * and stops at the first that yields a reply. The first hands off airborne circuit aircraft whose
 * runway maps to a different tower frequency. The second answers pending report requests with the
 * region's script, after checking a player's actual leg. The third queues a report request for
 * each AI circuit aircraft found on the reporting leg, for the second pass to answer on a later
 * call. The flag hasReportedCircuitIntentions links the passes, blocking a second auto-prompt and
 * the player's report menu, which ReturnRequestActions builds.
 */
using UnityEngine;
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Tower/Report Intentions Request Handler Listener")]
    public class VFR_ReportCircuitIntentionsHandlerListener : AITaskBase
    {
        /// <summary>
        /// Replies for at most one aircraft per call. It returns (false, null, null) when nothing
        /// was answered, including after the last pass has queued requests.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // The handoff pass runs only when this controller is on the tower frequency and has an
            // airport.
            if (atcAI.CommDetails.frequency == Frequency.Tower && atcAI.Airport != null)
            {
                for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
                {
                    Aircraft aircraft = atcAI.VFR_ControlledAircraft[i];
                    // Only airborne circuit aircraft that hold VFR clearance and have not already
                    // been handed off qualify.
                    if (aircraft == null || aircraft.AircraftData.IsOnGround || !aircraft.AircraftStateFlags.hasVFRClearance
                        || !aircraft.AircraftStateFlags.lookingForVFRCircuits || atcAI.ReturnAircraftHandedOff(aircraft))
                        continue;
                    
                    var runway = aircraft.AircraftStateFlags.assignedRunway;
                    if (string.IsNullOrEmpty(runway)) continue;
                    // The tower frequency is looked up for the aircraft's assigned runway, so it
                    // can differ from this controller's. Example: if the lookup returns a comm
                    // value other than this controller's commValue, the aircraft is handed off; an
                    // empty result or the same value skips it.
                    var towerComm = atcAI.Airport.ReturnFrequencyByType(Frequency.Tower, atcAI.CommonData, runway);
                    if (string.IsNullOrEmpty(towerComm) || towerComm == atcAI.CommDetails.commValue) continue;

                    EventLogger.Log($"[VFR - Debug] ReportIntentions: {aircraft.AircraftData.CallsignText} circuit handoff {atcAI.CommDetails.commValue} → {towerComm} (runway {runway})", true);
                    // The shortened callsign is transferred before the handoff. The receiving
                    // controller is found through the OnFrequencyRequestByComm delegate and
                    // announces the aircraft only if it has not done so already, which avoids a
                    // second announcement.
                    atcAI.TransferShortenedCallsign(aircraft, towerComm);
                    atcAI.HandoffAircraft(aircraft);
                    var receiverTower = atcAI.CommonData?.OnFrequencyRequestByComm?.Invoke(aircraft, towerComm);
                    if (receiverTower != null && !receiverTower.ReturnAircraftAnnounced(aircraft))
                        receiverTower.AnnounceAircraft(aircraft);
                    var circuitScript = new VFR_CircuitTowerHandoffScript(aircraft, atcAI, isProxy);
                    return (true, circuitScript, aircraft);
                }
            }

            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];
                var aircraft = request.Aircraft;
                // All three report request types are accepted whatever the current region.
                if (request is UK_VFR_ReportIntentionsRequest || request is VFR_ReportDownwindRequest || request is AU_VFR_ReportBaseRequest)
                {
                    // Only player aircraft are position-checked, against the leg CircuitManager
                    // computes for the runway. AI requests come from the last pass, which already
                    // required the aircraft to be on the reporting leg.
                    if (aircraft.IsPlayer)
                    {
                        var runway = aircraft.AircraftStateFlags.assignedRunway;
                        var expectedLeg = GetReportLegForRegion(atcAI.VFRAIRegion);
                        var realLeg = atcAI.Airport.airportInstance.CircuitManager.GetCircuitLeg(aircraft, runway);
                        
                        // A report from the wrong leg gets a confirm-position reply instead.
                        // CircuitLeg.None is not treated as a mismatch. Example: expected Downwind
                        // and actual Base gives the confirm script; actual None falls through to
                        // the normal reply.
                        if (realLeg != expectedLeg && realLeg != CircuitLeg.None)
                        {
                            EventLogger.Log($"[VFR - Debug] ReportIntentions: Player position mismatch, expected={expectedLeg} actual={realLeg}, confirming position", true);
                            var confirmScript = new VFR_ConfirmPositionScript(aircraft, atcAI, isProxy, atcAI.VFRAIRegion);
                            // The request is closed, but hasReportedCircuitIntentions stays unset,
                            // so ReturnRequestActions still offers the report to the player.
                            atcAI.HandleRequest(request);
                            return (true, confirmScript, aircraft);
                        }
                    }

                    // The script is chosen by the region, not by the request type; a region other
                    // than US, UK or AU leaves it null.
                    ScriptGenerator script = null;
                    switch (atcAI.VFRAIRegion)
                    {
                        case ControllerAI.AIRegion.US:
                            script = new US_VFR_ReportDownwindScript(aircraft, atcAI, isProxy, false, false);
                            break;
                        case ControllerAI.AIRegion.UK:
                            script = new UK_VFR_ReportIntentionsScript(aircraft, atcAI, isProxy, false, false);
                            break;
                        case ControllerAI.AIRegion.AU:
                            script = new AU_VFR_ReportBaseScript(aircraft, atcAI, isProxy, false, false);
                            break;
                    }

                    EventLogger.Log($"[VFR - Debug] ReportIntentions: {aircraft.AircraftData.CallsignText} reporting ({atcAI.VFRAIRegion}), isGoAround={aircraft.AircraftStateFlags.isVfrGoAround}", true);
                    // Once the reply is built, hasReportedCircuitIntentions stops both the
                    // auto-prompt in the last pass and the report menu for this aircraft. The
                    // go-around flag is cleared after it has been logged.
                    atcAI.HandleRequest(request);
                    aircraft.AircraftStateFlags.hasReportedCircuitIntentions = true;
                    aircraft.AircraftStateFlags.isVfrGoAround = false;
                    return (true, script, aircraft);
                }
            }
            
            // Downwind for every region, as GetReportLegForRegion returns.
            CircuitLeg reportLeg = GetReportLegForRegion(atcAI.VFRAIRegion);
            
            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                var aircraft = atcAI.VFR_ControlledAircraft[i];
                // Covers AI aircraft only, and only those that are airborne, VFR-cleared, flying
                // circuits and have not yet reported.
                if (aircraft == null || aircraft.IsPlayer || aircraft.AircraftData.IsOnGround ||
                    !aircraft.AircraftStateFlags.hasVFRClearance || aircraft.AircraftStateFlags.hasReportedCircuitIntentions ||
                    !aircraft.AircraftStateFlags.lookingForVFRCircuits)
                    continue;

                // The AI leg comes from lastKnownCircuitLeg on the flags, not from CircuitManager
                // as in the player check above.
                var currentLeg = aircraft.AircraftStateFlags.lastKnownCircuitLeg;

                if (currentLeg == reportLeg)
                {
                    EventLogger.Log($"[VFR - Debug] ReportIntentions: AI {aircraft.AircraftData.CallsignText} auto-prompted on {currentLeg}", true);
                    
                    // The queued request uses the region's type, with the US downwind request for
                    // any region other than UK and AU. Each of these types is one the
                    // pending-request pass answers.
                    AtcRequestBase request = atcAI.VFRAIRegion switch
                    {
                        ControllerAI.AIRegion.UK => new UK_VFR_ReportIntentionsRequest(aircraft),
                        ControllerAI.AIRegion.AU => new AU_VFR_ReportBaseRequest(aircraft),
                        _ => new VFR_ReportDownwindRequest(aircraft)
                    };
                    atcAI.AddRequest(request);
                    
                    // Set when the request is queued, so the aircraft is not prompted again on the
                    // next call while it is still on the same leg.
                    aircraft.AircraftStateFlags.hasReportedCircuitIntentions = true;
                }
            }

            return (false, null, null);
        }
        
        /// <summary>
        /// Builds the player's report menu. Each failed gate returns null; otherwise the result is
        /// an intention submenu, a quick report plus an Other entry, or a single report action.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (VFR_TowerJoinCheckInAction.IsAwaitingTowerCheckIn(aircraft, atcAI))
                return null;
            if (aircraft.AircraftData.IsOnGround)
                return null;
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft))
                return null;
            if (!aircraft.AircraftStateFlags.hasVFRClearance)
                return null;
            // An overhead join must report deadside before the circuit report is offered.
            if (aircraft.AircraftStateFlags.isOverheadJoin && !aircraft.AircraftStateFlags.hasReportedDeadside)
                return null;
            
            var pendingIntention = aircraft.AircraftStateFlags.lastVfrLandingIntention;
            // Below 100 ft above field elevation, an aircraft with a pending touch-and-go,
            // stop-and-go, option or low approach is offered no report; FullStopLanding and None
            // pass this check. Without an airport the elevation counts as 0. Example: altitude 450
            // with elevation 380 gives 70, which is under 100, so nothing is offered.
            if ((pendingIntention == AircraftStateFlags.VFRLandingIntention.StopAndGo
                    || pendingIntention == AircraftStateFlags.VFRLandingIntention.TouchAndGo
                    || pendingIntention == AircraftStateFlags.VFRLandingIntention.TheOption
                    || pendingIntention == AircraftStateFlags.VFRLandingIntention.LowApproach)
                && aircraft.AircraftData.Altitude - (atcAI.Airport?.elevationFeet ?? 0) < 100f)
                return null;
            
            if (!aircraft.AircraftStateFlags.lookingForVFRCircuits)
                return null;
            if (aircraft.AircraftStateFlags.hasReportedCircuitIntentions)
                return null;

            // The submenu leaves out the intention already chosen. priority increments only when
            // an entry is added, so the entries are numbered from 1 without gaps. Example: US with
            // TouchAndGo current lists Full Stop 1, Low Approach 2, Stop & Go 3, The Option 4. US
            // offers up to five intentions, UK three and AU four; any other region gets only the
            // cancel entry.
            if (aircraft.AircraftStateFlags.showCircuitIntentionSubMenu)
            {
                var currentIntention = aircraft.AircraftStateFlags.lastVfrLandingIntention;
                string baseName = "Downwind";
                var actions = new List<PlayerAction>();
                int priority = 1;
                switch (atcAI.VFRAIRegion)
                {
                    case ControllerAI.AIRegion.US:
                        if (currentIntention != AircraftStateFlags.VFRLandingIntention.TouchAndGo)
                            actions.Add(new US_VFR_ReportDownwindIntentionAction(aircraft, commonData, AircraftStateFlags.VFRLandingIntention.TouchAndGo, $"{baseName}: Touch & Go", priority++));
                        if (currentIntention != AircraftStateFlags.VFRLandingIntention.FullStopLanding)
                            actions.Add(new US_VFR_ReportDownwindIntentionAction(aircraft, commonData, AircraftStateFlags.VFRLandingIntention.FullStopLanding, $"{baseName}: Full Stop", priority++));
                        if (currentIntention != AircraftStateFlags.VFRLandingIntention.LowApproach)
                            actions.Add(new US_VFR_ReportDownwindIntentionAction(aircraft, commonData, AircraftStateFlags.VFRLandingIntention.LowApproach, $"{baseName}: Low Approach", priority++));
                        if (currentIntention != AircraftStateFlags.VFRLandingIntention.StopAndGo)
                            actions.Add(new US_VFR_ReportDownwindIntentionAction(aircraft, commonData, AircraftStateFlags.VFRLandingIntention.StopAndGo, $"{baseName}: Stop & Go", priority++));
                        if (currentIntention != AircraftStateFlags.VFRLandingIntention.TheOption)
                            actions.Add(new US_VFR_ReportDownwindIntentionAction(aircraft, commonData, AircraftStateFlags.VFRLandingIntention.TheOption, $"{baseName}: The Option", priority++));
                        break;
                    case ControllerAI.AIRegion.UK:
                        if (currentIntention != AircraftStateFlags.VFRLandingIntention.TouchAndGo)
                            actions.Add(new UK_VFR_ReportIntentionAction(aircraft, commonData, AircraftStateFlags.VFRLandingIntention.TouchAndGo, $"{baseName}: Touch & Go", priority++));
                        if (currentIntention != AircraftStateFlags.VFRLandingIntention.FullStopLanding)
                            actions.Add(new UK_VFR_ReportIntentionAction(aircraft, commonData, AircraftStateFlags.VFRLandingIntention.FullStopLanding, $"{baseName}: Full Stop", priority++));
                        if (currentIntention != AircraftStateFlags.VFRLandingIntention.LowApproach)
                            actions.Add(new UK_VFR_ReportIntentionAction(aircraft, commonData, AircraftStateFlags.VFRLandingIntention.LowApproach, $"{baseName}: Low Approach", priority++));
                        break;
                    case ControllerAI.AIRegion.AU:
                        if (currentIntention != AircraftStateFlags.VFRLandingIntention.TouchAndGo)
                            actions.Add(new AU_VFR_ReportDownwindIntentionAction(aircraft, commonData, AircraftStateFlags.VFRLandingIntention.TouchAndGo, $"{baseName}: Touch & Go", priority++));
                        if (currentIntention != AircraftStateFlags.VFRLandingIntention.FullStopLanding)
                            actions.Add(new AU_VFR_ReportDownwindIntentionAction(aircraft, commonData, AircraftStateFlags.VFRLandingIntention.FullStopLanding, $"{baseName}: Full Stop", priority++));
                        if (currentIntention != AircraftStateFlags.VFRLandingIntention.LowApproach)
                            actions.Add(new AU_VFR_ReportDownwindIntentionAction(aircraft, commonData, AircraftStateFlags.VFRLandingIntention.LowApproach, $"{baseName}: Low Approach", priority++));
                        if (currentIntention != AircraftStateFlags.VFRLandingIntention.StopAndGo)
                            actions.Add(new AU_VFR_ReportDownwindIntentionAction(aircraft, commonData, AircraftStateFlags.VFRLandingIntention.StopAndGo, $"{baseName}: Stop & Go", priority++));
                        break;
                }
                // The cancel entry is appended after the intentions in every region.
                actions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                return actions;
            }

            // With an intention already chosen, the menu pairs a quick report with a region report
            // action renamed to Other at priority 2. Regions other than US and AU use the UK
            // action.
            if (aircraft.AircraftStateFlags.lastVfrLandingIntention != AircraftStateFlags.VFRLandingIntention.None)
            {
                var quickAction = new VFR_ReportDownwindQuickAction(aircraft, commonData);

                PlayerAction otherAction = atcAI.VFRAIRegion switch
                {
                    ControllerAI.AIRegion.US => new US_VFR_ReportDownwindAction(aircraft, commonData),
                    ControllerAI.AIRegion.UK => new UK_VFR_ReportIntentionsAction(aircraft, commonData),
                    ControllerAI.AIRegion.AU => new AU_VFR_ReportBaseAction(aircraft, commonData),
                    _                       => new UK_VFR_ReportIntentionsAction(aircraft, commonData)
                };
                string baseName = "Downwind";
                otherAction.actionName = $"{baseName}: Other";
                otherAction.priority = 2;

                return new List<PlayerAction> { quickAction, otherAction };
            }

            // With no intention yet, a single region report action is offered, again defaulting to
            // the UK action.
            PlayerAction reportAction = atcAI.VFRAIRegion switch
            {
                ControllerAI.AIRegion.US => new US_VFR_ReportDownwindAction(aircraft, commonData),
                ControllerAI.AIRegion.UK => new UK_VFR_ReportIntentionsAction(aircraft, commonData),
                ControllerAI.AIRegion.AU => new AU_VFR_ReportBaseAction(aircraft, commonData),
                _                       => new UK_VFR_ReportIntentionsAction(aircraft, commonData)
            };

            return new List<PlayerAction> { reportAction };
        }

        /// <summary>
        /// Ignores the region and returns Downwind.
        /// </summary>
        private static CircuitLeg GetReportLegForRegion(ControllerAI.AIRegion region)
        {
            return CircuitLeg.Downwind;
        }
    }
}
