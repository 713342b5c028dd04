/*
 * Builds the hold-short instruction for an aircraft waiting to depart, followed by the pilot's
 * readback. The instruction either names arriving or departing traffic, or gives the aircraft's
 * number in the departure queue. For a player aircraft whose callsign has not been checked yet, an
 * evaluator step first pushes a callsign-verification script. That script is handed this same
 * generator, with skipCallsign already set. The three constructor fields decide which phrases and
 * which info-box item are produced.
 */
namespace AICommunicationSystem
{
    public class AircraftTakeoffHoldPositionScript : ScriptGenerator
    {
        /// <summary>
        /// The aircraft holding the runway. It may be null, and then the traffic type is empty and
        /// the info box shows only a generic label.
        /// </summary>
        private Aircraft occupyingAircraft;
        /// <summary>
        /// The aircraft's position in the departure queue. A value of 1 or less, together with an
        /// occupying aircraft, selects the traffic wording; any other combination selects the
        /// numbered wording.
        /// </summary>
        private int queueCount;
        private bool skipCallsign;

        public AircraftTakeoffHoldPositionScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            Aircraft occupyingAircraft,
            int queueCount,
            bool skipCallsign) : base(targetAircraft, controllerAI, isProxy)
        {
            this.occupyingAircraft = occupyingAircraft;
            this.queueCount = queueCount;
            this.skipCallsign = skipCallsign;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            string runway = TargetAircraft.AircraftStateFlags.assignedRunway;
            TextSpeakPhrase runwayText = ScriptCommon.ReturnTextSpeakRunway(runway, ControllerAI.Region);

            // The traffic type comes only from the occupying aircraft's landing-phase flag: if it
            // is landing the word is "arriving", otherwise "departing".
            string targetType = occupyingAircraft != null
                ? occupyingAircraft.AircraftStateFlags.isLandingPhase ? "arriving" : "departing"
                : string.Empty;

            if (TargetAircraft.IsPlayer && !skipCallsign)
            {
                EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(true);
                // currentScript is this same instance, so setting skipCallsign changes this
                // generator itself. Any later GenerateScript call on it, including one made
                // through the verification script that receives it, skips this block.
                var currentScript = this;
                currentScript.skipCallsign = true;

                var sayAgain = new TextSpeakPhrase("Aircraft calling for departure, say callsign.");
                evalComm.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft, 
                    ControllerAI, 
                    IsProxy, 
                    currentScript, 
                    sayAgain
                );
            }

            // The full callsign is used only when the aircraft holds a VFR clearance and the VFR
            // region is UK; in every other case the short callsign is used.
            bool hasVfr = TargetAircraft.AircraftStateFlags.hasVFRClearance && ControllerAI.VFRAIRegion == ControllerAI.AIRegion.UK;
            string callsignUse = hasVfr ? callsignTextFull : callsignText;
            string spokenUse = hasVfr ? callsignSpokenFull : callsignSpoken;

            atcComm = script.NewAtcCommunication();
            // occupyingAircraft is tested through its implicit conversion to bool. This branch
            // adds two phrase variants, one naming the traffic type and one without it.
            if (queueCount <= 1 && occupyingAircraft)
            {
                atcComm.transmission.NewPhrase(
                    callsignUse + ", hold short of runway " + runwayText.text + ", " + targetType + " traffic.",
                    spokenUse + ", hold short of runway " + runwayText.speak + ", " + targetType + " traffic."
                );
                atcComm.transmission.NewPhrase(
                    callsignUse + ", hold short of runway " + runwayText.text + ".",
                    spokenUse + ", hold short of runway " + runwayText.speak + "."
                );
            }
            else
            {
                // For example, a queueCount of 3 gives "number 3 for departure". A queueCount of 1
                // with no occupying aircraft also lands here, and then reads "number 1".
                atcComm.transmission.NewPhrase(
                    $"{callsignUse}, number {queueCount} for departure. Hold short of runway {runwayText.text}.",
                    $"{spokenUse}, number {queueCount} for departure. hold short of runway {runwayText.speak}."
                );
            }

            // The info-box label has the same shape as the phrase choice above: it names the
            // traffic type when there is an occupying aircraft, and otherwise shows a plain
            // "Traffic".
            if (occupyingAircraft)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Hold Position", $"{StringUtilities.CapitalizeFirstInSentence(targetType)} Traffic");
            }
            else
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Hold Position", "Traffic");
            }
            atcComm.infoBoxItemData.additive = false;


            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(
                TargetAircraft,
                commonData,
                ScriptCommon.acknowledgeInstruction,
                true
            );
            // The readback always uses the short callsign, even when the controller used the full
            // VFR callsign above.
            action.transmission.NewPhrase(
                $"Hold short of runway {runwayText.text}, {callsignText}.",
                $"Hold short of runway {runwayText.speak}, {callsignSpoken}."
            );

            // Any pilot reply passes this evaluator, so the readback itself is not checked.
            evaluator = action.parseEntry.NewEvaluator(appendRule:ElementAppendRule.Join);
            evaluator.passOnAnyResponse = true;

            return script;
        }
    }
}
