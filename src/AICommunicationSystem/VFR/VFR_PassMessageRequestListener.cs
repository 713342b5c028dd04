/*
 * Lets a VFR aircraft ask to pass a message, outside US regions. OnEvaluate turns the first
 * VFR_PassMessageRequest found while comms are free into a pass-message script, handling the
 * request before returning. ReturnRequestActions offers the call only to an airborne, not yet
 * announced aircraft that is neither held for release nor awaiting a tower check-in, and never on
 * approach, departure or center frequencies.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR {
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Common/Pass Message Request Listener")]
    public class VFR_PassMessageRequestListener : AITaskBase {
        public override (
            bool,
            ScriptGenerator,
            Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy) {
            // US regions have no pass-message call, so both evaluation and the menu return nothing
            // there.
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US)
                return (false, null, null);

            for (int i = 0; i < atcAI.PendingRequests.Count; i++) {
                AtcRequestBase request = atcAI.PendingRequests[i];
                Aircraft aircraft = request.Aircraft;

                if (!(request is VFR_PassMessageRequest))
                    continue;
                // While comms are busy every request is skipped rather than waited on, the loop
                // ends returning false, and the request is left unhandled for a later evaluation.
                if (atcAI.AreCommsBusy())
                    continue;

                ScriptGenerator newScript = new VFR_PassMessageScript(aircraft, atcAI, isProxy, false);

                atcAI.HandleRequest(request);

                return (true, newScript, aircraft);
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(
            Aircraft aircraft,
            ControllerAI atcAI,
            CommonData commonData) {
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US)
                return null;
            if (atcAI.CommDetails.frequency == Frequency.Approach ||
                atcAI.CommDetails.frequency == Frequency.ApproachDeparture ||
                atcAI.CommDetails.frequency == Frequency.Departure ||
                atcAI.CommDetails.frequency == Frequency.Center)
                return null;
            if (aircraft.FlightPlan.holdForRelease)
                return null;
            if (aircraft.AircraftData.IsOnGround)
                return null;
            // An aircraft the controller has already announced is not offered the call.
            if (atcAI.ReturnAircraftAnnounced(aircraft))
                return null;
            if (VFR_TowerJoinCheckInAction.IsAwaitingTowerCheckIn(aircraft, atcAI))
                return null;

            return new List<PlayerAction>
                { new VFR_PassMessageRequestAction(aircraft, commonData) };
        }
    }
}
