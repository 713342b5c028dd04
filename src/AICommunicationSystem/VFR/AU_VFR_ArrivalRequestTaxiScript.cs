/*
 * Supplies VFR_ArrivalRequestTaxiScriptBase with the Australian callsign prompt and intention
 * check. It pairs that script with the Australian intentions and validated scripts that follow it.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class AU_VFR_ArrivalRequestTaxiScript : VFR_ArrivalRequestTaxiScriptBase
    {
        public AU_VFR_ArrivalRequestTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck) { }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling for taxi, say callsign.");
        }

        protected override bool ValidateIntention(Aircraft aircraft, List<string> cachedWords)
        {
            // Any parsed intention other than Unknown passes, so this check is looser than the
            // startup base class, which accepts only Circuits or Departure.
            return VFRIntentionParser.ValidateVFRIntention(aircraft, cachedWords) != VFRIntentionResult.Unknown;
        }

        protected override ScriptGenerator CreateArrivalIntentionsScript()
        {
            // failureToUnderstand false selects the normal question wording.
            return new AU_VFR_ArrivalIntentionsScript(TargetAircraft, ControllerAI, IsProxy, false);
        }

        protected override ScriptGenerator CreateArrivalIntentionValidatedScript()
        {
            return new AU_VFR_ArrivalIntentionValidatedScript(TargetAircraft, ControllerAI, IsProxy);
        }
    }
}
