/*
 * Builds the UK VFR join clearance: it takes the assigned runway, registers the aircraft in the
 * circuit queue, and composes the controller's clearance. The clearance covers join direction,
 * optional surface wind, circuit altitude, QNH, queue position, a report-downwind request and an
 * optional tower handoff. It then builds the pilot readback, with keyword evaluators that each
 * carry a controller prompt. GenerateScript saves the runway and handoff results in instance
 * fields, and OnScriptComplete reads them to activate the circuit and perform any handoff, so
 * GenerateScript has to run first. The static helpers build clearance prefixes, choose a join
 * routing VRP, infer the intention from transcribed words and resolve or execute a multi-tower
 * handoff.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Holds per-instance state between GenerateScript and OnScriptComplete, so each generated
    /// script needs its own instance.
    /// </summary>
    public class UK_VFR_JoinClearanceScript : ScriptGenerator
    {
        // Stored here so it is accessible when the script completes.
        private string storedRunwayId;

        // Set when a separate tower frequency covers the assigned runway.
        private bool               needsFrequencyHandoff;
        /// <summary>
        /// Display and spoken forms of the handoff tower frequency; only meaningful when
        /// needsFrequencyHandoff is true.
        /// </summary>
        private TextSpeakPhrase    handoffFreq;
        /// <summary>
        /// Raw frequency string used for the callsign transfer and the frequency request, as
        /// opposed to the display text used for tuning.
        /// </summary>
        private string             handoffFreqRaw;

        // Join-routing VRP selection limits (NM).
        private const float minJoinVrpNm = 2f;
        /// <summary>
        /// Added to the aircraft's own distance from the field to get the furthest VRP-to-field
        /// distance accepted in the first search.
        /// </summary>
        private const float joinVrpOnTheWayMarginNm = 2f;

        public UK_VFR_JoinClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            // Shared data carrying the speech transcription, terminology and frequency-request
            // hook used throughout this method.
            var commonData = ControllerAI.CommonData;
            // OnScriptComplete is passed as the completion callback, which is how the stored
            // runway and handoff fields get used later.
            Script script = new Script(OnScriptComplete);

            // Assign the circuit runway and register the aircraft into the circuit queue.
            string runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            // Kept in a field because OnScriptComplete needs it and has no access to this local.
            storedRunwayId = runwayId;
            TextSpeakPhrase runwayPhrase = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);
            Airport currentAirport = ControllerAI.Airport;

            // Fill in the intention from the cached transcription if none is set yet.
            var cachedWords = commonData.SpeechTranscription.Words;
            // Falls back to the previous transcription's words when the current one is empty, so
            // an intention spoken earlier can still be found.
            if (cachedWords.Count == 0) cachedWords = commonData.SpeechTranscription.LastWords;
            // Must run before the phrases are built so that intention flags are set from the words
            // whenever neither is set yet.
            ValidateIntentionIfNeeded(TargetAircraft, cachedWords);

            // Register into the circuit queue.
            currentAirport.airportInstance.CircuitManager.RegisterCircuitAircraft(TargetAircraft, runwayId);
            // Read after registration so the aircraft's own slot is counted; position 1 gives no
            // qualifier, and position 3 gives ", number " followed by NumberToWords(3).
            int queuePosition = currentAirport.airportInstance.CircuitManager.GetQueuePosition(TargetAircraft, runwayId);

            // Append "number" ordinal qualifier for positions ≥ 2.
            string positionOrdinal = queuePosition > 1 ? $", number {StringUtilities.NumberToWords(queuePosition)}" : "";

            // Join direction at the clearance moment.
            string joinDirection = VFR_RequestJoinScriptBase.ResolveJoinDirection(
                TargetAircraft, currentAirport, runwayId);

            // QNH suffix at clearance, only when the QNH has not been given yet.
            var (_, qnhSpeak) = StringUtilities.ReturnAltimeterParsed(currentAirport.metar, currentAirport.region);
            // The request-join initial contact sets hasReceivedQNH when it passes a QNH, so
            // normally the clearance repeats QNH only if it was not given then and a value exists
            // now.
            bool qnhNeedsClearance = !TargetAircraft.AircraftStateFlags.hasReceivedQNH
                && !string.IsNullOrEmpty(qnhSpeak.text);
            string qnhSuffix      = qnhNeedsClearance ? $", {qnhSpeak.text}"  : "";
            string qnhSpeakSuffix = qnhNeedsClearance ? $", {qnhSpeak.speak}" : "";

            // Wind suffix: join clearance includes surface wind when available.
            string windText = ScriptCommon.ReturnWindAtAirport(
                ControllerAI.Airport, commonData);
            // The wrapped form ends in ", " so it sits directly before the altitude clause; an
            // empty wind leaves the phrase without any wind words.
            windText = string.IsNullOrEmpty(windText)
                ? string.Empty
                : "surface " + windText + ", ";
            // Any "000" inside the wind text is rewritten to "360".
            if (!string.IsNullOrEmpty(windText) && windText.Contains("000"))
                windText = windText.Replace("000", "360");

            var flags = TargetAircraft.AircraftStateFlags;
            // Always non-empty, which means the pilot readback below always gets a leading ", "
            // before the altitude.
            string zoneAltClause       = $"not above altitude {currentAirport.vfrCircuitAlt} feet VFR";
            string zoneAltClauseSpoken = $"not above altitude {StringUtilities.NumberToWords(currentAirport.vfrCircuitAlt)} feet VFR";
            (string atcZoneOpener, string atcZoneOpenerSpoken) = BuildAtcClearancePrefix(currentAirport, flags, false);
            (string pilotZonePrefix, string pilotZonePrefixSpoken) = BuildPilotClearancePrefix(currentAirport, flags, false);
            // Lower-case when a VRP or zone prefix comes first, so the readback reads as one
            // sentence; otherwise it starts with a capital.
            string pilotJoinVerb = pilotZonePrefix.Length > 0 ? "join" : "Join";

            // Report downwind is dropped only when the aircraft has both VRP join routing and a
            // VFR zone clearance.
            bool reportDownwindNeeded = !flags.hasVrpJoinRouting || !flags.hasVfrZoneClearance;
            string reportDownwindClause      = reportDownwindNeeded ? ", report downwind" : string.Empty;
            // Multi-tower: append handoff if a separate tower covers the assigned runway.
            var (freqHandoffNeeded, handoffFreqResolved, handoffFreqRawResolved) =
                ResolveMultiTowerHandoff(ControllerAI, currentAirport, runwayId, commonData);
            // Copied into fields because OnScriptComplete performs the handoff after the readback.
            needsFrequencyHandoff = freqHandoffNeeded;
            handoffFreq           = handoffFreqResolved;
            handoffFreqRaw        = handoffFreqRawResolved;
            // Appends " on <frequency>" to the clearance only when a different tower covers the
            // runway.
            string handoffClause       = needsFrequencyHandoff ? $" on {handoffFreq.text}"  : string.Empty;
            string handoffClauseSpoken = needsFrequencyHandoff ? $" on {handoffFreq.speak}" : string.Empty;

            // ATC signoff when handing off, and the pilot's own signoff for the readback.
            string thankYouText        = needsFrequencyHandoff ? ScriptCommon.Signoff(ControllerAI.Region, commonData, false, false) : "";
            string thankYouSpokenAircraft = needsFrequencyHandoff ? ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData, false, false) : "";

            // --- ATC variants ---
            atcComm = script.NewAtcCommunication(false);

            // With wind available, a wind-bearing variant is added first; the wind-free variant
            // below is added in every case.
            bool includeWindClause = !string.IsNullOrEmpty(windText);

            if (includeWindClause)
            {
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {atcZoneOpener}join {joinDirection} hand downwind, runway {runwayPhrase.text}, " +
                    $"{windText}{zoneAltClause}{qnhSuffix}{positionOrdinal}{reportDownwindClause}{handoffClause}{thankYouText}.",
                    $"{callsignSpoken}, {atcZoneOpenerSpoken}join {joinDirection} hand downwind, runway {runwayPhrase.speak}, " +
                    $"{windText}{zoneAltClauseSpoken}{qnhSpeakSuffix}{positionOrdinal}{reportDownwindClause}{handoffClauseSpoken}{thankYouText}.");
            }

            // Same clearance without the surface wind, always present as a phrase variant.
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {atcZoneOpener}join {joinDirection} hand downwind, runway {runwayPhrase.text}, {zoneAltClause}{qnhSuffix}{positionOrdinal}{reportDownwindClause}{handoffClause}{thankYouText}.",
                $"{callsignSpoken}, {atcZoneOpenerSpoken}join {joinDirection} hand downwind, runway {runwayPhrase.speak}, {zoneAltClauseSpoken}{qnhSpeakSuffix}{positionOrdinal}{reportDownwindClause}{handoffClauseSpoken}{thankYouText}.");

            // InfoBox items for the clearance.
            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", runwayPhrase.text);
            // The routing chip appears only when VRP join routing is flagged, independent of
            // whether the spoken prefix contains a VRP name.
            if (flags.hasVrpJoinRouting)
                atcComm.infoBoxItemData.NewInfoBoxItem("Routing", $"via {flags.joinRoutingVrpName}");
            atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", $"{joinDirection} hand");
            atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"Not above<br>{currentAirport.vfrCircuitAlt} ft");
            // The QNH chip follows the same rule as the spoken QNH suffix.
            if (qnhNeedsClearance)
                atcComm.infoBoxItemData.NewInfoBoxItem("QNH", qnhSpeak.text);
            if (needsFrequencyHandoff)
                atcComm.infoBoxItemData.NewInfoBoxItem("Tower Frequency", handoffFreq.text);
            // false = wholesale replace sub-box — clearance is the authoritative snapshot
            atcComm.infoBoxItemData.additive = false;

            // --- Pilot response + evaluator ---
            pilotComm = script.NewPilotCommunication(false);

            // With a handoff, the readback drops altitude and QNH in favour of the new frequency,
            // and only runway and frequency are checked.
            if (needsFrequencyHandoff)
            {
                // Pilot reads back: "{zone}join {direction} hand downwind, runway {rwy}, {handoff freq}, {callsign}{signoff}."
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    $"{pilotZonePrefix}{pilotJoinVerb} {joinDirection} hand downwind, runway {runwayPhrase.text}, {handoffFreq.text}, {callsignText}{thankYouSpokenAircraft}.",
                    $"{pilotZonePrefixSpoken}{pilotJoinVerb} {joinDirection} hand downwind, runway {runwayPhrase.speak}, {handoffFreq.speak}, {callsignSpoken}{thankYouSpokenAircraft}.");
                // Evaluator 1: confirm runway — ATC gate (Join).
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                // Matches the spoken runway form exactly; a missing runway in the readback is tied
                // to the "confirm runway" prompt.
                evaluator.NewKeyword(runwayPhrase.speak ?? "", KeywordParseRule.RunwayExact, "", "");
                evaluator.atcResponse.NewPhrase($"confirm runway {runwayPhrase.text}", $"confirm runway {runwayPhrase.speak}");
                // Evaluator 2: confirm the handoff frequency — same ATC gate as runway confirmation.
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                // Checks the spoken frequency exactly and pairs it with a "contact" prompt
                // repeating the handoff frequency.
                evaluator.NewKeyword(handoffFreq.speak ?? "", KeywordParseRule.RadioExact, "", "");
                evaluator.atcResponse.NewPhrase($"contact {handoffFreq.text}", $"contact {handoffFreq.speak}");
            }
            else
            {
                // Because zoneAltClause is built unconditionally above, this always yields ", not
                // above altitude ... feet VFR".
                string pilotZoneAltClause      = zoneAltClause.Length > 0
                    ? $", {zoneAltClause}"
                    : string.Empty;
                string pilotZoneAltClauseSpoken = zoneAltClauseSpoken.Length > 0
                    ? $", {zoneAltClauseSpoken}"
                    : string.Empty;
                // The readback here carries runway, altitude and QNH (when due) but no wind or
                // queue position.
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    $"{pilotZonePrefix}{pilotJoinVerb} {joinDirection} hand downwind, runway {runwayPhrase.text}{pilotZoneAltClause}{qnhSuffix}, {callsignText}.",
                    $"{pilotZonePrefixSpoken}{pilotJoinVerb} {joinDirection} hand downwind, runway {runwayPhrase.speak}{pilotZoneAltClauseSpoken}{qnhSpeakSuffix}, {callsignSpoken}.");

                // Evaluator 1: confirm runway — ATC gate (Join).
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(runwayPhrase.speak ?? "", KeywordParseRule.RunwayExact, "", "");
                evaluator.atcResponse.NewPhrase($"confirm runway {runwayPhrase.text}", $"confirm runway {runwayPhrase.speak}");

                // Evaluator 2: confirm altitude — ATC gate (Join).
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                // Keyword is the digit form of the circuit altitude, checked numerically, while
                // the prompt below repeats it in both digit and worded forms.
                evaluator.NewKeyword($"{currentAirport.vfrCircuitAlt}", KeywordParseRule.NumericExact, "", "");
                evaluator.atcResponse.NewPhrase($"not above altitude {currentAirport.vfrCircuitAlt} feet VFR",
                                               $"not above altitude {StringUtilities.NumberToWords(currentAirport.vfrCircuitAlt)} feet VFR");

                // Evaluator 3: confirm the join direction — ATC gate (Join).
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                // Without a handoff, the join direction is the third item that must appear in the
                // readback.
                evaluator.NewKeyword(joinDirection ?? "", KeywordParseRule.Exact, "", "");
                evaluator.atcResponse.NewPhrase($"{joinDirection} hand downwind", $"{joinDirection} hand downwind");
            }

            // The returned script holds one controller transmission and one pilot communication;
            // the handoff itself waits for OnScriptComplete.
            return script;
        }

        /// <summary>
        /// Returns the text and spoken lead-in placed before "join". For a non-approach join it is
        /// only the VRP clause; from an approach, a zone-owning field adds zone entry, and a
        /// delegated field adds a remain-outside clause with the delegated circuit height. Any
        /// other classification falls back to the VRP clause.
        /// </summary>
        internal static (string text, string speak) BuildAtcClearancePrefix(
            Airport airport, AircraftStateFlags flags, bool isFromApproach)
        {
            // A VRP clause needs both the routing flag and a non-empty VRP name.
            bool hasVrp      = flags.hasVrpJoinRouting && !string.IsNullOrEmpty(flags.joinRoutingVrpName);
            string vrpName   = hasVrp ? flags.joinRoutingVrpName : string.Empty;
            // Only the zone-owning case uses this; with no airport name it becomes "the ".
            string fieldName = airport != null && !string.IsNullOrEmpty(airport.name)
                ? $"the {airport.name} "
                : "the ";

            // Randomly append " VRP" after the routing point name.
            string vrpSuffix = UnityEngine.Random.value < 0.5f ? " VRP" : string.Empty;
            // One random draw serves both text and speech, so they agree; for a VRP named X the
            // clause is "route via X VRP, " or "route via X, " with equal odds.
            string vrpClause = hasVrp
                ? $"route via {vrpName}{vrpSuffix}, "
                : string.Empty;

            // GenerateScript always passes false, so its clearance prefix is only ever the VRP
            // clause or empty.
            if (!isFromApproach)
                return (vrpClause, vrpClause);

            switch (UkTowerFieldClassification.Classify(airport, out string delegatedATS,
                       out int delegatedCircuitHeight))
            {
                case UkTowerFieldClass.CtrOwner:
                    string ctrText = hasVrp
                        ? $"cleared to enter {fieldName}control zone VFR, route via {vrpName}{vrpSuffix}, "
                        : $"cleared to enter {fieldName}control zone VFR, ";
                    return (ctrText, ctrText);

                case UkTowerFieldClass.Delegated:
                    // An empty delegated ATS name gives "remaining outside the control zone" with
                    // no unit name.
                    string delegatedTransit = !string.IsNullOrEmpty(delegatedATS)
                        ? $"the {delegatedATS} "
                        : "the ";
                    string text = $"{vrpClause}remaining outside {delegatedTransit}control zone, not above altitude {delegatedCircuitHeight} feet, ";
                    // Only the height differs between the two forms: digits in text, NumberToWords
                    // in speech.
                    string speak = $"{vrpClause}remaining outside {delegatedTransit}control zone, not above altitude {StringUtilities.NumberToWords(delegatedCircuitHeight)} feet, ";
                    return (text, speak);
            }
            return (vrpClause, vrpClause);
        }

        /// <summary>
        /// Mirrors BuildAtcClearancePrefix for the pilot readback, but capitalised, without the
        /// random " VRP" suffix, and without field or delegated-unit names.
        /// </summary>
        internal static (string text, string speak) BuildPilotClearancePrefix(
            Airport airport, AircraftStateFlags flags, bool isFromApproach)
        {
            bool hasVrp    = flags.hasVrpJoinRouting && !string.IsNullOrEmpty(flags.joinRoutingVrpName);
            string vrpName = hasVrp ? flags.joinRoutingVrpName : string.Empty;
            string vrpClause = hasVrp
                ? $"Route via {vrpName}, "
                : string.Empty;

            if (!isFromApproach)
                return (vrpClause, vrpClause);

            switch (UkTowerFieldClassification.Classify(airport, out string delegatedATS,
                       out int delegatedCircuitHeight))
            {
                case UkTowerFieldClass.CtrOwner:
                    string ctrText = hasVrp
                        ? $"Cleared to enter the Control Zone VFR, route via {vrpName}, "
                        : "Cleared to enter the Control Zone VFR, ";
                    return (ctrText, ctrText);

                case UkTowerFieldClass.Delegated:
                    // The VRP routing, when present, precedes "remaining", so the readback keeps
                    // the same order as the controller's delegated-field clause.
                    string remaining = hasVrp ? "Route via " + vrpName + ", remaining" : "Remaining";
                    return (
                        $"{remaining} outside the control zone, not above altitude {delegatedCircuitHeight} feet, ",
                        $"{remaining} outside the control zone, not above altitude {StringUtilities.NumberToWords(delegatedCircuitHeight)} feet, ");
            }

            return (vrpClause, vrpClause);
        }

        // Returns effective setting for rendering clauses and chips for VFR Zone Clearance at time of join, depending on nature of the field and state of the arrival
        internal static UkTowerFieldClass ResolveArrivalForm(
            Airport airport, bool fromApproach,
            out bool includeAltClause, out string vfrSuffix)
        {
            // Only the field class matters here, so the delegated outputs are discarded.
            var fieldClass = UkTowerFieldClassification.Classify(
                airport, out _, out _);
            // Altitude clause is kept for every non-approach join, and for approach joins only at
            // a zone-owning field.
            includeAltClause = !fromApproach || fieldClass == UkTowerFieldClass.CtrOwner;
            // " VFR" is dropped only for an approach join into a contained field; every other
            // combination keeps it.
            vfrSuffix        = (fromApproach && fieldClass == UkTowerFieldClass.Contained) ? "" : " VFR";
            return fieldClass;
        }

        // Coach-view chip mirroring the spoken zone setting; no-op for non-approaching joins.
        internal static void AddZoneChip(InfoBoxItemData box, Airport airport, bool fromApproach)
        {
            // Non-approach joins get no zone chip.
            if (!fromApproach)
                return;

            var fieldClass = UkTowerFieldClassification.Classify(airport,
                out string delegatedATS, out int delegatedCircuitHeight);
            // Zone-owning fields and any other class add no chip; only contained and delegated
            // fields do.
            if (fieldClass == UkTowerFieldClass.Contained)
                box.NewInfoBoxItem("Zone", "Cleared VFR");
            else if (fieldClass == UkTowerFieldClass.Delegated)
                box.NewInfoBoxItem("Zone", $"Remain outside<br>{delegatedATS}");
        }

        // Nearest VRP to the aircraft that lies no further from the field than the aircraft
        // (plus a margin); falls back to the nearest VRP overall.
        internal static AirportVRP GetJoinRoutingVrp(Aircraft aircraft, Airport airport)
        {
            // No airport or no VRPs means no routing point.
            if (airport == null || airport.VRPs == null || airport.VRPs.Count == 0)
                return null;

            WorldCoordinate aircraftCoord = aircraft.WorldPosition.worldCoord;
            float aircraftDistance = TransformUtilities.WorldCoordDistanceMilesFloat(
                aircraftCoord, airport.WorldCoord);

            // First pass: for an aircraft 8 NM from the field, only VRPs between 2 and 10 NM from
            // the field qualify, and the one nearest the aircraft wins.
            AirportVRP candidate = NearestVrpToAircraft(
                airport, aircraftCoord, aircraftDistance + joinVrpOnTheWayMarginNm);

            // Second pass lifts the upper limit but still skips VRPs under 2 NM from the field, so
            // null is still returned when every VRP is that close.
            if (candidate == null)
                candidate = NearestVrpToAircraft(airport, aircraftCoord, float.MaxValue);

            return candidate;
        }

        /// <summary>
        /// Linear scan over the airport's VRPs keeping the smallest aircraft-to-VRP distance; ties
        /// keep the first one found.
        /// </summary>
        private static AirportVRP NearestVrpToAircraft(
            Airport airport, WorldCoordinate aircraftCoord, float maxFieldDistanceNm)
        {
            AirportVRP best = null;
            float bestMiles = float.MaxValue;

            foreach (AirportVRP vrp in airport.VRPs)
            {
                // Entries without a VRP position are skipped rather than failing.
                if (vrp == null || vrp.VRP == null)
                    continue;
                // Uses the VRP's stored field distance, not a freshly computed one.
                if (vrp.distanceNm < minJoinVrpNm)
                    continue;
                if (vrp.distanceNm > maxFieldDistanceNm)
                    continue;

                // Distance is measured from the aircraft to the VRP position, so the chosen point
                // is the closest reachable one within the field-distance window.
                float miles = TransformUtilities.WorldCoordDistanceMilesFloat(
                    aircraftCoord, vrp.VRP.Position);
                if (miles < bestMiles)
                {
                    bestMiles = miles;
                    best = vrp;
                }
            }

            return best;
        }

        // Derives the circuits/landing intention from the cached words when none is set yet.
        internal static void ValidateIntentionIfNeeded(Aircraft aircraft, List<string> cachedWords)
        {
            // Any existing circuits flag or landing intention is left alone, so only the first
            // inference sets it.
            if (aircraft.AircraftStateFlags.lookingForVFRCircuits ||
                aircraft.AircraftStateFlags.vfrLandingIntention != AircraftStateFlags.VFRLandingIntention.None)
            {
                return;
            }

                // Words are tested in order and the loop stops at the first word that matches any
                // branch; within one word "circuit" is checked before "touch" and landing terms.
                foreach (string word in cachedWords)
                {
                    string lower = word.ToLower();
                    if (lower.Contains("circuit"))
                    {
                        // "circuit" also matches "circuits" because this is a substring test on
                        // the lower-cased word.
                        aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
                        break;
                    }
                    else if (lower.Contains("touch"))
                    {
                        // Touch-and-go sets both the current and last intention and also marks the
                        // aircraft as looking for circuits.
                        aircraft.AircraftStateFlags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.TouchAndGo;
                        aircraft.AircraftStateFlags.lastVfrLandingIntention = AircraftStateFlags.VFRLandingIntention.TouchAndGo;
                        aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
                        break;
                    }
                    else if (lower.Contains("landing") || lower.Contains("full") || lower.Contains("stop")
                          || StringUtilities.RemovePunctuation(lower) == "land")
                    {
                        // A full-stop landing does not set the circuits flag, unlike the two
                        // branches above.
                        aircraft.AircraftStateFlags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                        aircraft.AircraftStateFlags.lastVfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                        break;
                    }
                }
        }

        // Resolves whether a separate tower frequency covers the assigned runway.
        internal static (bool needed, TextSpeakPhrase speak, string raw) ResolveMultiTowerHandoff(
            ControllerAI atcAI, Airport airport, string runwayId, CommonData commonData)
        {
            // Any missing controller details or airport means no handoff.
            if (atcAI?.CommDetails == null || airport == null)
                return (false, default(TextSpeakPhrase), null);
            // Handoffs are considered only when the current controller is on a tower frequency.
            if (atcAI.CommDetails.frequency != Frequency.Tower)
                return (false, default(TextSpeakPhrase), null);

            string targetFreqRaw = airport.ReturnFrequencyByType(
                Frequency.Tower, commonData, runwayId);
            // No handoff when the runway has no tower frequency or it equals the one currently in
            // use, compared as raw strings.
            if (string.IsNullOrEmpty(targetFreqRaw)
                || targetFreqRaw == atcAI.CommDetails.commValue)
                return (false, default(TextSpeakPhrase), null);

            // The spoken and display forms are looked up separately from the raw value, using the
            // same airport, tower type and runway.
            var speakPhrase = StringUtilities.ReturnTextSpeakFrequencyByAirport(
                airport.icaoId, Frequency.Tower,
                atcAI.Region, commonData, runwayId);
            return (true, speakPhrase, targetFreqRaw);
        }

        // Hands the aircraft over to the tower covering the runway and tunes the radio.
        internal static void ExecuteMultiTowerHandoff(
            ControllerAI atcAI, Aircraft aircraft,
            string handoffFreqRaw, string handoffFreqText, string runwayId)
        {
            // The message passes true as the second argument to EventLogger.Log.
            EventLogger.Log(
                $"[VFR - Debug] JoinClearance: {aircraft.AircraftData.CallsignText} handoff {atcAI.CommDetails.commValue} → {handoffFreqRaw} (runway {runwayId})",
                true);
            // The callsign transfer and the frequency request use the raw frequency, while tuning
            // below uses the display text.
            atcAI.TransferShortenedCallsign(aircraft, handoffFreqRaw);
            atcAI.HandoffAircraft(aircraft);
            // The target controller is obtained through the frequency-request hook; if the hook or
            // its result is null, announcing is skipped but tuning still happens.
            var targetAI = atcAI.CommonData?.OnFrequencyRequestByComm?.Invoke(aircraft, handoffFreqRaw);
            // Avoids announcing the aircraft twice to the receiving controller.
            if (targetAI != null && !targetAI.ReturnAircraftAnnounced(aircraft))
                targetAI.AnnounceAircraft(aircraft);
            atcAI.TryAutoTuneRadio(aircraft, handoffFreqText);
        }

        public override void OnScriptComplete()
        {
            // Clear any Overhead join flag.
            TargetAircraft.AircraftStateFlags.isOverheadJoin = false;

            // Activate the circuit flag.
            TargetAircraft.AircraftStateFlags.SetVFRCircuitActive(storedRunwayId, ControllerAI.Airport?.icaoId);

            // Relies on the fields set during GenerateScript; the circuit is activated on the
            // stored runway before any handoff.
            if (needsFrequencyHandoff)
                ExecuteMultiTowerHandoff(ControllerAI, TargetAircraft, handoffFreqRaw, handoffFreq.text, storedRunwayId);

            // Refreshes the controller's available actions once all the flag changes above have
            // been made.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
