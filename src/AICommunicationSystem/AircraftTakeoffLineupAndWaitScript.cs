/*
 * Builds the lineup-and-wait exchange for an aircraft on its assigned runway: an ATC instruction,
 * then a pilot readback in two wordings whose evaluator is set to pass on any response. For a
 * player aircraft whose instruction was not issued as a command, an evaluator step first pushes a
 * callsign-verification script that holds a reference back to this generator. The runway comes
 * from the aircraft's assignedRunway flag, which TaxiToRunwayInstructionScript sets when its own
 * script completes.
 */
using UnityEngine;

namespace AICommunicationSystem {
    public class AircraftTakeoffLineupAndWaitScript : ScriptGenerator {
        /// <summary>
        /// When false for a player aircraft, GenerateScript adds a callsign-verification step;
        /// generation sets it true, so the step is added at most once per instance.
        /// </summary>
        private bool isCommand;

        public AircraftTakeoffLineupAndWaitScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand) : base(targetAircraft, controllerAI, isProxy) {
            this.isCommand = isCommand;
        }

        public override Script GenerateScript() {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // The runway is read from the state flags, so assignedRunway must already be set when
            // this script is generated; both the text and spoken forms come from the returned
            // phrase.
            TextSpeakPhrase runwaySpeak = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, ControllerAI.Region);
            // UK VFR clearances use the full callsign on this instruction.
            string callsignTextForInstruction = TargetAircraft.AircraftStateFlags.hasVFRClearance && ControllerAI.VFRAIRegion == ControllerAI.AIRegion.UK ? callsignTextFull : callsignText;
            string callsignSpokenForInstruction = TargetAircraft.AircraftStateFlags.hasVFRClearance && ControllerAI.VFRAIRegion == ControllerAI.AIRegion.UK ? callsignSpokenFull : callsignSpoken;

            // Player calling for departure instruction first
            if (TargetAircraft.IsPlayer && !isCommand) {
                EvaluatorCommunication evaluatorComm = script.NewEvaluatorCommunication(true);
                AircraftTakeoffLineupAndWaitScript _ref = this;

                // Setting isCommand on this same instance means any later GenerateScript call on
                // it, such as one reached through the verification script holding _ref, builds the
                // instruction without another callsign check.
                _ref.isCommand = true;
                TextSpeakPhrase defaultAtc = new TextSpeakPhrase("Aircraft calling for departure, say callsign.");

                evaluatorComm.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, _ref, defaultAtc);
            }

            // Lineup and wait
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase($"{callsignTextForInstruction}, runway {runwaySpeak.text}, lineup and wait.", $"{callsignSpokenForInstruction}, runway {runwaySpeak.speak}, lineup and wait.");

            atcComm.infoBoxItemData.NewInfoBoxItem("Lineup and Wait", runwaySpeak.text);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
            action.transmission.NewPhrase($"Lineup and wait, runway {runwaySpeak.text}, {callsignText}.", $"Lineup and wait, runway {runwaySpeak.speak}, {callsignSpoken}.");
            action.transmission.NewPhrase($"Runway {runwaySpeak.text}, lineup and wait, {callsignText}.", $"Runway {runwaySpeak.speak}, lineup and wait, {callsignSpoken}.");
            // The readback is not checked for runway or wording keywords; the evaluator is flagged
            // to pass on any response.
            action.parseEntry.NewEvaluator(true).passOnAnyResponse = true;

            return script;
        }
    }
}
