/*
 * Builds the ATC acknowledgement after a pilot cancels a VFR taxi request. The script holds a
 * single ATC communication with three alternative wordings and no pilot communication, so the
 * exchange ends with ATC's reply. The say-intentions base pushes it when the "cancel" keyword
 * matches.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Shared "Cancel Taxi Request" acknowledgement for the US/UK/AU VFR
    /// taxi dialog trees. Terminal ATC acknowledgement only.
    /// </summary>
    public class VFR_CancelTaxiRequestScript : ScriptGenerator
    {
        public VFR_CancelTaxiRequestScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            // OnScriptComplete is passed in as the script's completion callback.
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication(false);
            // Three alternative wordings are registered for the one transmission.
            atcComm.transmission.NewPhrase(
                $"{callsignText}, roger, taxi request cancelled.",
                $"{callsignSpoken}, roger, taxi request cancelled.");
            atcComm.transmission.NewPhrase(
                $"{callsignText}, taxi cancelled, roger.",
                $"{callsignSpoken}, taxi cancelled, roger.");
            atcComm.transmission.NewPhrase(
                $"{callsignText}, understood, taxi request cancelled.",
                $"{callsignSpoken}, understood, taxi request cancelled.");

            return script;
        }
    }
}
