/*
 * Handles a player request that the controller flagged as misunderstood. The verify script reads
 * the request back to the pilot as a question. On an affirmative reply it pushes the submit
 * script. The submit script replays one phrase of the stored action as if the pilot had just said
 * it, and queues the action's request on the controller. The PlayerAction travels in each object's
 * own field from one script to the next, so it stays available after the controller's stored
 * action is cleared.
 */
using AICommunicationSystem;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// This script will respond to the pilot using a voice script "Broke up"
    /// </summary>
    public class VerifyMisunderstoodPlayerActionScript : ScriptGenerator
    {
        /// <summary>
        /// Supplies the readback wording and is handed unchanged to the submit script.
        /// </summary>
        PlayerAction verifyAction;
        public VerifyMisunderstoodPlayerActionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, PlayerAction verifyAction) : base(targetAircraft, controllerAI, isProxy)
        {
            this.verifyAction = verifyAction;
        }
        /// <summary>
        /// Builds an ATC question with two alternative phrasings, then a pilot communication with
        /// two answers: affirm, which leads on to submitting the action, or negative, which leads
        /// nowhere further.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script returningScript = new Script(OnScriptComplete);


            string actionName = verifyAction.actionName;
            // Normalises the action's name before it is spoken inside the confirmation question.
            actionName = StringUtilities.RemoveCapitalsUnlessIsolated(actionName);

            atcComm = returningScript.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(callsignText + ", you broke up a bit, confirm " + actionName + "?", callsignSpoken + ", you broke up a bit, confirm " + actionName + "?");
            atcComm.transmission.NewPhrase(callsignText + ", got a bit of static on last transmission, confirm asking for " + actionName + "?", callsignSpoken + ", got a bit of static on last transmission, confirm asking for " + actionName + "?");

            pilotComm = returningScript.NewPilotCommunication(false);

            // ICAO phraseology uses "Affirm" and every other region uses "Affirmative". The choice
            // sets both the action name and the pilot's readback.
            string affirmative = this.ControllerAI.Region == Phraseology.ICAO ? "Affirm" : "Affirmative";
            action = pilotComm.NewAction(TargetAircraft, commonData, affirmative, true, affirmative + ", " + callsignText + ".",  affirmative + ", " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // Several spellings and split forms are listed as separate Exact keywords, so any one
            // of them selects this answer.
            evaluator.NewKeyword(keyword: "affirmative", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
            evaluator.NewKeyword(keyword: "affirm", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
            evaluator.NewKeyword(keyword: "afirm", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
            evaluator.NewKeyword(keyword: "a firm", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
            evaluator.NewKeyword(keyword: "roger", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
            evaluator.NewKeyword(keyword: "yes", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
            evaluator.atcResponse.NewPhrase(callsignText + ", I didn't get that, say again confirmation.", callsignSpoken + ", I didn't get that, say again confirmation.");
            // Set on the action, so it runs only when the pilot picks the affirmative answer.
            action.pushScriptOnSuccess = new SubmitMisunderstoodPlayerActionScript(TargetAircraft, this.ControllerAI, IsProxy, verifyAction);

            // The negative answer has no follow-up script; the exchange simply ends.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Negative", true, "Negative, " + callsignText + ".", "Negative, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.NewKeyword(keyword: "disrgard", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
            evaluator.NewKeyword(keyword: "negative", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
            evaluator.NewKeyword(keyword: "no", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);

            // The stored action is cleared while the script is built, before the pilot answers.
            // Submitting relies on verifyAction instead.
            ControllerAI.ClearMisunderstoodPlayerAction();
            return returningScript;
        }
    }

    public class SubmitMisunderstoodPlayerActionScript : ScriptGenerator
    {
        PlayerAction verifyAction;
        public SubmitMisunderstoodPlayerActionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, PlayerAction verifyAction) : base(targetAircraft, controllerAI, isProxy)
        {
            this.verifyAction = verifyAction;
        }
        /// <summary>
        /// Posts a random phrase of the verified action as a fresh transcription, caches it, and
        /// adds the action's request to the controller's queue. The empty evaluator communication
        /// is added before any of this.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script returningScript = new Script(OnScriptComplete);

            returningScript.NewEvaluatorCommunication(false);

            TextSpeakPhrase phrase = verifyAction.transmission.ReturnRandomPhrase();
            List<string> stringList = StringUtilities.ReturnWordsInStringAsList(phrase.text);
            // Not posted as an auto response, so evaluators grade it as pilot text.
            // The word list is built from the same phrase to keep text and elements in step.
            commonData.SpeechTranscription.PostTranscription(phrase.text, stringList, false);
            commonData.SpeechTranscription.CacheTranscription();

            // The request comes from the stored action, not from the transcription, so the queued
            // request does not depend on how that text is graded.
            ControllerAI.AddRequest(verifyAction.ReturnRequest());

            // Cleared again here as well, so no misunderstood action is left on the controller
            // once the request is submitted.
            ControllerAI.ClearMisunderstoodPlayerAction();
            return returningScript;
        }
    }
}
