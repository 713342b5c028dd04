using Newtonsoft.Json;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// UK VFR Base Turn authorisation script.
    /// UK ATC calls the base turn (pilot awaits instruction; they do NOT self-initiate).
    /// Simple 3-phrase set (UK ATC is direct and terse).
    /// Used by: UK_VFR_ValidatorAI.ExecuteBaseCall()
    /// </summary>
    public class UK_VFR_CallBaseTurnScript : VFR_CallBaseTurnScriptBase
    {
        public UK_VFR_CallBaseTurnScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy, trafficInfo) { }

        /// <summary>
        /// Each wording ends with "report final", so the pilot's next report is expected on final.
        /// </summary>
        protected override void BuildBaseTurnCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication();

            // UK style: direct, imperative, no "say your position" prefix
            atcComm.transmission.NewPhrase(
                $"{callsignText}, turn base{trafficClause}, report final.",
                $"{callsignSpoken}, turn base{trafficClause}, report final.");

            // Mixed register: explicit phrasing for operational clarity
            atcComm.transmission.NewPhrase(
                $"{callsignText}, base turn approved{trafficClause}, report final.",
                $"{callsignSpoken}, base turn approved{trafficClause}, report final.");

            atcComm.transmission.NewPhrase(
                $"{callsignText}, you may turn base{trafficClause}, report final.",
                $"{callsignSpoken}, you may turn base{trafficClause}, report final.");

            // additive is false, so this replaces an earlier extend-downwind or orbit item.
            atcComm.infoBoxItemData.NewInfoBoxItem("Instruction", "Turn base, report final");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            // One readback covers all three wordings.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Turning base, {callsignText}.",
                $"Turning base, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator();
        }
    }
}
