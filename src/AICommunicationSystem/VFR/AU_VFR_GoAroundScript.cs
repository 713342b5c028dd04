/*
 * Builds the Australian go-around exchange: two controller phrasings that name the circuit
 * direction, info-box entries for the instruction and the direction, and a readback that repeats
 * the direction.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class AU_VFR_GoAroundScript : VFR_GoAroundScriptBase
    {
        public AU_VFR_GoAroundScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string circuitDirection, string trafficInfo = "") : base(targetAircraft, controllerAI, isProxy, circuitDirection, trafficInfo)
        {
        }

        protected override void BuildGoAroundCommunication(Script script)
        {
            // circuitDirection is inserted as given, so "left" yields "make left circuit"; unlike
            // the UK wording, no "hand" is added.
            atcComm = script.NewAtcCommunication();

            // AU: standard go around with circuit direction
            atcComm.transmission.NewPhrase(
                $"{callsignText}, go around{trafficClause}, make {circuitDirection} circuit." + reportTraffic,
                $"{callsignSpoken}, go around{trafficClause}, make {circuitDirection} circuit." + reportTraffic);

            atcComm.transmission.NewPhrase(
                $"{callsignText}, go around{trafficClause}, {circuitDirection} circuit." + reportTraffic,
                $"{callsignSpoken}, go around{trafficClause}, {circuitDirection} circuit." + reportTraffic);

            atcComm.infoBoxItemData.NewInfoBoxItem("Instruction", "Go around");
            atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", $"{circuitDirection} circuit");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            // The readback carries the direction too, e.g. "Going around, left circuit, " followed
            // by the callsign and a full stop. The text and spoken forms differ only in the
            // callsign.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Going around, {circuitDirection} circuit, " + callsignText + ".",
                $"Going around, {circuitDirection} circuit, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator();
        }
    }
}
