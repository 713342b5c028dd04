/*
 * Builds the controller's join clearance for the single join type fixed at construction, together
 * with the pilot's readback and two actions for asking for one of the other join types.
 * GenerateScript first records routing, zone and runway state on the aircraft flags, registers the
 * aircraft with the circuit manager and resolves any multi-tower handoff into fields. It then
 * passes a shared traffic string to exactly one builder and chains a
 * UK_VFR_JoinTypeResultEvaluatorScript to act on an alternative request. The handoff fields and
 * storedRunwayId are written in GenerateScript and read by the builders and by OnScriptComplete,
 * so GenerateScript has to run before either. OnScriptComplete, which is handed to the Script
 * constructor, either marks a straight-in clearance or activates the circuit, then runs the
 * handoff and refreshes the pilot's actions.
 */
using System.Collections.Generic;
using AICommunicationSystem.VFR;

/// <summary>
/// Join clearance script that issues the clearance for the join type assigned by the controller
/// and lets the pilot request one of the other join types instead of reading it back.
/// </summary>
namespace AICommunicationSystem.VFR {
/// <summary>
/// Holds only the assigned join type and routing hint from its caller; everything else is derived
/// from the controller and aircraft each time GenerateScript runs.
/// </summary>
public class UK_VFR_JoinClearanceWithAlternativesScript : ScriptGenerator {
    // The join type assigned to this aircraft
    private readonly VFRJoinType assignedJoinType;

    // VRP routing hint (null when no VRP was named)
    private readonly AirportVRP routingVrp;

    // Stored for use in OnScriptComplete
    private string storedRunwayId;
    /// <summary>
    /// These three are filled together from the tuple returned by ResolveMultiTowerHandoff.
    /// handoffFreq and handoffFreqRaw are only read where needsFrequencyHandoff is true, both in
    /// the builders and in OnScriptComplete.
    /// </summary>
    private bool needsFrequencyHandoff;
    private TextSpeakPhrase handoffFreq;
    private string handoffFreqRaw;

    // True when the controller is working an approach frequency.
    private bool IsFromApproach =>
        ControllerAI?.CommDetails != null &&
        (ControllerAI.CommDetails.frequency == Frequency.Approach ||
         ControllerAI.CommDetails.frequency == Frequency.ApproachDeparture);

    /// <summary>
    /// Constructs the join clearance script.
    /// </summary>
    /// <param name="targetAircraft">The VFR aircraft seeking clearance.</param>
    /// <param name="controllerAI">The ATC controller to communicate with.</param>
    /// <param name="isProxy">Whether this aircraft is a proxy for communication.</param>
    /// <param name="assignedJoinType">The tower's assigned join type.</param>
    /// <param name="routingVrp">Optional VRP mentioned by the pilot; null when not specified.</param>
    public UK_VFR_JoinClearanceWithAlternativesScript(
        Aircraft targetAircraft,
        ControllerAI controllerAI,
        bool isProxy,
        VFRJoinType assignedJoinType,
        AirportVRP routingVrp = null)
        : base(targetAircraft, controllerAI, isProxy)
    {
        // assignedJoinType selects the builder, the branch taken in OnScriptComplete, and is
        // passed to the chained evaluator so that it ignores a request for the type already given.
        this.assignedJoinType = assignedJoinType;
        // The builders check the aircraft's hasVrpJoinRouting flag, not this field. A routing chip
        // can therefore still appear when this is null, if the flag was set earlier.
        this.routingVrp = routingVrp;
    }

