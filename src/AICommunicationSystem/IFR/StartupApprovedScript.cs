/*
 * Builds the startup approval exchange: ATC offers two equivalent phrasings, and the pilot side
 * offers matching readbacks that begin with one generic acknowledgement word. An unverified player
 * first passes through a callsign verification script, which receives this generator so it can run
 * it again with the callsign step disabled. The readback evaluator gets no keywords and is set to
 * pass on any response.
 */
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Generates an ATC "startup approved" instruction for an IFR aircraft.
    /// </summary>
    public class StartupApprovedScript : ScriptGenerator
    {
        /// <summary>
        /// Marks that the callsign has already been checked; the player branch below also sets it
        /// on this instance.
        /// </summary>
        private bool skipCallsign;

        public StartupApprovedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign = false)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsign = skipCallsign;
        }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;
            var comm = ControllerAI.CommDetails.commName;

            var script = new Script(OnScriptComplete);

            if (TargetAircraft.IsPlayer && !skipCallsign)
            {
                var evalComm = script.NewEvaluatorCommunication(true);
                // secondScript is this same generator, so the flag is set here too; the
                // verification script's later run then skips the callsign step.
                var secondScript = this;
                secondScript.skipCallsign = true;
                var callsignPhrase = new TextSpeakPhrase("Aircraft calling for startup, say callsign.");
                evalComm.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, secondScript, callsignPhrase);
            }

            // ATC: "Startup approved, call when ready for taxi"
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, startup approved, call when ready for taxi.",
                $"{callsignSpoken}, startup approved, call when ready for taxi.");
            atcComm.transmission.NewPhrase(
                $"{callsignText}, engine start approved, call when ready for taxi.",
                $"{callsignSpoken}, engine start approved, call when ready for taxi.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Startup", "Approved");

            // Pilot: "startup approved, callsign"
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
            // The acknowledgement is fetched once, so both pilot phrasings use the same word; it
            // is capitalized because it opens the sentence.
            var acknowledgeStr = StringUtilities.CapitalizeFirstInSentence(ScriptCommon.ReturnGenericAcknowledge());
            action.transmission.NewPhrase(
                $"{acknowledgeStr}, startup approved, {callsignText}.",
                $"{acknowledgeStr}, startup approved, {callsignSpoken}.");
            action.transmission.NewPhrase(
                $"{acknowledgeStr}, engine start approved, {callsignText}.",
                $"{acknowledgeStr}, engine start approved, {callsignSpoken}.");

            // No keywords are added, so the evaluator relies on its pass-on-any-response setting
            // rather than matching words.
            evaluator = action.parseEntry.NewEvaluator(true);
            evaluator.passOnAnyResponse = true;

            return script;
        }
    }
}
