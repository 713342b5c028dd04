/*
 * Builds a single ATC transmission that reads out the wind at the controller's airport, with the
 * first letter capitalised and a period appended.
 */
using AICommunicationSystem;
using UnityEngine;

namespace AICommunicationSystem
{
    public class WindCheckScript : ScriptGenerator
    {
        public WindCheckScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script returningScript = new Script(OnScriptComplete);

            string text = StringUtilities.CapitalizeFirstInSentence(ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData));
            // Every "000" in the text becomes "360"; for example, "wind 000 at 5" becomes "Wind
            // 360 at 5".
            if (text.Contains("000"))
            {
                text = text.Replace("000", "360");
            }
            atcComm = returningScript.NewAtcCommunication(true);
            atcComm.transmission.NewPhrase(text + ".");
            return returningScript;
        }
    }
}
