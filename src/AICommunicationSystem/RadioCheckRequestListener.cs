/*
 * Answers radio check requests from the controller's pending list with a RadioCheckScript, one per
 * OnEvaluate call, and always offers the pilot a single radio check action.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    [CreateAssetMenuAttribute(menuName = "TorriLio/AITasks/IFR/General/Radio Check Request Listener")]
    public class RadioCheckRequestListener : AITaskBase
    {

        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];
                if (request is RadioCheckRequest radioCheckRequest)
                {
                    var script = new RadioCheckScript(request.Aircraft, atcAI, isProxy);
                    // The request is handled before the script is returned, so the next call moves
                    // on to the next radio check instead of repeating this one.
                    atcAI.HandleRequest(request);

                    return (true, script, request.Aircraft);
                }
                else continue;
            }
            return (false, null, null);
        }
        
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return new List<PlayerAction> { new RadioCheckAction(aircraft,commonData)};
        }
    }
}
