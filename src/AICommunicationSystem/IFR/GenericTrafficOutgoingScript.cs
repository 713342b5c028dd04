/*
 * Wraps a single ready-made phrase as one traffic communication, with no controller call, pilot
 * action or readback check.
 */
namespace AICommunicationSystem.IFR
{
    public class GenericTrafficOutgoingScript : ScriptGenerator
    {
        private TextSpeakPhrase tsPhrase;
        
        public GenericTrafficOutgoingScript(
            Aircraft targetAircraft, 
            ControllerAI controllerAI, 
            bool isProxy,
            TextSpeakPhrase tsPhrase) : base(targetAircraft, controllerAI, isProxy)
        {
            this.tsPhrase = tsPhrase;
        }
    
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script commScript = new(OnScriptComplete);
            
            trafficComm = commScript.NewTrafficCommunication(false);
            // The caller's phrase is used as given for both text and speech, with nothing
            // appended.
            trafficComm.transmission.NewPhrase(tsPhrase.text, tsPhrase.speak);

            return commScript;
        }
    }
}
