/*
 * Answers a pilot's radio check with the callsign and a readability reply, after first checking
 * that the pilot's transmission contains this aircraft's callsign number. If that check fails, the
 * evaluator pushes RadioCheckNoCallsignScript, which gives the same kind of reply without naming
 * the aircraft. The reply wording depends on region and is picked at random from two options.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    public class RadioCheckScript : ScriptGenerator
    {
        public RadioCheckScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            _ = ControllerAI.CommonData;
            Phraseology region = TargetAircraft.AircraftData.Region;

            // The callsign check is created before the ATC reply, so in the script it sits ahead
            // of the reply it guards.
            evaluator = script.NewEvaluatorCommunication(false).NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // A null callsignNumber is replaced with an empty string, so NewKeyword always
            // receives a string.
            evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExactNumeric);
            // The fallback generator is always created with isProxy false, whatever this script's
            // own isProxy value is.
            evaluator.pushScriptOnFailure = new RadioCheckNoCallsignScript(TargetAircraft, ControllerAI, false);

            List<TextSpeakPhrase> radioResponses = new List<TextSpeakPhrase>();

            // Uses the same region split as the no-callsign variant. Here each phrase carries
            // separate text and spoken forms built from callsignText and callsignSpoken.
            if (region == Phraseology.FAA)
            {
                radioResponses.Add(new TextSpeakPhrase(callsignText + ", 5 by 5.", callsignSpoken + ", 5 by 5."));
                radioResponses.Add(new TextSpeakPhrase(callsignText + ", reading you loud and clear.", callsignSpoken + ", reading you loud and clear."));
            }
            else if (region == Phraseology.ICAO)
            {
                radioResponses.Add(new TextSpeakPhrase(callsignText + ", readability 5.", callsignSpoken + ", readability 5."));
                radioResponses.Add(new TextSpeakPhrase(callsignText + ", reading you loud and clear.", callsignSpoken + ", reading you loud and clear."));
            }

            int index = Random.Range(0, radioResponses.Count);
            TextSpeakPhrase localRadioResponse = radioResponses[index];

            atcComm = script.NewAtcCommunication(true);
            atcComm.transmission.NewPhrase(localRadioResponse);

            return script;
        }
    }
}
