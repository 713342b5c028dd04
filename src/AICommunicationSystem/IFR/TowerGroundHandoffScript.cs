using UnityEngine;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Send a tower-departure aircraft to ground at the airport's ground frequency.
    ///
    /// The ground frequency is resolved by
    /// <see cref="StringUtilities.ReturnTextSpeakFrequencyByAirport"/>. The radio is
    /// only auto-tuned once the airport has a ground frequency (airport.hasGroundFrequency).
    /// </summary>
    public class TowerGroundHandoffScript : ScriptGenerator
    {
        /// <summary>
        /// Kept as a field because OnScriptComplete tunes the radio to this frequency after the
        /// script ends.
        /// </summary>
        private TextSpeakPhrase tsGroundComm;
        private readonly bool ackReport;
        // When set, this is the last step of the flight: adds an info box line telling
        // the player how to start another one.
        private readonly bool turnaroundAvailable;

        /// <summary>
        /// This overload leaves ackReport and turnaroundAvailable false.
        /// </summary>
        public TowerGroundHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        /// <summary>Overload with report acknowledgement. ackReport=true prepends a "roger" micro-beat before the handoff clause.</summary>
        public TowerGroundHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool ackReport,
            bool turnaroundAvailable = false) : base(targetAircraft, controllerAI, isProxy)
        {
            this.ackReport = ackReport;
            this.turnaroundAvailable = turnaroundAvailable;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            string icaoId = ControllerAI.Airport.icaoId;
            tsGroundComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(icaoId, Frequency.Ground, ControllerAI.Region, commonData, TargetAircraft.AircraftStateFlags.assignedRunway);

            Phraseology phraseology = ControllerAI.Region;
            string signoff = ScriptCommon.Signoff(phraseology, ControllerAI.CommonData, false);
            // Resolved separately from the controller signoff so each side picks its own phrase.
            string signoffReply = ScriptCommon.Signoff(phraseology, ControllerAI.CommonData, false);
            // AI pilots are told to monitor ground and the player to contact it.
            string actionVerb = TargetAircraft.IsPlayer ? "contact" : "monitor";

            atcComm = script.NewAtcCommunication(false);
            string ackLeading = ackReport ? "roger, " : string.Empty;
            atcComm.transmission.NewPhrase(callsignText + ", " + ackLeading + actionVerb + " ground " + tsGroundComm.text + signoff + ".",
                callsignSpoken + ", " + ackLeading + actionVerb + " ground " + tsGroundComm.speak + signoff + ".");

            atcComm.infoBoxItemData.NewInfoBoxItem("Ground Frequency", tsGroundComm.text);
            // Last tower step: tell the player a new ground flow is one button press away.
            if (turnaroundAvailable)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Flight Complete", "Start another by requesting Taxi<br>or pressing Escape");
            }
            // Additive keeps earlier info box items on screen alongside the ground frequency.
            atcComm.infoBoxItemData.additive = true;

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff);
            action.transmission.NewPhrase("Ground " + tsGroundComm.text + ", " + callsignText + signoffReply + ".",
                "Ground " + tsGroundComm.speak + ", " + callsignSpoken + signoffReply + ".");

            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
            // The readback must contain the exact frequency text; without it the controller
            // repeats the frequency.
            evaluator.NewKeyword(tsGroundComm.text ?? string.Empty, KeywordParseRule.RadioExact);
            evaluator.atcResponse.NewPhrase("Negative, ground on " + tsGroundComm.text + ".", "Negative, ground on " + tsGroundComm.speak + ".");

            return script;
        }

        public override void OnScriptComplete()
        {
            // Without a ground frequency there is nothing to tune, so auto-tuning is skipped.
            if (!ControllerAI.Airport.hasGroundFrequency)
            {
                return;
            }

            ControllerAI.TryAutoTuneRadio(TargetAircraft, tsGroundComm.text);
        }
    }
}