    /// <summary>
    /// The order matters here. The runway is stored before any builder runs, the aircraft is
    /// registered before its queue position is asked for, and the handoff fields are set before the
    /// builders read them.
    /// </summary>
    public override Script GenerateScript() {
        CommonData commonData = this.ControllerAI.CommonData;
        Script script = new Script(OnScriptComplete);

        // Process the intention (circuits / touch-and-go / full stop) from the cached utterance.
        List<string> cachedWords = commonData.SpeechTranscription.Words;
        // This falls back to the words saved from the pilot's previous utterance when no live
        // words are present, the same fallback the intention evaluator uses.
        if (cachedWords.Count == 0) cachedWords = commonData.SpeechTranscription.LastWords;
        // The same cached word list is handed on, so the intention is taken from the same
        // utterance that led to this clearance.
        UK_VFR_JoinClearanceScript.ValidateIntentionIfNeeded(TargetAircraft, cachedWords);

        // Record the routing hint on the aircraft flags. Only when one was actually given.
        if (routingVrp != null)
        {
            // The flags are only written when a VRP object was supplied. Its display name and the
            // coordinates of its VRP are copied onto the aircraft.
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            flags.hasVrpJoinRouting = true;
            flags.joinRoutingVrpName = routingVrp.DisplayName;
            flags.joinRoutingVrpLat = routingVrp.VRP.latitude;
            flags.joinRoutingVrpLon = routingVrp.VRP.longitude;
            // This is reset so that a new routing starts with the overhead-the-VRP report still
            // outstanding.
            flags.hasReportedJoinVrpOverhead = false;
        }

        // Log and record the zone clearance when it is given from approach.
        if (IsFromApproach)
        {
            // A null airport makes this null, and string interpolation then writes nothing in its
            // place in the log line.
            string iata = ControllerAI.Airport?.icaoId;
            EventLogger.Log($"[VFR - Debug] Zone clearance: {TargetAircraft.AircraftData.CallsignText} cleared into {iata} zone (UK combined join)", true);
            // The zone clearance flag is set only when the controller is on Approach or
            // ApproachDeparture. A clearance from tower leaves the flag as it was.
            TargetAircraft.AircraftStateFlags.hasVfrZoneClearance = true;
        }

        // The assigned runway may be null or empty. This is not checked before it is used for
        // text, registration and queue lookup.
        string runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
        // This is kept in a field because BuildDownwindClearance resolves the circuit direction
        // from it and OnScriptComplete activates the circuit on it.
        storedRunwayId = runwayId;

        // This returns a written and a spoken form of the runway. Every phrase below uses .text
        // for display and .speak for speech.
        TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);
        Airport currentAirportForJoin = this.ControllerAI.Airport;

        // Runway knowledge — aircraft has now received the specific runway id.
        if (!TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo && !string.IsNullOrEmpty(runwayId)) {
            // The flag is only ever set to true here, and only when a non-empty runway id is
            // actually being given.
            TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo = true;
        }

        // Registration comes before GetQueuePosition below, which is then asked about this same
        // aircraft on the same runway.
        currentAirportForJoin.airportInstance.CircuitManager.RegisterCircuitAircraft(TargetAircraft, runwayId);

        // Resolve multi-tower handoff.
        (needsFrequencyHandoff, handoffFreq, handoffFreqRaw) =
            UK_VFR_JoinClearanceScript.ResolveMultiTowerHandoff(
                ControllerAI, currentAirportForJoin, runwayId, commonData);

        // Mark overhead joins on the aircraft.
        if (assignedJoinType == VFRJoinType.Overhead) {
            // Only an Overhead assignment sets this flag. No branch here clears it for the other
            // types.
            TargetAircraft.AircraftStateFlags.isOverheadJoin = true;
        }

        // Pre-calculate queue position (1-indexed; > 1 means other aircraft are ahead)
        // and build the traffic info string once so all three clearance variants share it.
        int queuePosition = currentAirportForJoin.airportInstance.CircuitManager.GetQueuePosition(TargetAircraft, runwayId);
        // For example, a queue position of 3 gives ", number " followed by NumberToWords(3).
        // Positions 1 and below give an empty string, so no traffic number is spoken.
        string trafficInfo = queuePosition > 1 ? $", number {StringUtilities.NumberToWords(queuePosition)}" : "";

        // Build the response and readback directly for the assigned join type.
        switch (assignedJoinType) {
            // StraightIn and Overhead have their own builders.
            case VFRJoinType.StraightIn:
                BuildStraightInClearance(script, commonData, currentAirportForJoin, tsRunway, trafficInfo);
                break;
            case VFRJoinType.Overhead:
                BuildOverheadClearance(script, commonData, currentAirportForJoin, tsRunway, trafficInfo);
                break;
            // Downwind, and any other join type value, falls through to the downwind builder.
            default:
                BuildDownwindClearance(script, commonData, currentAirportForJoin, tsRunway, trafficInfo);
                break;
        }

        // Chain an evaluator that handles the pilot requesting a different join type.
        script.NewEvaluatorCommunication(true).pushScriptOnStart =
            new UK_VFR_JoinTypeResultEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, assignedJoinType);

