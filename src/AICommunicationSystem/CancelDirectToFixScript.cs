/*
 * Produces one controller transmission saying that the direct-to request has been cancelled. No
 * pilot communication or evaluator is attached. It is pushed when the say-waypoint step hears
 * "cancel".
 */
namespace AICommunicationSystem
{
    public class CancelDirectToFixScript : ScriptGenerator
    {
        public CancelDirectToFixScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText + ", roger, direct to request cancelled.",
                callsignSpoken + ", roger, direct to request cancelled."
            );

            return script;
        }
    }
}
