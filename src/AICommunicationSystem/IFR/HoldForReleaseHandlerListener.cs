/*
 * Runs the hold-for-release flow for IFR departures. OnEvaluate first refreshes the actions, one
 * time, of each airborne player departure that held for release and had takeoff clearance. It then
 * takes the first pending HoldForReleaseRequest: it clears the hold-short and line-up-and-wait
 * instructions, grants takeoff clearance, marks the request handled and returns the release
 * script. ReturnRequestActions offers that request only to a grounded aircraft that has an IFR
 * clearance and a hold-for-release flight plan but no runway instruction yet.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Center/Hold For Release Listener")]
    public class HoldForReleaseHandlerListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Once a player departure that was held for release and has takeoff clearance
            // is airborne, refresh its actions one time.
            for (int i = 0; i < atcAI.IFR_ControlledAircraft.Count; i++)
            {
                var candidate = atcAI.IFR_ControlledAircraft[i];
                var flags = candidate.AircraftStateFlags;
                if (candidate.IsPlayer
                    && candidate.FlightPlan.holdForRelease
                    && flags.hasTakeoffClearance
                    && !candidate.AircraftData.IsOnGround
                    && !flags.refreshedOnHoldForRelease)
                {
                    // The flag is set before the refresh so that later evaluations skip this
                    // aircraft.
                    flags.refreshedOnHoldForRelease = true;
                    atcAI.TryRefreshActions(candidate);
                }
            }

            for (int r = 0; r < atcAI.PendingRequests.Count; r++)
            {
                var atcRequest = atcAI.PendingRequests[r];

                Aircraft aircraft8 = atcRequest.Aircraft;
                AircraftStateFlags flags8 = aircraft8.AircraftStateFlags;

                // ---- 8. HOLD FOR RELEASE ----
                if (atcRequest is HoldForReleaseRequest)
                {
                    HoldForReleaseClearanceScript hold_script =
                        new HoldForReleaseClearanceScript(aircraft8, atcAI, isProxy, false);
                    flags8.holdShortRunwayInstruction = false;
                    flags8.lineupAndWaitInstruction = false;
                    // Once hasTakeoffClearance is set, ReturnRequestActions returns null for this
                    // aircraft, so the player is no longer offered the release request.
                    flags8.hasTakeoffClearance = true;
                    atcAI.HandleRequest(atcRequest);

                    // Only the first hold-for-release request is served per evaluation; any others
                    // stay pending for later calls.
                    return (true, hold_script, atcRequest.Aircraft);
                }
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI,
            CommonData commonData)
        {
            // Each guard returns null, which means no action is offered; an action list is built
            // only when all seven guards pass.
            if (aircraft.AircraftStateFlags.isLandingPhase) return null;
            if (!aircraft.AircraftData.IsOnGround) return null;
            if (!aircraft.AircraftStateFlags.hasIfrClearance) return null;
            if (aircraft.AircraftStateFlags.hasTakeoffClearance) return null;
            if (aircraft.AircraftStateFlags.lineupAndWaitInstruction) return null;
            if (aircraft.AircraftStateFlags.holdShortRunwayInstruction) return null;
            if (!aircraft.FlightPlan.holdForRelease) return null;

            return new List<PlayerAction>()
            {
                new HoldForReleaseRequestAction(aircraft, commonData),
            };
        }
    }
}
