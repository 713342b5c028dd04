/*
 * Builds the US-phrased tower exchanges for a VFR aircraft in the traffic pattern: a go-around, a
 * downwind report, a follow-up when the player changes intention, a traffic-in-sight check, a
 * query for intentions, and a landing clearance given once traffic is in sight. Each generator
 * fills a Script with an ATC transmission offering alternative phrasings, plus pilot actions whose
 * text and spoken forms mirror each other. When the pilot is the player, some scripts add an
 * evaluator communication that pushes the next generator. That is how control passes from the
 * downwind report to US_VFR_DownwindSequencedEvalScript and then to
 * US_VFR_TrafficInSightWithClearanceScript, or to US_VFR_DownwindClearanceEvalScript. The query
 * script in turn hands back to a fresh downwind report. All of them read and write the aircraft's
 * AircraftStateFlags, so the landing intention and the sequencing flags set by one script are what
 * the next one sees.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    // =========================================================
    // US Player Go Around
    // =========================================================
    public class US_VFR_PlayerGoAroundScript : ScriptGenerator
    {
        /// <summary>
        /// Traffic-pattern direction exactly as passed in. It goes verbatim into the controller
        /// phrases and the spoken readback, and is capitalised for the info box and the displayed
        /// readback.
        /// </summary>
        private string direction;
        /// <summary>
        /// Runway identifier used both to build the runway phrase and, on completion, to take the
        /// aircraft off that runway's approaching and assigned tracking.
        /// </summary>
        private string runwayId;

        public US_VFR_PlayerGoAroundScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            string direction,
            string runwayId)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.direction = direction;
            this.runwayId = runwayId;
        }

        /// <summary>
        /// Builds a single ATC transmission with two alternative phrasings that send the aircraft
        /// around in the stored direction and ask for a midfield downwind report, followed by one
        /// readback action.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // ReturnTextSpeakRunway yields a display form and a spoken form. Every NewPhrase and
            // NewAction call in this file passes the display version first and the spoken version
            // second.
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText + ", roger, make " + direction + " traffic, runway " + tsRunway.text + ", report midfield downwind.",
                callsignSpoken + ", roger, make " + direction + " traffic, runway " + tsRunway.speak + ", report midfield downwind.");
            atcComm.transmission.NewPhrase(
                callsignText + ", roger, " + direction + " traffic, runway " + tsRunway.text + ", report midfield downwind.",
                callsignSpoken + ", roger, " + direction + " traffic, runway " + tsRunway.speak + ", report midfield downwind.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Instruction", "Go Around");
            atcComm.infoBoxItemData.NewInfoBoxItem("Traffic Pattern", StringUtilities.CapitalizeFirstLetterInAllWords(direction) + " traffic");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            // With direction "left", the displayed readback reads "Left traffic, " followed by the
            // callsign, and the spoken readback keeps the lowercase "left".
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                StringUtilities.CapitalizeFirstLetterInAllWords(direction) + " traffic, " + callsignText + ".",
                direction + " traffic, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0);

            return script;
        }

        /// <summary>
        /// Runs once the go-around exchange is done. It logs the event, clears runway tracking,
        /// rebuilds the circuit state from the flags as they stood before the reset, and refreshes
        /// the aircraft's available actions.
        /// </summary>
        public override void OnScriptComplete()
        {
            EventLogger.Log("[VFR - Debug] PlayerGoAround complete: " + TargetAircraft.AircraftData.CallsignText
                + ", dir=" + direction, true);

            // Remove from runway tracking
            if (ControllerAI.Airport.isPlayerAirport)
            {
                // Runway tracking is only touched when the controller's airport is the player
                // airport. Both the approaching and the assigned lists are cleared for this
                // runway.
                AirportRunwayController player = ControllerAI.Airport.airportInstance.RunwayController;
                player.TryRemoveAircraftApproaching(runwayId, TargetAircraft);
                player.TryRemoveAircraftAssigned(runwayId, TargetAircraft);
            }

            // Preserve the pre-go-around intention so the player can re-enter the circuit
            // instead of looking for already-complete circuit legs.
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            flags.isVfrGoAround = true;
            // Both values are read before ResetForCircuitReEntry, so the restore below works from
            // the state the aircraft had before the go-around.
            bool wasLookingForVFRCircuits = flags.lookingForVFRCircuits;
            AircraftStateFlags.VFRLandingIntention intentionBeforeReset = flags.vfrLandingIntention;
            flags.ResetForCircuitReEntry();
            // Trace: with intention None and no circuit search under way, FullStopLanding is
            // substituted and restored. With intention None while circuits were being searched
            // for, nothing is substituted, so the block below leaves the reset values alone. Any
            // other intention is restored unchanged.
            if (intentionBeforeReset == AircraftStateFlags.VFRLandingIntention.None && !wasLookingForVFRCircuits)
                intentionBeforeReset = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
            if (intentionBeforeReset != AircraftStateFlags.VFRLandingIntention.None)
            {
                flags.vfrLandingIntention = intentionBeforeReset;
                flags.lastVfrLandingIntention = intentionBeforeReset;
            }
            // Called after the intention is restored, so the circuit is re-armed on the same
            // runway with the preserved intention already in place.
            flags.SetVFRCircuitActive(runwayId, ControllerAI.Airport?.icaoId);

            // Refreshing last lets the offered actions reflect the reset and restored flags.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }

    // =========================================================
    // US VFR Report Downwind Script
    // Assigned when pilot reports "downwind"
    // =========================================================
    public class US_VFR_ReportDownwindScript : VFR_ReportCircuitLegScriptBase
    {
        /// <summary>
        /// Forwards every argument to the base. hasReportedIntentions defaults to false, and
        /// US_VFR_QueryIntentionsScript passes true when it hands back here.
        /// </summary>
        public US_VFR_ReportDownwindScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck, bool hasReportedIntentions = false)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, hasReportedIntentions) { }
        /// <summary>
        /// Supplies the phrase used to ask an unidentified caller for its callsign.
        /// </summary>
        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling tower, say callsign.");
        }
        /// <summary>
        /// Settles the landing intention from the player's words and always returns true. It tries
        /// a keyword match first, then keeps an intention already set, then falls back to the last
        /// intention, and finally to TouchAndGo.
        /// </summary>
        protected override bool ValidateIntention(Aircraft aircraft, List<string> cachedWords)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (cachedWords.Count > 0)
            {
                // The joined utterance is checked first for the two-word phrase, because the
                // per-word loop below would match "stop" on its own as FullStopLanding.
                string utterance = string.Join(" ", cachedWords).ToLower();
                if (utterance.Contains("stop and go") || utterance.Contains("stop go")) { SetIntention(flags, AircraftStateFlags.VFRLandingIntention.StopAndGo); return true; }
                // The first word that matches any test wins, and within one word the tests run in
                // the order written. Example: the words "full", "stop", "touch" give
                // FullStopLanding, since "full" is reached before "touch". "landing" matches
                // through "land".
                foreach (string w in cachedWords)
                {
                    string cw = w.ToLower();
                    if (cw.Contains("touch"))  { SetIntention(flags, AircraftStateFlags.VFRLandingIntention.TouchAndGo);    return true; }
                    // "low" is compared whole, not by substring, so words such as "below" or
                    // "follow" do not select LowApproach.
                    if (StringUtilities.RemovePunctuation(cw) == "low") { SetIntention(flags, AircraftStateFlags.VFRLandingIntention.LowApproach);    return true; }
                    if (cw.Contains("full") || cw.Contains("stop") || cw.Contains("land")) { SetIntention(flags, AircraftStateFlags.VFRLandingIntention.FullStopLanding); return true; }
                    // The option also marks the aircraft as looking for circuits, which none of
                    // the other intentions do here.
                    if (cw.Contains("option")){ SetIntention(flags, AircraftStateFlags.VFRLandingIntention.TheOption); flags.SetLookingForVFRCircuits(true); return true; }
                }
            }
            // No keyword matched: an intention already on the flags is kept and copied into
            // lastVfrLandingIntention.
            if (flags.vfrLandingIntention != AircraftStateFlags.VFRLandingIntention.None) { flags.lastVfrLandingIntention = flags.vfrLandingIntention; return true; }
            // Example: with both the current and last intention None, the aircraft is given
            // TouchAndGo.
            var fallback = flags.lastVfrLandingIntention != AircraftStateFlags.VFRLandingIntention.None ? flags.lastVfrLandingIntention : AircraftStateFlags.VFRLandingIntention.TouchAndGo;
            SetIntention(flags, fallback);
            return true;
        }
        /// <summary>
        /// Writes the current and last intention together so the two stay in step.
        /// </summary>
        private static void SetIntention(AircraftStateFlags flags, AircraftStateFlags.VFRLandingIntention intention) { flags.vfrLandingIntention = intention; flags.lastVfrLandingIntention = intention; }
        /// <summary>
        /// Produces the wording used after "after" in a turn instruction. FullStopLanding and None
        /// both fall to the default "landing".
        /// </summary>
        private static string ReturnAfterIntentionText(AircraftStateFlags.VFRLandingIntention intention)
        {
            switch (intention)
            {
                case AircraftStateFlags.VFRLandingIntention.TouchAndGo:  return "the touch and go";
                case AircraftStateFlags.VFRLandingIntention.StopAndGo:   return "the stop and go";
                case AircraftStateFlags.VFRLandingIntention.LowApproach: return "the low approach";
                case AircraftStateFlags.VFRLandingIntention.TheOption:   return "the option";
                default:                                                 return "landing";
            }
        }
        /// <summary>
        /// Builds the intentions query that asks the pilot for a full stop or touch and go.
        /// </summary>
        protected override ScriptGenerator CreateQueryIntentionsScript()
        {
            return new US_VFR_QueryIntentionsScript(TargetAircraft, ControllerAI, IsProxy);
        }
        /// <summary>
        /// Writes the controller's reply to a downwind report. With a Hold or IfrPriority decision
        /// and a known IFR aircraft at a positive distance, it sequences the aircraft behind that
        /// traffic and returns. Otherwise it issues the landing clearance, with or without a
        /// sequence number.
        /// </summary>
        protected override void BuildCircuitLegCommunication(Script script, CommonData commonData, IfrSequencingDecision decision, string trafficInfo, int queuePos, string numberText, string followTraffic, string runwayId, TextSpeakPhrase tsRunway)
        {
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            string intentionText           = ScriptCommon.GetVFRIntentionClearanceText(flags.vfrLandingIntention);
            string intentionCapitalized    = StringUtilities.CapitalizeFirstInSentence(intentionText);
            string afterIntentionText      = ReturnAfterIntentionText(flags.vfrLandingIntention);
            string afterTgDirection        = "";
            // Only a full-stop landing skips the direction instruction, since the aircraft will
            // not fly another circuit.
            bool needsTgDirection          = flags.vfrLandingIntention != AircraftStateFlags.VFRLandingIntention.FullStopLanding;
            if (flags.joinDirectionFlipped && needsTgDirection)
            {
                // Example: for a touch and go where GetCircuitDirection returns "Right traffic",
                // afterTgDirection becomes ", after the touch and go, make right traffic". Any
                // value without "right" yields "left".
                string assignedDir = ControllerAI.Airport.GetCircuitDirection(runwayId).ToLower().Contains("right") ? "right" : "left";
                afterTgDirection = ", after " + afterIntentionText + ", make " + assignedDir + " traffic";
            }

            atcComm = script.NewAtcCommunication();

            // ifrAircraftToSlow and ifrDistNm come from the base class. If the IFR aircraft is
            // null or the distance is not positive, the code falls through to a landing clearance
            // even for Hold or IfrPriority.
            if ((decision == IfrSequencingDecision.Hold || decision == IfrSequencingDecision.IfrPriority) && ifrAircraftToSlow != null && ifrDistNm > 0f)
            {
                string trafficType  = ifrAircraftToSlow.AircraftData?.AirframeName ?? "traffic";
                // The distance is rounded and held to at least 1. For example, 0.4 nm becomes "1
                // mile" and 2.6 nm becomes "3 mile", with the spoken form using NumberToWords(3).
                int    distRounded  = Mathf.Max(1, Mathf.RoundToInt(ifrDistNm));
                string distWord     = StringUtilities.NumberToWords(distRounded);
                string distText     = distRounded == 1 ? "1 mile" : $"{distRounded} mile";
                string distSpoken   = distRounded == 1 ? "one mile" : $"{distWord} mile";

                atcComm.transmission.NewPhrase(callsignText + ", number " + numberText + ", follow the " + trafficType + " on " + distText + " final. Report traffic in sight.",
                                               callsignSpoken + ", number " + numberText + ", follow the " + trafficType + " on " + distSpoken + " final. Report traffic in sight.");
                atcComm.transmission.NewPhrase(callsignText + ", traffic is a " + trafficType + ", " + distText + " final, report traffic in sight.",
                                               callsignSpoken + ", traffic is a " + trafficType + ", " + distSpoken + " final, report traffic in sight.");
                atcComm.infoBoxItemData.NewInfoBoxItem("Sequence", "Number " + numberText);
                atcComm.infoBoxItemData.NewInfoBoxItem("Traffic", "Follow " + trafficType + " on final");
                atcComm.infoBoxItemData.additive = false;

                // The player gets flags and an evaluator so the sequence can be resolved by
                // reporting traffic in sight. An AI pilot only reads back.
                if (TargetAircraft.IsPlayer)
                {
                    flags.awaitingTrafficInSightReport = true;
                    flags.sequencedAwaitingClearance   = true;
                    flags.hasCircuitHoldInstruction    = true;

                    pilotComm = script.NewPilotCommunication();
                    // Both player actions cache the transcription. The pushed
                    // US_VFR_DownwindSequencedEvalScript reads SpeechTranscription.Words, or
                    // LastWords when that is empty, to look for a traffic-in-sight report.
                    pilotComm.suppressAutoRespond = true;
                    action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                        "Looking for traffic, number " + numberText + ", " + callsignText + ".",
                        "Looking for traffic, number " + numberText + ", " + callsignSpoken + ".");
                    action.cacheTranscription = true;
                    evaluator = action.parseEntry.NewEvaluator(true, 0);

                    action = pilotComm.NewAction(TargetAircraft, commonData, "Traffic in Sight", true,
                        "Traffic in sight, " + callsignText + ".",
                        "Traffic in sight, " + callsignSpoken + ".");
                    action.cacheTranscription = true;
                    evaluator = action.parseEntry.NewEvaluator(true, 0);

                    // The evaluator communication pushes the sequenced evaluator, which decides
                    // whether a clearance follows.
                    EvaluatorCommunication evalComm = script.NewEvaluatorCommunication();
                    evalComm.pushScriptOnStart = new US_VFR_DownwindSequencedEvalScript(TargetAircraft, ControllerAI, IsProxy);
                }
                else
                {
                    pilotComm = script.NewPilotCommunication();
                    action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                        "Looking for traffic, number " + numberText + ", " + callsignText + ".",
                        "Looking for traffic, number " + numberText + ", " + callsignSpoken + ".");
                    evaluator = action.parseEntry.NewEvaluator(true, 0);
                    // For AI traffic, the pending state is recorded on this script's base-class
                    // fields rather than on the aircraft flags.
                    pendingTrafficInSight = true;
                    pendingSequencedClearance = true;
                }
                // Returning here keeps the landing-clearance flags below from being set while the
                // aircraft is still sequenced.
                return;
            }

            // Landing clearance
            flags.hasReportedFinal = true;
            // The landing-phase flags and the airborne clearance registration are applied while
            // the script is built, not in a completion handler.
            flags.isLandingPhase   = true;
            flags.hasLandingClearance = true;
            ScriptCommon.RegisterAirborneLandingClearance(TargetAircraft, ControllerAI);

            // A non-empty wind string gets a trailing ", " so it can be placed before "runway" or
            // before the intention. An empty one drops out of the phrase.
            string windForClearance = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            windForClearance = string.IsNullOrEmpty(windForClearance) ? string.Empty : windForClearance + ", ";
            if (!string.IsNullOrEmpty(windForClearance) && windForClearance.Contains("000"))
                windForClearance = windForClearance.Replace("000", "360");

            string wtcText = "";
            if (ControllerAI.Airport.isPlayerAirport)
            {
                AirportRunwayController playerRC = ControllerAI.Airport.airportInstance.RunwayController;
                // The caution is added only on the player airport, when the runway has wake
                // recorded and the last wake category there ranks above this aircraft's own
                // airframe wake type.
                if (playerRC.ReturnWakeOnRunwayById(runwayId) && playerRC.ReturnLastWakeOnRunwayById(runwayId) > TargetAircraft.AircraftData.AirframeWakeType)
                    wtcText = " Caution wake turbulence.";
            }
            bool isVfrPriority = decision == IfrSequencingDecision.VfrPriority;

            // Number one in the queue is cleared without a sequence number or follow instruction.
            // Any later position gets "number N" plus followTraffic in both phrasings.
            if (queuePos <= 1)
            {
                atcComm.transmission.NewPhrase(
                    callsignText + ", " + windForClearance + "runway " + tsRunway.text + ", " + intentionText + afterTgDirection + "." + wtcText,
                    callsignSpoken + ", " + windForClearance + "runway " + tsRunway.speak + ", " + intentionText + afterTgDirection + "." + wtcText);
                atcComm.transmission.NewPhrase(
                    callsignText + ", runway " + tsRunway.text + ", " + windForClearance + intentionText + afterTgDirection + "." + wtcText,
                    callsignSpoken + ", runway " + tsRunway.speak + ", " + windForClearance + intentionText + afterTgDirection + "." + wtcText);
                atcComm.infoBoxItemData.NewInfoBoxItem("Clearance", intentionCapitalized);
                atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Landing", tsRunway.text);
                atcComm.infoBoxItemData.additive = false;
                BuildDirectClearancePilotComm(script, commonData, flags, intentionCapitalized,
                    tsRunway, isVfrPriority, "", afterTgDirection);
            }
            else
            {
                atcComm.transmission.NewPhrase(
                    callsignText + ", number " + numberText + followTraffic + ", " + windForClearance + "runway " + tsRunway.text + ", " + intentionText + afterTgDirection + "." + wtcText,
                    callsignSpoken + ", number " + numberText + followTraffic + ", " + windForClearance + "runway " + tsRunway.speak + ", " + intentionText + afterTgDirection + "." + wtcText);
                atcComm.transmission.NewPhrase(
                    callsignText + ", " + windForClearance + "runway " + tsRunway.text + ", number " + numberText + followTraffic + ", " + intentionText + afterTgDirection + "." + wtcText,
                    callsignSpoken + ", " + windForClearance + "runway " + tsRunway.speak + ", number " + numberText + followTraffic + ", " + intentionText + afterTgDirection + "." + wtcText);
                atcComm.infoBoxItemData.NewInfoBoxItem("Sequence", "Number " + numberText);
                atcComm.infoBoxItemData.NewInfoBoxItem("Clearance", intentionCapitalized);
                atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Landing", tsRunway.text);
                atcComm.infoBoxItemData.additive = false;
                // The prefix "Number N, " makes the expected readback start with the sequence
                // number. The number-one case above passes an empty prefix.
                BuildDirectClearancePilotComm(script, commonData, flags, intentionCapitalized,
                    tsRunway, isVfrPriority, "Number " + numberText + ", ", afterTgDirection);
            }
        }

        /// <summary>
        /// Adds the pilot side of a direct clearance. The player gets a readback, an optional
        /// direction check, request buttons for the other intentions, and an evaluator that may
        /// re-clear. AI traffic gets only a readback.
        /// </summary>
        private void BuildDirectClearancePilotComm(Script script, CommonData commonData, AircraftStateFlags flags,
            string intentionCapitalized, TextSpeakPhrase tsRunway, bool isVfrPriority, string readbackPrefix, string afterTgDirection)
        {
            // A turn instruction is present only when BuildCircuitLegCommunication built a
            // non-empty afterTgDirection.
            bool hasTurnTrafficReadback = !string.IsNullOrEmpty(afterTgDirection);

            if (TargetAircraft.IsPlayer)
            {
                pilotComm = script.NewPilotCommunication();
                pilotComm.suppressAutoRespond = true;
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    readbackPrefix + intentionCapitalized + " runway " + tsRunway.text + afterTgDirection + ", " + callsignText + ".",
                    readbackPrefix + intentionCapitalized + " runway " + tsRunway.speak + afterTgDirection + ", " + callsignSpoken + ".");
                action.cacheTranscription = true;
                evaluator = action.parseEntry.NewEvaluator(true, 0);

                // If turn traffic direction was included, also add a "right traffic" / "left traffic" keyword action
                if (hasTurnTrafficReadback)
                {
                    string dirWord = afterTgDirection.ToLower().Contains("right") ? "right" : "left";
                    // A second evaluator is placed on the same readback, keyed on the exact
                    // direction word. Its ATC response asks the player to confirm that direction
                    // after the stated manoeuvre.
                    ParseEvaluator correctionEval = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                    correctionEval.NewKeyword(dirWord, KeywordParseRule.Exact, "", "");
                    string afterText = ReturnAfterIntentionText(flags.vfrLandingIntention);
                    correctionEval.atcResponse.NewPhrase("confirm " + dirWord + " traffic after " + afterText, "confirm " + dirWord + " traffic after " + afterText);
                }

                // These five calls offer request buttons for every intention except the current
                // one. For example, if the current intention is FullStopLanding, four buttons
                // appear and "Request: Full Stop" is left out.
                AddIntentionAction(commonData, flags.vfrLandingIntention, AircraftStateFlags.VFRLandingIntention.TouchAndGo,    "Request: Touch & Go",  "request touch and go");
                AddIntentionAction(commonData, flags.vfrLandingIntention, AircraftStateFlags.VFRLandingIntention.FullStopLanding, "Request: Full Stop",    "request full stop");
                AddIntentionAction(commonData, flags.vfrLandingIntention, AircraftStateFlags.VFRLandingIntention.LowApproach,     "Request: Low Approach","request low approach");
                AddIntentionAction(commonData, flags.vfrLandingIntention, AircraftStateFlags.VFRLandingIntention.StopAndGo,       "Request: Stop & Go",   "request stop and go");
                AddIntentionAction(commonData, flags.vfrLandingIntention, AircraftStateFlags.VFRLandingIntention.TheOption,       "Request: The Option",  "request the option");

                // The pushed evaluator receives the intention as cleared now, along with the
                // priority decision and the IFR aircraft, so it can detect a change and slow that
                // traffic.
                EvaluatorCommunication evalComm = script.NewEvaluatorCommunication();
                evalComm.pushScriptOnStart = new US_VFR_DownwindClearanceEvalScript(TargetAircraft, ControllerAI, IsProxy,
                    flags.vfrLandingIntention, isVfrPriority, ifrAircraftToSlow);
            }
            else
            {
                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    readbackPrefix + intentionCapitalized + " runway " + tsRunway.text + afterTgDirection + ", " + callsignText + ".",
                    readbackPrefix + intentionCapitalized + " runway " + tsRunway.speak + afterTgDirection + ", " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0);
                // For AI traffic, VFR priority is only noted on the base-class field, not handled
                // through an evaluator.
                if (isVfrPriority) pendingVfrPriority = true;
            }
        }

        /// <summary>
        /// Appends a request button to the current pilotComm, so it must be called after that
        /// communication is created. It overwrites the shared action and evaluator fields each
        /// time.
        /// </summary>
        private void AddIntentionAction(CommonData commonData, AircraftStateFlags.VFRLandingIntention currentIntention,
            AircraftStateFlags.VFRLandingIntention targetIntention, string buttonLabel, string speakText)
        {
            if (targetIntention == currentIntention) return;
            string speakCapitalized = StringUtilities.CapitalizeFirstInSentence(speakText);
            action = pilotComm.NewAction(TargetAircraft, commonData, buttonLabel, true,
                speakCapitalized + ", " + callsignText + ".", speakText + ", " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0);
        }
    }

    // =========================================================
    // US VFR Downwind Clearance Eval Script
    // Handles intention change after downwind clearance issued
    // =========================================================
    public class US_VFR_DownwindClearanceEvalScript : ScriptGenerator
    {
        /// <summary>
        /// The intention that was in force when the downwind clearance was issued, compared against
        /// what the player says.
        /// </summary>
        private AircraftStateFlags.VFRLandingIntention originalIntention;
        private bool vfrPriority;
        /// <summary>
        /// The IFR aircraft that is slowed on completion when VFR priority was chosen.
        /// </summary>
        private Aircraft ifrAircraftToSlow;

        public US_VFR_DownwindClearanceEvalScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            AircraftStateFlags.VFRLandingIntention originalIntention, bool vfrPriority, Aircraft ifrAircraftToSlow)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.originalIntention = originalIntention;
            this.vfrPriority = vfrPriority;
            this.ifrAircraftToSlow = ifrAircraftToSlow;
        }

        /// <summary>
        /// Reads the player's last utterance and, if it asks for a different intention, re-clears
        /// with that intention. Otherwise it returns a script with no communications.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // Check if player requested a different intention
            List<string> cachedWords = commonData.SpeechTranscription.Words;
            // Falls back to LastWords when the current transcription holds no words.
            if (cachedWords.Count == 0)
                cachedWords = commonData.SpeechTranscription.LastWords;

            AircraftStateFlags.VFRLandingIntention? newIntention = ParseIntentionChange(cachedWords, originalIntention);

            if (newIntention.HasValue)
            {
                // Update intention
                AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
                flags.vfrLandingIntention = newIntention.Value;
                flags.lastVfrLandingIntention = newIntention.Value;
                // As in ValidateIntention, choosing the option also marks the aircraft as looking
                // for circuits.
                if (newIntention.Value == AircraftStateFlags.VFRLandingIntention.TheOption)
                    flags.SetLookingForVFRCircuits(true);

                string intentionText = ScriptCommon.GetVFRIntentionClearanceText(newIntention.Value);
                string intentionCapitalized = StringUtilities.CapitalizeFirstInSentence(intentionText);
                // The runway comes from the aircraft's assigned runway, not from the earlier
                // clearance script.
                string runwayId = flags.assignedRunway;
                TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);

                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    callsignText + ", roger, runway " + tsRunway.text + ", " + intentionText + ".",
                    callsignSpoken + ", roger, runway " + tsRunway.speak + ", " + intentionText + ".");
                atcComm.transmission.NewPhrase(
                    callsignText + ", " + intentionText + ", runway " + tsRunway.text + ".",
                    callsignSpoken + ", " + intentionText + ", runway " + tsRunway.speak + ".");
                atcComm.infoBoxItemData.NewInfoBoxItem("Clearance", intentionCapitalized);
                atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Landing", tsRunway.text);
                atcComm.infoBoxItemData.additive = false;

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    intentionCapitalized + " runway " + tsRunway.text + ", " + callsignText + ".",
                    intentionCapitalized + " runway " + tsRunway.speak + ", " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0);
            }

            return script;
        }

        /// <summary>
        /// Runs whether or not the intention changed. With VFR priority, the VFR aircraft is marked
        /// as sequenced ahead, and a non-player IFR aircraft is slowed and shielded from further
        /// speed instructions.
        /// </summary>
        public override void OnScriptComplete()
        {
            if (vfrPriority)
            {
                TargetAircraft.AircraftStateFlags.vfrSequencedAheadOfIfr = true;
                if (ifrAircraftToSlow != null && !ifrAircraftToSlow.IsPlayer)
                {
                    float approachSpeed = ScriptCommon.EstimateApproachSpeedKnots(ifrAircraftToSlow);
                    // Converts knots to metres per second (1 kt = 0.5144444 m/s). For example, an
                    // estimated 130 kt becomes about 66.9.
                    ifrAircraftToSlow.SetDesiredSpeed(approachSpeed * 0.5144444f);
                    ifrAircraftToSlow.AircraftStateFlags.blockSpeedInstructions = true;
                    ifrAircraftToSlow.AircraftStateFlags.delayedForVfrCircuit = true;
                }
            }
        }

        /// <summary>
        /// Example: with TouchAndGo cleared, "full stop" returns FullStopLanding straight away.
        /// "Request touch and go" returns TouchAndGo because of "request". A bare "touch and go"
        /// returns null.
        /// </summary>
        private static AircraftStateFlags.VFRLandingIntention? ParseIntentionChange(List<string> words, AircraftStateFlags.VFRLandingIntention currentIntention)
        {
            // Look for intention keywords in what the player said
            AircraftStateFlags.VFRLandingIntention? detected = DetectIntentionFromWords(words);
            if (!detected.HasValue) return null;
            // A different intention is accepted directly
            if (detected.Value != currentIntention) return detected;
            // The same intention is only accepted together with a "change" verb
            string utterance = string.Join(" ", words).ToLower();
            foreach (string w in words)
            {
                string cw = w.ToLower();
                // These are substring tests, so "likely" or "target" also count as change verbs.
                // "make" does not count when it belongs to a traffic direction phrase.
                if (cw.Contains("request") || cw.Contains("instead") || cw.Contains("change") ||
                    cw.Contains("want") || cw.Contains("like") || cw.Contains("get") ||
                    (cw.Contains("make") && !utterance.Contains("traffic")) || cw.Contains("switch"))
                    return detected;
            }
            return null;
        }

        /// <summary>
        /// Uses the same keyword order as ValidateIntention, with two differences: a lone "stop" is
        /// not matched here, and "land" is tested before "low". Example: "landing" gives
        /// FullStopLanding.
        /// </summary>
        private static AircraftStateFlags.VFRLandingIntention? DetectIntentionFromWords(List<string> words)
        {
            string utterance = string.Join(" ", words).ToLower();
            if (utterance.Contains("stop and go") || utterance.Contains("stop go"))
                return AircraftStateFlags.VFRLandingIntention.StopAndGo;
            foreach (string word in words)
            {
                string w = word.ToLower();
                if (w.Contains("touch"))   return AircraftStateFlags.VFRLandingIntention.TouchAndGo;
                if (w.Contains("full") || w.Contains("land")) return AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                if (StringUtilities.RemovePunctuation(w) == "low") return AircraftStateFlags.VFRLandingIntention.LowApproach;
                if (w.Contains("option"))  return AircraftStateFlags.VFRLandingIntention.TheOption;
            }
            return null;
        }
    }

    // =========================================================
    // US VFR Downwind Sequenced Evaluator Script
    // Reached only after player confirms they have traffic in sight
    // =========================================================
    public class US_VFR_DownwindSequencedEvalScript : ScriptGenerator
    {
        public US_VFR_DownwindSequencedEvalScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        /// <summary>
        /// Inspects the player's last words and, if they report traffic in sight, pushes the
        /// clearance script. Otherwise the returned script is empty.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // Check if player said "traffic in sight" or "tally"
            List<string> cachedWords = commonData.SpeechTranscription.Words;
            if (cachedWords.Count == 0)
                cachedWords = commonData.SpeechTranscription.LastWords;

            bool sawTraffic = DetectTrafficInSight(cachedWords);
            if (sawTraffic)
            {
                EvaluatorCommunication evalComm = script.NewEvaluatorCommunication();
                evalComm.pushScriptOnStart = new US_VFR_TrafficInSightWithClearanceScript(TargetAircraft, ControllerAI, IsProxy);
            }
            // If no traffic-in-sight keyword detected, do nothing - the action button still shows
            return script;
        }

        /// <summary>
        /// Sets the sequencing flags again on every completion, whatever was said, and refreshes
        /// the actions so the traffic-in-sight action is offered again.
        /// </summary>
        public override void OnScriptComplete()
        {
            // Reactivate "Traffic in Sight" action so player can re-verify at any time while sequenced
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            flags.awaitingTrafficInSightReport = true;
            flags.sequencedAwaitingClearance   = true;
            flags.hasCircuitHoldInstruction    = true;
            if (flags.awaitingTrafficInSightReport)
                ControllerAI.TryRefreshActions(TargetAircraft);
        }

        /// <summary>
        /// Any of the listed phrases anywhere in the lowercased utterance counts. For example,
        /// "tally ho" and "have it visual" both return true.
        /// </summary>
        private static bool DetectTrafficInSight(List<string> words)
        {
            string utterance = string.Join(" ", words).ToLower();
            return utterance.Contains("traffic in sight") || utterance.Contains("traffic sighted") ||
                   utterance.Contains("in sight") || utterance.Contains("visual") ||
                   utterance.Contains("tally");
        }
    }

    // =========================================================
    // US VFR Query Intentions Script
    // Asked when player has no stored intention yet
    // =========================================================
    public class US_VFR_QueryIntentionsScript : ScriptGenerator
    {
        public US_VFR_QueryIntentionsScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        /// <summary>
        /// Asks for intentions in one of two phrasings. It then offers four intention buttons that
        /// cache the transcription, and passes the reply on to a new downwind report marked as
        /// having reported intentions.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText + ", say intentions.",
                callsignSpoken + ", say intentions.");
            atcComm.transmission.NewPhrase(
                callsignText + ", will this be a full stop or touch and go?",
                callsignSpoken + ", will this be a full stop or touch and go?");

            pilotComm = script.NewPilotCommunication();
            pilotComm.suppressAutoRespond = true;

            action = pilotComm.NewAction(TargetAircraft, commonData, "Touch and Go", true,
                "Touch and go, " + callsignText + ".",
                "Touch and go, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0);

            action = pilotComm.NewAction(TargetAircraft, commonData, "Full Stop", true,
                "Full stop, " + callsignText + ".",
                "Full stop, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0);

            action = pilotComm.NewAction(TargetAircraft, commonData, "Low Approach", true,
                "Low approach, " + callsignText + ".",
                "Low approach, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0);

            action = pilotComm.NewAction(TargetAircraft, commonData, "The Option", true,
                "Request the option, " + callsignText + ".",
                "Request the option, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0);

            EvaluatorCommunication evalComm = script.NewEvaluatorCommunication();
            // skipCallsignCheck is false, so the new downwind report follows its normal callsign
            // handling.
            evalComm.pushScriptOnStart = new US_VFR_ReportDownwindScript(TargetAircraft, ControllerAI, IsProxy, false, hasReportedIntentions: true);
            return script;
        }
    }

    // =========================================================
    // US VFR Traffic In Sight Script
    // =========================================================
    public class US_VFR_TrafficInSightScript : VFR_TrafficInSightScriptBase
    {
        public US_VFR_TrafficInSightScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }
        /// <summary>
        /// Acknowledges a traffic-in-sight report with an instruction to maintain visual
        /// separation, or a plain roger, and expects a visual-separation readback.
        /// </summary>
        protected override void BuildTrafficInSightCommunication(Script script)
        {
            CommonData commonData = ControllerAI.CommonData;
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText + ", roger, maintain visual separation.",
                callsignSpoken + ", roger, maintain visual separation.");
            atcComm.transmission.NewPhrase(
                callsignText + ", roger.",
                callsignSpoken + ", roger.");
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Maintain visual separation, " + callsignText + ".",
                "Maintain visual separation, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0);
        }
    }

    // =========================================================
    // US VFR Traffic In Sight With Clearance Script
    // Issued when player sees IFR traffic on final and asks for clearance
    // =========================================================
    public class US_VFR_TrafficInSightWithClearanceScript : VFR_TrafficInSightScriptBase
    {
        public US_VFR_TrafficInSightWithClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }
        /// <summary>
        /// Clears the sequenced VFR aircraft to land or for its chosen manoeuvre behind the traffic
        /// now in sight. It uses the assigned runway, the airport wind, an optional wake caution,
        /// and the aircraft type of the nearest incoming traffic.
        /// </summary>
        protected override void BuildTrafficInSightCommunication(Script script)
        {
            CommonData commonData = ControllerAI.CommonData;
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;

            string intentionText = ScriptCommon.GetVFRIntentionClearanceText(flags.vfrLandingIntention);
            string intentionCapitalized = StringUtilities.CapitalizeFirstInSentence(intentionText);

            string runwayId = flags.assignedRunway;
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);

            string windText = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            windText = string.IsNullOrEmpty(windText) ? string.Empty : windText + ", ";
            if (!string.IsNullOrEmpty(windText) && windText.Contains("000"))
                windText = windText.Replace("000", "360");

            // Find the vector-to-finals IFR traffic to follow
            string followTraffic = "";
            if (ControllerAI.Airport.isPlayerAirport)
            {
                AirportRunwayController playerRC = ControllerAI.Airport.airportInstance.RunwayController;
                // Item1 of the returned tuple is the closest incoming aircraft for this runway.
                // When it is null, the generic follow text below is used.
                var closestRes = playerRC.ReturnClosestIncomingAircraft(runwayId, TargetAircraft);
                Aircraft closestTraffic = closestRes.Item1;
                if (closestTraffic != null)
                {
                    string trafficType = closestTraffic.AircraftData?.AirframeName ?? "traffic";
                    followTraffic = "follow the " + trafficType + ", ";
                }
            }
            if (string.IsNullOrEmpty(followTraffic))
                followTraffic = "follow the traffic, ";

            string wtcText = "";
            if (ControllerAI.Airport.isPlayerAirport)
            {
                AirportRunwayController playerRC = ControllerAI.Airport.airportInstance.RunwayController;
                if (playerRC.ReturnWakeOnRunwayById(runwayId) && playerRC.ReturnLastWakeOnRunwayById(runwayId) > TargetAircraft.AircraftData.AirframeWakeType)
                    wtcText = " Caution wake turbulence.";
            }

            // Set landing-related flags
            flags.hasReportedFinal = true;
            // Clearing sequencedAwaitingClearance and awaitingTrafficInSightReport ends the
            // sequenced state that the downwind report and the sequenced evaluator set.
            flags.isLandingPhase = true;
            flags.hasLandingClearance = true;
            flags.sequencedAwaitingClearance = false;
            flags.awaitingTrafficInSightReport = false;
            ScriptCommon.RegisterAirborneLandingClearance(TargetAircraft, ControllerAI);

            atcComm = script.NewAtcCommunication();
            // Example shape: callsign, "follow the " plus the airframe name, the wind, the runway,
            // and the intention, with the wake caution appended after the closing full stop when
            // it applies.
            atcComm.transmission.NewPhrase(
                callsignText + ", " + followTraffic + windText + "runway " + tsRunway.text + ", " + intentionText + "." + wtcText,
                callsignSpoken + ", " + followTraffic + windText + "runway " + tsRunway.speak + ", " + intentionText + "." + wtcText);
            atcComm.transmission.NewPhrase(
                callsignText + ", " + followTraffic + "runway " + tsRunway.text + ", " + windText + intentionText + "." + wtcText,
                callsignSpoken + ", " + followTraffic + "runway " + tsRunway.speak + ", " + windText + intentionText + "." + wtcText);
            atcComm.infoBoxItemData.NewInfoBoxItem("Clearance", intentionCapitalized);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Landing", tsRunway.text);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                intentionCapitalized + " runway " + tsRunway.text + ", " + callsignText + ".",
                intentionCapitalized + " runway " + tsRunway.speak + ", " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0);
        }
        public override void OnScriptComplete()
        {
            // Do NOT reactivate Traffic in Sight - flags were cleared in BuildTrafficInSightCommunication
        }
    }
}
