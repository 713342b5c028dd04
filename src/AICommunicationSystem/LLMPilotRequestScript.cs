/*
 * Turns a pending language-model reply into an ATC transmission for a free-form pilot request, or
 * falls back to fixed refusals addressed by callsign when no reply is waiting. The reply is held
 * on the shared RalroFen main object. It is read, parsed with this controller's speaks tree,
 * region and common data, and then cleared within one call. The nested script gives the same kind
 * of refusal without a callsign.
 */
using UnityEngine;

namespace AICommunicationSystem
{
    public class LLMPilotRequestScript : ScriptGenerator
    {
        /// <summary>
        /// Addresses the caller as "Aircraft calling" instead of by callsign, using single-argument
        /// phrases.
        /// </summary>
        public class NotRecognizedNoCallsignScript : ScriptGenerator
        {
            public NotRecognizedNoCallsignScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy): base(targetAircraft, controllerAI, isProxy)
            {
            }

            public override Script GenerateScript()
            {
                CommonData commonData = ControllerAI.CommonData;
                Script script = new Script(OnScriptComplete);

                Phraseology atcDefaultSpeak = TargetAircraft.AircraftData.Region;

                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase("Aircraft calling, request not understood.");
                atcComm.transmission.NewPhrase("Aircraft calling, I didn't get that.");
                atcComm.transmission.NewPhrase("Aircraft calling, did not copy.");
                return script;
            }
        }

        public LLMPilotRequestScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy): base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            Phraseology atcDefaultSpeak = TargetAircraft.AircraftData.Region;

            if(!string.IsNullOrEmpty(RalroFen.RalroFen.main.LlmResponse))
            {
                TextSpeakPhrase tsResponse = StringUtilities.ParseLLMResponse(RalroFen.RalroFen.main.LlmResponse, ControllerAI.SpeaksTree, ControllerAI.Region, ControllerAI.CommonData);
                atcComm = script.NewAtcCommunication(true);
                // If the parser returns null text or speak, it becomes an empty string before
                // reaching NewPhrase.
                atcComm.transmission.NewPhrase(tsResponse.text ?? "", tsResponse.speak ?? "");

                // The response is cleared only after the parse above has read it, and the early
                // return skips the fallback phrases.
                RalroFen.RalroFen.main.ClearLlmResponse();

                return script;
            }

            atcComm = script.NewAtcCommunication(true);
            atcComm.transmission.NewPhrase($"{callsignText}, unable request, a bit busy.", $"{callsignSpoken}, unable request, a bit busy.");
            atcComm.transmission.NewPhrase($"{callsignText}, unable.", $"{callsignSpoken}, unable.");
            atcComm.transmission.NewPhrase($"{callsignText}, did not copy.", $"{callsignSpoken}, did not copy.");
            return script;
        }
    }
}
