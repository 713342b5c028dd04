/*
 * Asks an aircraft where it is in the circuit and routes the answer. VFR_ConfirmPositionScript
 * issues the query ("say position" in the US, "confirm your position" elsewhere) and offers pilot
 * actions for downwind, turning base, crosswind and upwind. It ends with an evaluator that pushes
 * VFR_ConfirmPositionEvalScript. That script reads the transcribed words. If they contain the
 * region's expected leg, it marks intentions as reported and pushes the regional report script;
 * otherwise the controller replies asking for a downwind report. The region is forwarded from the
 * first script to the second, so both use the same one.
 */
using System;
using System.Collections.Generic;

namespace AICommunicationSystem.VFR {
    public class VFR_ConfirmPositionScript : ScriptGenerator {
        private ControllerAI.AIRegion region;

        public VFR_ConfirmPositionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, ControllerAI.AIRegion region)
        : base(targetAircraft, controllerAI, isProxy) {
            this.region = region;
        }

        public override Script GenerateScript() {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // ATC issues query
            atcComm = script.NewAtcCommunication(false);
            if (region == ControllerAI.AIRegion.US) {
                atcComm.transmission.NewPhrase($"{callsignText}, say position.", $"{callsignSpoken}, say position.");
            } else {
                atcComm.transmission.NewPhrase($"{callsignText}, confirm your position.", $"{callsignSpoken}, confirm your position.");
            }

            // Pilot responses — suppressAutoRespond prevents the generic "Roger" retort
            // Each action's forward transmission already announces the location,
            // so the evaluator doesn't need to speak — it just checks which keyword matched.
            pilotComm = script.NewPilotCommunication(false);
            pilotComm.suppressAutoRespond = true;

            // Player says "downwind" → matches Downwind action
            action = pilotComm.NewAction(TargetAircraft, commonData, "Downwind", true, $"Downwind, {callsignText}.", $"Downwind, {callsignSpoken}.");
            // Set on all four actions; the eval script later inspects the transcribed words rather
            // than which action matched.
            action.cacheTranscription = true;
            // The evaluator is created with no keywords or response phrase added, in line with the
            // note above that it does not speak.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // Player says "base"/"turning base" → matches Turning Base action
            action = pilotComm.NewAction(TargetAircraft, commonData, "Turning Base", true, $"Turning base, {callsignText}.", $"Turning base, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // Player says "crosswind" → matches Crosswind action
            action = pilotComm.NewAction(TargetAircraft, commonData, "Crosswind", true, $"Crosswind, {callsignText}.", $"Crosswind, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // Player says "upwind" → matches Upwind action
            action = pilotComm.NewAction(TargetAircraft, commonData, "Upwind", true, $"Upwind, {callsignText}.", $"Upwind, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // Evaluate their claimed position
            EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(true);
            // IsProxy and region are passed through unchanged.
            evalComm.pushScriptOnStart = new VFR_ConfirmPositionEvalScript(TargetAircraft, ControllerAI, IsProxy, region);

            return script;
        }
    }

    public class VFR_ConfirmPositionEvalScript : ScriptGenerator {
        private ControllerAI.AIRegion region;

        public VFR_ConfirmPositionEvalScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, ControllerAI.AIRegion region)
        : base(targetAircraft, controllerAI, isProxy) {
            this.region = region;
        }

        public override Script GenerateScript() {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // When the current Words list is empty, the previous transcription in LastWords is
            // checked instead.
            List<string> words = commonData.SpeechTranscription.Words;
            if (words.Count == 0) words = commonData.SpeechTranscription.LastWords;

            // AU expects a claim of base and every other region expects downwind. For example, in
            // the UK "turning base" gives false and leads to the "report downwind" reply.
            bool claimsBase = region == ControllerAI.AIRegion.AU
                ? ContainsWord(words, "base")
                : ContainsWord(words, "downwind");

            if (claimsBase) {
                // Intentions are marked as reported before the regional report script is pushed.
                TargetAircraft.AircraftStateFlags.hasReportedCircuitIntentions = true;

                EvaluatorCommunication finalEval = script.NewEvaluatorCommunication(true);
                // Only US, UK and AU have a case; for any other region the evaluator is added with
                // nothing to push.
                switch (region) {
                    case ControllerAI.AIRegion.US:
                        finalEval.pushScriptOnStart = new US_VFR_ReportDownwindScript(TargetAircraft, ControllerAI, IsProxy, true);
                        break;
                    case ControllerAI.AIRegion.UK:
                        finalEval.pushScriptOnStart = new UK_VFR_ReportIntentionsScript(TargetAircraft, ControllerAI, IsProxy, true);
                        break;
                    case ControllerAI.AIRegion.AU:
                        finalEval.pushScriptOnStart = new AU_VFR_ReportBaseScript(TargetAircraft, ControllerAI, IsProxy, true);
                        break;
                }
            } else {
                // Any other claim, including an empty transcription, gets "roger, report downwind"
                // in every region.
                string downwindVerb = "report downwind";
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase($"{callsignText}, roger, {downwindVerb}.", $"{callsignSpoken}, roger, {downwindVerb}.");
            }

            return script;
        }

        /// <summary>
        /// Case-insensitive substring test, so "downwind" also matches "Downwind," or "downwinds";
        /// an empty list returns false.
        /// </summary>
        private static bool ContainsWord(List<string> words, string target) {
            foreach (string word in words) {
                if (word.ToLower().Contains(target)) return true;
            }
            return false;
        }
    }
}
