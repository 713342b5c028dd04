
/*
 * Gives VFR_RequestStartupScriptBase its UK wording. The controller calls use "startup" and "after
 * start up", and the pilot readbacks use "Startup" and "After startup".
 */
namespace AICommunicationSystem.VFR
{
    public class UK_VFR_RequestStartupScript : VFR_RequestStartupScriptBase
    {
        public UK_VFR_RequestStartupScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck, bool isRepeat = false)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, isRepeat) { }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling for startup, say callsign.");
        }

        protected override ScriptGenerator CreateSayIntentionsScript()
        {
            return new UK_VFR_SayStartupIntentionsScript(TargetAircraft, ControllerAI, IsProxy, false);
        }

        protected override string GetStartupApprovalWord() => "startup";
        protected override string GetPilotStartupApprovalWord() => "Startup";
        protected override string GetAfterStartPhrase() => "after start up";
        protected override string GetPilotAfterStartPhrase() => "After startup";
        /// <summary>
        /// Returning false means the base class quotes QNH only at an airport without an ATIS
        /// frequency. Where ATIS exists, the approval names just the information letter.
        /// </summary>
        protected override bool IncludeQNH() => false;
    }
}
