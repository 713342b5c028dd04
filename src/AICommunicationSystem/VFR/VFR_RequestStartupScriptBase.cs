/*
 * Builds the controller's reply to a VFR startup request in stages, with regional wording supplied
 * by the abstract hooks. An unverified player aircraft first gets only a callsign check, which is
 * handed this instance. Otherwise the pilot's words are parsed, and unless they state circuits or
 * a departure, the region's say-intentions script is pushed instead. A recognised intention yields
 * a startup approval, the pilot readback and, when the frequency differs, a handoff to ground,
 * tower or departure. OnScriptComplete then tries to tune the radio to that frequency.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public abstract class VFR_RequestStartupScriptBase : ScriptGenerator
    {
        private bool isRepeat;
        /// <summary>
        /// This starts as the constructor argument and is set to true when the callsign check is
        /// queued. A later GenerateScript call on this instance then goes on to the approval.
        /// </summary>
        private bool skipCallsignCheck;
        /// <summary>
        /// Holds the frequency for the after-start contact. It is written only on the approval path
        /// of GenerateScript and read by OnScriptComplete.
        /// </summary>
        protected TextSpeakPhrase tsComm;

        protected abstract TextSpeakPhrase GetCallsignVerificationPhrase();
        protected abstract ScriptGenerator CreateSayIntentionsScript();
        protected abstract string GetStartupApprovalWord();
        protected abstract string GetPilotStartupApprovalWord();
        protected abstract string GetAfterStartPhrase();
        protected abstract string GetPilotAfterStartPhrase();

        protected VFR_RequestStartupScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck, bool isRepeat = false)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.isRepeat = isRepeat;
            this.skipCallsignCheck = skipCallsignCheck;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            if (TargetAircraft.IsPlayer && !skipCallsignCheck)
            {
                EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(true);
                skipCallsignCheck = true;
                TextSpeakPhrase callsignCheckPhrase = GetCallsignVerificationPhrase();
                evalComm.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, this, callsignCheckPhrase);
                // On this pass the script carries only the callsign evaluator; no approval is
                // built.
                return script;
            }
            // Uses the current transcription and falls back to LastWords when Words is empty.
            List<string> words = ControllerAI.CommonData.SpeechTranscription.Words;
            if (words.Count == 0)
                words = ControllerAI.CommonData.SpeechTranscription.LastWords;
            VFRIntentionResult intention = VFRIntentionParser.ValidateVFRIntention(TargetAircraft, words);
            // Only Circuits and Departure count here. Any other result, Unknown included, leads to
            // the say-intentions script.
            bool validatedIntention = (intention == VFRIntentionResult.Circuits || intention == VFRIntentionResult.Departure);

            EvaluatorCommunication evaluatorCommunication = script.NewEvaluatorCommunication(false);
            if (!validatedIntention)
            {
                evaluatorCommunication.pushScriptOnStart = CreateSayIntentionsScript();
                return script;
            }
            Airport airport = TargetAircraft.ReturnClosestAirport();
            atcComm = script.NewAtcCommunication(false);
            string approvalWord = GetStartupApprovalWord();
            // The ATIS part appears only when the airport has an ATIS frequency. The text form
            // uses the letter and the spoken form the phonetic word.
            string atisInfo = airport.hasAtisFrequency ? ", information " + airport.atisInformationLetter : "";
            string atisInfoSpoken = airport.hasAtisFrequency ? ", information " + airport.atisInformationPhonetic : "";
            string qnhInfo = "";
            string qnhInfoSpoken = "";

            // This reduces to IncludeQNH() or no ATIS frequency. With the default of true, QNH is
            // always considered; a region returning false gets QNH only where there is no ATIS.
            // Either way, a QNH given in inches is left out.
            if (IncludeQNH() || (!IncludeQNH() && !airport.hasAtisFrequency))
            {
                if (!airport.llmMetarData.qnhIsInches)
                {
                    // A null QNH leaves both strings empty. A QNH of 1013 gives ", QNH 1013" in
                    // text and ", Q N H 1013" in speech.
                    string qnhValue = airport.llmMetarData.QNH?.ToString();
                    qnhInfo = !string.IsNullOrEmpty(qnhValue) ? ", QNH " + qnhValue : "";
                    qnhInfoSpoken = !string.IsNullOrEmpty(qnhValue) ? ", Q N H " + qnhValue : "";
                }
            }
            // For example, approval word "start", ATIS letter A and QNH 1013 give "<callsign>,
            // <controller> start approved, information A, QNH 1013."
            atcComm.transmission.NewPhrase(callsignText + ", " + ControllerAI.CommDetails.commName + " " + approvalWord + " approved" + atisInfo + qnhInfo + ".",
                                           callsignSpoken + ", " + ControllerAI.CommDetails.commName + " " + approvalWord + " approved" + atisInfoSpoken + qnhInfoSpoken + ".");

            pilotComm = script.NewPilotCommunication(false);
            string pilotApprovalWord = GetPilotStartupApprovalWord();
            // The readback repeats the approval and QNH but not the ATIS information.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                                         pilotApprovalWord + " approved" + qnhInfo + ", " + callsignText + ".",
                                         pilotApprovalWord + " approved" + qnhInfoSpoken + ", " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // A player reaches this point only with skipCallsignCheck true, set either by the
            // constructor or by an earlier pass. So every aircraft that gets here is added to the
            // controller's shortened callsign list.
            if (skipCallsignCheck || !TargetAircraft.IsPlayer)
                ControllerAI.AddAircraftToShortenedCallsignList(TargetAircraft);

            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            string afterStartDirection = "";
            // The handoff prefers ground, then tower, then departure, each looked up for the
            // flight plan's departure runway.
            if (airport.hasGroundFrequency)
            {
                afterStartDirection = "ground";
                tsComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(airport.icaoId, Frequency.Ground, airport.region, commonData, TargetAircraft.FlightPlan.planDepartRunway, false);
            }
            else if (airport.hasTowerFrequency)
            {
                afterStartDirection = "tower";
                tsComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(airport.icaoId, Frequency.Tower, airport.region, commonData, TargetAircraft.FlightPlan.planDepartRunway, false);
            }
            else
            {
                afterStartDirection = "departure";
                tsComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(airport.icaoId, Frequency.Departure, airport.region, commonData, TargetAircraft.FlightPlan.planDepartRunway, false);
            }
            // The handoff call and its readback are skipped when the trimmed frequency text equals
            // the controller's own commValue. tsComm stays set either way, so OnScriptComplete
            // still tries the auto-tune.
            if (ControllerAI.CommDetails.commValue != StringUtilities.TrimFrequency(tsComm.text))
            {
                string afterStartPhrase = GetAfterStartPhrase();
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(callsignText + ", " + afterStartPhrase + " contact " + afterStartDirection + " on frequency " + tsComm.text + ".",
                                               callsignSpoken + ", " + afterStartPhrase + " contact " + afterStartDirection + " on frequency " + tsComm.speak + ".");
                string pilotAfterStartPhrase = GetPilotAfterStartPhrase();
                pilotComm = script.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                                             pilotAfterStartPhrase + " contact " + afterStartDirection + " on frequency " + tsComm.text + ", " + callsignText + ".",
                                             pilotAfterStartPhrase + " contact " + afterStartDirection + " on frequency " + tsComm.speak + ", " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            }

            return script;
        }

        /// <summary>
        /// Default true. Regional subclasses may return false to drop QNH where ATIS is available.
        /// </summary>
        protected virtual bool IncludeQNH() => true;

        /// <summary>
        /// This is the Script's completion callback, passed in at the top of GenerateScript. It
        /// does nothing when tsComm is empty.
        /// </summary>
        public override void OnScriptComplete()
        {
            if (tsComm.IsEmpty)
                return;
            ControllerAI.TryAutoTuneRadio(TargetAircraft, tsComm.text);
        }
    }
}
