/*
 * Wraps one phrase, supplied at construction, into a script as a generic communication rather than
 * an ATC one. Its text and spoken parts pass through unchanged.
 */
namespace AICommunicationSystem
{
    public class GenericPlayerAutoScript : ScriptGenerator
    {
        /// <summary>
        /// Kept as given and read only when GenerateScript builds the communication.
        /// </summary>
        private TextSpeakPhrase tsPhrase;

        public GenericPlayerAutoScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            TextSpeakPhrase tsPhrase) :
            base(targetAircraft, controllerAI, isProxy)
        {
            this.tsPhrase = tsPhrase;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            playerAutoComm = script.NewGenericCommunication(true);
            playerAutoComm.transmission.NewPhrase(tsPhrase.text, tsPhrase.speak);

            return script;
        }
    }
}
