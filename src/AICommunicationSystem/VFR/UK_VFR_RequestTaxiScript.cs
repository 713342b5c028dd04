/*
 * Is the UK form of the VFR taxi-request flow. It supplies the base class with its callsign-check
 * wording and its rule for accepting an intention, and names the UK say-intentions and validated
 * scripts that the base pushes next. An intention is accepted only when the parser returns
 * circuits or departure; on acceptance, an intersection departure request is also looked for in
 * the same words.
 */
using UnityEngine;
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_RequestTaxiScript : VFR_RequestTaxiScriptBase
    {
        public UK_VFR_RequestTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck)
        {
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling for taxi, say callsign.");
        }

        /// <summary>
        /// Called by the base with the transcription's Words, or LastWords when Words is empty.
        /// </summary>
        protected override bool ValidateIntention(Aircraft aircraft, List<string> cachedWords)
        {
            VFRIntentionResult intention = VFRIntentionParser.ValidateVFRIntention(aircraft, cachedWords);

            // Any other parser result returns false, and the base then pushes the UK
            // say-intentions script.
            if (intention != VFRIntentionResult.Circuits && intention != VFRIntentionResult.Departure)
            {
                return false;
            }

            // Runs only after an accepted intention; any matched intersection is written to the
            // aircraft's state flags and entry point, and there is no return value to check.
            TryParseIntersectionRequest(aircraft, this.ControllerAI, cachedWords);

            return true;
        }

        protected override ScriptGenerator CreateSayIntentionsScript()
        {
            // The false means the intentions prompt is a normal request, not a say-again.
            return new UK_VFR_SayTaxiIntentionsScript(this.TargetAircraft, this.ControllerAI, this.IsProxy, false);
        }

        protected override ScriptGenerator CreateIntentionValidatedScript()
        {
            return new UK_VFR_TaxiIntentionValidatedScript(this.TargetAircraft, this.ControllerAI, this.IsProxy);
        }
    }
}
