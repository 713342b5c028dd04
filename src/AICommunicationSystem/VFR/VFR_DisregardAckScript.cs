/*
 * Builds a controller-only acknowledgement with two wordings of "roger", one leading with the
 * callsign and one ending with it. No pilot communication or readback is created, and
 * OnScriptComplete is not overridden.
 */
using AICommunicationSystem;

namespace AICommunicationSystem.VFR
{
    public class VFR_DisregardAckScript : ScriptGenerator
    {
        public VFR_DisregardAckScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            var script = new Script(OnScriptComplete);
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase($"{callsignText}, roger.", $"{callsignSpoken}, roger.");
            atcComm.transmission.NewPhrase($"Roger, {callsignText}.", $"Roger, {callsignSpoken}.");
            return script;
        }
    }
}
