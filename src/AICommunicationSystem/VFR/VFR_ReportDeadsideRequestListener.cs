/*
 * Turns the player's deadside report into a spoken tower reply and decides when the "Report
 * Deadside" action is offered. OnEvaluate takes the first pending VFR_ReportDeadsideRequest,
 * builds the UK deadside script, hands the request to HandleRequest and returns the script with
 * its aircraft. ReturnRequestActions offers the action only to an airborne, VFR-cleared, announced
 * aircraft at this airport that is flying an overhead join and has reported overhead but not yet
 * deadside.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Tower/Report Deadside Request Listener")]
    public class VFR_ReportDeadsideRequestListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var req = atcAI.PendingRequests[i];
                Aircraft ac = req.Aircraft;
                if (req is VFR_ReportDeadsideRequest)
                {
                    ScriptGenerator gen = new UK_VFR_ReportDeadsideScript(ac, atcAI, isProxy);
                    atcAI.HandleRequest(req); // removes & cancels refresh actions
                    // Returning on the first match means only one deadside request is scripted per
                    // evaluation; any later one waits for the next call.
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
            if (!atcAI.ReturnAircraftAnnounced(aircraft)) return null;
            if (!aircraft.AircraftStateFlags.isOverheadJoin) return null;
            if (!aircraft.AircraftStateFlags.hasReportedOverhead) return null;   // gate deadside behind overhead
            // This listener never sets hasReportedDeadside itself, so the action stays offered
            // until that flag is set.
            if (aircraft.AircraftStateFlags.hasReportedDeadside) return null;

            return new List<PlayerAction>
            {
                new VFR_ReportDeadsideAction(aircraft, commonData)
            };

        }
    }
}
