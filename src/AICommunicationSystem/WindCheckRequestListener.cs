/*
 * Answers wind check requests with a WindCheckScript, the first one found per OnEvaluate call, and
 * offers the wind check action only when it makes sense for the aircraft and airport.
 */
using System.Collections.Generic;
using UnityEngine;
using AICommunicationSystem.VFR;

namespace AICommunicationSystem
{
    [CreateAssetMenuAttribute(menuName = "TorriLio/AITasks/IFR/General/Wind Check Request Listener")]
    public class WindCheckRequestListener : AITaskBase
    {

        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];
                if (request is WindCheckRequest windCheckRequest)
                {
                    var script = new WindCheckScript(request.Aircraft, atcAI, isProxy);
                    atcAI.HandleRequest(request);

                    return (true, script, request.Aircraft);
                }
                else continue;
            }
            return (false, null, null);
        }
        
        /// <summary>
        /// The two checks run in order and either one returns null, so no option appears while the
        /// tower check-in reply is still pending or when the airport yields no wind text.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // While awaiting the Tower check-in reply, don't offer a wind check.
            if (VFR_TowerJoinCheckInAction.IsAwaitingTowerCheckIn(aircraft, atcAI)) return null;

            // No wind figure at this field, so don't offer the request.
            if (string.IsNullOrEmpty(ScriptCommon.ReturnWindAtAirport(atcAI.Airport, commonData))) return null;

            return new List<PlayerAction> { new WindCheckAction(aircraft,commonData)};
        }
    }
}
