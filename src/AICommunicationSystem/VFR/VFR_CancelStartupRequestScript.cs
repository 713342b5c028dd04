/*
 * Builds the controller's acknowledgement after a pilot cancels a startup request. It is a single
 * transmission offering three wordings of the cancellation, and it completes through the inherited
 * OnScriptComplete.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_CancelStartupRequestScript : ScriptGenerator
    {
        public VFR_CancelStartupRequestScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            // No pilot communication is added, so the script holds only the controller's reply and
            // queues nothing with ControllerAI.
            Script script = new Script(OnScriptComplete);
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(callsignText + ", roger, startup request cancelled.", callsignSpoken + ", roger, startup request cancelled.");
            atcComm.transmission.NewPhrase(callsignText + ", startup cancelled, roger.", callsignSpoken + ", startup cancelled, roger.");
            atcComm.transmission.NewPhrase(callsignText + ", understood, startup request cancelled.", callsignSpoken + ", understood, startup request cancelled.");
            return script;
        }
    }
}
