using System.Collections.Generic;
using System.Linq;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Australian VFR Report Base script.
    /// Inherits all shared circuit-leg request logic (hold check, IFR sequencing)
    /// from VFR_ReportCircuitLegScriptBase.
    ///
    /// AU-specific overrides:
    /// - Callsign verification uses "say callsign" instead of "say again callsign"
    /// - HOLD response is orbiting (AU style)
    /// </summary>
    public class AU_VFR_ReportBaseScript : VFR_ReportCircuitLegScriptBase
    {
        // Set when the hold response instructs an orbit
        private bool pendingOrbit = false;

        /// <summary>
        /// hasReportedIntentions is true when the base script is pushed straight after the
        /// say-intentions query.
        /// </summary>
        public AU_VFR_ReportBaseScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            bool skipCallsignCheck, bool hasReportedIntentions = false)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, hasReportedIntentions) { }

        // Default callsign verification phrasing: "say callsign" (AU)
        protected override TextSpeakPhrase GetCallsignVerificationPhrase() =>
            new TextSpeakPhrase("Aircraft calling, say callsign.");

        // ── Extract intent from cached speech ────────────────────────────
        // When the pilot's speech covers both intent and leg position
        // in one utterance, parse the cached words for keywords:
        //   "stop and go" → StopAndGo
        //   "touch"       → TouchAndGo
        //   "low"         → LowApproach
        //   "full"/"stop"/"land" → FullStopLanding
        protected override bool ValidateIntention(Aircraft aircraft, List<string> cachedWords)
        {
            // Order of checks sets priority: a stop-and-go phrase, then each word in turn for
            // touch, low, then full, stop or land, then any stored intention.
            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            // Scan cached words for intent keywords.
            // Multi-word phrases first ("stop and go" before "stop")
            if (cachedWords.Count > 0)
            {
                // Joined so the multi-word phrase can be found; without this, "stop" alone would
                // match first and give FullStopLanding.
                string speech = string.Join(" ", cachedWords).ToLower();

                if (speech.Contains("stop and go") || speech.Contains("stop go"))
                {
                    flags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.StopAndGo;
                    flags.lastVfrLandingIntention = flags.vfrLandingIntention;
                    return true;
                }

                // The first word that matches wins. For "full stop touch" the word "full" comes
                // first, so the result is FullStopLanding.
                foreach (string word in cachedWords)
                {
                    string lower = word.ToLower();
                    // Contains is a substring test, so "touching" also counts as touch; low
                    // must be the whole word, so "below" or "follow" do not count.
                    if (lower.Contains("touch"))
                    {
                        flags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.TouchAndGo;
                        flags.lastVfrLandingIntention = flags.vfrLandingIntention;
                        return true;
                    }
                    if (StringUtilities.RemovePunctuation(lower) == "low")
                    {
                        flags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.LowApproach;
                        flags.lastVfrLandingIntention = flags.vfrLandingIntention;
                        return true;
                    }
                    if (lower.Contains("full") || lower.Contains("stop") || lower.Contains("land"))
                    {
                        flags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                        flags.lastVfrLandingIntention = flags.vfrLandingIntention;
                        return true;
                    }
                }
            }

            // No keywords in cached speech — check pre-existing stored intent
            if (flags.vfrLandingIntention != AircraftStateFlags.VFRLandingIntention.None)
            {
                // Recorded as the last intention too, so it matches the keyword paths.
                flags.lastVfrLandingIntention = flags.vfrLandingIntention;
                return true;
            }

            // False when there is no keyword and no stored intention, which lets the base class
            // ask for intentions.
            return false;
        }

        // ── Unknown intention prompt ──────────────────────────────────────

        // AU: single-step prompt. No caching — pilot includes intention in their
        // next transmission. ValidateIntention() reads from cache.
        protected override ScriptGenerator CreateQueryIntentionsScript()
        {
            return new AU_VFR_QueryIntentionsScript(TargetAircraft, ControllerAI, IsProxy);
        }

        // ── Circuit leg communication building ───────────────────────────

        protected override void BuildCircuitLegCommunication(Script script, CommonData commonData,
            IfrSequencingDecision decision, string trafficInfo, int queuePos,
            string numberText, string followTraffic, string runwayId, TextSpeakPhrase tsRunway)
        {
            atcComm = script.NewAtcCommunication();

            // IfrPriority is handled the same as Hold: the aircraft is sent to orbit instead of
            // being given a base report.
            if (decision == IfrSequencingDecision.Hold || decision == IfrSequencingDecision.IfrPriority)
            {
                // AU sequencing hold: orbit (not extend downwind)
                // Orbit in the direction opposite to the runway's circuit direction
                string orbitDir = ControllerAI.Airport.GetCircuitDirection(runwayId);
                // Any value other than "left", including an empty string, becomes "left"; only
                // "left" becomes "right".
                orbitDir = (orbitDir == "left") ? "right" : "left";
                // Traffic that is on the runway is mentioned but gives no traffic-in-sight
                // request.
                bool hasTraffic = !string.IsNullOrEmpty(trafficInfo) && !trafficInfo.Contains("on the runway");
                string sitEnd = hasTraffic ? " Report traffic in sight." : "";

                // trafficInfo is inserted without a check, so an empty value leaves ", ." in the
                // phrase.
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, number {numberText}{followTraffic}, orbit {orbitDir}, {trafficInfo}.{sitEnd}",
                    $"{callsignSpoken}, number {numberText}{followTraffic}, orbit {orbitDir}, {trafficInfo}.{sitEnd}");

                atcComm.infoBoxItemData.NewInfoBoxItem("Instruction", $"Orbit {orbitDir}");
                atcComm.infoBoxItemData.NewInfoBoxItem("Sequence", $"Number {numberText}");
                atcComm.infoBoxItemData.additive = false;

                // Applied only when the script completes, so the orbit state is set after the
                // readback rather than when the call is built.
                pendingOrbit = true;
                if (hasTraffic)
                    pendingTrafficInSight = true;

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    $"Orbit {orbitDir}, {callsignText}.", $"Orbit {orbitDir}, {callsignSpoken}.");
                evaluator = action.parseEntry.NewEvaluator();
                // Returns early so the hold branch does not also add the base-report phrases.
                return;
            }

            // Sequencing permits: set priority flag
            if (decision == IfrSequencingDecision.VfrPriority)
                pendingVfrPriority = true;

            // AU: 3 report-base phrase variants
            // Runway IS stated (unlike UK)
            atcComm.transmission.NewPhrase(
                $"{callsignText}, number {numberText}{followTraffic}, report turning base, runway {tsRunway.text}.",
                $"{callsignSpoken}, number {numberText}{followTraffic}, report turning base, runway {tsRunway.speak}.");
            // Each variant states the runway; the third one moves the follow-traffic clause after
            // the base report.
            atcComm.transmission.NewPhrase(
                $"{callsignText}, roger, number {numberText}{followTraffic}, report turning base, runway {tsRunway.text}.",
                $"{callsignSpoken}, roger, number {numberText}{followTraffic}, report turning base, runway {tsRunway.speak}.");
            atcComm.transmission.NewPhrase(
                $"{callsignText}, number {numberText}, report turning base{followTraffic}, runway {tsRunway.text}.",
                $"{callsignSpoken}, number {numberText}, report turning base{followTraffic}, runway {tsRunway.speak}.");

            atcComm.infoBoxItemData.NewInfoBoxItem("Instruction", "Report turning base");
            atcComm.infoBoxItemData.NewInfoBoxItem("Sequence", $"Number {numberText}");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Report turning base, {callsignText}.", $"Report turning base, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator();
        }

        /// <summary>
        /// Only the orbit path changes flags here; orbiting replaces extending downwind as the
        /// active hold.
        /// </summary>
        protected override void OnCircuitLegScriptComplete()
        {
            if (pendingOrbit)
            {
                TargetAircraft.AircraftStateFlags.isOrbiting = true;
                TargetAircraft.AircraftStateFlags.isExtendingDownwind = false;
                TargetAircraft.AircraftStateFlags.hasCircuitHoldInstruction = true;
                ControllerAI.TryRefreshActions(TargetAircraft);
            }
        }
    }
}
