/*
 * Is the US form of the VFR taxi-request flow. It supplies the base class with the US
 * callsign-check wording and accepts only a circuits or departure intention from the cached words.
 * On acceptance it also looks for an intersection departure request in those words. It names the
 * US say-intentions and validated scripts that the base pushes next.
 */
using UnityEngine;
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_RequestTaxiScript : VFR_RequestTaxiScriptBase
    {
        public US_VFR_RequestTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck)
        {
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling ground, say again with callsign.");
        }

        protected override bool ValidateIntention(Aircraft aircraft, List<string> cachedWords)
        {
            // The parser receives the same cached words that the intersection search uses.
            VFRIntentionResult intention = VFRIntentionParser.ValidateVFRIntention(aircraft, cachedWords);

            // Any result other than circuits or departure rejects the intention, and the base then
            // pushes the US say-intentions prompt.
            if (intention != VFRIntentionResult.Circuits && intention != VFRIntentionResult.Departure)
            {
                return false;
            }

            TryParseIntersectionRequest(aircraft, this.ControllerAI, cachedWords);

            return true;
        }

        protected override ScriptGenerator CreateSayIntentionsScript()
        {
            // The false means the normal intentions prompt, not the say-again wording.
            return new US_VFR_SayTaxiIntentionsScript(this.TargetAircraft, this.ControllerAI, this.IsProxy, false);
        }

        protected override ScriptGenerator CreateIntentionValidatedScript()
        {
            return new US_VFR_TaxiIntentionValidatedScript(this.TargetAircraft, this.ControllerAI, this.IsProxy);
        }
    }
}
