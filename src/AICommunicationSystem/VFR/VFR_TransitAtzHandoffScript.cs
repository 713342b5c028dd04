/*
 * Builds the exchange that sends a transiting aircraft from this controller to the airport tower,
 * then transfers it once the exchange completes. GenerateScript adds two controller phrasings,
 * puts the tower frequency in the info box, and expects a readback keyed on the spoken frequency.
 * OnScriptComplete is passed to the Script as its completion callback and performs the transfer
 * using the stored frequency values.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>VFR zone transit: outbound handoff to ATZ tower.</summary>
    public class VFR_TransitAtzHandoffScript : ScriptGenerator
    {
        /// <summary>
        /// Frequency value used for the callsign transfer; when it is null or empty, completion
        /// does nothing at all.
        /// </summary>
        private readonly string towerFreqRaw;
        /// <summary>
        /// Display and spoken forms of the tower frequency: text feeds the phrases, info box and
        /// auto-tune, and speak feeds the readback keyword.
        /// </summary>
        private readonly TextSpeakPhrase towerFreq;

        public VFR_TransitAtzHandoffScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            string towerFreqRaw,
            TextSpeakPhrase towerFreq)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.towerFreqRaw = towerFreqRaw;
            this.towerFreq = towerFreq;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            string apName = ControllerAI.Airport?.name ?? "";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText + ", contact " + apName + " Tower " + towerFreq.text + " for your crossing.",
                callsignSpoken + ", contact " + apName + " Tower " + towerFreq.speak + " for your crossing.");
            atcComm.transmission.NewPhrase(
                callsignText + ", contact " + apName + " Tower " + towerFreq.text + ".",
                callsignSpoken + ", contact " + apName + " Tower " + towerFreq.speak + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Tower Frequency", towerFreq.text);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(
                TargetAircraft,
                commonData,
                "Readback",
                true,
                apName + " Tower " + towerFreq.text + ", " + callsignText + ".",
                apName + " Tower " + towerFreq.speak + ", " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The only keyword is the spoken tower frequency, matched with the radio-exact rule; a
            // null speak form becomes an empty keyword.
            evaluator.NewKeyword(towerFreq.speak ?? "", KeywordParseRule.RadioExact);
            evaluator.atcResponse.NewPhrase(
                "contact " + towerFreq.text,
                "contact " + towerFreq.speak);

            return script;
        }

        public override void OnScriptComplete()
        {
            if (string.IsNullOrEmpty(towerFreqRaw))
            {
                return;
            }
            // The callsign transfer and handoff use the raw frequency, and only then is the radio
            // tuned using the display text of the same frequency.
            ControllerAI.TransferShortenedCallsign(TargetAircraft, towerFreqRaw);
            ControllerAI.HandoffAircraft(TargetAircraft);
            ControllerAI.TryAutoTuneRadio(TargetAircraft, towerFreq.text);
        }
    }
}
