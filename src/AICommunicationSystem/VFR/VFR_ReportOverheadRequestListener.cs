/*
 * Turns the player's overhead report into the UK overhead script and decides when the "Report
 * Overhead" action is offered. OnEvaluate takes the first pending VFR_ReportOverheadRequest,
 * builds the script, consumes the request and returns both. ReturnRequestActions offers the action
 * only to an airborne, VFR-cleared, announced aircraft at this airport on an overhead join that
 * has not yet reported overhead.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Tower/Report Overhead Request Listener")]
    public class VFR_ReportOverheadRequestListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var req = atcAI.PendingRequests[i];
                Aircraft ac = req.Aircraft;
                if (req is VFR_ReportOverheadRequest)
                {
                    ScriptGenerator gen = new UK_VFR_ReportOverheadScript(ac, atcAI, isProxy);
                    // Only the first matching request is handled per evaluation; the loop returns
                    // right after it.
                    atcAI.HandleRequest(req); // removes & cancels refresh actions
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
            // Once hasReportedOverhead is set, this action disappears and the deadside listener's
            // action becomes eligible, since it requires the same flag.
            if (aircraft.AircraftStateFlags.hasReportedOverhead) return null;

            return new List<PlayerAction>
            {
                new VFR_ReportOverheadAction(aircraft, commonData)
            };

        }
    }
}
