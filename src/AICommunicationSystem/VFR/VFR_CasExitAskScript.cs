/*
 * Runs the exchange that asks a VFR pilot which service they want on leaving controlled airspace.
 * VFR_CasExitAskScript marks the notice as given, asks the question in a boundary or
 * distance-ahead form and offers three pilot answer actions. It ends with an evaluator
 * communication that pushes VFR_CasExitChoiceEvaluatorScript with the same atBoundary value. That
 * second class reads the pilot's transcription as plain text and stores the choice in
 * vfrCasExitChoiceMade and vfrPostCasServiceChoice. It then either pushes the next boundary script
 * or confirms the choice in words, and both classes refresh the aircraft's actions on completion.
 */
using System;
using UnityEngine;
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Flight-service question posed to a VFR pilot leaving controlled airspace, either a few
    /// miles before the boundary or at the boundary itself. The pilot answers Basic Service,
    /// Traffic Service or no service; actions use suppressAutoRespond, and an evaluator decodes
    /// the choice.
    /// </summary>
    public class VFR_CasExitAskScript : ScriptGenerator
    {
        /// <summary>
        /// Selects the question wording and is passed on to the choice evaluator, which uses it to
        /// decide whether a release script follows.
        /// </summary>
        private readonly bool atBoundary;
        /// <summary>
        /// Affects only the boundary wording, where it adds the "roger, " prefix; the
        /// distance-ahead wording ignores it.
        /// </summary>
        private readonly bool isPilotReport;
        /// <summary>
        /// Zero or a negative value falls back to 5 nm when the wording is built.
        /// </summary>
        private readonly int noticeDistanceNm;

        public VFR_CasExitAskScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            bool atBoundary, bool isPilotReport = false, int noticeDistanceNm = 0)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.atBoundary = atBoundary;
            this.isPilotReport = isPilotReport;
            this.noticeDistanceNm = noticeDistanceNm;
        }

        public override Script GenerateScript()
        {
            var aircraftFlags = TargetAircraft.AircraftStateFlags;
            var commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            // Set while the script is generated, before the pilot has answered, so the notice
            // counts as given even if no choice is recognised later.
            aircraftFlags.vfrCasExitNoticeGiven = true;
            // With other communications pending, only the first wording of each form is added,
            // which keeps the question to the plain "what service do you require?" line.
            bool radioBusy = !ControllerAI.AreCommsEmpty();

            atcComm = script.NewAtcCommunication();
            if (atBoundary)
            {
                string ackPrefix = isPilotReport ? "roger, " : "";
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {ackPrefix}leaving controlled airspace, what service do you require?",
                    $"{callsignSpoken}, {ackPrefix}leaving controlled airspace, what service do you require?");
                if (!radioBusy)
                {
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, {ackPrefix}leaving controlled airspace, will you require a service?",
                        $"{callsignSpoken}, {ackPrefix}leaving controlled airspace, will you require a service?");
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, {ackPrefix}leaving controlled airspace, what service are you looking for?",
                        $"{callsignSpoken}, {ackPrefix}leaving controlled airspace, what service are you looking for?");
                }
            }
            else
            {
                // Example: noticeDistanceNm 0 gives 5, so "5 miles" and "five miles"; 1 gives the
                // singular "1 mile" and "one mile"; 12 gives "12 miles" with NumberToWords(12)
                // spoken.
                int notice = noticeDistanceNm > 0 ? noticeDistanceNm : 5;
                string mileText = notice == 1 ? "1 mile" : $"{notice} miles";
                string mileSpoken = notice == 1 ? "one mile" : $"{StringUtilities.NumberToWords(notice)} miles";
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, in {mileText} you will leave controlled airspace, what service do you require?",
                    $"{callsignSpoken}, in {mileSpoken} you will leave controlled airspace, what service do you require?");
                if (!radioBusy)
                {
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, in {mileText} you will leave controlled airspace, will you require a service?",
                        $"{callsignSpoken}, in {mileSpoken} you will leave controlled airspace, will you require a service?");
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, you'll be leaving controlled airspace in {mileText}, what service do you require?",
                        $"{callsignSpoken}, you'll be leaving controlled airspace in {mileSpoken}, what service do you require?");
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, {mileText} to the edge of controlled airspace, what service are you looking for?",
                        $"{callsignSpoken}, {mileSpoken} to the edge of controlled airspace, what service are you looking for?");
                    // Several of these variants carry no distance, so the question may omit the
                    // mile figure even when one was given.
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, what service will you require outside controlled airspace?",
                        $"{callsignSpoken}, what service will you require outside controlled airspace?");
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, approaching the boundary of controlled airspace, what service are you looking for?",
                        $"{callsignSpoken}, approaching the boundary of controlled airspace, what service are you looking for?");
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, you'll shortly be leaving controlled airspace, what service do you require?",
                        $"{callsignSpoken}, you'll shortly be leaving controlled airspace, what service do you require?");
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, coming up to the edge of controlled airspace, will you require a service?",
                        $"{callsignSpoken}, coming up to the edge of controlled airspace, will you require a service?");
                }
            }

            pilotComm = script.NewPilotCommunication();
            // The three actions that follow are the pilot's possible answers. Each sets
            // cacheTranscription, and their evaluators register no keywords;
            // VFR_CasExitChoiceEvaluatorScript decodes the choice from the transcription text.
            pilotComm.suppressAutoRespond = true;

            action = pilotComm.NewAction(TargetAircraft, commonData, "Basic Service", true,
                $"Request Basic Service, {callsignText}.", $"Request Basic Service, {callsignSpoken}.");
            action.transmission.NewPhrase($"Looking for a Basic Service, {callsignText}.", $"Looking for a Basic Service, {callsignSpoken}.");
            action.transmission.NewPhrase($"It'll be a Basic Service, {callsignText}.", $"It'll be a Basic Service, {callsignSpoken}.");
            action.transmission.NewPhrase($"Basic Service please, {callsignText}.", $"Basic Service please, {callsignSpoken}.");
            action.transmission.NewPhrase($"We'd like a Basic Service, {callsignText}.", $"We'd like a Basic Service, {callsignSpoken}.");
            action.transmission.NewPhrase($"Can we get a Basic Service, {callsignText}?", $"Can we get a Basic Service, {callsignSpoken}?");
            action.transmission.NewPhrase($"Any chance of a Basic Service, {callsignText}?", $"Any chance of a Basic Service, {callsignSpoken}?");
            action.transmission.NewPhrase($"Basic Service if you can, {callsignText}.", $"Basic Service if you can, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            action = pilotComm.NewAction(TargetAircraft, commonData, "Traffic Service", true,
                $"Request Traffic Service, {callsignText}.", $"Request Traffic Service, {callsignSpoken}.");
            action.transmission.NewPhrase($"Looking for a Traffic Service, {callsignText}.", $"Looking for a Traffic Service, {callsignSpoken}.");
            action.transmission.NewPhrase($"It'll be a Traffic Service, {callsignText}.", $"It'll be a Traffic Service, {callsignSpoken}.");
            action.transmission.NewPhrase($"Traffic Service please, {callsignText}.", $"Traffic Service please, {callsignSpoken}.");
            action.transmission.NewPhrase($"We'd like a Traffic Service, {callsignText}.", $"We'd like a Traffic Service, {callsignSpoken}.");
            action.transmission.NewPhrase($"Can we get a Traffic Service, {callsignText}?", $"Can we get a Traffic Service, {callsignSpoken}?");
            action.transmission.NewPhrase($"Any chance of a Traffic Service, {callsignText}?", $"Any chance of a Traffic Service, {callsignSpoken}?");
            action.transmission.NewPhrase($"Traffic Service if you can, {callsignText}.", $"Traffic Service if you can, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // The written phrases spell "freecall" and the spoken ones say "free call"; the choice
            // evaluator matches both forms.
            action = pilotComm.NewAction(TargetAircraft, commonData, "No Service", true,
                $"No service required, will freecall en route, {callsignText}.", $"No service required, will free call en route, {callsignSpoken}.");
            action.transmission.NewPhrase($"Nothing required thanks, freecall en route, {callsignText}.", $"Nothing required thanks, free call en route, {callsignSpoken}.");
            action.transmission.NewPhrase($"Negative service, changing en route, {callsignText}.", $"Negative service, changing en route, {callsignSpoken}.");
            action.transmission.NewPhrase($"No service thanks, {callsignText}.", $"No service thanks, {callsignSpoken}.");
            action.transmission.NewPhrase($"No service required, {callsignText}.", $"No service required, {callsignSpoken}.");
            action.transmission.NewPhrase($"Negative, we'll freecall en route, {callsignText}.", $"Negative, we'll free call en route, {callsignSpoken}.");
            action.transmission.NewPhrase($"We'll be changing en route, no service required, {callsignText}.", $"We'll be changing en route, no service required, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // Appended after the pilot communication. The choice evaluator gets the same
            // atBoundary flag, but isPilotReport and the notice distance are not passed on.
            script.NewEvaluatorCommunication().pushScriptOnStart = new VFR_CasExitChoiceEvaluatorScript(TargetAircraft, this.ControllerAI, this.IsProxy, atBoundary);

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }

    /// <summary>
    /// Decodes the pilot's CAS-exit service choice (AircraftStateFlags.vfrPostCasServiceChoice)
    /// and, at the boundary, starts the clean release or the boundary acknowledgment; before the
    /// boundary it confirms the chosen service.
    /// </summary>
    public class VFR_CasExitChoiceEvaluatorScript : ScriptGenerator
    {
        /// <summary>
        /// Copied from the asking script. True leads to a release or acknowledgment script; false
        /// leads only to a spoken confirmation.
        /// </summary>
        private readonly bool atBoundary;

        public VFR_CasExitChoiceEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool atBoundary)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.atBoundary = atBoundary;
        }

        public override Script GenerateScript()
        {
            var aircraftFlags = TargetAircraft.AircraftStateFlags;

            Script script = new Script(OnScriptComplete);

            // Falls back to the last transcription when the current one is already cleared.
            string transmitted = ControllerAI.CommonData.SpeechTranscription.Transcription;
            if (string.IsNullOrEmpty(transmitted))
            {
                transmitted = ControllerAI.CommonData.SpeechTranscription.LastTranscription;
            }
            // Matching is a lower-case substring test in fixed order: "basic" is tested before
            // "traffic", and both before the negative words, so "negative, traffic service please"
            // gives Traffic. A null transcription becomes an empty string and matches nothing,
            // which leaves both choice flags as they were.
            string statement = (transmitted ?? string.Empty).ToLower();
            if (statement.Contains("basic"))
            {
                aircraftFlags.vfrCasExitChoiceMade = true;
                aircraftFlags.vfrPostCasServiceChoice = AircraftStateFlags.FlightServiceType.Basic;
            }
            else if (statement.Contains("traffic"))
            {
                aircraftFlags.vfrCasExitChoiceMade = true;
                aircraftFlags.vfrPostCasServiceChoice = AircraftStateFlags.FlightServiceType.Traffic;
            }
            else if (statement.Contains("no service") || statement.Contains("freecall") || statement.Contains("free call")
                || statement.Contains("negative") || statement.Contains("changing"))
            {
                // These substrings also match inside longer words or answers, so any answer
                // without "basic" or "traffic" that contains, say, "changing" counts as no
                // service.
                aircraftFlags.vfrCasExitChoiceMade = true;
                aircraftFlags.vfrPostCasServiceChoice = AircraftStateFlags.FlightServiceType.None;
            }

            // At the boundary, "no service" takes the clean release; anything else gets the
            // boundary acknowledgment.
            if (atBoundary)
            {
                var boundary = script.NewEvaluatorCommunication();
                // If no answer has set vfrCasExitChoiceMade, the boundary acknowledgment is
                // pushed, just as it is for Basic or Traffic.
                bool cleanRelease = aircraftFlags.vfrCasExitChoiceMade
                    && aircraftFlags.vfrPostCasServiceChoice == AircraftStateFlags.FlightServiceType.None;
                boundary.pushScriptOnStart = cleanRelease
                    ? new VFR_CasExitCleanReleaseScript(TargetAircraft, this.ControllerAI, this.IsProxy, false)
                    : new VFR_DepartureBoundaryAckScript(TargetAircraft, this.ControllerAI, this.IsProxy, false, true);
            }
            else if (aircraftFlags.vfrCasExitChoiceMade)
            {
                // Before the boundary: confirm the chosen service without changing squawk or
                // frequency.
                string departAgreement = aircraftFlags.vfrPostCasServiceChoice switch {
                    AircraftStateFlags.FlightServiceType.Basic => "Basic Service after leaving controlled airspace",
                    AircraftStateFlags.FlightServiceType.Traffic => "Traffic Service after leaving controlled airspace",
                    _ => "freecall en route on leaving controlled airspace" };

                // Before the boundary, an answer that sets no choice leads to an empty script with
                // no transmission. The confirmation's default arm covers None and any other stored
                // value.
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, roger, {departAgreement}.",
                    $"{callsignSpoken}, roger, {departAgreement}.");
            }

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
