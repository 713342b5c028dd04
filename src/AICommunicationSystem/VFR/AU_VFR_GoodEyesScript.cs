
/*
 * Builds a one-line controller reply that tells the pilot they must have very good eyes, to
 * continue, and to report the field in sight.
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_GoodEyesScript : ScriptGenerator
    {
        public AU_VFR_GoodEyesScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication(true);
            atcComm.transmission.NewPhrase(
                $"{callsignText}, you must have very good eyes. Continue, report field in sight.",
                $"{callsignSpoken}, you must have very good eyes. Continue, report field in sight.");

            // The script holds only this controller transmission and sets up no pilot readback.
            return script;
        }
    }
}
