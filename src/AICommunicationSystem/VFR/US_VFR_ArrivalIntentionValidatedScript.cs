/*
 * Ends the US arrival intentions exchange without dialogue. GenerateScript returns null and only
 * queues a VFR_ArrivalTaxiRequest for the target aircraft with ControllerAI.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_ArrivalIntentionValidatedScript : ScriptGenerator
    {
        public US_VFR_ArrivalIntentionValidatedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            VFR_ArrivalTaxiRequest request = new VFR_ArrivalTaxiRequest(TargetAircraft, true);
            ControllerAI.AddRequest(request);
            return null;
        }
    }
}
