/*
 * Answers a player's misunderstood transmission and the set of unusual pilot reports: bird
 * activity, wellbeing questions, medical emergency, mayday, stuck position, rude pilot and hijack.
 * Each OnEvaluate call returns at most one script: a pending misunderstood-action check comes
 * first, then the first matching request in PendingRequests, and finally a follow-up bird
 * broadcast. The birdActivity field carries state between calls so the broadcast follows the
 * acknowledgment. ReturnRequestActions supplies the matching report options to player aircraft
 * only.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{

    [CreateAssetMenuAttribute(menuName = "TorriLio/AITasks/IFR/General/Extras Request Listener")]
    public class ExtrasRequestListener : AITaskBase
    {
        /// <summary>
        /// Set when a bird report is acknowledged and cleared only once the general broadcast is
        /// issued; it lives on this asset instance, so it survives between OnEvaluate calls.
        /// </summary>
        private bool birdActivity;

        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            if (atcAI.VerifyMisunderstoodPlayerAction != null)
            {
                PlayerAircraft playerAircraft = atcAI.CommonData.PlayerData.playerAircraft;
                // With no player aircraft to address, the stored action is still cleared so the
                // check is not retried on every call.
                if (!playerAircraft)
                {
                    atcAI.ClearMisunderstoodPlayerAction();
                    return (false, null, null);
                }

                var script = new VerifyMisunderstoodPlayerActionScript(playerAircraft, atcAI, isProxy, atcAI.VerifyMisunderstoodPlayerAction);
                atcAI.ClearMisunderstoodPlayerAction();
                return (true, script, playerAircraft);
            }

            // Only the first request of a handled type is answered per call; later matches wait
            // for the next evaluation, and unrelated request types are left untouched.
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];
                if (request is ReportBirdActivityRequest)
                {
                    var script = new BirdActivityAcknowledgeScript(request.Aircraft, atcAI, isProxy);
                    birdActivity = true;
                    atcAI.HandleRequest(request);

                    return (true, script, request.Aircraft);
                }
                else if (request is HowYouDoingRequest)
                {
                    var script = new HowYouDoingScript(request.Aircraft, atcAI, isProxy);
                    atcAI.HandleRequest(request);

                    return (true, script, request.Aircraft);
                }
                else if (request is ReportMedicalEmergencyRequest)
                {
                    var script = new MedicalEmergencyScript(request.Aircraft, atcAI, isProxy);
                    atcAI.HandleRequest(request);

                    return (true, script, request.Aircraft);
                }
                else if (request is ReportMaydayRequest)
                {
                    var script = new MaydayScript(request.Aircraft, atcAI, isProxy);
                    atcAI.HandleRequest(request);

                    return (true, script, request.Aircraft);
                }
                else if (request is ReportStuckPositionRequest)
                {
                    var script = new StuckPositionScript(request.Aircraft, atcAI, isProxy);
                    atcAI.HandleRequest(request);

                    return (true, script, request.Aircraft);
                }
                else if (request is RudePilotRequest)
                {
                    var script = new RudePilotScript(request.Aircraft, atcAI, isProxy);
                    atcAI.HandleRequest(request);

                    return (true, script, request.Aircraft);
                }
                else if (request is ReportHijackRequest)
                {
                    var script = new HijackScript(request.Aircraft, atcAI, isProxy);
                    atcAI.HandleRequest(request);

                    return (true, script, request.Aircraft);
                }

                else continue;
            }

            // Reached only on a call that found no matching request, so the broadcast never
            // competes with a pending report; for example, a bird report answered on one call is
            // followed by the broadcast on the next quiet call, addressed to no aircraft.
            if (birdActivity)
            {
                var script = new BirdActivityBroadcastScript(null, atcAI, isProxy);
                birdActivity = false;
                return (true, script, null);
            }
            return (false, null, null);
        }
        
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // Non-player aircraft get no options at all, which callers receive as null rather than
            // an empty list.
            if (!aircraft.IsPlayer) return null;

            List<PlayerAction> actions = new (){
                new RudePilotAction(aircraft, commonData),
                new ReportMaydayAction(aircraft, commonData),
                new ReportHijackAction(aircraft, commonData),
                new BirdReportAction(aircraft, commonData),
                new HowYouDoingAction(aircraft, commonData),
            };
            
            // Stuck-position and medical reports are offered only on the ground; airborne players
            // get the five base options.
            if (aircraft.AircraftData.IsOnGround)
            {
                actions.Add(new PositionStuckAction(aircraft, commonData));
                actions.Add(new MedicalEmergencyReportAction(aircraft, commonData));
            }
            return actions;
        }
    }
}
