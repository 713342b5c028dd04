using UnityEngine;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// TRACON acknowledgement script triggered when the player pilot reports that
    /// the airport is in sight. Terse "roger" acknowledgment.
    /// </summary>
    public class TraconAcknowledgeEstablishedScript : ScriptGenerator
    {
        public TraconAcknowledgeEstablishedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication(false);
            // No pilot communication follows, so there is no readback to check.
            atcComm.transmission.NewPhrase(callsignText + ", roger.", callsignSpoken + ", roger.");

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
