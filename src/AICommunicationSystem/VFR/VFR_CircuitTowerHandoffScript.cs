/*
 * Builds the tower handoff for an aircraft in the circuit. The controller tells it to contact
 * tower and report, the pilot reads back, and completion retunes the radio. The tower frequency,
 * tower name, runway and both sign-offs are looked up first from the airport and the assigned
 * runway. The wording depends on the controller's VFR region: US, AU, or a shared fallback. The
 * frequency phrase is kept in a field because OnScriptComplete needs it after GenerateScript
 * returns.
 */
namespace AICommunicationSystem.VFR {
    public class VFR_CircuitTowerHandoffScript : ScriptGenerator {
        private TextSpeakPhrase towerComm;

        public VFR_CircuitTowerHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
        : base(targetAircraft, controllerAI, isProxy) {}

        public override Script GenerateScript() {
            Script script = new Script(OnScriptComplete);
            CommonData commonData = ControllerAI.CommonData;
            string assignedRunway = TargetAircraft.AircraftStateFlags.assignedRunway;
            Airport airport = ControllerAI.Airport;

            // Stored in the field rather than a local, because OnScriptComplete reads
            // towerComm.text; GenerateScript must therefore run before completion.
            towerComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(airport.icaoId, Frequency.Tower, ControllerAI.Region, commonData, assignedRunway, false);
            CommDetails towerDetails = airport.ReturnCommDetailsByFrequency(Frequency.Tower, assignedRunway);
            string towerName = WordConverter.ConvertFrequencyName(towerDetails.commName, airport, towerDetails, airport.region, false);
            TextSpeakPhrase runwayComm = ScriptCommon.ReturnTextSpeakRunway(assignedRunway, ControllerAI.Region);
            // The controller sign-off uses the controller's region and the pilot's uses the
            // aircraft's own region, so the two can differ.
            string towerSignoff = ScriptCommon.Signoff(ControllerAI.Region, commonData, false, false);
            string pilotSignoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData, false, false);

            // 1. TOWER ISSUES INSTRUCTION
            atcComm = script.NewAtcCommunication(false);
            // US asks for a pattern-entry report. AU names the frequency with "on" and asks for a
            // downwind report. Every other region drops "contact" and folds the frequency into a
            // single downwind report.
            if (ControllerAI.VFRAIRegion == ControllerAI.AIRegion.US) {
                atcComm.transmission.NewPhrase($"{callsignText}, contact {towerName} {towerComm.text}, report entering pattern for runway {runwayComm.text}{towerSignoff}.", 
                    $"{callsignSpoken}, contact {towerName} {towerComm.speak}, report entering pattern for runway {runwayComm.speak}{towerSignoff}.");
            } else if (ControllerAI.VFRAIRegion == ControllerAI.AIRegion.AU) {
                atcComm.transmission.NewPhrase($"{callsignText}, contact {towerName} on {towerComm.text}, report downwind runway {runwayComm.text}{towerSignoff}.", 
                    $"{callsignSpoken}, contact {towerName} on {towerComm.speak}, report downwind runway {runwayComm.speak}{towerSignoff}.");
            } else {
                atcComm.transmission.NewPhrase($"{callsignText}, report downwind runway {runwayComm.text} on {towerComm.text}{towerSignoff}.", 
                    $"{callsignSpoken}, report downwind runway {runwayComm.speak} on {towerComm.speak}{towerSignoff}.");
            }
            // The info box shows the text form of the tower frequency.
            atcComm.infoBoxItemData.NewInfoBoxItem("Tower Frequency", towerComm.text);

            pilotComm = script.NewPilotCommunication(false);
            // The handoff action gets two readback phrases: a full downwind readback and a short
            // wilco with the frequency.
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff, true, "", "");
            action.transmission.NewPhrase($"Downwind runway {runwayComm.text} on {towerComm.text}, {callsignText}{pilotSignoff}.", $"Downwind runway {runwayComm.speak} on {towerComm.speak}, {callsignSpoken}{pilotSignoff}.");
            action.transmission.NewPhrase($"Wilco, {towerComm.text}, {callsignText}{pilotSignoff}.", $"Wilco, {towerComm.speak}, {callsignSpoken}{pilotSignoff}.");

            // Direct tower frequency keyword
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // Matches the tower frequency text with exact radio matching; the null fallback passes
            // an empty keyword when the phrase has no text.
            evaluator.NewKeyword(towerComm.text ?? "", KeywordParseRule.RadioExact, "", "");
            evaluator.atcResponse.NewPhrase($"tower on {towerComm.text}", $"tower on {towerComm.speak}");

            return script;
        }

        public override void OnScriptComplete() {
            // Attempts to tune the aircraft's radio to the tower frequency stored during
            // generation.
            ControllerAI.TryAutoTuneRadio(TargetAircraft, towerComm.text);
        }
    }
}
