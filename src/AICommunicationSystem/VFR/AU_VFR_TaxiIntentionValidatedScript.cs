using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR-specific success path for the ground-taxi intention flow.
    /// Queues a VFR taxi request with the controller AI.
    /// </summary>
    public class AU_VFR_TaxiIntentionValidatedScript : ScriptGenerator
    {
        public AU_VFR_TaxiIntentionValidatedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        /// <summary>
        /// Only queues a VFR taxi request for the controller AI and speaks nothing. The null return
        /// tells the caller that no follow-on script comes after this step.
        /// </summary>
        public override Script GenerateScript()
        {
            VFR_TaxiRequest request = new VFR_TaxiRequest(TargetAircraft);
            // The request is added once for each time this script generates. Building the
            // generator again for the same aircraft queues a second request.
            this.ControllerAI.AddRequest(request);

            // Give no follow on script here.
            return null;
        }
    }
}
