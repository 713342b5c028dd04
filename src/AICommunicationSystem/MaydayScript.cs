/*
 * Answers a mayday call with a single ATC transmission, addressed by callsign, saying that
 * emergency calls are not yet supported; no pilot step, evaluator or follow-up script is created.
 */
using UnityEngine;

namespace AICommunicationSystem
{
    public class MaydayScript : ScriptGenerator
    {
        public MaydayScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy): base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication(true);
            // The text and speech forms are identical apart from the callsign.
            atcComm.transmission.NewPhrase($"{callsignText}, emergency calls are not currently supported and are coming in a future update. Check the roadmap for more information.", $"{callsignSpoken}, emergency calls are not currently supported and are coming in a future update. Check the roadmap for more information.");
            return script;
        }
    }
}
