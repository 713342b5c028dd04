/*
 * Supplies VFR_ArrivalRequestTaxiScriptBase with the UK callsign prompt and intention check. It
 * links that script to the UK intentions and validated scripts.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_ArrivalRequestTaxiScript : VFR_ArrivalRequestTaxiScriptBase
    {
        public UK_VFR_ArrivalRequestTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck) { }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling for taxi, say callsign.");
        }

        protected override bool ValidateIntention(Aircraft aircraft, List<string> cachedWords)
        {
            // Any parsed intention other than Unknown passes, which is looser than the startup
            // base class, where only Circuits or Departure count.
            return VFRIntentionParser.ValidateVFRIntention(aircraft, cachedWords) != VFRIntentionResult.Unknown;
        }

        protected override ScriptGenerator CreateArrivalIntentionsScript()
        {
            // failureToUnderstand false gives the normal intentions question rather than a
            // say-again.
            return new UK_VFR_ArrivalIntentionsScript(TargetAircraft, ControllerAI, IsProxy, false);
        }

        protected override ScriptGenerator CreateArrivalIntentionValidatedScript()
        {
            return new UK_VFR_ArrivalIntentionValidatedScript(TargetAircraft, ControllerAI, IsProxy);
        }
    }
}
