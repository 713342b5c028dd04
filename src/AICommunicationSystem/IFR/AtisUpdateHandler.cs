/*
 * Broadcasts a new ATIS cycle for a non-center controller's airport when that airport has an
 * update ready, the player is registered and no speech input is in progress. The ready flag is
 * consumed whether or not the update is relevant, so an irrelevant update is dropped rather than
 * retried.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/General/Atis Update Handler")]
    public class AtisUpdateHandler : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            if (atcAI.IsCenter) return (false, null, null);
            if (atcAI.Airport == null) return (false, null, null);
            if (atcAI.Airport.airportInstance == null) return (false, null, null);
            if (!atcAI.Airport.airportInstance.NewAtisReady) return (false, null, null);
            if (atcAI.CommonData.SpeechState.State != Speech.SpeechInputState.None) return (false, null, null);
            if (!atcAI.IsPlayerRegistered) return (false, null, null);

            // Consuming the flag before returning means this update is not offered again.
            if(!atcAI.Airport.airportInstance.ReturnAtisRelevant())
            {
                atcAI.Airport.airportInstance.ConsumeAtisReady();
                return (false, null, null);
            }

            atcAI.Airport.airportInstance.ConsumeAtisReady();

            // The broadcast is not tied to an aircraft, so null is passed in and returned.
            var script = new NewAtisCycleBroadcastScript(null, atcAI, isProxy);

            return (true, script, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return null;
        }
    }
}
