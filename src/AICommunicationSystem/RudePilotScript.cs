/*
 * Builds a one-step script in which the controller rebukes the target aircraft by callsign. The
 * single ATC transmission is given four reprimand phrases, each with a text form and a spoken
 * form. No pilot step follows, so the script ends after the controller speaks.
 */
namespace AICommunicationSystem
{
    public class RudePilotScript : ScriptGenerator
    {
        public RudePilotScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            _ = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication(true);
            atcComm.transmission.NewPhrase(callsignText + ", that's....not very nice.", callsignSpoken + ", that's....not very nice.");
            atcComm.transmission.NewPhrase(callsignText + ", same to you buddy.", callsignSpoken + ", same to you buddy.");
            atcComm.transmission.NewPhrase(callsignText + ", that's not appropriate. Clear the radio please.", callsignSpoken + ", that's not appropriate. Clear the radio please.");
            // The spoken form writes ATC as separate letters so that it is voiced letter by
            // letter.
            atcComm.transmission.NewPhrase(callsignText + ", please don't swear at the ATC.", callsignSpoken + ", please don't swear at the A T C.");


            return script;
        }
    }
}
