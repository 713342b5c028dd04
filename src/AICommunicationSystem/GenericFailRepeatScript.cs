/*
 * Builds a one-line ATC prompt: the pilot's callsign followed by the controller's comm name,
 * phrased as a question.
 */
namespace AICommunicationSystem
{
    public class GenericFailRepeatScript : ScriptGenerator
    {
        public GenericFailRepeatScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy) :
            base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // Read once and used in both the written and the spoken form, so the two give the same
            // name.
            string commNameTemp = ControllerAI.CommDetails.commName;

            atcComm = script.NewAtcCommunication(false);

            atcComm.transmission.NewPhrase($"{callsignText}, {commNameTemp}?", $"{callsignSpoken}, {commNameTemp}?");

            return script;
        }
    }
}
