/*
 * Replies to a VFR pilot's traffic-in-sight report with a plain "roger" and the callsign,
 * supplying the phrasing used by the shared traffic-in-sight base. No pilot readback is added.
 */
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_TrafficInSightScript : VFR_TrafficInSightScriptBase
    {
        public UK_VFR_TrafficInSightScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        protected override void BuildTrafficInSightCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                callsignText + ", roger.",
                callsignSpoken + ", roger.");
        }
    }
}
