/*
 * Builds the controller's refusal of a pushback request and the pilot readback expected in return:
 * ATC tells the aircraft to hold position for traffic, and the pilot side offers two readbacks
 * that an evaluator scores. A player aircraft whose callsign has not been checked first gets an
 * evaluator communication. That communication pushes a callsign verification script, which
 * receives this generator so it can run it again with the callsign step turned off. When the
 * target and blocking aircraft share a callsign, the wording says "company traffic".
 */
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Generates a hold-position denial communication for a pushback request.
    /// </summary>
    public class PushbackDeniedScript : ScriptGenerator
    {
        /// <summary>
        /// The aircraft causing the hold; it is used only in the callsign comparison that picks the
        /// hold wording.
        /// </summary>
        private Aircraft blockingAircraft;
        private bool skipCallsign;

        public PushbackDeniedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Aircraft blockingAircraft, bool skipCallsign = false)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.blockingAircraft = blockingAircraft;
            this.skipCallsign = skipCallsign;
        }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;
            var comm = ControllerAI.CommDetails.commName;

            var script = new Script(OnScriptComplete);

            // If same callsign as the blocking aircraft (company traffic), use "hold position for company traffic"
            string holdReason = TargetAircraft.IsCallsignSame(blockingAircraft)
                ? "hold position for company traffic"
                : "hold position for traffic";

            if (TargetAircraft.IsPlayer && !skipCallsign)
            {
                var evalComm = script.NewEvaluatorCommunication(true);
                // secondScript refers to this same instance, so setting the flag also turns off
                // this branch here; when the verification script runs the generator again, no
                // second callsign prompt is added.
                var secondScript = this;
                secondScript.skipCallsign = true;
                var callsignPhrase = new TextSpeakPhrase("Aircraft calling for pushback, say callsign.");
                evalComm.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, secondScript, callsignPhrase);
            }

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, {comm}, {holdReason}.",
                                           $"{callsignSpoken}, {comm}, {holdReason}.");
            atcComm.transmission.NewPhrase($"{callsignText}, {comm}, {holdReason}. I'll call you back.",
                                           $"{callsignSpoken}, {comm}, {holdReason}. I'll call you back.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Hold Position", "Crossing Traffic");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
            action.transmission.NewPhrase($"Hold position, {callsignText}.",
                                          $"Hold position, {callsignSpoken}.");
            action.transmission.NewPhrase($"Hold position for traffic, {callsignText}.",
                                          $"Hold position for traffic, {callsignSpoken}.");

            // The readback is checked against the keywords "hold position" and "hold", and the ATC
            // response restates the same hold reason used in the clearance.
            evaluator = action.parseEntry.NewEvaluator(true);
            evaluator.NewKeyword("hold position");
            evaluator.NewKeyword("hold");
            evaluator.atcResponse.NewPhrase($"Negative, {holdReason}.");

            return script;
        }
    }
}
