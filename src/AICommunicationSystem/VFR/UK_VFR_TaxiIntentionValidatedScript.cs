/*
 * Queues a new VFR_TaxiRequest for the target aircraft with the controller AI, then returns null,
 * so no further script follows this one.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_TaxiIntentionValidatedScript : ScriptGenerator
    {
        public UK_VFR_TaxiIntentionValidatedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            VFR_TaxiRequest request = new VFR_TaxiRequest(TargetAircraft);
            this.ControllerAI.AddRequest(request);

            // Give no follow on script here.
            return null;
        }
    }
}
