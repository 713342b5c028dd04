
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Shared flow for the VFR final callup. A subclass supplies:
    ///   - the callsign-verification phrase
    ///   - the controller's landing clearance and the pilot's readback
    ///
    /// The base runs the callsign check, sets the landing flags and registers the clearance.
    /// </summary>
    public abstract class VFR_ReportFinalScriptBase : ScriptGenerator
    {
        /// <summary>
        /// This can be changed inside GenerateScript, so a second generation skips the check that
        /// the first one queued.
        /// </summary>
        private bool skipCallsignCheck;

        // fetched during GenerateScript and used by the subclass's communication builder
        protected CommonData commonData;
        protected string runwayId;
        protected TextSpeakPhrase tsRunway; // display-and-speak pair for the assigned runway

        /// <summary>
        /// The phrase the controller uses when the callsign was misheard.
        /// </summary>
        protected abstract TextSpeakPhrase GetCallsignVerificationPhrase();
        /// <summary>
        /// This runs after the runway fields and landing flags are set, so implementations can rely
        /// on runwayId and tsRunway.
        /// </summary>
        protected abstract void BuildReportFinalCommunication(Script script);

        protected VFR_ReportFinalScriptBase(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool skipCallsignCheck,
            bool hasReportedIntentions = false)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsignCheck = skipCallsignCheck;
        }

        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // Only a player's calls go through callsign verification, and only once per script
            // instance.
            if (TargetAircraft.IsPlayer && !skipCallsignCheck)
            {
                EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(true);
                // The flag is set before the verify script is pushed, so when that script brings
                // control back here the check is not queued a second time.
                skipCallsignCheck = true;

                TextSpeakPhrase misheard = GetCallsignVerificationPhrase();
                evalComm.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft, ControllerAI, IsProxy, this, misheard);
            }

            runwayId    = TargetAircraft.AircraftStateFlags.assignedRunway;
            tsRunway    = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);

            // These flags are set when the script is built, not when it completes, so the aircraft
            // counts as cleared even if the readback is never given.
            TargetAircraft.AircraftStateFlags.isLandingPhase             = true;
            TargetAircraft.AircraftStateFlags.hasLandingClearance        = true;
            TargetAircraft.AircraftStateFlags.awaitingTrafficInSightReport = false;
            TargetAircraft.AircraftStateFlags.sequencedAwaitingClearance  = false;

            // The clearance is registered before the phrases are built, so the circuit queue
            // already includes this aircraft.
            ScriptCommon.RegisterAirborneLandingClearance(TargetAircraft, ControllerAI);

            BuildReportFinalCommunication(script);
            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
