using AICommunicationSystem.IFR;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Tells the player to continue with the landing after the tower frequency switch.
    /// Optinally skips saying player callsign if player was already asked. This also
    /// sets hasSpokenContinue to true, so other scripts know the landing procedure has
    /// officially begun
    /// </summary>
    public class TowerLandingContinueScript : ScriptGenerator
    {
        /// <summary>
        /// Set to true once the callsign check is queued, so it is not queued twice for this
        /// instance.
        /// </summary>
        private bool skipCallsign;

        public TowerLandingContinueScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign) : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsign = skipCallsign;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            string commName = ControllerAI.CommDetails.commName;

            // Player-only callsign evaluator, mirroring LandingClearanceScript: the pilot
            // acknowledges the final hand-off by name first, AI pilots skip straight to the ack phrase.
            if (TargetAircraft.IsPlayer && !skipCallsign)
            {
                EvaluatorCommunication evalAtcComm = script.NewEvaluatorCommunication(true);
                skipCallsign = true;
                TextSpeakPhrase no_prepend_tsp = new TextSpeakPhrase(string.Empty);
                evalAtcComm.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, this, no_prepend_tsp);
            }

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(callsignText + ", " + commName + ", continue.",
                callsignSpoken + ", " + commName + ", continue.");

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);

            action.transmission.NewPhrase("Roger, " + callsignText + ".", "Roger, " + callsignSpoken + ".");
            action.transmission.NewPhrase("Wilco, " + callsignText + ".", "Wilco, " + callsignSpoken + ".");

            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
            // Any reply passes; "Roger" and "Wilco" are both given as readback choices.
            evaluator.passOnAnyResponse = true;

            return script;
        }

        public override void OnScriptComplete()
        {
            // Must be set before refreshing actions so the landing clearance that follows drops
            // the station name and skips the callsign check.
            TargetAircraft.AircraftStateFlags.hasSpokenContinue = true;
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
