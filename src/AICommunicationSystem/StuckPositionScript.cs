/*
 * Builds a single ATC reply that tells the target aircraft, by callsign, that assistance is on the
 * way. The reply carries three phrasings, each with a text form and a spoken form, and no pilot
 * step follows.
 */
namespace AICommunicationSystem
{
    public class StuckPositionScript : ScriptGenerator
    {
        public StuckPositionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            _ = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);


            atcComm = script.NewAtcCommunication(true);
            atcComm.transmission.NewPhrase(callsignText + ", roger. Assistance is on the way. Stand by.", callsignSpoken + ", roger. Assistance is on the way. Stand by.");
            // The text and spoken forms of this phrasing differ only in the callsign; it spans two
            // lines only because of its length.
            atcComm.transmission.NewPhrase(callsignText + ", roger that. Assistance is on the way. I'd tell you to stay put, but, well, you know.", 
                callsignSpoken + ", roger that. Assistance is on the way. I'd tell you to stay put, but, well, you know.");
            atcComm.transmission.NewPhrase(callsignText + ", roger, assistance is enroute, stand by.", callsignSpoken + ", roger, assistance is enroute, stand by.");

            return script;
        }
    }
}
