/*
 * Builds the UK overhead-join clearance on top of the overhead-join base class, which provides the
 * airport, runway, traffic information and common data. UK_VFR_JoinClearanceScript resolves
 * whether the aircraft must change to a peer tower. If so, the clearance ends with the new
 * frequency and a signoff, the readback is checked for that frequency, and the handoff stored in
 * fields is carried out after the base completion logic. Otherwise, the pilot reads back the full
 * clearance with a keyword-free evaluator.
 */
using System;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// UK Multi_Tower overhead join: clearance may include an inline frequency handoff. Once the
    /// readback of the frequency completes, the aircraft is moved to the peer tower.
    /// Without a handoff the standard overhead join readback is used.
    /// </summary>
    public class UK_VFR_OverheadJoinClearanceScript : VFR_OverheadJoinClearanceScriptBase
    {
        /// <summary>
        /// These three fields are filled by BuildOverheadJoinCommunication and read by
        /// OnScriptComplete, so the build must run first.
        /// </summary>
        private bool needsFrequencyHandoff;
        private TextSpeakPhrase handoffFreq;
        private string handoffFreqRaw;

        public UK_VFR_OverheadJoinClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        protected override void BuildOverheadJoinCommunication(Script script)
        {
            // The join altitude is the airport's zone entry altitude, not a circuit altitude.
            int altitude = currentAirport.vfrZoneEntryAlt;
            var (_, qnhPhrase) = StringUtilities.ReturnAltimeterParsed(currentAirport.metar, currentAirport.region);
            // An empty QNH text leaves QNH out of both phrases and out of the info box.
            bool hasQnh = !string.IsNullOrEmpty(qnhPhrase.text);
            string qnhText = hasQnh ? ", " + qnhPhrase.text : "";
            string qnhSpeakText = hasQnh ? ", " + qnhPhrase.speak : "";
            var flags = TargetAircraft.AircraftStateFlags;
            // Both prefixes come from UK_VFR_JoinClearanceScript with the same flags. They are
            // placed straight before "join" or "Join", so they carry their own trailing spacing.
            var (joinPhraseText, joinPhraseSpeakText) = UK_VFR_JoinClearanceScript.BuildAtcClearancePrefix(currentAirport, flags, false);
            var (pilotJoinTextPrefix, pilotJoinSpeakPrefix) = UK_VFR_JoinClearanceScript.BuildPilotClearancePrefix(currentAirport, flags, false);
            // After a non-empty pilot prefix the verb continues the sentence in lower case; with
            // no prefix it starts the sentence capitalised.
            string pilotJoinVerb = pilotJoinTextPrefix.Length > 0 ? "join" : "Join";

            (needsFrequencyHandoff, handoffFreq, handoffFreqRaw) =
                UK_VFR_JoinClearanceScript.ResolveMultiTowerHandoff(this.ControllerAI, currentAirport, runwayId, commonData);

            // The frequency and signoff texts stay empty unless a handoff is needed, so the plain
            // clearance ends with "report overhead.".
            string atcHandoffText = needsFrequencyHandoff ? " on " + handoffFreq.text : "";
            string atcHandoffSpeakText = needsFrequencyHandoff ? " on " + handoffFreq.speak : "";
            string ATCSignoff = needsFrequencyHandoff
                ? ScriptCommon.Signoff(this.ControllerAI.Region, commonData, false)
                : "";
            // The pilot signoff uses the aircraft's own region, while the ATC signoff above uses
            // the controller's region.
            string UserSignoff = needsFrequencyHandoff
                ? ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData, false)
                : "";

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {joinPhraseText}join overhead runway {tsRunway.text}, altitude {altitude} feet VFR{qnhText}{trafficInfo}, report overhead{atcHandoffText}{ATCSignoff}.",
                $"{callsignSpoken}, {joinPhraseSpeakText}join overhead runway {tsRunway.speak}, altitude {StringUtilities.NumberToWords(altitude)} feet VFR{qnhSpeakText}{trafficInfo}, report overhead{atcHandoffSpeakText}{ATCSignoff}.");

            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
            // The routing item appears only when the aircraft has a VRP join routing, naming that
            // VRP.
            if (flags.hasVrpJoinRouting)
                atcComm.infoBoxItemData.NewInfoBoxItem("Routing", "via " + flags.joinRoutingVrpName);
            atcComm.infoBoxItemData.NewInfoBoxItem("Join Type", "Overhead");
            atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"{altitude} ft");
            if (hasQnh)
                atcComm.infoBoxItemData.NewInfoBoxItem("QNH", qnhPhrase.text);
            if (needsFrequencyHandoff)
                atcComm.infoBoxItemData.NewInfoBoxItem("Tower Frequency", handoffFreq.text);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            // With a handoff, the readback leaves out altitude and QNH, and only the frequency is
            // checked, using RadioExact.
            if (needsFrequencyHandoff)
            {
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    pilotJoinTextPrefix + pilotJoinVerb + " overhead runway " + tsRunway.text + ", " + handoffFreq.text + ", " + callsignText + UserSignoff + ".",
                    pilotJoinSpeakPrefix + pilotJoinVerb + " overhead runway " + tsRunway.speak + ", " + handoffFreq.speak + ", " + callsignSpoken + UserSignoff + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(handoffFreq.speak ?? "", KeywordParseRule.RadioExact, "", "");
                evaluator.atcResponse.NewPhrase("contact " + handoffFreq.text, "contact " + handoffFreq.speak);
            }
            else
            {
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    $"{pilotJoinTextPrefix}{pilotJoinVerb} overhead runway {tsRunway.text}, altitude {altitude} feet VFR{qnhText}, wilco, {callsignText}.",
                    pilotJoinSpeakPrefix + pilotJoinVerb + " overhead runway " + tsRunway.speak + ", altitude " + StringUtilities.NumberToWords(altitude) + " feet VFR" + qnhSpeakText + ", wilco, " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            }
        }

        public override void OnScriptComplete()
        {
            // Base completion runs first; the multi-tower handoff follows only if one was resolved
            // when the communication was built.
            base.OnScriptComplete();

            if (needsFrequencyHandoff)
            {
                UK_VFR_JoinClearanceScript.ExecuteMultiTowerHandoff(
                    this.ControllerAI, TargetAircraft, handoffFreqRaw, handoffFreq.text, runwayId);
            }
        }
    }
}
