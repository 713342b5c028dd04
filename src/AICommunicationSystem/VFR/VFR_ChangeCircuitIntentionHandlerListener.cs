/*
 * Scans the controller's pending requests for the first change-circuit-intention request and turns
 * it into a region-specific reply script, marking that request handled. For player requests with
 * no preset intention, the latest speech transcript is read first. Go-around phrases send the
 * request down a player go-around flow. Otherwise the spoken words may set a new landing intention
 * on the aircraft's state flags before the change-intention script is built from them.
 * ReturnRequestActions offers the player either one expander action or, when the sub-menu flag is
 * set, a region-filtered list of intention choices followed by a cancel action.
 */
using System.Collections.Generic;
using UnityEngine;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Tower/Change Circuit Intention Handler Listener")]
    public class VFR_ChangeCircuitIntentionHandlerListener : AITaskBase
    {
        /// <summary>
        /// Only the first matching request in list order is answered per evaluation. Any later
        /// change requests stay pending for a later call. Returns (false, null, null) when none is
        /// found.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase req = atcAI.PendingRequests[i];
                Aircraft aircraft = req.Aircraft;

                // Other request types are skipped without being handled, so they stay pending for
                // other tasks.
                if (req is not VFR_ChangeCircuitIntentionRequest changeRequest) continue;

                // Player spoke go-around via the Change Intention path — redirect to go-around flow.
                if (aircraft.IsPlayer && !changeRequest.intentionPreset && SpokeGoAround(atcAI.CommonData))
                {
                    var flags = aircraft.AircraftStateFlags;
                    // The circuit runway wins when set; otherwise the assigned runway is used.
                    string runway = !string.IsNullOrEmpty(flags.vfrCircuitRunway) ? flags.vfrCircuitRunway : flags.assignedRunway;
                    // An override direction wins. Otherwise the airport's direction is used, and
                    // "left" applies when the airport or its answer is null.
                    string direction = string.IsNullOrEmpty(flags.overrideCircuitDirection)
                        ? (atcAI.Airport?.GetCircuitDirection(runway) ?? "left")
                        : flags.overrideCircuitDirection;
                    EventLogger.Log($"[VFR - Debug] ChangeIntention: {aircraft.AircraftData.CallsignText} spoke go-around — redirecting to go-around flow", true);
                    ScriptGenerator goScript;
                    // Regions not listed fall back to the US script.
                    switch (atcAI.VFRAIRegion)
                    {
                        case ControllerAI.AIRegion.US: goScript = new US_VFR_PlayerGoAroundScript(aircraft, atcAI, isProxy, direction, runway); break;
                        case ControllerAI.AIRegion.UK: goScript = new UK_VFR_PlayerGoAroundScript(aircraft, atcAI, isProxy, direction, runway); break;
                        case ControllerAI.AIRegion.AU: goScript = new AU_VFR_PlayerGoAroundScript(aircraft, atcAI, isProxy, direction, runway); break;
                        default: goScript = new US_VFR_PlayerGoAroundScript(aircraft, atcAI, isProxy, direction, runway); break;
                    }
                    // Only this go-around path announces the aircraft before the request is
                    // handled.
                    atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(req);
                    return (true, goScript, aircraft);
                }

                // Player used the Change Intention action — parse the spoken intention.
                if (aircraft.IsPlayer && !changeRequest.intentionPreset)
                    TryParseIntentionFromVoice(aircraft, atcAI.CommonData);

                // If the parse matched nothing, this logs whatever intention the flags already
                // held, and the script is built from that unchanged value.
                EventLogger.Log($"[VFR - Debug] ChangeIntention: {aircraft.AircraftData.CallsignText} changing to {aircraft.AircraftStateFlags.vfrLandingIntention}", true);

                ScriptGenerator script;
                // Regions not listed fall back to the US script, as in the go-around branch.
                switch (atcAI.VFRAIRegion)
                {
                    case ControllerAI.AIRegion.US: script = new US_VFR_ChangeIntentionScript(aircraft, atcAI, isProxy); break;
                    case ControllerAI.AIRegion.UK: script = new UK_VFR_ChangeIntentionScript(aircraft, atcAI, isProxy); break;
                    case ControllerAI.AIRegion.AU: script = new AU_VFR_ChangeIntentionScript(aircraft, atcAI, isProxy); break;
                    default: script = new US_VFR_ChangeIntentionScript(aircraft, atcAI, isProxy); break;
                }
                atcAI.HandleRequest(req);
                return (true, script, aircraft);
            }

            return (false, null, null);
        }

        /// <summary>
        /// Falls back to LastWords when Words is empty and returns false if both are empty. The
        /// words are joined with spaces and lowercased, then tested by substring, so
        /// ["Going","Around"] becomes "going around" and matches. Any word containing "abort" also
        /// matches.
        /// </summary>
        private static bool SpokeGoAround(CommonData commonData)
        {
            List<string> words = commonData.SpeechTranscription.Words;
            if (words.Count == 0) words = commonData.SpeechTranscription.LastWords;
            if (words.Count == 0) return false;
            string transcript = string.Join(" ", words).ToLower();
            return transcript.Contains("go around")
                || transcript.Contains("going around")
                || transcript.Contains("go-around")
                || transcript.Contains("on the go")
                || transcript.Contains("missed approach")
                || transcript.Contains("abort");
        }

        /// <summary>
        /// The two-word "stop and go"/"stop go" phrase is tested on the whole transcript first,
        /// since the per-word loop below cannot see word pairs. After that, words are scanned in
        /// spoken order and the first word matching any rule wins. For example, "touch and go then
        /// full stop" gives TouchAndGo because "touch" comes before "full". Each match also copies
        /// the intention into lastVfrLandingIntention. No match leaves the flags unchanged.
        /// </summary>
        private void TryParseIntentionFromVoice(Aircraft aircraft, CommonData commonData)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            List<string> words = commonData.SpeechTranscription.Words;
            if (words.Count == 0) words = commonData.SpeechTranscription.LastWords;
            if (words.Count == 0) return;

            string transcript = string.Join(" ", words).ToLower();
            if (transcript.Contains("stop and go") || transcript.Contains("stop go"))
            {
                flags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.StopAndGo;
                flags.lastVfrLandingIntention = flags.vfrLandingIntention;
                return;
            }

            foreach (string word in words)
            {
                string lower = word.ToLower();
                if (lower.Contains("touch")) { flags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.TouchAndGo; flags.lastVfrLandingIntention = flags.vfrLandingIntention; break; }
                // Exact equality after punctuation removal, unlike the substring tests around it,
                // so "below" or "slow" do not count as a low approach.
                if (StringUtilities.RemovePunctuation(lower) == "low") { flags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.LowApproach; flags.lastVfrLandingIntention = flags.vfrLandingIntention; break; }
                // Substring test, so "landing" matches; it is checked only after the touch and low
                // rules fail for the same word.
                if (lower.Contains("full") || lower.Contains("land")) { flags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding; flags.lastVfrLandingIntention = flags.vfrLandingIntention; break; }
                // Choosing the option also turns the circuit-seeking flag on.
                if (lower.Contains("option")) { flags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.TheOption; flags.lastVfrLandingIntention = flags.vfrLandingIntention; flags.SetLookingForVFRCircuits(true); break; }
            }
        }

        /// <summary>
        /// Actions are offered only to an airborne aircraft that has reported circuit intentions,
        /// has not reported final and is still looking for circuits; otherwise null.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (!aircraft.AircraftStateFlags.hasReportedCircuitIntentions) return null;
            if (aircraft.AircraftStateFlags.hasReportedFinal) return null;
            if (aircraft.AircraftData.IsOnGround) return null;
            if (!aircraft.AircraftStateFlags.lookingForVFRCircuits) return null;

            if (aircraft.AircraftStateFlags.showChangeIntentionSubMenu)
            {
                var actions = new List<PlayerAction>
                {
                    new US_VFR_ChangeCircuitIntentionAction(aircraft, commonData, AircraftStateFlags.VFRLandingIntention.TouchAndGo, "Request: Touch & Go", 1),
                    new US_VFR_ChangeCircuitIntentionAction(aircraft, commonData, AircraftStateFlags.VFRLandingIntention.FullStopLanding, "Request: Full Stop", 2),
                    new US_VFR_ChangeCircuitIntentionAction(aircraft, commonData, AircraftStateFlags.VFRLandingIntention.LowApproach, "Request: Low Approach", 3),
                };
                // UK gets no Stop & Go, and only the US gets The Option, so AU lists four
                // intention choices and UK three before the cancel action.
                if (atcAI.VFRAIRegion != ControllerAI.AIRegion.UK)
                    actions.Add(new US_VFR_ChangeCircuitIntentionAction(aircraft, commonData, AircraftStateFlags.VFRLandingIntention.StopAndGo, "Request: Stop & Go", 4));
                if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US)
                    actions.Add(new US_VFR_ChangeCircuitIntentionAction(aircraft, commonData, AircraftStateFlags.VFRLandingIntention.TheOption, "Request: The Option", 5));
                actions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                return actions;
            }

            // With the sub-menu closed, only the expander is offered; it is the entry point that
            // leads to the choices above.
            return new List<PlayerAction>
            {
                new US_VFR_ChangeIntentionExpanderAction(aircraft, commonData),
            };
        }
    }
}
