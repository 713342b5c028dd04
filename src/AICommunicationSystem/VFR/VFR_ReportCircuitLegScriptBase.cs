/*
 * Drives a circuit-leg report for every region. For a player aircraft, GenerateScript first queues
 * a callsign check and hands this generator to it. It then tests the transcribed words for a valid
 * position report. If there is no valid report, no stored landing intention and no prior
 * intentions, it queues the region's intentions query and stops. Otherwise it gathers the runway,
 * queue position, sequencing text and, at the player airport, the IFR threat, and passes them to
 * the subclass. The subclass sets the protected pending flags, and OnScriptComplete applies them
 * in a fixed order before the subclass tail.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR {
    /// <summary>
    /// Base for the region-specific VFR circuit-leg report actions, driven by hooks.
    /// </summary>
    public abstract class VFR_ReportCircuitLegScriptBase : ScriptGenerator {
        /// <summary>
        /// Set to true once the verification evaluator is queued, so a later regeneration of this
        /// instance skips the check.
        /// </summary>
        private bool skipCallsignCheck;
        /// <summary>
        /// When true, a failed validation no longer diverts to the query script.
        /// </summary>
        private bool hasReportedIntentions;
        protected bool pendingExtend;
        /// <summary>
        /// On completion this applies the same flags as VFR_OrbitScriptBase.OnScriptComplete.
        /// </summary>
        protected bool ady;
        protected bool pendingVfrPriority;
        protected bool pendingTrafficInSight;
        protected bool pendingDirectClearance;
        protected bool pendingSequencedClearance;
        protected Aircraft ifrAircraftToSlow;
        /// <summary>
        /// Both fields are filled from the IFR threat evaluation; ifrAircraftToSlow is the aircraft
        /// slowed when VFR priority is granted.
        /// </summary>
        protected float ifrDistNm;

        protected VFR_ReportCircuitLegScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck, bool hasReportedIntentions = false) : base(targetAircraft, controllerAI, isProxy) {
            this.skipCallsignCheck = skipCallsignCheck;
            this.hasReportedIntentions = hasReportedIntentions;
        }

        // ---------------------------------------------------------
        // HOOKS — region-specific parts each subclass supplies.
        // ---------------------------------------------------------

        /// <summary>Callsign verification phrase for this region / HEMS mode.</summary>
        protected abstract TextSpeakPhrase GetCallsignVerificationPhrase();

        /// <summary>Checks the transcribed words for a valid circuit-position report for this region / HEMS mode.</summary>
        protected abstract bool ValidateIntention(Aircraft aircraft, List<string> cachedWords);

        /// <summary>The ATC query the aircraft makes when nothing valid was heard.</summary>
        protected abstract ScriptGenerator CreateQueryIntentionsScript();

        /// <summary>The decisive transmission, traffic clause, sequencing clauses and pendingX flags for this region / HEMS mode.</summary>
        protected abstract void BuildCircuitLegCommunication(Script script, CommonData commonData, IfrSequencingDecision decision, string trafficInfo, int queuePos, string numberText, string followTraffic, string runwayId, TextSpeakPhrase tsRunway);

        /// <summary>Per-subclass post-completion tail (default none).</summary>
        protected virtual void OnCircuitLegScriptComplete() {}

        // ---------------------------------------------------------
        // DRIVER
        // ---------------------------------------------------------

        public override Script GenerateScript() {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // Callsign verification phase for humans
            if (TargetAircraft.IsPlayer && !skipCallsignCheck) {
                EvaluatorCommunication eval = script.NewEvaluatorCommunication(true);
                // Set before the verification script is created, so the instance passed as this
                // already has the check marked done.
                skipCallsignCheck = true;

                TextSpeakPhrase cuePhrase = GetCallsignVerificationPhrase();
                eval.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, this, cuePhrase);
            }

            // Intention phase
            List<string> words = commonData.SpeechTranscription.Words;
            if (words.Count == 0) words = commonData.SpeechTranscription.LastWords;

            // Diverts only when all three conditions hold. For example, a stored FullStopLanding
            // intention lets an unrecognised report go on to sequencing.
            if (!ValidateIntention(TargetAircraft, words) && TargetAircraft.AircraftStateFlags.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.None && !hasReportedIntentions) {
                EvaluatorCommunication eval = script.NewEvaluatorCommunication(false);
                eval.pushScriptOnStart = CreateQueryIntentionsScript();
                // Returning here means the subclass hook is not called and no sequencing data is
                // gathered.
                return script;
            }

            // Position declaration phase
            string runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);
            // queuePos feeds both numberText and the follow-traffic text, so both describe the
            // same slot.
            int queuePos = ControllerAI.Airport.airportInstance.CircuitManager.GetQueuePosition(TargetAircraft, runwayId);
            string numberText = StringUtilities.NumberToWords(queuePos);
            string followTraffic = ScriptCommon.ReturnTrafficSequencingText(TargetAircraft, ControllerAI, runwayId, queuePos);

            IfrSequencingDecision ifrDecision = IfrSequencingDecision.NoThreat;
            string ifrTraffic = "";
            // Outside the player airport the defaults remain: no threat, empty traffic text and
            // zero distance, and ifrAircraftToSlow keeps whatever value it had.
            ifrDistNm = 0f;
            if (ControllerAI.Airport.isPlayerAirport) {
                (IfrSequencingDecision d, Aircraft f, float n, string t) = ScriptCommon.EvaluateIfrThreatWithDistance(ControllerAI.Airport.airportInstance.RunwayController, runwayId, TargetAircraft);
                ifrDecision = d;
                ifrAircraftToSlow = f;
                ifrDistNm = n;
                ifrTraffic = t;
            }

            BuildCircuitLegCommunication(script, commonData, ifrDecision, ifrTraffic, queuePos, numberText, followTraffic, runwayId, tsRunway);

            return script;
        }

        public override void OnScriptComplete() {
            // Applied in order, so if both pendingExtend and ady are set, the orbit flags win:
            // isOrbiting ends true and isExtendingDownwind false.
            if (pendingExtend) {
                TargetAircraft.AircraftStateFlags.isExtendingDownwind = true;
                TargetAircraft.AircraftStateFlags.isOrbiting = false;
                TargetAircraft.AircraftStateFlags.hasCircuitHoldInstruction = true;
            }
            if (ady) {
                TargetAircraft.AircraftStateFlags.isOrbiting = true;
                TargetAircraft.AircraftStateFlags.isExtendingDownwind = false;
                TargetAircraft.AircraftStateFlags.hasCircuitHoldInstruction = true;
                if (TargetAircraft.AircraftStateFlags.lastKnownCircuitLeg == CircuitLeg.Downwind) {
                    TargetAircraft.AircraftStateFlags.orbitAwaitingLegDeparture = true;
                }
            }
            if (pendingVfrPriority) {
                TargetAircraft.AircraftStateFlags.vfrSequencedAheadOfIfr = true;
                // Only an IFR aircraft that is not the player is slowed; a player aircraft is left
                // alone.
                if (ifrAircraftToSlow != null && !ifrAircraftToSlow.IsPlayer) {
                    float kt = ScriptCommon.EstimateApproachSpeedKnots(ifrAircraftToSlow);
                    // Converts knots to metres per second, e.g. 120 kt × 0.5144444 ≈ 61.7 m/s.
                    ifrAircraftToSlow.SetDesiredSpeed(kt * 0.5144444f);
                    ifrAircraftToSlow.AircraftStateFlags.blockSpeedInstructions = true;
                    ifrAircraftToSlow.AircraftStateFlags.delayedForVfrCircuit = true;
                }
            }
            if (pendingTrafficInSight) {
                // The waiting flag is set first, then the readback is checked; actions refresh
                // only if no sighting was found.
                TargetAircraft.AircraftStateFlags.awaitingTrafficInSightReport = true;
                ScriptCommon.CheckTrafficInSightInReadback(TargetAircraft, ControllerAI.CommonData);
                if (TargetAircraft.AircraftStateFlags.awaitingTrafficInSightReport)
                    ControllerAI.TryRefreshActions(TargetAircraft);
            }
            if (pendingSequencedClearance) {
                TargetAircraft.AircraftStateFlags.sequencedAwaitingClearance = true;
                TargetAircraft.AircraftStateFlags.hasCircuitHoldInstruction = true;
            }
            // Runs last, after every pending flag has been applied.
            OnCircuitLegScriptComplete();
        }
    }
}
