/*
 * Queues a new VFR_TaxiRequest for the target aircraft with the controller AI and returns null, so
 * the dialog ends here without a follow-on script.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_TaxiIntentionValidatedScript : ScriptGenerator
    {
        public US_VFR_TaxiIntentionValidatedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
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
