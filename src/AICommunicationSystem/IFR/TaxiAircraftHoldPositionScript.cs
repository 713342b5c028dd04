/*
 * Tells an aircraft that is already taxiing to hold position for traffic ahead, and checks the
 * pilot readback for "hold position" or "hold". Unlike the pushback denial, it has no callsign
 * verification step and leaves the facility name out of the ATC phrase. It also accepts a null
 * blocking aircraft, which gives the plain "traffic" wording.
 */
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Generates an intermediate ATC instruction to a taxiing aircraft to hold position
    /// for traffic in the taxi path ahead.
    /// </summary>
    public class TaxiAircraftHoldPositionScript : ScriptGenerator
    {
        /// <summary>
        /// May be null; it serves only to choose the company-traffic wording when the callsigns
        /// match.
        /// </summary>
        private Aircraft blockingAircraft;

        public TaxiAircraftHoldPositionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Aircraft blockingAircraft)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.blockingAircraft = blockingAircraft;
        }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;

            var script = new Script(OnScriptComplete);

            // If same callsign as the blocking aircraft (company traffic), use "hold position for company traffic"
            string holdReason = blockingAircraft != null && TargetAircraft.IsCallsignSame(blockingAircraft)
                ? "hold position for company traffic"
                : "hold position for traffic";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, {holdReason}.",
                                           $"{callsignSpoken}, {holdReason}.");
            atcComm.transmission.NewPhrase($"{callsignText}, {holdReason}. I'll call you back.",
                                           $"{callsignSpoken}, {holdReason}. I'll call you back.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Hold Position", "Crossing Traffic");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
            action.transmission.NewPhrase($"Hold position, {callsignText}.",
                                          $"Hold position, {callsignSpoken}.");
            action.transmission.NewPhrase($"Hold position for traffic, {callsignText}.",
                                          $"Hold position for traffic, {callsignSpoken}.");

            // A readback containing "hold position" or "hold" is checked here, and the ATC
            // response repeats the hold reason chosen above.
            evaluator = action.parseEntry.NewEvaluator(true);
            evaluator.NewKeyword("hold position");
            evaluator.NewKeyword("hold");
            evaluator.atcResponse.NewPhrase($"Negative, {holdReason}.");

            return script;
        }
    }
}
