/*
 * Builds a single controller "roger" to the aircraft with no pilot readback and no state change;
 * this class does not override OnScriptComplete.
 */
using UnityEngine;
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Short acknowledgment for a VFR altitude change request ("Callsign, roger").
    /// </summary>
    public class VFR_AltitudeChangeAckScript : ScriptGenerator
    {
        public VFR_AltitudeChangeAckScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, roger.", $"{callsignSpoken}, roger.");

            return script;
        }
    }
}
