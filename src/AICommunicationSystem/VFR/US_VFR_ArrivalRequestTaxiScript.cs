/*
 * Supplies VFR_ArrivalRequestTaxiScriptBase with the US callsign prompt and intention check. It
 * links that script to the US intentions and validated scripts.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_ArrivalRequestTaxiScript : VFR_ArrivalRequestTaxiScriptBase
    {
        public US_VFR_ArrivalRequestTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck) { }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling for taxi, say callsign.");
        }

        protected override bool ValidateIntention(Aircraft aircraft, List<string> cachedWords)
        {
            // Any parsed intention other than Unknown passes, a wider test than the startup base
            // class applies.
            return VFRIntentionParser.ValidateVFRIntention(aircraft, cachedWords) != VFRIntentionResult.Unknown;
        }

        protected override ScriptGenerator CreateArrivalIntentionsScript()
        {
            // failureToUnderstand false gives the normal intentions question rather than a
            // say-again.
            return new US_VFR_ArrivalIntentionsScript(TargetAircraft, ControllerAI, IsProxy, false);
        }

        protected override ScriptGenerator CreateArrivalIntentionValidatedScript()
        {
            return new US_VFR_ArrivalIntentionValidatedScript(TargetAircraft, ControllerAI, IsProxy);
        }
    }
}
