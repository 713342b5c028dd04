/*
 * Produces the controller's answer to a radio check when the caller's callsign was not matched.
 * The reply addresses "Aircraft calling" instead of a callsign. The wording is picked at random
 * from region-specific options, and that single ATC communication makes up the whole script.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    public class RadioCheckNoCallsignScript : ScriptGenerator
    {
        public RadioCheckNoCallsignScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            _ = ControllerAI.CommonData;
            Phraseology region = TargetAircraft.AircraftData.Region;

            // Filled only for FAA and ICAO phraseology, with two entries each. The first entry
            // differs by region ("5 by 5" versus "readability 5"), while the second is shared.
            List<TextSpeakPhrase> radioResponses = new List<TextSpeakPhrase>();

            if (region == Phraseology.FAA)
            {
                radioResponses.Add(new TextSpeakPhrase("Aircraft calling for radio check, 5 by 5."));
                radioResponses.Add(new TextSpeakPhrase("Aircraft calling for radio check reading you loud and clear."));
            }
            else if (region == Phraseology.ICAO)
            {
                radioResponses.Add(new TextSpeakPhrase("Aircraft calling for radio check, readability 5."));
                radioResponses.Add(new TextSpeakPhrase("Aircraft calling for radio check reading you loud and clear."));
            }

            // Unity's integer Random.Range excludes the maximum, so with two entries the index is
            // 0 or 1.
            int index = Random.Range(0, radioResponses.Count);
            TextSpeakPhrase localRadioResponse = radioResponses[index];

            atcComm = script.NewAtcCommunication(true);
            atcComm.transmission.NewPhrase(localRadioResponse);

            return script;
        }
    }
}
