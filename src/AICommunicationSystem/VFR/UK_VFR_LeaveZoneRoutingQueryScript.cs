/*
 * Answers a Leave Zone request by asking for the intended routing, or only acknowledges a cancel.
 * In both cases GenerateScript builds just a controller transmission with no pilot communication,
 * and OnScriptComplete refreshes the controller's actions.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Query for the pilot's intended exit routing after a VFR Leave Zone request. A cancel
    /// is only acknowledged.
    /// </summary>
    public class UK_VFR_LeaveZoneRoutingQueryScript : ScriptGenerator
    {
        private readonly bool isCancel;

        public UK_VFR_LeaveZoneRoutingQueryScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCancel = false)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCancel = isCancel;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication();

            // A cancel gets a bare 'roger' and returns before the routing query is added.
            if (isCancel)
            {
                atcComm.transmission.NewPhrase(callsignText   + ", roger.",
                                               callsignSpoken + ", roger.");
                return script; // no pilot readback
            }

            atcComm.transmission.NewPhrase(callsignText   + ", roger, say intended routing.",
                                           callsignSpoken + ", roger, say intended routing.");
            // Second wording variant, using 'report' instead of 'say'.
            atcComm.transmission.NewPhrase(callsignText   + ", roger, report intended routing.",
                                           callsignSpoken + ", roger, report intended routing.");

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
