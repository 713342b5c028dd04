
/*
 * Issues the Australian join clearance for a join type chosen before this script is built:
 * straight-in, base, or downwind for any other value. GenerateScript first takes the assigned
 * runway from the aircraft's flags and keeps it in storedRunwayId. It then registers the aircraft
 * in the circuit queue for that runway and reads its position in the queue. After that it builds
 * the clearance, the readback and request actions for the other join types. Last it pushes an
 * evaluator script that checks the pilot's words for a different join type. OnScriptComplete sets
 * the aircraft's clearance and circuit flags for the assigned type and uses the same stored
 * runway.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Position check callback for the AU VFR request-join flow.
    /// The assigned join type is rolled before the call so the readback wording can be locked in.
    /// </summary>
    public class AU_VFR_JoinClearanceWithAlternativesScript : ScriptGenerator
    {
        /// <summary>
        /// Fixed at construction, this value selects the clearance builder, is handed to the
        /// follow-up evaluator, and selects the flags set in OnScriptComplete.
        /// </summary>
        private readonly VFRJoinType assignedJoinType;

        // captured in GenerateScript for the join builders and OnScriptComplete
        private string storedRunwayId;

        public AU_VFR_JoinClearanceWithAlternativesScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            VFRJoinType assignedJoinType)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.assignedJoinType = assignedJoinType;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // runway was pre-assigned
            string runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            // This must be set before the builders run, because the downwind and base builders
            // pass it to ResolveJoinDirection, and OnScriptComplete later activates the downwind
            // circuit on it.
            storedRunwayId = runwayId;
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);
            Airport currentAirport = ControllerAI.Airport;

            // flag that the runway has been passed on
            if (!TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo && !string.IsNullOrEmpty(runwayId))
            {
                // With an empty runway id the flag is left unchanged.
                TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo = true;
            }

            // register as active circuit member so others see us in queue; the circuit itself is only marked active in OnScriptComplete
            currentAirport.airportInstance.CircuitManager.RegisterCircuitAircraft(TargetAircraft, runwayId);
            // Registration comes before the query so this aircraft is counted in the queue it is
            // asking about.
            int queuePosition = currentAirport.airportInstance.CircuitManager.GetQueuePosition(TargetAircraft, runwayId);

            // sequence number only when someone is ahead
            string trafficInfo = queuePosition > 1 ? $", number {StringUtilities.NumberToWords(queuePosition)}" : "";

            // The traffic clause holds only for a queue position above 1; position 3, for example,
            // gives ", number three", and 0 or 1 gives an empty string.
            if (assignedJoinType == VFRJoinType.StraightIn)
            {
                BuildStraightInClearance(script, commonData, currentAirport, tsRunway, trafficInfo);
            }
            else if (assignedJoinType == VFRJoinType.Base)
            {
                BuildBaseClearance(script, commonData, currentAirport, tsRunway, trafficInfo);
            }
            else
            {
                // Downwind is the fallback for every join type other than StraightIn and Base.
                BuildDownwindClearance(script, commonData, currentAirport, tsRunway, trafficInfo);
            }

            // evaluator signal: AU_VFR_JoinTypeResultEvaluatorScript listens for intention word detection.
            EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(true);
            // The evaluator gets the same assigned type, so it pushes a new clearance only when
            // the pilot names a different join.
            evalComm.pushScriptOnStart = new AU_VFR_JoinTypeResultEvaluatorScript(
                TargetAircraft, ControllerAI, IsProxy, assignedJoinType);

            return script;
        }

        // ---- Downwind join clearance (default for non-straight-in, non-base joins) ----

        private void BuildDownwindClearance(Script script, CommonData commonData, Airport currentAirport,
            TextSpeakPhrase tsRunway, string trafficInfo)
        {
            // The circuit direction is resolved from the runway kept in storedRunwayId, not from
            // the tsRunway phrase.
            string joinDirectionShort = VFR_RequestJoinScriptBase.ResolveJoinDirection(TargetAircraft, currentAirport, storedRunwayId);

            string qnh = $"{currentAirport.llmMetarData.QNH}";
            // The QNH clause is added whenever the formatted value is non-empty; its spoken form
            // spells "Q N H".
            string qnhText  = !string.IsNullOrEmpty(qnh) ? $", QNH {qnh}" : "";
            string qnhSpeak = !string.IsNullOrEmpty(qnh) ? $", Q N H {qnh}" : "";

            string windText = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            // Here the wind string gets a leading ", " because it follows the runway in the
            // transmission; any "000" substring is then rewritten to "360".
            windText = string.IsNullOrEmpty(windText) ? string.Empty : ", " + windText;
            if (!string.IsNullOrEmpty(windText) && windText.Contains("000")) windText = windText.Replace("000", "360");

            atcComm = script.NewAtcCommunication(false);
            // Only the transmission carries wind and the traffic number; the readback below keeps
            // the join, runway, circuit altitude and QNH.
            atcComm.transmission.NewPhrase(
                $"{callsignText}, join {joinDirectionShort} downwind, runway {tsRunway.text}{windText}, not above altitude {currentAirport.vfrCircuitAlt}FT{qnhText}{trafficInfo}, report downwind.",
                $"{callsignSpoken}, join {joinDirectionShort} downwind, runway {tsRunway.speak}{windText}, not above altitude {StringUtilities.NumberToWords(currentAirport.vfrCircuitAlt)} feet{qnhSpeak}{trafficInfo}, report downwind.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", $"{joinDirectionShort} circuit");
            atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"Not above<br>{currentAirport.vfrCircuitAlt} ft");
            // Three info items are added here (runway, circuit direction and altitude), with no
            // QNH item, unlike the base and straight-in builders.
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            // The expected readback ends with "wilco" before the callsign, covering the "report
            // downwind" instruction.
            action = pilotComm.NewAction(
                TargetAircraft, commonData, "Readback", true,
                $"Join {joinDirectionShort} downwind, runway {tsRunway.text}, not above altitude {currentAirport.vfrCircuitAlt}FT{qnhText}, wilco, {callsignText}.",
                $"Join {joinDirectionShort} downwind, runway {tsRunway.speak}, not above altitude {StringUtilities.NumberToWords(currentAirport.vfrCircuitAlt)} feet{qnhSpeak}, wilco, {callsignSpoken}.");

            // confirm runway
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // Each readback evaluator holds one keyword and a matching controller phrase; this one
            // matches the spoken runway exactly and uses an empty keyword if the spoken form is
            // null.
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
            evaluator.atcResponse.NewPhrase("confirm runway " + tsRunway.text, "confirm runway " + tsRunway.speak);

            // downwind altitude
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The circuit altitude is matched as a number; with vfrCircuitAlt 1000 the keyword is
            // "1000" and the phrase says "not above" and the value in words.
            evaluator.NewKeyword($"{currentAirport.vfrCircuitAlt}", KeywordParseRule.NumericExact, "", "");
            evaluator.atcResponse.NewPhrase(
                $"not above {currentAirport.vfrCircuitAlt} feet",
                $"not above {StringUtilities.NumberToWords(currentAirport.vfrCircuitAlt)} feet");

            // join direction
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The resolved direction word must appear exactly; a null direction becomes an empty
            // keyword.
            evaluator.NewKeyword(joinDirectionShort ?? "", KeywordParseRule.Exact, "", "");
            evaluator.atcResponse.NewPhrase($"{joinDirectionShort} downwind", $"{joinDirectionShort} downwind");

            // request straight-in
            action = pilotComm.NewAction(
                TargetAircraft, commonData, "Request Straight-In", true,
                $"Request straight-in approach, {callsignText}.",
                $"Request straight-in approach, {callsignSpoken}.");
            // The request actions have default evaluators with no keywords, and cacheTranscription
            // is turned on for them.
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator();

            // request base join, unless the aircraft is already looking for VFR circuits
            bool alreadyRollingBase = TargetAircraft.AircraftStateFlags.lookingForVFRCircuits;
            // The base-join request is left out while lookingForVFRCircuits is set; the evaluator
            // script's base branch checks the same flag.
            if (!alreadyRollingBase)
            {
                action = pilotComm.NewAction(
                    TargetAircraft, commonData, "Request Base Join", true,
                    $"Request base join, {callsignText}.",
                    $"Request base join, {callsignSpoken}.");
                action.cacheTranscription = true;
                evaluator = action.parseEntry.NewEvaluator();
            }
        }

        // ---- Base join clearance ----

        private void BuildBaseClearance(Script script, CommonData commonData, Airport currentAirport,
            TextSpeakPhrase tsRunway, string trafficInfo)
        {
            // The base clearance has no altitude limit, so it has neither an altitude clause nor
            // an altitude evaluator.
            string joinDirectionShort = VFR_RequestJoinScriptBase.ResolveJoinDirection(TargetAircraft, currentAirport, storedRunwayId);

            string qnh = $"{currentAirport.llmMetarData.QNH}";
            string qnhText  = !string.IsNullOrEmpty(qnh) ? $", QNH {qnh}" : "";
            string qnhSpeak = !string.IsNullOrEmpty(qnh) ? $", Q N H {qnh}" : "";

            string windText = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            windText = string.IsNullOrEmpty(windText) ? string.Empty : ", " + windText;
            if (!string.IsNullOrEmpty(windText) && windText.Contains("000")) windText = windText.Replace("000", "360");

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignText}, join {joinDirectionShort} base, runway {tsRunway.text}{windText}{qnhText}{trafficInfo}, report final.",
                $"{callsignSpoken}, join {joinDirectionShort} base, runway {tsRunway.speak}{windText}{qnhSpeak}{trafficInfo}, report final.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Join Type", $"{StringUtilities.CapitalizeFirstLetterInAllWords(joinDirectionShort)} base");
            // The QNH item is added only when the formatted value is non-empty, the same rule that
            // gates the QNH clause.
            if (!string.IsNullOrEmpty(qnh))
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("QNH", qnh);
            }
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(
                TargetAircraft, commonData, "Readback", true,
                $"Join {joinDirectionShort} base, runway {tsRunway.text}{qnhText}, wilco, {callsignText}.",
                $"Join {joinDirectionShort} base, runway {tsRunway.speak}{qnhSpeak}, wilco, {callsignSpoken}.");

            // confirm runway
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
            evaluator.atcResponse.NewPhrase("confirm runway " + tsRunway.text, "confirm runway " + tsRunway.speak);

            // "base" confirmation
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The keyword is the literal word "base", while the controller phrase includes the
            // resolved direction.
            evaluator.NewKeyword("base", KeywordParseRule.Exact, "", "");
            evaluator.atcResponse.NewPhrase($"{joinDirectionShort} base", $"{joinDirectionShort} base");

            // request straight-in
            action = pilotComm.NewAction(
                TargetAircraft, commonData, "Request Straight-In", true,
                $"Request straight-in approach, {callsignText}.",
                $"Request straight-in approach, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator();

            // request downwind join, always offered during a base join
            action = pilotComm.NewAction(
                TargetAircraft, commonData, "Request Downwind Join", true,
                $"Request downwind join, {callsignText}.",
                $"Request downwind join, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator();
        }

        // ---- Straight-in clearance ----

        private void BuildStraightInClearance(Script script, CommonData commonData, Airport currentAirport,
            TextSpeakPhrase tsRunway, string trafficInfo)
        {
            // Straight-in needs no circuit direction, so ResolveJoinDirection is not called in
            // this builder.
            string qnh = $"{currentAirport.llmMetarData.QNH}";
            string qnhText  = !string.IsNullOrEmpty(qnh) ? $", QNH {qnh}" : "";
            string qnhSpeak = !string.IsNullOrEmpty(qnh) ? $", Q N H {qnh}" : "";

            string windText = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            windText = string.IsNullOrEmpty(windText) ? string.Empty : ", " + windText;
            if (!string.IsNullOrEmpty(windText) && windText.Contains("000")) windText = windText.Replace("000", "360");

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignText}, make straight-in approach, runway {tsRunway.text}{windText}{qnhText}{trafficInfo}, report final.",
                $"{callsignSpoken}, make straight-in approach, runway {tsRunway.speak}{windText}{qnhSpeak}{trafficInfo}, report final.");
            // A second transmission phrase says "cleared straight-in approach" with the same
            // runway, wind, QNH and traffic content as the first.
            atcComm.transmission.NewPhrase(
                $"{callsignText}, cleared straight-in approach, runway {tsRunway.text}{windText}{qnhText}{trafficInfo}, report final.",
                $"{callsignSpoken}, cleared straight-in approach, runway {tsRunway.speak}{windText}{qnhSpeak}{trafficInfo}, report final.");

            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Join Type", "Straight-In");
            if (!string.IsNullOrEmpty(qnh))
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("QNH", qnh);
            }
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(
                TargetAircraft, commonData, "Readback", true,
                $"Straight-in approach, runway {tsRunway.text}{qnhText}, wilco, {callsignText}.",
                $"Straight-in approach, runway {tsRunway.speak}{qnhSpeak}, wilco, {callsignSpoken}.");

            // confirm straight-in runway
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // Only the runway is checked in the straight-in readback; there is no join-type or
            // altitude keyword.
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
            evaluator.atcResponse.NewPhrase(
                "confirm straight-in runway " + tsRunway.text,
                "confirm straight-in runway " + tsRunway.speak);

            // request downwind join
            action = pilotComm.NewAction(
                TargetAircraft, commonData, "Request Downwind Join", true,
                $"Request downwind join, {callsignText}.",
                $"Request downwind join, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator();

            // request base join, unless the aircraft is already looking for VFR circuits
            bool alreadyRollingBase = TargetAircraft.AircraftStateFlags.lookingForVFRCircuits;
            // As in the downwind builder, the base request is offered only while the aircraft is
            // not looking for VFR circuits.
            if (!alreadyRollingBase)
            {
                action = pilotComm.NewAction(
                    TargetAircraft, commonData, "Request Base Join", true,
                    $"Request base join, {callsignText}.",
                    $"Request base join, {callsignSpoken}.");
                action.cacheTranscription = true;
                evaluator = action.parseEntry.NewEvaluator();
            }
        }

        public override void OnScriptComplete()
        {
            // The flags set here depend on the join type and use the runway kept in
            // GenerateScript.
            if (assignedJoinType == VFRJoinType.StraightIn)
            {
                // straight-in: intentions reported and VFR clearance given, but the circuit is not marked active
                TargetAircraft.AircraftStateFlags.hasReportedCircuitIntentions = true;
                // Only the straight-in branch sets vfrHasReportFinalInstruction; it does not
                // activate the circuit.
                TargetAircraft.AircraftStateFlags.vfrHasReportFinalInstruction = true;
                TargetAircraft.AircraftStateFlags.SetHasVFRClearance(true);
            }
            else if (assignedJoinType == VFRJoinType.Base)
            {
                // base join: intentions reported, VFR clearance given and the circuit airport recorded
                TargetAircraft.AircraftStateFlags.hasReportedCircuitIntentions = true;
                TargetAircraft.AircraftStateFlags.SetHasVFRClearance(true);

                // The circuit airport is recorded only when the controller has an airport, so a
                // null airport leaves vfrCircuitAirportIcao unchanged.
                if (ControllerAI.Airport != null)
                {
                    TargetAircraft.AircraftStateFlags.vfrCircuitAirportIcao = ControllerAI.Airport.icaoId;
                }
            }
            else
            {
                // downwind join: mark the circuit active on the stored runway
                TargetAircraft.AircraftStateFlags.SetVFRCircuitActive(storedRunwayId, ControllerAI.Airport?.icaoId);
            }

            // Actions are refreshed after the flags change, whichever branch ran.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }

    /// <summary>
    /// Evaluator-signal script launched after the readback.
    /// Fires when the pilot speaks "downwind", "base", or "straight" - injects the
    /// matching clearance script when it differs from the assigned join type.
    /// </summary>
    public class AU_VFR_JoinTypeResultEvaluatorScript : ScriptGenerator
    {
        private readonly VFRJoinType assignedJoinType;

        public AU_VFR_JoinTypeResultEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            VFRJoinType assignedJoinType)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.assignedJoinType = assignedJoinType;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // read what the pilot actually said from SpeechTranscription
            var words = commonData.SpeechTranscription.Words;
            // The current transcription is used first, and the previous one is used only when the
            // current word list is empty.
            if (words.Count == 0)
            {
                words = commonData.SpeechTranscription.LastWords;
            }

            // scan for intention keywords
            bool wantsStraight  = false;
            bool wantsDownwind  = false;
            bool wantsBase      = false;

            foreach (string w in words)
            {
                // Matching is case-insensitive substring matching on each word, so "Straight-in"
                // sets wantsStraight and one transcript can set several flags.
                string lw = w.ToLower();
                if (lw.Contains("straight"))  wantsStraight = true;
                if (lw.Contains("downwind"))  wantsDownwind = true;
                if (lw.Contains("base"))      wantsBase     = true;
            }

            // Straight-in is tested first, then base, then downwind, and at most one script is
            // pushed. A word that names the assigned type is skipped: assigned StraightIn with
            // "straight … downwind" falls through to the downwind branch.
            if (wantsStraight && assignedJoinType != VFRJoinType.StraightIn)
            {
                // player said "straight" but was assigned something else - request straight-in
                EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(false);
                evalComm.pushScriptOnStart = new AU_VFR_StraightInClearanceScript(TargetAircraft, ControllerAI, IsProxy);
            }
            else if (wantsBase && assignedJoinType != VFRJoinType.Base && !TargetAircraft.AircraftStateFlags.lookingForVFRCircuits)
            {
                // player said "base" but was assigned something else and isn't already looking for circuits - request base join
                EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(false);
                evalComm.pushScriptOnStart = new AU_VFR_BaseClearanceScript(TargetAircraft, ControllerAI, IsProxy);
            }
            else if (wantsDownwind && assignedJoinType != VFRJoinType.Downwind)
            {
                // player said "downwind" but was assigned straight-in/base - request downwind join
                EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(false);
                evalComm.pushScriptOnStart = new AU_VFR_JoinClearanceScript(TargetAircraft, ControllerAI, IsProxy);
            }

            // When no branch matches, the returned script has no communications.
            return script;
        }
    }
}
