/*
 * Builds the UK go-around exchange with "hand circuit" wording: two controller phrasings naming
 * circuitDirection, info-box entries for the instruction and the direction, and a readback that
 * repeats both.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_GoAroundScript : VFR_GoAroundScriptBase
    {
        public UK_VFR_GoAroundScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string circuitDirection, string trafficInfo = "") : base(targetAircraft, controllerAI, isProxy, circuitDirection, trafficInfo)
        {
        }

        protected override void BuildGoAroundCommunication(Script script)
        {
            // The first phrasing repeats "go around" and places trafficClause after the repeat.
            // With direction "right" it ends "Make right hand circuit." before any reportTraffic
            // text.
            atcComm = script.NewAtcCommunication();

            // UK: "left/right hand circuit" phrasing
            atcComm.transmission.NewPhrase(
                $"{callsignText}, go around, I say again, go around{trafficClause}. Make {circuitDirection} hand circuit." + reportTraffic,
                $"{callsignSpoken}, go around, I say again, go around{trafficClause}. Make {circuitDirection} hand circuit." + reportTraffic);

            atcComm.transmission.NewPhrase(
                $"{callsignText}, go around{trafficClause}, {circuitDirection} hand circuit." + reportTraffic,
                $"{callsignSpoken}, go around{trafficClause}, {circuitDirection} hand circuit." + reportTraffic);

            atcComm.infoBoxItemData.NewInfoBoxItem("Instruction", "Go around");
            // The display shows the direction plus "hand", e.g. "left hand", without capitalising
            // it.
            atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", $"{circuitDirection} hand");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            // Example readback: "Going around, left hand circuit, " then the callsign and a full
            // stop; the text and spoken forms differ only in the callsign.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Going around, {circuitDirection} hand circuit, " + callsignText + ".",
                $"Going around, {circuitDirection} hand circuit, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator();
        }
    }
}
