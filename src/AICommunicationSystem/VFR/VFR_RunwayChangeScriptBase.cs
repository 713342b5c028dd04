using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Base class for VFR runway change interactions.
    /// Derives common logic (script structure, ask/confirm/readback flow, departure queue
    /// and circuit manager re-registration) while delegating unique phraseology
    /// to region-specific subclasses.
    /// </summary>
    public abstract class VFR_RunwayChangeScriptBase : ScriptGenerator
    {
        protected bool isDeparture;
        protected List<RunwayDetails> availableRunways;
        /// <summary>
        /// When set, the ask step is skipped and the change is applied to this runway directly.
        /// </summary>
        protected string preSelectedRunway; 

        /// <summary>
        /// Phraseology when aircraft announces: "[callsign], ready to change runway" —
        /// we ask for the preferred runway.
        /// </summary>
        protected abstract void BuildAskRunwayPhrase(AtcCommunication atcComm);

        /// <summary>
        /// Phraseology when aircraft selects a runway and we confirm the approval.
        /// newRunwayId: the confirmed runway (e.g. "36").
        /// joinType: how the aircraft should join (Circuit / Departure / StraightIn).
        /// circuitDirection: "left" or "right" — only populated when joinType == Circuit.
        /// </summary>
        public abstract void BuildConfirmationPhrase(AtcCommunication atcComm,
            string newRunwayId, RunwayChangeJoinType joinType, string circuitDirection);

        /// <summary>
        /// Readback phraseology, e.g. "Runway 36, Cessna 304."
        /// Implemented per region.
        /// </summary>
        public abstract void BuildReadbackPhrase(PilotCommunication pilotComm, string newRunwayId);

        protected VFR_RunwayChangeScriptBase(Aircraft targetAircraft, ControllerAI controllerAI,
            bool isProxy, bool isDeparture, List<RunwayDetails> availableRunways,
            string preSelectedRunway = null)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.isDeparture = isDeparture;
            this.availableRunways = availableRunways;
            this.preSelectedRunway = preSelectedRunway;
        }

        public override Script GenerateScript()
        {
            // Both null and empty count as "not preselected", so the normal ask flow runs.
            if (!string.IsNullOrEmpty(preSelectedRunway))
                return GenerateDirectChangeScript();

            return GenerateAskScript();
        }

        // ── Normal flow: ask pilot to choose ─────────────────────────────────
        private Script GenerateAskScript()
        {
            var commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // ATC asks for preferred runway
            atcComm = script.NewAtcCommunication();
            BuildAskRunwayPhrase(atcComm);

            // Pilot responds — player says runway ID or taps action
            pilotComm = script.NewPilotCommunication();
            // Auto-respond is suppressed so the player's own choice of runway drives the reply.
            pilotComm.suppressAutoRespond = true;

            // One action is built per available runway; an empty list leaves only the Cancel
            // action.
            foreach (var rd in availableRunways)
            {
                string rwyId = rd.runwayIdentifier;
                var rt = ScriptCommon.ReturnTextSpeakRunway(rwyId, ControllerAI.Region);
                action = pilotComm.NewAction(TargetAircraft, commonData, $"Runway {rwyId}", true,
                    $"Runway {rt.text}, {callsignText}.",
                    $"Runway {rt.speak}, {callsignSpoken}.");
                // Transcriptions are cached so the result script can read back what the player
                // said.
                action.cacheTranscription = true;
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(rwyId, KeywordParseRule.RunwayExact, "", "");
            }

            // Cancel option for tap / keyboard
            action = pilotComm.NewAction(TargetAircraft, commonData, "Cancel", true,
                $"Cancel runway change, {callsignText}.", $"Cancel runway change, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // These three words must match the cancel list that the result script checks in
            // VFR_RunwayChangeResultScript.
            evaluator.NewKeyword("cancel", KeywordParseRule.Exact, "", "");
            evaluator.NewKeyword("negative", KeywordParseRule.Exact, "", "");
            evaluator.NewKeyword("nevermind", KeywordParseRule.Exact, "", "");

            // Push evaluator on start when pilot begins speaking
            var evalComm = script.NewEvaluatorCommunication(true);
            // The result script receives this instance so it can call back for the region-specific
            // confirmation and readback phrasing.
            evalComm.pushScriptOnStart = new VFR_RunwayChangeResultScript(
                TargetAircraft, ControllerAI, IsProxy, isDeparture, availableRunways, this);

            return script;
        }

        // ── Direct change from dropdown: skip ask, go straight to result ─────
        private Script GenerateDirectChangeScript()
        {
            var resultScript = new VFR_RunwayChangeResultScript(
                TargetAircraft, ControllerAI, IsProxy, isDeparture, availableRunways, this,
                preSelectedRunway);
            // The direct path returns the result script's own script, with no ask step and no
            // evaluator.
            return resultScript.GenerateScript();
        }
    }

    /// <summary>
    /// Handles the result of a runway change selection: validates, confirms, applies.
    /// Used either as the evaluator-pushed script (normal flow) or as a direct script
    /// when a runway is pre-selected from the dropdown.
    /// </summary>
    public class VFR_RunwayChangeResultScript : ScriptGenerator
    {
        private bool isDeparture;
        private List<RunwayDetails> availableRunways;
        private VFR_RunwayChangeScriptBase parentScript;
        private string preSelectedRunway;

        public VFR_RunwayChangeResultScript(Aircraft targetAircraft, ControllerAI controllerAI,
            bool isProxy, bool isDeparture, List<RunwayDetails> availableRunways,
            VFR_RunwayChangeScriptBase parentScript, string preSelectedRunway = null)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.isDeparture = isDeparture;
            this.availableRunways = availableRunways;
            this.parentScript = parentScript;
            this.preSelectedRunway = preSelectedRunway;
        }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            string matchedRunway;

            if (!string.IsNullOrEmpty(preSelectedRunway))
            {
                matchedRunway = preSelectedRunway;
            }
            else
            {
                // Determine selected runway from speech transcription.
                var words = ControllerAI.CommonData.SpeechTranscription.Words;
                // If the current transcription is empty, the previous words are used instead.
                if (words.Count == 0) words = ControllerAI.CommonData.SpeechTranscription.LastWords;

                // Handle cancellation
                foreach (string word in words)
                {
                    // The check is case-insensitive and trims trailing punctuation, so "Cancel,"
                    // still counts as a cancellation.
                    string lowerWord = word.ToLower().TrimEnd(',', '.', '!', '?');
                    // A cancel word anywhere in the phrase wins over any runway mentioned in the
                    // same phrase.
                    if (lowerWord == "cancel" || lowerWord == "negative" || lowerWord == "nevermind")
                    {
                        atcComm = script.NewAtcCommunication();
                        atcComm.transmission.NewPhrase(
                            $"{callsignText}, roger, runway change cancelled.",
                            $"{callsignSpoken}, roger, runway change cancelled.");
                        return script;
                    }
                }

                matchedRunway = MatchRunwayFromWords(words);

                // Fallback: if only one runway is available, use it
                if (string.IsNullOrEmpty(matchedRunway) && availableRunways.Count == 1)
                    matchedRunway = availableRunways[0].runwayIdentifier;
            }

            if (string.IsNullOrEmpty(matchedRunway))
            {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, say again, runway not understood.",
                    $"{callsignSpoken}, say again, runway not understood.");
                return script;
            }

            // A preselected runway is checked against the active list too, so a runway that is not
            // available is refused rather than applied.
            if (availableRunways.Find(r => r.runwayIdentifier == matchedRunway) == null)
            {
                atcComm = script.NewAtcCommunication();
                var rt = ScriptCommon.ReturnTextSpeakRunway(matchedRunway, ControllerAI.Region);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, unable, runway {rt.text} is not active.",
                    $"{callsignSpoken}, unable, runway {rt.speak} is not active.");
                return script;
            }

            // Apply the change
            string previousRunway = TargetAircraft.AircraftStateFlags.assignedRunway;
            // The change is applied before the confirmation phrase is built, so the flags and
            // queues are already updated when the pilot hears it.
            ApplyRunwayChange(matchedRunway, previousRunway);

            // Confirmation
            string circuitDirection = "";
            RunwayChangeJoinType joinType;

            // The circuit check comes first, so a departing aircraft in circuits gets the circuit
            // wording and not the departure wording.
            if (TargetAircraft.AircraftStateFlags.lookingForVFRCircuits)
            {
                joinType = RunwayChangeJoinType.Circuit;
                // Prefer the direction recorded when the circuit was authorised; fall back to
                // a fresh lookup so manually assigned runways still get the right direction.
                var storedDir = TargetAircraft.AircraftStateFlags.overrideCircuitDirection;
                // If there is no stored direction, Airport is dereferenced here without a null
                // check, unlike the uses of Airport in ApplyRunwayChange.
                circuitDirection = !string.IsNullOrEmpty(storedDir)
                    ? storedDir
                    : ControllerAI.Airport.GetCircuitDirection(matchedRunway);
            }
            else if (!isDeparture)
            {
                joinType = RunwayChangeJoinType.StraightIn;
            }
            else
            {
                joinType = RunwayChangeJoinType.Departure;
            }

            atcComm = script.NewAtcCommunication();
            parentScript.BuildConfirmationPhrase(atcComm, matchedRunway, joinType, circuitDirection);

            // Info box
            var rtSpeak = ScriptCommon.ReturnTextSpeakRunway(matchedRunway, ControllerAI.Region);
            switch (joinType)
            {
                case RunwayChangeJoinType.Circuit:
                    string circuitDirCap = StringUtilities.CapitalizeFirstLetterInAllWords(circuitDirection);
                    atcComm.infoBoxItemData.NewInfoBoxItem("Runway", rtSpeak.text);
                    // The info box always shows a downwind entry, even though the spoken phrase
                    // says "circuit", "hand circuits" or "traffic".
                    atcComm.infoBoxItemData.NewInfoBoxItem("Pattern Entry", $"{circuitDirCap} downwind");
                    break;
                case RunwayChangeJoinType.StraightIn:
                    atcComm.infoBoxItemData.NewInfoBoxItem("Runway", rtSpeak.text);
                    atcComm.infoBoxItemData.NewInfoBoxItem("Join Type", "Straight-In");
                    break;
                default:
                    atcComm.infoBoxItemData.NewInfoBoxItem("Runway", rtSpeak.text);
                    break;
            }
            // Non-additive, so these items replace what the info box showed before.
            atcComm.infoBoxItemData.additive = false;

            // Readback
            pilotComm = script.NewPilotCommunication();
            parentScript.BuildReadbackPhrase(pilotComm, matchedRunway);

            // Departure queue
            if (isDeparture)
            {
                var evalComm = script.NewEvaluatorCommunication();
                evalComm.pushScriptOnStart = new TaxiToRunwayInstructionScript(
                    TargetAircraft, ControllerAI, IsProxy, skipCallsign: true);
            }

            return script;
        }

        /// <summary>
        /// Core runway change logic.
        /// </summary>
        private void ApplyRunwayChange(string newRunwayId, string oldRunwayId)
        {
            var flags = TargetAircraft.AircraftStateFlags;

            if (isDeparture)
            {
                // The flight plan and the assigned runway both change; the circuit runway changes
                // only for aircraft flying circuits.
                TargetAircraft.FlightPlan.planDepartRunway = newRunwayId;
                flags.assignedRunway = newRunwayId;
                if (flags.lookingForVFRCircuits)
                    flags.vfrCircuitRunway = newRunwayId;
                // Readiness and takeoff clearance applied to the old runway, so they must be given
                // again.
                flags.isReadyForDeparture = false;
                flags.hasTakeoffClearance = false;

                // Reset all taxi routing after the runway change.
                TargetAircraft.ResetAllTaxiInstructions();
                // hasTaxiInstructions is set to true immediately after the reset.
                flags.hasTaxiInstructions = true;

                // Clear stale intersection departure state
                flags.ResetIntersectionDepartureState();
                // A zero vector clears the validated runway entry point left from the old runway.
                TargetAircraft.SetValidatedRunwayEntryPoint(UnityEngine.Vector3.zero);

                // Update departure queue — attempt remove even if not in it.
                var controller = ControllerAI.Airport?.airportInstance?.RunwayController;
                if (controller != null)
                    controller.TryRemoveAircraftFromDepartureQueue(oldRunwayId, TargetAircraft);

                EventLogger.Log($"[VFR - Debug] RunwayChange (departure): " +
                    $"{TargetAircraft.AircraftData.CallsignText} {oldRunwayId} → {newRunwayId}", true);
            }
            else
            {
                // Arrival or circuit
                flags.assignedRunway = newRunwayId;
                // For arrivals, vfrCircuitRunway is set even when the aircraft is not flying
                // circuits.
                flags.vfrCircuitRunway = newRunwayId;

                // Re-arm straight-in report instructions for the new runway
                flags.hasReceivedRunwayInfo = false;
                flags.hasReportedCircuitIntentions = false;
                flags.hasReportedFinal = false;
                flags.hasLandingClearance = false;

                // Clear circuit entry/hold state — new runway has different circuit geometry
                flags.ResetCircuitHoldState();

                // Aircraft not in a circuit skip the intentions step.
                if (!flags.lookingForVFRCircuits)
                    flags.hasReportedCircuitIntentions = true;

                var circuitManager = ControllerAI.Airport?.airportInstance?.CircuitManager;
                if (circuitManager != null)
                    circuitManager.RegisterCircuitAircraft(TargetAircraft, newRunwayId);

                EventLogger.Log($"[VFR - Debug] RunwayChange (arrival): " +
                    $"{TargetAircraft.AircraftData.CallsignText} {oldRunwayId} → {newRunwayId}", true);
            }
        }

        /// <summary>
        /// Finds a runway identifier from a phonetically split word list and matches it
        /// against the available runways list. Returns null if no match found.
        /// </summary>
        private string MatchRunwayFromWords(List<string> words)
        {
            // Runway shorthand is expanded before the phonetic search, and the search runs over
            // the whole joined phrase.
            string combined = WordConverter.ConvertRunwayShorthandToFull(string.Join(" ", words.ToArray()));
            string matched = PhoneticMatcher.FindRunway(combined);
            if (string.IsNullOrEmpty(matched)) return null;
            foreach (var rd in availableRunways)
                if (rd.runwayIdentifier.ToUpper() == matched.ToUpper()) return rd.runwayIdentifier;
            return null;
        }
    }
}
