/*
 * Covers a VFR aircraft's first call before departure: a startup request answered per region, a
 * departure or closed-traffic clearance in the US, and an airways clearance at AU Class C fields.
 * OnEvaluate returns a script for the first pending request it can act on, trying a closed-traffic
 * redirect, then a US departure clearance request, then a startup request. Each of these paths
 * announces the aircraft and handles the request before returning.
 * ConsumeDepartureClearanceRequest also reads the speech transcript, so closed-traffic or
 * flight-following wording changes which script results. ReturnRequestActions offers these calls
 * only to an aircraft on the ground here that has no startup clearance, taxi instructions or VFR
 * clearance yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AICommunicationSystem.IFR;
using UnityEngine;
using Random = UnityEngine.Random;

namespace AICommunicationSystem.VFR {
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Delivery/Startup Request Listener")]
    public class VFR_StartupRequestListener : AITaskBase {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI,
            bool isProxy) {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++) {
                AtcRequestBase request = atcAI.PendingRequests[i];
                Aircraft aircraft = request.Aircraft;

                // The redirect type is tested first for each request. The flag set here stops
                // DetectClosedTrafficWords from leading to a second redirect in
                // ConsumeDepartureClearanceRequest.
                if (request is US_VFR_ClosedTrafficRedirectRequest redirectRequest) {
                    ScriptGenerator redirect = new US_VFR_ClosedTrafficRedirectScript(aircraft, atcAI, isProxy);
                    aircraft.AircraftStateFlags.usClosedTrafficRedirectIssued = true;
                    atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(redirectRequest);
                    return (true, redirect, aircraft);
                }

                if (request is US_VFR_DepartureClearanceRequest usDepRequest) {
                    ScriptGenerator depScript = ConsumeDepartureClearanceRequest(usDepRequest, atcAI, isProxy);
                    // A null script means the request had no aircraft; the request is not handled,
                    // and the scan continues.
                    if (depScript != null)
                        return (true, depScript, aircraft);
                    // No aircraft on the request: skip it
                    continue;
                }

                if (!(request is VFR_StartupRequest))
                    continue;

                ScriptGenerator newScript = null;
                switch (atcAI.VFRAIRegion) {
                    case ControllerAI.AIRegion.US:
                        newScript = new US_VFR_RequestClearanceScript(aircraft, atcAI, isProxy, false);
                        break;
                    case ControllerAI.AIRegion.UK:
                        newScript = new UK_VFR_RequestStartupScript(aircraft, atcAI, isProxy, false);
                        break;
                    case ControllerAI.AIRegion.AU:
                        newScript = new AU_VFR_RequestStartupScript(aircraft, atcAI, isProxy, false);
                        break;
                }

                // hasStartupClearance is set as soon as the script is built, which also stops
                // ReturnRequestActions from offering startup to this aircraft again.
                aircraft.AircraftStateFlags.hasStartupClearance = true;
                atcAI.AnnounceAircraft(aircraft);
                atcAI.HandleRequest(request);
                return (true, newScript, aircraft);
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI,
            CommonData commonData) {
            // All three regions share these gates: the aircraft must be on the ground at this
            // airport with no startup clearance, taxi instructions or VFR clearance.
            if (aircraft.AircraftStateFlags.hasDescentInstruction)
                return null;
            if (!aircraft.AircraftData.IsOnGround)
                return null;
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft))
                return null;
            if (aircraft.AircraftStateFlags.hasStartupClearance)
                return null;
            if (aircraft.AircraftStateFlags.hasTaxiInstructions)
                return null;
            if (aircraft.AircraftStateFlags.hasVFRClearance)
                return null;

            // The US branch offers only departure-clearance calls, and only to VFR aircraft
            // without an issued clearance at Class B or C surface areas; the closed-traffic action
            // is built hidden. The startup options below are never reached for US controllers.
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US) {
                if (!aircraft.AircraftStateFlags.isVfr)
                    return null;
                if (aircraft.AircraftStateFlags.usVfrDepartureClearanceIssued)
                    return null;
                UsAirspaceInfo info = UsAirspaceClassification.Classify(atcAI.Airport);
                if (info.surfaceClass != UsSurfaceClass.Bravo && info.surfaceClass != UsSurfaceClass.Charlie)
                    return null;
                return new List<PlayerAction> {
                    new US_VFR_RequestDepartureClearanceAction(aircraft, commonData),
                    new US_VFR_RequestDepartureClearanceAction(aircraft, commonData, true),
                    new US_VFR_RequestClosedTrafficClearanceAction(aircraft, commonData) { showAction = false }
                };
            }

            if (aircraft.FlightPlan.holdForRelease)
                return null;
            // The startup sub-menu shows circuits and departure intentions, numbered 1 and 2, plus
            // a cancel entry.
            if (aircraft.AircraftStateFlags.showStartupIntentionSubMenu) {
                List<PlayerAction> subActions = new List<PlayerAction> {
                    new VFR_StartupIntentionAction(aircraft, commonData,
                        VFR_StartupIntentionAction.StartupIntention.Circuits, "Startup: Circuits", 1),
                    new VFR_StartupIntentionAction(aircraft, commonData,
                        VFR_StartupIntentionAction.StartupIntention.Departure, "Startup: Departure", 2),
                    new VFR_CancelSubMenuAction(aircraft, commonData)
                };
                return subActions;
            }

            List<PlayerAction> actions = new List<PlayerAction> { new VFR_StartupRequestAction(aircraft, commonData) };

            // AU Class C fields offer an airways clearance ahead of the startup request
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.AU && aircraft.AircraftStateFlags.isVfr &&
                !aircraft.AircraftStateFlags.usVfrDepartureClearanceIssued &&
                AuAirspaceClassification.Classify(atcAI.Airport).surfaceClass == AuSurfaceClass.Charlie)
                actions.Insert(0, new AU_VFR_RequestAirwaysClearanceAction(aircraft, commonData));
            return actions;
        }

        /// <summary>
        /// Stages the departure-clearance script for a request and marks the aircraft state.
        /// Returns null when the request has no aircraft.
        /// </summary>
        internal static ScriptGenerator ConsumeDepartureClearanceRequest(US_VFR_DepartureClearanceRequest usDepRequest,
            ControllerAI atcAI, bool isProxy) {
            Aircraft aircraft = usDepRequest.Aircraft;
            if (aircraft == null)
                return null;
            // Flight following counts when the request carries it or when the transcript mentions
            // it.
            bool wantsFlightFollowing = usDepRequest.wantsFlightFollowing ||
                                        DetectFlightFollowingWords(atcAI);
            // Announcing and handling run before the branches, so the request is consumed
            // whichever script results.
            atcAI.AnnounceAircraft(aircraft);
            atcAI.HandleRequest(usDepRequest);

            // Closed-traffic wording in the transcript redirects the aircraft instead of clearing it out
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US &&
                !aircraft.AircraftStateFlags.usClosedTrafficRedirectIssued &&
                DetectClosedTrafficWords(atcAI)) {
                aircraft.AircraftStateFlags.usClosedTrafficRedirectIssued =
                    true;
                return new US_VFR_ClosedTrafficRedirectScript(
                    aircraft, atcAI, isProxy);
            }

            // AU issues an airways clearance instead
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.AU)
                return new AU_VFR_AirwaysClearanceScript(aircraft, atcAI, isProxy, wantsFlightFollowing);

            // Any region other than AU falls through to the US departure clearance, built with the
            // airport's surface class.
            UsAirspaceInfo info = UsAirspaceClassification.Classify(atcAI.Airport);
            return new US_VFR_DepartureClearanceScript(aircraft, atcAI, isProxy, info.surfaceClass, wantsFlightFollowing);
        }

    /// <summary>
    /// Reads the current transcript words, falling back to the last ones when it is empty, and
    /// matches on lowercased text; e.g. "request following" returns true through the second check.
    /// </summary>
    internal static bool DetectFlightFollowingWords(ControllerAI atcAI) {
      List<string> words = atcAI
        .CommonData
        .SpeechTranscription
        .Words;
      if (words.Count == 0) {
        // Intentional action path: Words may be empty — always fall back to LastWords
        words = atcAI.CommonData.SpeechTranscription.LastWords;
      }

      if (words.Count == 0) {
        return false;
      }

      string text = string.Join(" ", words).ToLowerInvariant();
      return text.Contains("flight following") || text.Contains("following");
    }

        /// <summary>
        /// Uses the same transcript fallback as DetectFlightFollowingWords; e.g. "VFR departure,
        /// stay in the pattern" lowercases and matches.
        /// </summary>
        internal static bool DetectClosedTrafficWords(ControllerAI atcAI) {
            List<string> words = atcAI.CommonData.SpeechTranscription.Words;
            if (words.Count == 0)
                // Intentional action path: Words may be empty — always fall back to LastWords
                words = atcAI.CommonData.SpeechTranscription.LastWords;
            if (words.Count == 0)
                return false;
            // Words are joined with spaces before matching, so a multi-word phrase spread over
            // separate list entries still matches.
            string text = string.Join(" ", words).ToLowerInvariant();
            return text.Contains("closed traffic") || text.Contains("closed pattern") ||
                text.Contains("pattern work") || text.Contains("stay in the pattern") ||
                text.Contains("remain in the pattern");
        }
    }
}
