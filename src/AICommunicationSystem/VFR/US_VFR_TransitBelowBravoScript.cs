/*
 * Advises a VFR aircraft passing below the Class Bravo of the controller's airport that no
 * clearance is needed there, and tells it to remain outside and maintain VFR. The holdsServiceHere
 * flag, set at construction, chooses both the wording and the completion step. When false, the ATC
 * and sample pilot phrases mention the frequency change, and completion hands the aircraft off
 * before refreshing actions. When true, the aircraft stays and only actions are refreshed.
 */
using System.Text.Json;
using Newtonsoft.Json;
using AICommunicationSystem;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// US: advises a transiting aircraft below a nearby airport's Class Bravo that
    /// no Bravo clearance is required at its altitude. When the service is held here
    /// (holdsServiceHere) the aircraft stays on frequency; otherwise a frequency change
    /// is approved and the aircraft is handed off on completion.
    /// </summary>
    public class US_VFR_TransitBelowBravoScript : ScriptGenerator
    {
        private readonly bool holdsServiceHere;

        public US_VFR_TransitBelowBravoScript(Aircraft targetAircraft, ControllerAI controllerAI,
                                              bool isProxy, bool holdsServiceHere)
            : base(targetAircraft, controllerAI, isProxy) { this.holdsServiceHere = holdsServiceHere; }

        public override Script GenerateScript()
        {
            CommonData cd = this.ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // The spoken surface name and the aircraft's position are both resolved against the
            // controller's airport.
            string facilityName = UsAirspaceClassification.SpokenSurfaceName(this.ControllerAI.Airport);
            var (posTxt, posSpk) = VFR_PassMessageForServiceAction.ResolvePositionRelativeToAirport(
                TargetAircraft, this.ControllerAI.Airport);

            // Empty when the service is held here, so both ATC variants then end at "maintain
            // VFR."
            string handoff = holdsServiceHere ? "" : ", frequency change approved";

            atcComm = script.NewAtcCommunication(false);
            // Two equivalent wordings registered on the same transmission.
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {posTxt}, no Bravo clearance required at your altitude, remain outside the {facilityName} Bravo airspace, maintain VFR{handoff}.",
                $"{callsignSpoken}, {posSpk}, no Bravo clearance required at your altitude, remain outside the {facilityName} Bravo airspace, maintain VFR{handoff}.");
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {posTxt}, you are below the Bravo airspace, no clearance required, remain clear of the Bravo, maintain VFR{handoff}.",
                $"{callsignSpoken}, {posSpk}, you are below the Bravo airspace, no clearance required, remain clear of the Bravo, maintain VFR{handoff}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Transit", "Below the Bravo<br>no clearance required");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            // The advisory needs no specific readback: any response passes.
            action = holdsServiceHere
                ? pilotComm.NewAction(TargetAircraft, cd, "Readback", true,
                    $"Remaining outside the Bravo, {callsignText}.",
                    $"Remaining outside the Bravo, {callsignSpoken}.")
                : pilotComm.NewAction(TargetAircraft, cd, "Readback", true,
                    $"Remaining outside the Bravo, frequency change, {callsignText}.",
                    $"Remaining outside the Bravo, frequency change, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.passOnAnyResponse = true;

            return script;
        }

        public override void OnScriptComplete()
        {
            // Early return so the handoff below runs only when the frequency change was approved.
            if (holdsServiceHere)
            {
                this.ControllerAI.TryRefreshActions(TargetAircraft);
                return;
            }
            // Frequency change approved: hand the aircraft off.
            this.ControllerAI.HandoffAircraft(TargetAircraft);
            // Actions are refreshed after the handoff on this path as well.
            this.ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
