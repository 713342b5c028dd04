using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Evaluates a player's taxi-to-gate (or taxi-to-ramp) instruction.
    /// If the spoken gate matches a known gate, assigns it and pushes the taxi instruction.
    /// Otherwise pushes an info query asking for clarification.
    /// </summary>
    public class TaxiToGateEvaluatorScript : ScriptGenerator
    {
        private bool skipCallsign;

        // When set, only ramp stands are accepted; any other matched gate
        // is recorded as not applicable.
        private bool vfrRampOnly;

        public TaxiToGateEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign, bool vfrRampOnly = false)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsign = skipCallsign;
            this.vfrRampOnly = vfrRampOnly;
        }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;
            var stateFlags = TargetAircraft.AircraftStateFlags;
            var assignedGate = stateFlags.assignedGate;
            var closestAirport = ControllerAI.IsCenter ?
                TargetAircraft.ReturnClosestAirport()
                : ControllerAI.Airport;
            var gateController = closestAirport.airportInstance.GateController;

            var script = new Script(OnScriptComplete);

            EvaluatorCommunication evalComm;

            // Use the current transcription words, falling back to the last ones.
            var wordsFromTranscription = ControllerAI.CommonData.SpeechTranscription.Words;
            // Falls back to the previous words when the current transcription is empty, e.g. when
            // this is re-run from a follow-up script.
            if (wordsFromTranscription.Count == 0)
            {
                wordsFromTranscription = ControllerAI.CommonData.SpeechTranscription.LastWords;
            }

            // Check if the player's response contains a valid callsign.
            if (!IsProxy && !skipCallsign)
            {
                evalComm = script.NewEvaluatorCommunication();
                evaluator = evalComm.NewEvaluator(true);
                evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExactNumeric);
                evaluator.pushScriptOnFailure = new TaxiToGateSayCallsignScript(TargetAircraft, ControllerAI, IsProxy);
            }

            // Always reset these on each attempt
            stateFlags.unapplicableGate = null;
            stateFlags.gateDoesNotExist = string.Empty;

            // Parse the spoken gate against known gates.
            var match = MatchGateFromTranscription(TargetAircraft, gateController, wordsFromTranscription, callsignNumber, vfrRampOnly);
            // A recognised gate that is not a ramp is rejected in ramp-only mode and kept as
            // unapplicableGate for the re-prompt.
            if (vfrRampOnly && match != null && match.gateType != GateDetails.GateType.Ramp)
            {
                stateFlags.unapplicableGate = match;
                match = null;
            }

            evalComm = script.NewEvaluatorCommunication();

            if (match == null)
            {
                // No match — ask the player to clarify.
                evalComm.pushScriptOnStart = new TaxiToGateQueryScript(TargetAircraft, ControllerAI, IsProxy, !skipCallsign, vfrRampOnly);
            }
            else
            {
                // Valid gate — confirm and issue taxi instruction.
                stateFlags.assignedGate = match;
                // The aircraft's flag and the gate controller are both updated before the final
                // instruction is generated.
                closestAirport.airportInstance.GateController.UpdateAssignedGate(TargetAircraft, closestAirport, match);
                evalComm.pushScriptOnStart = new TaxiToGateInstructionFinal(TargetAircraft, ControllerAI, IsProxy, !skipCallsign);
            }

            return script;
        }

        /// <summary>
        /// Builds a full text string from cached speech-recognition words and tries to
        /// extract the intended gate name. Returns null if no gate is recognised.
        /// </summary>
        public static GateDetails MatchGateFromTranscription(
            Aircraft aircraft,
            AirportGateController gateController,
            List<string> cachedWords,
            string callsignNumber,
            bool vfrRampOnly = false
        )
        {
            if (cachedWords.Count == 0)
                return null;

            // Reconstruct a single string from per-word transcription.
            var stringBuilder = new StringBuilder();
            var stateFlags = aircraft.AircraftStateFlags;

            foreach (var word in cachedWords)
            {
                var cleaned = word.ToLower();
                int charCount = cleaned.Length;

                string letter = StringUtilities.ReturnPhoneticLetter(cleaned);
                letter = StringUtilities.ReturnLeftRightLetter(letter);
                // Keeps the converted letter only when the conversion changed the length, e.g.
                // "alpha" becomes "A"; otherwise the original casing of the word is kept.
                cleaned = letter.Length != charCount ? letter : word;

                cleaned = StringUtilities.CapitalizeLettersGroupedWithNumbers(cleaned);
                cleaned = StringUtilities.CapitalizeIndividualLetters(cleaned);

                stringBuilder.Append(cleaned);
                stringBuilder.Append(" ");
            }

            var input = stringBuilder.ToString();
            if (string.IsNullOrEmpty(input))
                return null;

            // Removes the callsign digits so they are not mistaken for a gate number.
            if (!string.IsNullOrEmpty(callsignNumber))
                input = input.Replace(callsignNumber, string.Empty);

            input = input.Replace("taxi2gate", "taxi to gate");
            input = input.Replace("taxi2", "taxi to");

            var allGates = gateController.ReturnAllGates();

            // A single cached word is used as is; otherwise search the phrase for a gate.
            var operativeWord = cachedWords.Count == 1
                ? cachedWords[0]
                : PhoneticMatcher.FindGate(input);

            if (string.IsNullOrEmpty(operativeWord))
                return null;

            // Append gate type word when speech only had digits/letters so the
            // name lookup below can match partial speech against full gate names.
            if (StringUtilities.ReturnStringWithoutNumbers(operativeWord).Length == 0)
            {
                string gateTypeWord;
                if (stateFlags.assignedGate != null)
                {
                    gateTypeWord = ReturnGateTypeSpoken(stateFlags.assignedGate);
                }
                else
                {
                    gateTypeWord = vfrRampOnly ? "ramp" : "gate";
                }
                operativeWord = gateTypeWord + " " + operativeWord;
            }

            // Normalise "parking" to "ramp" and "stand" to "gate" for spoken matching
            operativeWord = operativeWord.ToLower().Replace("parking", "ramp").Replace("stand", "gate");

            // Look up gate details by name (spaces stripped for comparison).
            var gate = allGates.Find(delegate(GateDetails c)
                {
                    // The comparison ignores case and spaces, so "gate 12" matches "Gate12".
                    return c.TextSpeakGateName.text.Replace(" ", "").ToLower() == operativeWord.Replace(" ", "").ToLower();
                }
            );

            if (gate == null)
            {
                // Record the unknown gate for the re-prompt.
                stateFlags.gateDoesNotExist = operativeWord;
                return null;
            }

            return gate;
        }

        /// <summary>
        /// Returns the spoken term a pilot should use for this gate: "cargo ramp"
        /// for cargo ramps, "gate" for terminal gates and "ramp" otherwise.
        /// </summary>
        public static string ReturnGateTypeSpoken(GateDetails gate)
        {
            // A null gate counts as a ramp.
            if (gate == null)
                return "ramp";
            switch (gate.gateType)
            {
                case GateDetails.GateType.Cargo:
                    return "cargo ramp";
                case GateDetails.GateType.Gate:
                    return "gate";
                default:
                    return "ramp";
            }
        }
    }

    /// <summary>
    /// Asks the player to repeat their callsign when the first statement was missing one
    /// during a taxi-to-gate interaction.
    /// </summary>
    public class TaxiToGateSayCallsignScript : ScriptGenerator
    {
        public TaxiToGateSayCallsignScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            var script = new Script(OnScriptComplete);
            var commonData = ControllerAI.CommonData;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(
                TargetAircraft,
                commonData,
                "Say Callsign",
                true,
                callsignText + ".",
                callsignSpoken
            );
            // The callsign readback stands alone; if it is missing, ATC asks again for the
            // callsign.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExactNumeric);
            evaluator.atcResponse.NewPhrase("Aircraft calling for taxi instruction, say callsign.");

            var callsignEval = script.NewEvaluatorCommunication();
            // Re-runs gate recognition with skipCallsign set, relying on the transcription words
            // falling back to LastWords.
            callsignEval.pushScriptOnStart = new TaxiToGateEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, true);

            return script;
        }
    }
}
