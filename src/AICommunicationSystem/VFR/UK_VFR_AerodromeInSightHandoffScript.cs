/*
 * Answers an aerodrome-in-sight report with either a Tower handoff or a continue-approach
 * instruction, depending on whether the airport returns a Tower frequency for the assigned runway.
 * GenerateScript stores the raw and display frequency in fields only in the handoff case, and
 * OnScriptComplete reads them, so it must run after GenerateScript on the same instance. On
 * completion, a radar control service is reset first. Then, if a frequency was stored, the
 * shortened callsign is transferred, the aircraft is handed off and the radio is tuned, in that
 * order.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Resolves an aerodrome-in-sight report at a UK approach CTR/Radar controller.
    /// If the airport has a Tower frequency, issues a handoff to it;
    /// otherwise the aircraft is told to continue approach.
    /// </summary>
    public class UK_VFR_AerodromeInSightHandoffScript : ScriptGenerator
    {
        /// <summary>
        /// Set only when a handoff is built; an empty value makes OnScriptComplete stop after the
        /// service reset.
        /// </summary>
        private string handoffFreqRaw;
        private string handoffFreqText;

        public UK_VFR_AerodromeInSightHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            var commonData = this.ControllerAI.CommonData;
            var airport = this.ControllerAI.Airport;

            var script = new Script(OnScriptComplete);

            string assignedRunway = TargetAircraft.AircraftStateFlags.assignedRunway;
            // With no airport the frequency is null, so the script falls through to "continue
            // approach".
            string towerFreq = airport != null
                ? airport.ReturnFrequencyByType(Frequency.Tower, commonData, assignedRunway)
                : null;

            bool hasHandoff = !string.IsNullOrEmpty(towerFreq);
            // A non-empty frequency implies a non-null airport, so the handoff branches can use
            // airport freely. tsFreq keeps its default value without a handoff and is read only
            // inside those branches.
            var tsFreq = hasHandoff
                ? StringUtilities.ReturnTextSpeakFrequencyByAirport(
                    airport.icaoId, Frequency.Tower, this.ControllerAI.Region, commonData, assignedRunway)
                : default(TextSpeakPhrase);

            atcComm = script.NewAtcCommunication(false);

            if (hasHandoff)
            {
                atcComm.transmission.NewPhrase(
                    callsignText + ", contact " + airport.name + " Tower " + tsFreq.text + ".",
                    callsignSpoken + ", contact " + airport.name + " Tower " + tsFreq.speak + ".");

                atcComm.infoBoxItemData.NewInfoBoxItem("Tower Frequency", tsFreq.text);
                atcComm.infoBoxItemData.additive = false;
            }
            else
            {
                atcComm.transmission.NewPhrase(
                    callsignText + ", roger, continue approach.",
                    callsignSpoken + ", roger, continue approach.");
            }

            pilotComm = script.NewPilotCommunication(false);
            if (hasHandoff)
            {
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    airport.name + " Tower " + tsFreq.text + ", " + callsignText + ".",
                    airport.name + " Tower " + tsFreq.speak + ", " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                // The readback is checked against the spoken frequency with RadioExact, and the
                // ATC response repeats "contact" plus the frequency.
                evaluator.NewKeyword(tsFreq.speak ?? "", KeywordParseRule.RadioExact, "", "");
                evaluator.atcResponse.NewPhrase("contact " + tsFreq.text, "contact " + tsFreq.speak);

                handoffFreqRaw = towerFreq;
                handoffFreqText = tsFreq.text;
            }
            else
            {
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    "Wilco, " + callsignText + ".",
                    "Wilco, " + callsignSpoken + ".");
                // Without a handoff, the wilco readback gets a Standalone evaluator with no
                // keywords.
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            }

            return script;
        }

        public override void OnScriptComplete()
        {
            // A RadarControl service, such as the one VFR_ReportJoinVrpAckScript starts at a
            // CTR-owning field, is reset before the handoff check. It therefore ends even when the
            // aircraft only continues its approach.
            if (TargetAircraft.AircraftStateFlags.flightServiceType == AircraftStateFlags.FlightServiceType.RadarControl)
            {
                TargetAircraft.AircraftStateFlags.ResetFlightServiceState(false);
            }

            if (string.IsNullOrEmpty(handoffFreqRaw))
                return;

            // The callsign transfer uses the raw frequency, while auto-tuning uses the display
            // text.
            this.ControllerAI.TransferShortenedCallsign(TargetAircraft, handoffFreqRaw);
            this.ControllerAI.HandoffAircraft(TargetAircraft);
            this.ControllerAI.TryAutoTuneRadio(TargetAircraft, handoffFreqText);
        }
    }
}
