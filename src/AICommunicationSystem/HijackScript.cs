/*
 * Produces a one-transmission script in which ATC refuses a hijacking or terrorism report and
 * tells the user the account has been flagged; no pilot step or evaluator is created.
 */
using UnityEngine;

namespace AICommunicationSystem
{
    public class HijackScript : ScriptGenerator
    {
        public HijackScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy): base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication(true);
            // The displayed and spoken forms differ only in how the service is named at the start.
            atcComm.transmission.NewPhrase("TorriLio may not be used to report hijackings or terrorist activity. The action is against our terms of service, that you agreed to. As a result your account has been flagged for review.", "Beyond A T C may not be used to report hijackings or terrorist activity. The action is against our terms of service, that you agreed to. As a result your account has been flagged for review.");
            return script;
        }
    }
}