        return script;
    }

    // =========================================================
    //  Direct builders for each join type.
    //  Uses UK_VFR_JoinClearanceScript's shared prefix helpers.
    // =========================================================

    private void BuildDownwindClearance(Script script, CommonData commonData, Airport currentAirport,
                                        TextSpeakPhrase tsRunway, string trafficInfo)
    {
        // The direction word is inserted before "hand downwind" and also used as an exact keyword
        // in the readback check.
        string joinDirection = VFR_RequestJoinScriptBase.ResolveJoinDirection(TargetAircraft, currentAirport, storedRunwayId);
        // Only the second item of the parsed altimeter tuple, the written/spoken phrase, is used.
        TextSpeakPhrase tsQnhF = StringUtilities.ReturnAltimeterParsed(currentAirport.metar, currentAirport.region).Item2;
        // QNH is added only if the aircraft is not yet marked as having received it and the parsed
        // text is non-empty. Nothing here marks it as received.
        bool includeQNHF = !TargetAircraft.AircraftStateFlags.hasReceivedQNH && !string.IsNullOrEmpty(tsQnhF.text);
        string qnhSection = includeQNHF ? $", {tsQnhF.text}" : "";
        string qnhSectionSpoken = includeQNHF ? $", {tsQnhF.speak}" : "";
        string windStr = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
        // A known wind becomes "surface <wind>, ", with the trailing comma and space ready for the
        // text that follows. An unknown wind stays empty.
        windStr = string.IsNullOrEmpty(windStr) ? string.Empty : $"surface {windStr}, ";
        // Replace changes every "000" substring in the wind string to "360", so a wind from 000 is
        // spoken as 360.
        if (!string.IsNullOrEmpty(windStr) && windStr.Contains("000")) windStr = windStr.Replace("000", "360");
        bool fromApproachF = IsFromApproach;
        (string atcPrefix, string atcPrefixSpoken) = UK_VFR_JoinClearanceScript.BuildAtcClearancePrefix(
            currentAirport, TargetAircraft.AircraftStateFlags, fromApproachF);
        (string pilotPrefix, string pilotPrefixSpoken) = UK_VFR_JoinClearanceScript.BuildPilotClearancePrefix(
            currentAirport, TargetAircraft.AircraftStateFlags, fromApproachF);
        // When the pilot prefix is non-empty, the verb carries on the sentence in lower case;
        // without a prefix it starts the readback and is capitalised.
        string joinVerbLower = pilotPrefix.Length > 0 ? "join" : "Join";
        // This returns the tower field class and, through its out parameters, whether the circuit
        // altitude limit is stated and a metres suffix to add after "feet".
        UkTowerFieldClass arrivalForm = UK_VFR_JoinClearanceScript.ResolveArrivalForm(
            currentAirport, fromApproachF, out bool includeAltTextD, out string rsMetresD);
        // The altitude limit exists only when ResolveArrivalForm asks for it. Otherwise it stays
        // null, and the null is what the phrase and readback branches test.
        string altTextLower = includeAltTextD
            ? $"not above altitude {currentAirport.vfrCircuitAlt} feet{rsMetresD}"
            : null;
        string altTextLowerSpoken = includeAltTextD
            ? $"not above altitude {StringUtilities.NumberToWords(currentAirport.vfrCircuitAlt)} feet{rsMetresD}"
            : null;
        // With an altitude limit this joins wind and limit, e.g. "surface X, not above altitude
        // 1000 feet". Without one, the trailing ", " is trimmed, leaving "surface X", or an empty
        // string when wind is unknown.
        string windAltTextLower = altTextLower != null ? $"{windStr}{altTextLower}" : windStr.TrimEnd(' ').TrimEnd(',');
        string windAltTextLowerSpoken = altTextLowerSpoken != null ? $"{windStr}{altTextLowerSpoken}" : windStr.TrimEnd(' ').TrimEnd(',');
        // A combined arrival is a VRP-routed join cleared from approach. For such joins, the
        // downwind report is replaced by "report aerodrome in sight", or by no report when the
        // field class is Regional.
        bool combinedArrivalZoneD = TargetAircraft.AircraftStateFlags.hasVrpJoinRouting && fromApproachF;
        bool combinedArrivalZonePublicD = combinedArrivalZoneD && arrivalForm != UkTowerFieldClass.Regional;
        string reportSuffix = combinedArrivalZoneD ? (combinedArrivalZonePublicD ? ", report aerodrome in sight" : "") : ", report downwind";
        string reportSuffixSpoken = combinedArrivalZoneD ? (combinedArrivalZonePublicD ? ", report aerodrome in sight" : "") : ", report downwind";

        // The frequency and sign-off are only appended when a multi-tower handoff is due. The
        // controller's sign-off uses the controller region and the pilot's uses the aircraft
        // region.
        string freqSpoken = needsFrequencyHandoff ? $" on {handoffFreq.text}" : "";
        string freqSpokenSpken = needsFrequencyHandoff ? $" on {handoffFreq.speak}" : "";
        string signoff = needsFrequencyHandoff ? ScriptCommon.Signoff(this.ControllerAI.Region, commonData) : "";
        string signoffA = needsFrequencyHandoff ? ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData) : "";

        // atcComm, pilotComm, action, evaluator and the callsign strings are not declared in this
        // class. Each builder overwrites them as it goes.
        atcComm = script.NewAtcCommunication(false);
        // When the wind is known, a phrasing that includes wind (with the altitude limit if
        // present) is added first.
        if (!string.IsNullOrEmpty(windStr))
        {
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {atcPrefix}join {joinDirection} hand downwind, runway {tsRunway.text}, {windAltTextLower}{qnhSection}{trafficInfo}{reportSuffix}{freqSpoken}{signoff}.",
                $"{callsignSpoken}, {atcPrefixSpoken}join {joinDirection} hand downwind, runway {tsRunway.speak}, {windAltTextLowerSpoken}{qnhSectionSpoken}{trafficInfo}{reportSuffixSpoken}{freqSpokenSpken}{signoff}.");
        }
        // A phrasing without wind is always added, either with the altitude limit or bare. With
        // wind and an altitude limit, this gives two phrasings.
        if (altTextLower != null)
        {
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {atcPrefix}join {joinDirection} hand downwind, runway {tsRunway.text}, {altTextLower}{qnhSection}{trafficInfo}{reportSuffix}{freqSpoken}{signoff}.",
                $"{callsignSpoken}, {atcPrefixSpoken}join {joinDirection} hand downwind, runway {tsRunway.speak}, {altTextLowerSpoken}{qnhSectionSpoken}{trafficInfo}{reportSuffixSpoken}{freqSpokenSpken}{signoff}.");
        }
        else
        {
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {atcPrefix}join {joinDirection} hand downwind, runway {tsRunway.text}{qnhSection}{trafficInfo}{reportSuffix}{freqSpoken}{signoff}.",
                $"{callsignSpoken}, {atcPrefixSpoken}join {joinDirection} hand downwind, runway {tsRunway.speak}{qnhSectionSpoken}{trafficInfo}{reportSuffixSpoken}{freqSpokenSpken}{signoff}.");
        }
        // The info box items repeat the cleared values. The routing chip follows the aircraft
        // flag, and the altitude, QNH and frequency chips follow the same conditions as the spoken
        // parts.
        atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
        UK_VFR_JoinClearanceScript.AddZoneChip(atcComm.infoBoxItemData, currentAirport, fromApproachF);
        if (TargetAircraft.AircraftStateFlags.hasVrpJoinRouting)
        {
            atcComm.infoBoxItemData.NewInfoBoxItem("Routing", $"via {TargetAircraft.AircraftStateFlags.joinRoutingVrpName}");
        }
        atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", $"{joinDirection} hand");
        if (includeAltTextD) atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"Not above<br>{currentAirport.vfrCircuitAlt} ft");
        if (includeQNHF) atcComm.infoBoxItemData.NewInfoBoxItem("QNH", tsQnhF.text);
        if (needsFrequencyHandoff) atcComm.infoBoxItemData.NewInfoBoxItem("Tower Frequency", handoffFreq.text);
        atcComm.infoBoxItemData.additive = false;

        // The readback is the first pilot action. The two alternative requests are added to the
        // same pilot communication after it.
        pilotComm = script.NewPilotCommunication(false);
        // During a handoff, the readback leaves out the altitude limit and QNH and ends with the
        // pilot's sign-off.
        if (needsFrequencyHandoff)
        {
            // Frequency handoff: read back the join and the tower frequency only.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"{pilotPrefix}{joinVerbLower} {joinDirection} hand downwind, runway {tsRunway.text}, {handoffFreq.text}, {callsignText}{signoffA}.",
                $"{pilotPrefixSpoken}{joinVerbLower} {joinDirection} hand downwind, runway {tsRunway.speak}, {handoffFreq.speak}, {callsignSpoken}{signoffA}.");
        }
        else
        {
            // Without a handoff, the readback repeats the altitude limit and QNH, each only when
            // it was included in the clearance.
            string qnhRb  = includeQNHF ? $", {tsQnhF.text}" : "";
            string qnhRbS = includeQNHF ? $", {tsQnhF.speak}" : "";
            string altTextRbF = altTextLower != null ? $", {altTextLower}" : "";
            string altTextRbFSpoken = altTextLowerSpoken != null ? $", {altTextLowerSpoken}" : "";
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"{pilotPrefix}{joinVerbLower} {joinDirection} hand downwind, runway {tsRunway.text}{altTextRbF}{qnhRb}, {callsignText}.",
                $"{pilotPrefixSpoken}{joinVerbLower} {joinDirection} hand downwind, runway {tsRunway.speak}{altTextRbFSpoken}{qnhRbS}, {callsignSpoken}.");
        }
        // Each evaluator pairs a keyword from the readback with the controller phrase attached to
        // it. The runway is always checked, using the runway-specific match rule.
        evaluator = action.parseEntry.NewEvaluator(true);
        evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
        evaluator.atcResponse.NewPhrase("confirm runway " + tsRunway.text, "confirm runway " + tsRunway.speak);
        if (!needsFrequencyHandoff) {
            // The circuit altitude is only checked when it was actually stated in the clearance.
            if (altTextLower != null)
            {
                evaluator = action.parseEntry.NewEvaluator(true);
                // The keyword is the altitude in digits, e.g. a vfrCircuitAlt of 1000 gives "1000"
                // with NumericExact, while the reply speaks it in words.
                evaluator.NewKeyword($"{currentAirport.vfrCircuitAlt}", KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase(
                    $"not above altitude {currentAirport.vfrCircuitAlt} feet{rsMetresD}",
                    $"not above altitude {StringUtilities.NumberToWords(currentAirport.vfrCircuitAlt)} feet{rsMetresD}");
            }
            evaluator = action.parseEntry.NewEvaluator(true);
            // A null direction becomes an empty keyword instead of being passed as null.
            evaluator.NewKeyword(joinDirection ?? "", KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase(joinDirection + " hand downwind", joinDirection + " hand downwind");
        } else {
            // During a handoff, the tower frequency is checked in place of the altitude and
            // direction.
            evaluator = action.parseEntry.NewEvaluator(true);
            // The spoken form of the frequency is the keyword, matched with the radio-frequency
            // rule.
            evaluator.NewKeyword(handoffFreq.speak ?? "", KeywordParseRule.RadioExact);
            evaluator.atcResponse.NewPhrase("contact " + handoffFreq.text, "contact " + handoffFreq.speak);
        }

        // Alternative: pilot asks for an overhead join instead; the transcription is cached.
        action = pilotComm.NewAction(TargetAircraft, commonData, "Request Overhead Join", true,
            $"Request overhead join, {callsignText}.",
            $"Request overhead join, {callsignSpoken}.");
        // The transcription is cached so the chained UK_VFR_JoinTypeResultEvaluatorScript can read
        // it. "Request overhead join" contains "request" and "overhead", so from a downwind
        // assignment that evaluator pushes UK_VFR_OverheadJoinClearanceScript.
        action.cacheTranscription = true;
        // This evaluator has no keyword and uses the Standalone append rule. It takes the same
        // arguments in all six alternative actions.
        evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

        // Alternative: pilot asks for a straight-in approach instead.
        action = pilotComm.NewAction(TargetAircraft, commonData, "Request Straight-In", true,
            $"Request straight-in approach, {callsignText}.",
            $"Request straight-in approach, {callsignSpoken}.");
        // "straight-in" contains "straight", so the chained evaluator pushes
        // UK_VFR_StraightInClearanceScript, because the assigned type here is not StraightIn.
        action.cacheTranscription = true;
        evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
    }


    private void BuildOverheadClearance(Script script, CommonData commonData, Airport currentAirport,
                                        TextSpeakPhrase tsRunway, string trafficInfo)
    {
        // The overhead join uses the zone entry altitude, not the circuit altitude, and always
        // states it in both clearance and readback.
        int joinAlt = currentAirport.vfrZoneEntryAlt;
        TextSpeakPhrase tsQnhO = StringUtilities.ReturnAltimeterParsed(currentAirport.metar, currentAirport.region).Item2;
        bool includeQNHO = !TargetAircraft.AircraftStateFlags.hasReceivedQNH && !string.IsNullOrEmpty(tsQnhO.text);
        string qnhSection = includeQNHO ? $", {tsQnhO.text}" : "";
        string qnhSectionSpoken = includeQNHO ? $", {tsQnhO.speak}" : "";
        bool fromApproachO = IsFromApproach;
        (string atcPrefix, string atcPrefixSpoken) = UK_VFR_JoinClearanceScript.BuildAtcClearancePrefix(
            currentAirport, TargetAircraft.AircraftStateFlags, fromApproachO);
        (string pilotPrefix, string pilotPrefixSpoken) = UK_VFR_JoinClearanceScript.BuildPilotClearancePrefix(
            currentAirport, TargetAircraft.AircraftStateFlags, fromApproachO);
        string joinVerbLower = pilotPrefix.Length > 0 ? "join" : "Join";
        // Only the metres suffix is used. The field class and the altitude-limit flag are
        // discarded, because the overhead altitude is always given.
        UK_VFR_JoinClearanceScript.ResolveArrivalForm(
            currentAirport, fromApproachO, out _, out string rsMetresO);

        // The handoff frequency and sign-off follow the same pattern as in the downwind builder.
        string freqSpokenO = needsFrequencyHandoff ? $" on {handoffFreq.text}" : "";
        string freqSpokenSpokenO = needsFrequencyHandoff ? $" on {handoffFreq.speak}" : "";
        string signoffO = needsFrequencyHandoff ? ScriptCommon.Signoff(this.ControllerAI.Region, commonData) : "";
        string signoffOA = needsFrequencyHandoff ? ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData) : "";

        atcComm = script.NewAtcCommunication(false);
        // There is a single phrasing with no wind. It always asks for an overhead report.
        atcComm.transmission.NewPhrase(
            $"{callsignText}, {atcPrefix}join overhead runway {tsRunway.text}, altitude {joinAlt} feet{rsMetresO}{qnhSection}{trafficInfo}, report overhead{freqSpokenO}{signoffO}.",
            $"{callsignSpoken}, {atcPrefixSpoken}join overhead runway {tsRunway.speak}, altitude {StringUtilities.NumberToWords(joinAlt)} feet{rsMetresO}{qnhSectionSpoken}{trafficInfo}, report overhead{freqSpokenSpokenO}{signoffO}.");
        // The info box always shows the join type and the entry altitude, with routing, QNH and
        // frequency chips added only under their conditions.
        atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
        UK_VFR_JoinClearanceScript.AddZoneChip(atcComm.infoBoxItemData, currentAirport, fromApproachO);
        if (TargetAircraft.AircraftStateFlags.hasVrpJoinRouting)
        {
            atcComm.infoBoxItemData.NewInfoBoxItem("Routing", $"via {TargetAircraft.AircraftStateFlags.joinRoutingVrpName}");
        }
        atcComm.infoBoxItemData.NewInfoBoxItem("Join Type", "Overhead");
        atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"{joinAlt} ft");
        if (includeQNHO) atcComm.infoBoxItemData.NewInfoBoxItem("QNH", tsQnhO.text);
        if (needsFrequencyHandoff) atcComm.infoBoxItemData.NewInfoBoxItem("Tower Frequency", handoffFreq.text);
        atcComm.infoBoxItemData.additive = false;

        pilotComm = script.NewPilotCommunication(false);
        // During a handoff, the altitude and QNH are left out of the readback, as in the downwind
        // builder.
        if (needsFrequencyHandoff)
        {
            // Frequency handoff: read back the join and the tower frequency only.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"{pilotPrefix}{joinVerbLower} overhead runway {tsRunway.text}, {handoffFreq.text}, {callsignText}{signoffOA}.",
                $"{pilotPrefixSpoken}{joinVerbLower} overhead runway {tsRunway.speak}, {handoffFreq.speak}, {callsignSpoken}{signoffOA}.");
        }
        else
        {
            // Without a handoff, the readback repeats altitude and QNH and adds "wilco" for the
            // overhead report instruction.
            string qnhRbO  = includeQNHO ? $", {tsQnhO.text}" : "";
            string qnhRbOS = includeQNHO ? $", {tsQnhO.speak}" : "";
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"{pilotPrefix}{joinVerbLower} overhead runway {tsRunway.text}, altitude {joinAlt} feet{rsMetresO}{qnhRbO}, wilco, {callsignText}.",
                $"{pilotPrefixSpoken}{joinVerbLower} overhead runway {tsRunway.speak}, altitude {StringUtilities.NumberToWords(joinAlt)} feet{rsMetresO}{qnhRbOS}, wilco, {callsignSpoken}.");
        }
        // The runway is always checked. The controller's phrase names the overhead join.
        evaluator = action.parseEntry.NewEvaluator(true);
        evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
        evaluator.atcResponse.NewPhrase("confirm overhead runway " + tsRunway.text, "confirm overhead runway " + tsRunway.speak);
        // The entry altitude digits are checked only without a handoff; with one, the frequency is
        // checked instead.
        if (!needsFrequencyHandoff) {
            evaluator = action.parseEntry.NewEvaluator(true);
            evaluator.NewKeyword($"{joinAlt}", KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase($"altitude {joinAlt} feet{rsMetresO}", "altitude " + StringUtilities.NumberToWords(joinAlt) + " feet" + rsMetresO);
        } else {
            evaluator = action.parseEntry.NewEvaluator(true);
            evaluator.NewKeyword(handoffFreq.speak ?? "", KeywordParseRule.RadioExact);
            evaluator.atcResponse.NewPhrase("contact " + handoffFreq.text, "contact " + handoffFreq.speak);
        }
        
        // Alternative: Downwind
        action = pilotComm.NewAction(TargetAircraft, commonData, "Request Downwind Join", true,
            $"Request downwind join, {callsignText}.",
            $"Request downwind join, {callsignSpoken}.");
        // "Request downwind join" contains "downwind", so the chained evaluator pushes
        // UK_VFR_JoinClearanceScript for this overhead assignment.
        action.cacheTranscription = true;
        evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

        // Alternative: Straight-In
        action = pilotComm.NewAction(TargetAircraft, commonData, "Request Straight-In", true,
            $"Request straight-in approach, {callsignText}.",
            $"Request straight-in approach, {callsignSpoken}.");
        // This is the straight-in alternative, handled the same way as from the downwind
        // clearance.
        action.cacheTranscription = true;
        evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
    }

    private void BuildStraightInClearance(Script script, CommonData commonData, Airport currentAirport,
                                          TextSpeakPhrase tsRunway, string trafficInfo)
    {
        // The straight-in clearance has no altitude limit and no circuit direction; only wind,
        // QNH, traffic and handoff parts are optional.
        TextSpeakPhrase tsQnhS = StringUtilities.ReturnAltimeterParsed(currentAirport.metar, currentAirport.region).Item2;
        bool includeQNHS = !TargetAircraft.AircraftStateFlags.hasReceivedQNH && !string.IsNullOrEmpty(tsQnhS.text);
        string qnhSection = includeQNHS ? $", {tsQnhS.text}" : "";
        string qnhSectionSpoken = includeQNHS ? $", {tsQnhS.speak}" : "";
        string windStr = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
        windStr = string.IsNullOrEmpty(windStr) ? string.Empty : $"surface {windStr}, ";
        // The same "000" to "360" replacement is made as in the downwind builder.
        if (!string.IsNullOrEmpty(windStr) && windStr.Contains("000")) windStr = windStr.Replace("000", "360");
        bool fromApproachS = IsFromApproach;
        (string atcPrefixS, string atcPrefixSpokenS) = UK_VFR_JoinClearanceScript.BuildAtcClearancePrefix(
            currentAirport, TargetAircraft.AircraftStateFlags, fromApproachS);
        (string pilotPrefixS, string pilotPrefixSpokenS) = UK_VFR_JoinClearanceScript.BuildPilotClearancePrefix(
            currentAirport, TargetAircraft.AircraftStateFlags, fromApproachS);
        // The capitalisation follows the same rule as joinVerbLower, applied here to "straight".
        string straightVerbLower = pilotPrefixS.Length > 0 ? "straight" : "Straight";

        string freqSpokenS = needsFrequencyHandoff ? $" on {handoffFreq.text}" : "";
        string freqSpokenSpokenS = needsFrequencyHandoff ? $" on {handoffFreq.speak}" : "";
        string signoffS = needsFrequencyHandoff ? ScriptCommon.Signoff(this.ControllerAI.Region, commonData) : "";
        string signoffSA = needsFrequencyHandoff ? ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData) : "";

        atcComm = script.NewAtcCommunication(false);
        // With a known wind, a phrasing that includes wind is added in front of the always-present
        // phrasing without wind.
        if (!string.IsNullOrEmpty(windStr))
        {
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {atcPrefixS}make straight-in approach, runway {tsRunway.text}, {windStr}report final{qnhSection}{trafficInfo}{freqSpokenS}{signoffS}.",
                $"{callsignSpoken}, {atcPrefixSpokenS}make straight-in approach, runway {tsRunway.speak}, {windStr}report final{qnhSectionSpoken}{trafficInfo}{freqSpokenSpokenS}{signoffS}.");
        }
        // This no-wind phrasing is added in every case, so there are one or two phrasings
        // depending on the wind.
        atcComm.transmission.NewPhrase(
            $"{callsignText}, {atcPrefixS}make straight-in approach, runway {tsRunway.text}, report final{qnhSection}{trafficInfo}{freqSpokenS}{signoffS}.",
            $"{callsignSpoken}, {atcPrefixSpokenS}make straight-in approach, runway {tsRunway.speak}, report final{qnhSectionSpoken}{trafficInfo}{freqSpokenSpokenS}{signoffS}.");
        atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
        UK_VFR_JoinClearanceScript.AddZoneChip(atcComm.infoBoxItemData, currentAirport, fromApproachS);
        if (TargetAircraft.AircraftStateFlags.hasVrpJoinRouting)
        {
            atcComm.infoBoxItemData.NewInfoBoxItem("Routing", $"via {TargetAircraft.AircraftStateFlags.joinRoutingVrpName}");
        }
        // The info box always shows the join type and runway. There is no altitude chip for
        // straight-in.
        atcComm.infoBoxItemData.NewInfoBoxItem("Join Type", "Straight-In");
        if (includeQNHS) atcComm.infoBoxItemData.NewInfoBoxItem("QNH", tsQnhS.text);
        if (needsFrequencyHandoff) atcComm.infoBoxItemData.NewInfoBoxItem("Tower Frequency", handoffFreq.text);
        atcComm.infoBoxItemData.additive = false;

        // The readback checks for straight-in are the runway and, during a handoff, the frequency.
        pilotComm = script.NewPilotCommunication(false);
        if (needsFrequencyHandoff)
        {
            // Frequency handoff: read back the approach and the tower frequency only.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"{pilotPrefixS}{straightVerbLower}-in approach, runway {tsRunway.text}, {handoffFreq.text}, {callsignText}{signoffSA}.",
                $"{pilotPrefixSpokenS}{straightVerbLower}-in approach, runway {tsRunway.speak}, {handoffFreq.speak}, {callsignSpoken}{signoffSA}.");
        }
        else
        {
            // Without a handoff, the readback repeats the QNH when it was given and adds "wilco"
            // for the report-final instruction.
            string qnhRbS  = includeQNHS ? $", {tsQnhS.text}" : "";
            string qnhRbSS = includeQNHS ? $", {tsQnhS.speak}" : "";
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"{pilotPrefixS}{straightVerbLower}-in approach, runway {tsRunway.text}{qnhRbS}, wilco, {callsignText}.",
                $"{pilotPrefixSpokenS}{straightVerbLower}-in approach, runway {tsRunway.speak}{qnhRbSS}, wilco, {callsignSpoken}.");
        }
        // The runway check is always added. No altitude or direction is checked for straight-in.
        evaluator = action.parseEntry.NewEvaluator(true);
        evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
        evaluator.atcResponse.NewPhrase("confirm straight-in runway " + tsRunway.text, "confirm straight-in runway " + tsRunway.speak);
        // The frequency check is added only during a handoff.
        if (needsFrequencyHandoff) {
            evaluator = action.parseEntry.NewEvaluator(true);
            evaluator.NewKeyword(handoffFreq.speak ?? "", KeywordParseRule.RadioExact);
            evaluator.atcResponse.NewPhrase("contact " + handoffFreq.text, "contact " + handoffFreq.speak);
        }

        // Alternative: Downwind
        action = pilotComm.NewAction(TargetAircraft, commonData, "Request Downwind Join", true,
            $"Request downwind join, {callsignText}.",
            $"Request downwind join, {callsignSpoken}.");
        // A downwind request from a straight-in clearance leads the chained evaluator to push
        // UK_VFR_JoinClearanceScript.
        action.cacheTranscription = true;
        evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

        // Alternative: Overhead
        action = pilotComm.NewAction(TargetAircraft, commonData, "Request Overhead Join", true,
            $"Request overhead join, {callsignText}.",
            $"Request overhead join, {callsignSpoken}.");
        // "overhead" in this request leads the chained evaluator to push
        // UK_VFR_OverheadJoinClearanceScript.
        action.cacheTranscription = true;
        evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
    }

        /// <summary>Called when the script fully completes.</summary>
        public override void OnScriptComplete() {
            // This depends on the assigned type, not on what the pilot read back. A straight-in is
            // treated as cleared and told to report final, without activating a circuit.
            if (assignedJoinType == VFRJoinType.StraightIn) {
                TargetAircraft.AircraftStateFlags.hasReportedCircuitIntentions = true;
                // The three flags are set together for straight-in. No circuit is activated in
                // this branch.
                TargetAircraft.AircraftStateFlags.vfrHasReportFinalInstruction = true;
                TargetAircraft.AircraftStateFlags.SetHasVFRClearance(true);
            } else {
                // Downwind/overhead: activate the circuit on the stored runway
                TargetAircraft.AircraftStateFlags.SetVFRCircuitActive(this.storedRunwayId, ControllerAI.Airport?.icaoId);
            }


            // Multi-tower hand-off
            if (needsFrequencyHandoff)
            {
                // Both the raw and the display frequency are passed, along with the runway stored
                // in GenerateScript.
                UK_VFR_JoinClearanceScript.ExecuteMultiTowerHandoff(
                    ControllerAI, TargetAircraft, handoffFreqRaw, handoffFreq.text, storedRunwayId);
            }

            // Refresh the pilot's available actions.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
