/*
 * Builds a hold-short instruction for a named runway and the pilot's readback. When an occupying
 * aircraft is supplied, the instruction gives arriving or departing traffic as the reason and the
 * info box shows that traffic type. Otherwise three generic wordings are offered and the info box
 * shows the runway. The readback evaluator is flagged to pass on any response, so no keywords are
 * checked.
 */
using UnityEngine;

namespace AICommunicationSystem {
    public class RunwayCrossingHoldShortScript : ScriptGenerator {
        private string runwayId;
        /// <summary>
        /// Optional aircraft on the runway; null means no traffic reason is given.
        /// </summary>
        private Aircraft occupyingAircraft;

        public RunwayCrossingHoldShortScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string runwayId, Aircraft occupyingAircraft = null) : base(targetAircraft, controllerAI, isProxy) {
            this.runwayId = runwayId;
            this.occupyingAircraft = occupyingAircraft;
        }

        public override Script GenerateScript() {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            TextSpeakPhrase runwaySpeak = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);

            // Example: an occupying aircraft with isLandingPhase set gives "arriving", one without
            // it gives "departing", and no occupying aircraft gives an empty string, which selects
            // the generic wordings below.
            string trafficType = occupyingAircraft != null ? (occupyingAircraft.AircraftStateFlags.isLandingPhase ? "arriving" : "departing") : string.Empty;
            bool hasTrafficType = !string.IsNullOrEmpty(trafficType);

            // Hold short instruction
            atcComm = script.NewAtcCommunication(false);
            if (hasTrafficType) {
                atcComm.transmission.NewPhrase($"{callsignText}, hold short of runway {runwaySpeak.text}, {trafficType} traffic.", $"{callsignSpoken}, hold short of runway {runwaySpeak.speak}, {trafficType} traffic.");
            } else {
                atcComm.transmission.NewPhrase($"{callsignText}, hold short of runway {runwaySpeak.text}, expect further clearance shortly.", $"{callsignSpoken}, hold short of runway {runwaySpeak.speak}, expect further clearance shortly.");
                atcComm.transmission.NewPhrase($"{callsignText}, hold short of runway {runwaySpeak.text}, standby.", $"{callsignSpoken}, hold short of runway {runwaySpeak.speak}, standby.");
                atcComm.transmission.NewPhrase($"{callsignText}, hold short of runway {runwaySpeak.text}, I'll call you back.", $"{callsignSpoken}, hold short of runway {runwaySpeak.speak}, I'll call you back.");
            }
            if (hasTrafficType) {
                // With traffic, the info box shows the traffic type passed through
                // StringUtilities.CapitalizeFirstInSentence followed by " Traffic", instead of the
                // runway.
                atcComm.infoBoxItemData.NewInfoBoxItem("Hold Position", StringUtilities.CapitalizeFirstInSentence(trafficType) + " Traffic");
            } else {
                atcComm.infoBoxItemData.NewInfoBoxItem("Hold Position", runwaySpeak.text);
            }
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
            action.transmission.NewPhrase($"Hold short of runway {runwaySpeak.text}, {callsignText}.", $"Hold short of runway {runwaySpeak.speak}, {callsignSpoken}.");
            action.parseEntry.NewEvaluator(true).passOnAnyResponse = true;

            return script;
        }
    }
}
