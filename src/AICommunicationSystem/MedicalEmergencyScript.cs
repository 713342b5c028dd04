/*
 * Answers a medical emergency call with one ATC transmission that acknowledges the emergency, says
 * assistance is coming and asks the pilot to stand by; no pilot readback or follow-up script is
 * scheduled.
 */
using UnityEngine;

namespace AICommunicationSystem
{
    public class MedicalEmergencyScript : ScriptGenerator
    {
        public MedicalEmergencyScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy): base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication(true);
            // Three phrasings are registered on the same transmission, and each has matching text
            // and speech apart from the callsign form.
            atcComm.transmission.NewPhrase($"{callsignText}, roger medical emergency, we're sending assistance, please stand by.", $"{callsignSpoken}, roger medical emergency, we're sending assistance, please stand by.");
            atcComm.transmission.NewPhrase($"{callsignText}, copy your medical emergency. Assistance is on the way. Stand by.", $"{callsignSpoken}, copy your medical emergency. Assistance is on the way. Stand by.");
            atcComm.transmission.NewPhrase($"{callsignText}, roger medical emergency, assistance is enroute, stand by.", $"{callsignSpoken}, roger medical emergency, assistance is enroute, stand by.");
            return script;
        }
    }
}
