namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR-specific ready-for-departure script. Chains to VFR_DepartureApprovedScript.
    /// Subclass handles the phraseology.
    ///
    /// maxReadbackRetries: number of times the pilot can fail to readback before the script
    /// passes-on-any response.
    /// </summary>
    public abstract class VFR_ReadyForDepartureScriptBase : ScriptGenerator
    {
        /// <summary>
        /// The first player generation inserts one callsign check. Setting this true stops it from
        /// being pushed again when the same instance runs once more.
        /// </summary>
        private bool skipCallsign;
        private const int maxReadbackRetries = 2;
        /// <summary>
        /// Counts calls on this instance, not attempts across instances.
        /// </summary>
        private int generationCount;

        protected CommonData commonData;
        protected string runwayId;
        protected TextSpeakPhrase tsRunway;
        protected Airport depAirport;
        protected string metarRaw;
        protected string mp;
        protected TextSpeakPhrase altimeter;

        protected abstract TextSpeakPhrase GetCallsignVerificationPhrase();
        protected abstract void BuildReadyForDepartureCommunication(Script script);

        protected VFR_ReadyForDepartureScriptBase(Aircraft targetAircraft, ControllerAI controllerAI,
            bool isProxy, bool skipCallsign)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsign = skipCallsign;
        }

        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // The verifier receives this generator, so it can run it again once the callsign is
            // confirmed. That repeat run skips the check.
            if (TargetAircraft.IsPlayer && !skipCallsign)
            {
                EvaluatorCommunication evaluatorComms = script.NewEvaluatorCommunication(true);
                skipCallsign = true;

                TextSpeakPhrase callsignVerification = GetCallsignVerificationPhrase();
                evaluatorComms.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft, ControllerAI, IsProxy, this, callsignVerification);
            }

            // Shared values for the subclass phraseology.
            runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);
            depAirport = TargetAircraft.ReturnClosestAirport();
            metarRaw = depAirport.metar;
            (mp, altimeter) = StringUtilities.ReturnAltimeterParsed(metarRaw, depAirport.region);

            // The subclass must assign evaluator here, because the lines below dereference it.
            BuildReadyForDepartureCommunication(script);

            // Progressive failure policy:
            // first N generations allow retry via failure-checks; after that, pass on any response.
            generationCount++;
            // With a max of 2, generations 1 and 2 keep the failure path, and from the 3rd on any
            // response passes.
            if (generationCount > maxReadbackRetries)
            {
                evaluator.pushScriptOnFailure = null;
                evaluator.passOnAnyResponse = true;
            }

            // Every region's reply holds the aircraft short of the runway: the tower's hold-short
            // instruction, so what departure approval gives next is a command.
            DepartureEvaluationService.ApplyHoldShortFlags(TargetAircraft);
            // Set on every generation, so any pass moves on to departure approval.
            evaluator.pushScriptOnSuccess = new VFR_DepartureApprovedScript(TargetAircraft, ControllerAI, IsProxy);
            return script;
        }

        public override void OnScriptComplete()
        {
            EventLogger.Log("[VFR - Debug] ReadyForDeparture complete: " +
                TargetAircraft.AircraftData.CallsignText + ", runway=" + runwayId);
        }
    }
}
