/*
 * Builds the Australian extend-downwind exchange for the base script: three controller phrasings,
 * each as a display text and a spoken form, one info-box entry, then a pilot readback action whose
 * parse entry gets an evaluator.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class AU_VFR_ExtendDownwindScript : VFR_ExtendDownwindScriptBase
    {
        public AU_VFR_ExtendDownwindScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string trafficInfo = "") : base(targetAircraft, controllerAI, isProxy, trafficInfo)
        {
        }

        protected override void BuildExtendDownwindCommunication(Script script)
        {
            // Each phrase below appends reportTraffic after the closing full stop, so any traffic
            // request follows as a separate sentence. trafficClause sits inside the sentence,
            // before the comma.
            atcComm = script.NewAtcCommunication();

            // AU: extend downwind and call for your base turn
            atcComm.transmission.NewPhrase(
                $"{callsignText}, extend downwind{trafficClause}, I'll call your base." + reportTraffic,
                $"{callsignSpoken}, extend downwind{trafficClause}, I'll call your base." + reportTraffic);

            atcComm.transmission.NewPhrase(
                $"{callsignText}, continue downwind{trafficClause}, I'll call your base." + reportTraffic,
                $"{callsignSpoken}, continue downwind{trafficClause}, I'll call your base." + reportTraffic);

            atcComm.transmission.NewPhrase(
                $"{callsignText}, extend downwind{trafficClause}, expect base turn shortly." + reportTraffic,
                $"{callsignSpoken}, extend downwind{trafficClause}, expect base turn shortly." + reportTraffic);

            // The info box labels the instruction "Extend downwind" whichever variant is
            // transmitted.
            atcComm.infoBoxItemData.NewInfoBoxItem("Instruction", "Extend downwind");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Extending downwind, " + callsignText + ".",
                "Extending downwind, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator();
        }
    }
}
