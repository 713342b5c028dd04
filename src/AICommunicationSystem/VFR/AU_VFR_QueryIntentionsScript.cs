using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Australian query intentions script.
    ///
    /// Single-step: asks "say intentions" and expects the pilot to include
    /// BOTH their intention and leg position in the same utterance
    /// (e.g., "Toowoomba Tower, VH-XXX descending downwind, touch and go").
    ///
    /// All three intention actions have cacheTranscription = true.
    /// The next request handler parses cached speech for intent keywords.
    /// </summary>
    public class AU_VFR_QueryIntentionsScript : ScriptGenerator
    {
        public AU_VFR_QueryIntentionsScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        public override AICommunicationSystem.Script GenerateScript()
        {
            // A single-step query; the pilot's reply is read again by the report-base script that
            // follows.
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // ── ATC: one phrasing ───────────────────────────────────────
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignText}, say intentions.",
                $"{callsignSpoken}, say intentions.");

            // ── Pilot reply: three possible actions, all cache ──────────
            pilotComm = script.NewPilotCommunication();
            // Auto-respond is switched off so the pilot's own speech is captured and cached.
            pilotComm.suppressAutoRespond = true;

            action = pilotComm.NewAction(TargetAircraft, commonData, "Touch and Go", true,
                $"Touch and go, {callsignText}.", $"Touch and go, {callsignSpoken}.");
            // The transcript is cached so ValidateIntention can find keywords that the chosen
            // action label does not hold.
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator();

            action = pilotComm.NewAction(TargetAircraft, commonData, "Low Approach", true,
                $"Low approach, {callsignText}.", $"Low approach, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator();

            action = pilotComm.NewAction(TargetAircraft, commonData, "Full Stop", true,
                $"Full stop, {callsignText}.", $"Full stop, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator();

            // Inline evaluator: after the pilot responds, automatically push
            // ReportBase so the same response can be cached and parsed.
            EvaluatorCommunication inlineEwaluator = script.NewEvaluatorCommunication(true);
            // The report-base script is pushed when the evaluator starts, with
            // hasReportedIntentions set so the intention is taken from the cache rather than asked
            // for again.
            inlineEwaluator.pushScriptOnStart = new AU_VFR_ReportBaseScript(
                TargetAircraft, ControllerAI, IsProxy,
                skipCallsignCheck: false, hasReportedIntentions: true);

            return script;
        }
    }
}
