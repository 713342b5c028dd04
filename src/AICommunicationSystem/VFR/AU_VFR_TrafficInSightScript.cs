/*
 * Answers a pilot's traffic-in-sight report with a single callsign-plus-roger transmission; no
 * pilot action or info-box entry follows.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class AU_VFR_TrafficInSightScript : VFR_TrafficInSightScriptBase
    {
        public AU_VFR_TrafficInSightScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        protected override void BuildTrafficInSightCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication();
            // The text and spoken forms differ only in the callsign.
            atcComm.transmission.NewPhrase($"{callsignText}, roger.", $"{callsignSpoken}, roger.");
        }
    }
}
