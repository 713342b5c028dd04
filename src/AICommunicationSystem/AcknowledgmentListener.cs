/*
 * Turns pending acknowledgment requests into either a spoken farewell or a silent dismissal.
 * OnEvaluate walks the controller's pending list: an acknowledgment carrying a farewell while the
 * frequency is free yields an AcknowledgmentFarewellScript, and every other acknowledgment met
 * first is handled with the current request cleared and nothing said. ReturnRequestActions offers
 * the pilot one acknowledgment action.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/Common/Acknowledgment Listener")]
    public class AcknowledgmentListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];
                if (request is AcknowledgmentRequest ackRequest)
                {
                    if (ackRequest.ContainsFarewell && !atcAI.AreCommsBusy())
                    {
                        var farewellScript = new AcknowledgmentFarewellScript(request.Aircraft, atcAI, isProxy);
                        atcAI.HandleRequest(request);

                        return (true, farewellScript, request.Aircraft);
                    }
                    else
                    {
                        atcAI.HandleRequest(request);
                        atcAI.SetCurrentRequest(null);
                        // Stepping i back makes the next pass read the same index again, so no
                        // entry is skipped if HandleRequest took the handled one out of the list.
                        i--;
                    }
                }
                else continue;
            }
            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return new List<PlayerAction>{new AcknowledgmentAction(aircraft, commonData)};
        }
    }
}
