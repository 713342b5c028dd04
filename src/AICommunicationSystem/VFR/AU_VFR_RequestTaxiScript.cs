/*
 * Supplies the Australian variant of the VFR taxi request. The base class runs the flow and calls
 * back here for the callsign prompt, the intention check and the two follow-up scripts. An
 * intention counts only when the parser classifies the transcription as circuits or departure. A
 * valid intention leads to the AU intention-validated script, and anything else leads to the AU
 * say-intentions script.
 */
using AICommunicationSystem.IFR;
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Australian VFR_RequestTaxiScript:
    /// - Checks for known VFR intentions (circuits / departure)
    /// - If valid, sends aircraft to AU VFR_TaxiIntentionValidatedScript
    /// - If invalid, sends aircraft to AU VFR_SayTaxiIntentionsScript
    /// </summary>
    public class AU_VFR_RequestTaxiScript : VFR_RequestTaxiScriptBase
    {
        public AU_VFR_RequestTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck)
        {
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling for taxi, say callsign.");
        }

        protected override bool ValidateIntention(Aircraft aircraft, List<string> cachedWords)
        {
            VFRIntentionResult intentionResult = VFRIntentionParser.ValidateVFRIntention(aircraft, cachedWords);
            // Every other parser result is treated as invalid, so the pilot is asked to state
            // intentions again.
            if (intentionResult != VFRIntentionResult.Circuits
                && intentionResult != VFRIntentionResult.Departure)
            {
                return false;
            }
            // The intersection request is parsed only once the intention has passed. Its outcome
            // does not change the return value.
            TryParseIntersectionRequest(aircraft, ControllerAI, cachedWords);
            return true;
        }

        protected override ScriptGenerator CreateSayIntentionsScript()
        {
            return new AU_VFR_SayTaxiIntentionsScript(TargetAircraft, ControllerAI, IsProxy, false);
        }

        protected override ScriptGenerator CreateIntentionValidatedScript()
        {
            return new AU_VFR_TaxiIntentionValidatedScript(TargetAircraft, ControllerAI, IsProxy);
        }
    }
}
