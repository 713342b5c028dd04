/*
 * Builds the UK straight-in approach clearance that tower gives and the pilot readback that must
 * match it, and when the runway is on another tower's frequency it carries that frequency through
 * to the moment the script completes. BuildStraightInCommunication puts together the wind, QNH,
 * clearance prefixes and handoff decision, then adds the ATC phrases, the info box, the readback
 * action and its evaluators. The three handoff fields are the only state shared between building
 * and completion. OnScriptComplete therefore depends on BuildStraightInCommunication having run
 * first; otherwise the fields keep their defaults and no handoff happens.
 */
using System;
using UnityEngine;
using AICommunicationSystem;
using static StringUtilities;
using static AICommunicationSystem.ScriptCommon;


namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// UK-specific straight-in clearance script.
    /// If the destination runway sits on a different tower frequency (multi-tower airport),
    /// the handoff phrase is inserted into this script and the aircraft is redirected in OnScriptComplete.
    /// </summary>
    public class UK_VFR_StraightInClearanceScript : VFR_StraightInClearanceScriptBase
    {
        // Multi-tower handoff state (set in BuildStraightInCommunication, acted on in OnScriptComplete)
        private bool needsFrequencyHandoff  = false;
        /// <summary>
        /// Holds the text and spoken form of the handoff frequency, used in the phrases and
        /// evaluator and passed as text to ExecuteMultiTowerHandoff.
        /// </summary>
        private TextSpeakPhrase handoffFreq  = default;
        /// <summary>
        /// Holds the unformatted frequency string; the completion step passes it together with the
        /// formatted text.
        /// </summary>
        private string handoffFreqRaw        = null;

        public UK_VFR_StraightInClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        protected override void BuildStraightInCommunication(Script script)
        {
            // Only the second tuple item, the text/speak QNH phrase, is used; an empty text means
            // no QNH could be parsed.
            TextSpeakPhrase TSAirportQNH = ReturnAltimeterParsed(currentAirport.metar, currentAirport.region).Item2;

            // Each QNH fragment carries its own leading ", ", so an absent QNH leaves no stray
            // comma in any phrase that splices it in.
            bool hasQnh = !string.IsNullOrEmpty(TSAirportQNH.text);
            string SCommAirportQNH = hasQnh ? ", " + TSAirportQNH.text : "";
            string VCommAirportQNH = hasQnh ? ", " + TSAirportQNH.speak : "";

            string currentAirportWind = ScriptCommon.ReturnWindAtAirport(this.ControllerAI.Airport, commonData);
            // An empty wind stays empty rather than becoming a bare "surface " prefix, and later
            // steps rely on that emptiness to drop the wind phrase.
            currentAirportWind = string.IsNullOrEmpty(currentAirportWind) ? string.Empty : "surface " + currentAirportWind;
            // Replace swaps every "000" in the whole string for "360", not only one at the start.
            if (!string.IsNullOrEmpty(currentAirportWind) && currentAirportWind.Contains("000"))
                currentAirportWind = currentAirportWind.Replace("000", "360");

            // Resolve multi-tower situation before building scripts
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            (string commAtc, string vocAtc) = UK_VFR_JoinClearanceScript.BuildAtcClearancePrefix(currentAirport, flags, false);
            (string commPilot, string vocPilot) = UK_VFR_JoinClearanceScript.BuildPilotClearancePrefix(currentAirport, flags, false);
            // When a pilot prefix exists, "straight" follows it mid-sentence and stays lowercase;
            // with no prefix it opens the readback and is capitalised.
            string commType = commPilot.Length > 0 ? "straight" : "Straight";

            (needsFrequencyHandoff, handoffFreq, handoffFreqRaw) =
                UK_VFR_JoinClearanceScript.ResolveMultiTowerHandoff(ControllerAI, currentAirport, runwayId, commonData);

            // With no handoff, all four fragments are empty, so the same templates serve both
            // cases.
            string commFreqPhrase   = needsFrequencyHandoff ? " on " + handoffFreq.text  : "";
            string vocFreqPhrase    = needsFrequencyHandoff ? " on " + handoffFreq.speak : "";
            // The same signoff string is spliced into both the text and spoken ATC phrase. The ATC
            // signoff uses the controller's region and the pilot's uses the aircraft's region.
            string commTowerSignoff = needsFrequencyHandoff ? ScriptCommon.Signoff(this.ControllerAI.Region, commonData) : "";
            string commTcSignoff    = needsFrequencyHandoff ? ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData) : "";

            atcComm = script.NewAtcCommunication(false);
            // With a known wind, a variant including it is added first. The wind-free variant
            // below is always added, so at least one phrase exists even without wind.
            if (!string.IsNullOrEmpty(currentAirportWind))
            {
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {commAtc}make straight-in approach, runway {tsRunway.text}, {currentAirportWind}{SCommAirportQNH}{trafficInfo}, report final{commFreqPhrase}{commTowerSignoff}.",
                    $"{callsignSpoken}, {vocAtc}make straight-in approach, runway {tsRunway.speak}, {currentAirportWind}{VCommAirportQNH}{trafficInfo}, report final{vocFreqPhrase}{commTowerSignoff}.");
            }
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {commAtc}make straight-in approach, runway {tsRunway.text}{SCommAirportQNH}{trafficInfo}, report final{commFreqPhrase}{commTowerSignoff}.",
                $"{callsignSpoken}, {vocAtc}make straight-in approach, runway {tsRunway.speak}{VCommAirportQNH}{trafficInfo}, report final{vocFreqPhrase}{commTowerSignoff}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
            if (flags.hasVrpJoinRouting)
                atcComm.infoBoxItemData.NewInfoBoxItem("Routing", $"via {flags.joinRoutingVrpName}");
            atcComm.infoBoxItemData.NewInfoBoxItem("Join Type", "Straight-In");
            if (hasQnh)
                atcComm.infoBoxItemData.NewInfoBoxItem("QNH", TSAirportQNH.text);
            if (needsFrequencyHandoff)
                atcComm.infoBoxItemData.NewInfoBoxItem("Tower Frequency", handoffFreq.text);
            atcComm.infoBoxItemData.additive = false;

            // The two readbacks differ: with a handoff the pilot repeats the new frequency and
            // signs off, without one the pilot repeats the QNH and says wilco.
            pilotComm = script.NewPilotCommunication(false);
            if (needsFrequencyHandoff)
            {
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    $"{commPilot}{commType}-in approach, runway {tsRunway.text}, {handoffFreq.text}, {callsignText}{commTcSignoff}.",
                    $"{vocPilot}{commType}-in approach, runway {tsRunway.speak}, {handoffFreq.speak}, {callsignSpoken}{commTcSignoff}.");
            }
            else
            {
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    $"{commPilot}{commType}-in approach, runway {tsRunway.text}{SCommAirportQNH}, wilco, {callsignText}.",
                    $"{vocPilot}{commType}-in approach, runway {tsRunway.speak}{VCommAirportQNH}, wilco, {callsignSpoken}.");
            }

            // The runway evaluator is always added and matches the spoken runway; "?? """ keeps a
            // null speak form from reaching NewKeyword.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
            evaluator.atcResponse.NewPhrase($"confirm straight-in runway {tsRunway.text}", $"confirm straight-in runway {tsRunway.speak}");
            // A second evaluator, matching the frequency, is added only when a handoff is pending,
            // so the readback must then contain both runway and frequency.
            if (needsFrequencyHandoff)
            {
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(handoffFreq.speak ?? "", KeywordParseRule.RadioExact, "", "");
                evaluator.atcResponse.NewPhrase($"contact {handoffFreq.text}", $"contact {handoffFreq.speak}");
            }
        }

        public override void OnScriptComplete()
        {
            // The base completion runs before the handoff, so any base behaviour happens on the
            // current frequency first.
            base.OnScriptComplete();

            if (needsFrequencyHandoff)
                UK_VFR_JoinClearanceScript.ExecuteMultiTowerHandoff(ControllerAI, TargetAircraft,
                    handoffFreqRaw, handoffFreq.text, runwayId);
        }
    }
}
