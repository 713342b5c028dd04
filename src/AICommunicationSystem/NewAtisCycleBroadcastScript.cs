/*
 * Broadcasts to all aircraft that a new ATIS information letter is current, along with the
 * altimeter setting parsed from the airport METAR, and posts that letter to the info box.
 */
using UnityEngine;
using System.Linq;

namespace AICommunicationSystem
{
    public class NewAtisCycleBroadcastScript : ScriptGenerator
    {
        public NewAtisCycleBroadcastScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy): base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            var script = new Script(OnScriptComplete);

            var airport = this.ControllerAI.Airport;
            var phraseology = this.ControllerAI.Airport.region;
            int infoIndex = airport.atisInformationIndex;
            // The index selects an entry by its enumeration position in the phonetic alphabet, so
            // it must be below the entry count; the value must be non-empty because its first
            // character is taken next.
            string infoLetter = ControllerAI.CommonData.PhoneticAlphabet.Alphabet.ElementAt(infoIndex).Value;
            // The text shows only this initial while speech uses the full value: for example, a
            // value of Bravo gives B on screen and Bravo spoken.
            string infoLetterFirst = infoLetter[0].ToString();
            (string, TextSpeakPhrase) altimeterData = StringUtilities.ReturnAltimeterParsed(airport.metar, phraseology);
            TextSpeakPhrase altimeter = altimeterData.Item2;
            string informationT = $"All aircraft be advised information {infoLetterFirst} now current, {altimeter.text}.";
            string informationS = $"All aircraft be advised information {infoLetter} now current, {altimeter.speak}.";

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(informationT, informationS);
            atcComm.infoBoxItemData.NewInfoBoxItem("ATIS Current", infoLetterFirst);
            atcComm.infoBoxItemData.additive = true;

            return script;
        }
    }
}
