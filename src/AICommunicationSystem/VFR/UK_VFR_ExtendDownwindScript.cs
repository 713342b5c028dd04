/*
 * Builds the UK extend-downwind exchange: four controller phrasings mixing "continue" and "extend"
 * wording, some promising a base-turn call, each followed by the reportTraffic suffix. One
 * info-box line and a readback action come after them.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_ExtendDownwindScript : VFR_ExtendDownwindScriptBase
    {
        public UK_VFR_ExtendDownwindScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string trafficInfo = "") : base(targetAircraft, controllerAI, isProxy, trafficInfo)
        {
        }

        protected override void BuildExtendDownwindCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication();

            // The shortest variant ends right after trafficClause, so with both traffic values
            // empty it is just the callsign and ", continue downwind.".
            atcComm.transmission.NewPhrase(
                $"{callsignText}, continue downwind{trafficClause}." + reportTraffic,
                $"{callsignSpoken}, continue downwind{trafficClause}." + reportTraffic);

            atcComm.transmission.NewPhrase(
                $"{callsignText}, extend downwind{trafficClause}, standby for base turn." + reportTraffic,
                $"{callsignSpoken}, extend downwind{trafficClause}, standby for base turn." + reportTraffic);

            atcComm.transmission.NewPhrase(
                $"{callsignText}, extend downwind{trafficClause}, I'll call your base." + reportTraffic,
                $"{callsignSpoken}, extend downwind{trafficClause}, I'll call your base." + reportTraffic);

            atcComm.transmission.NewPhrase(
                $"{callsignText}, continue downwind{trafficClause}, I'll call your base turn." + reportTraffic,
                $"{callsignSpoken}, continue downwind{trafficClause}, I'll call your base turn." + reportTraffic);

            // The info box says "Continue downwind" even when an "extend" phrasing is used, and
            // the readback says "Extending downwind" for every variant.
            atcComm.infoBoxItemData.NewInfoBoxItem("Instruction", "Continue downwind");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            // The readback's text and spoken forms differ only in the callsign at the end.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Extending downwind, " + callsignText + ".",
                "Extending downwind, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator();
        }
    }
}
