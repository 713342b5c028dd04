/*
 * Builds the controller's answer to the pilot's small talk as one ATC communication. It offers
 * five phrases led by the callsign, ranging from a friendly reply to a request to clear the
 * frequency, each with matching text and spoken forms.
 */
using UnityEngine;

namespace AICommunicationSystem
{
    public class HowYouDoingScript : ScriptGenerator
    {
        public HowYouDoingScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy) :
            base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication(true);

            // All five phrases go into one transmission and none is chosen here. Apart from the
            // callsign, the wording of each is fixed.
            atcComm.transmission.NewPhrase($"{callsignText}, just fine thanks.", $"{callsignSpoken}, just fine thanks.");
            atcComm.transmission.NewPhrase($"{callsignText}, clear the radio, this isn't the place for casual conversation.", $"{callsignSpoken}, clear the radio, this isn't the place for casual conversation.");
            atcComm.transmission.NewPhrase($"{callsignText}, fine, thanks.", $"{callsignSpoken}, fine, thanks.");
            atcComm.transmission.NewPhrase($"{callsignText}, doing great. We got lots of donuts up in the tower.", $"{callsignSpoken}, doing great. We got lots of donuts up in the tower.");
            atcComm.transmission.NewPhrase($"{callsignText}, a-ok. Now clear the comms.", $"{callsignSpoken}, a-ok. Now clear the comms.");

            return script;
        }
    }
}
