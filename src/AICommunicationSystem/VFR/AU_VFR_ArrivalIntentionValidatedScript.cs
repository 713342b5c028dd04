/*
 * Ends the arrival intentions exchange without dialogue. GenerateScript builds no Script and
 * returns null; its only effect is queuing a VFR_ArrivalTaxiRequest for the target aircraft with
 * ControllerAI.
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_ArrivalIntentionValidatedScript : ScriptGenerator
    {
        public AU_VFR_ArrivalIntentionValidatedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            VFR_ArrivalTaxiRequest request = new VFR_ArrivalTaxiRequest(TargetAircraft, true);
            ControllerAI.AddRequest(request);
            return null;
        }
    }
}
