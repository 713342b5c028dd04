
/*
 * Gives VFR_RequestStartupScriptBase its Australian wording. The approval and handoff calls use
 * "start" and "after start", and the callsign prompt is for an aircraft calling for start.
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_RequestStartupScript : VFR_RequestStartupScriptBase
    {
        public AU_VFR_RequestStartupScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck, bool isRepeat = false)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, isRepeat) { }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling for start, say callsign.");
        }

        protected override ScriptGenerator CreateSayIntentionsScript()
        {
            return new AU_VFR_SayStartupIntentionsScript(TargetAircraft, ControllerAI, IsProxy, false);
        }

        /// <summary>
        /// IncludeQNH is not overridden here, so the base default of true applies. The approval
        /// therefore quotes QNH even at an airport with ATIS.
        /// </summary>
        protected override string GetStartupApprovalWord() => "start";
        protected override string GetPilotStartupApprovalWord() => "Start";
        protected override string GetAfterStartPhrase() => "after start";
        protected override string GetPilotAfterStartPhrase() => "After start";
    }
}
