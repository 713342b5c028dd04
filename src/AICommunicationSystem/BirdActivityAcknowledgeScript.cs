/*
 * Builds the controller's acknowledgement of a pilot's bird activity report as one ATC
 * communication holding three phrases led by the callsign. Each phrase has matching written and
 * spoken forms.
 */
namespace AICommunicationSystem
{
    public class BirdActivityAcknowledgeScript : ScriptGenerator
    {
        public BirdActivityAcknowledgeScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy) :
            base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // All three phrases go into the same transmission and none is picked here, unlike the
            // farewell script, which draws one itself.
            atcComm = script.NewAtcCommunication(true);

            atcComm.transmission.NewPhrase($"{callsignText}, roger bird activity. Thanks for letting us know.", $"{callsignSpoken}, roger bird activity. Thanks for letting us know.");
            atcComm.transmission.NewPhrase($"{callsignText}, roger bird activity. Thanks.", $"{callsignSpoken}, roger bird activity. Thanks.");
            atcComm.transmission.NewPhrase($"{callsignText}, roger that bird activity. We'll get someone out to have a look.", $"{callsignSpoken}, roger that bird activity. We'll get someone out to have a look.");

            return script;
        }
    }
}
