/*
 * Lets the controller take pilot weather reports. OnEvaluate walks the controller's pending
 * requests and takes the first turbulence or icing report it finds. It marks that report handled
 * and answers with the matching evaluator script for the report's aircraft, and the tuple's flag
 * tells the caller whether any work was found. ReturnRequestActions offers the player both report
 * actions for an aircraft this controller can handle. The attribute lets the task be created from
 * Unity's Create menu.
 */
using System.Collections.Generic;
using UnityEngine;
using AICommunicationSystem;

namespace AICommunicationSystem
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/General/Pirep Listener")]
    public class AircraftPirepListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Returns on the first match in list order, so each call handles one report and any
            // others stay pending.
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase item = atcAI.PendingRequests[i];

                if (item is TurbulencePirepReportRequest)
                {
                    Aircraft acTarget = item.Aircraft;
                    atcAI.HandleRequest(item);
                    TurbulencePirepEvaluatorScript turbulenceScript = new TurbulencePirepEvaluatorScript(acTarget, atcAI, isProxy);
                    return (true, turbulenceScript, acTarget);
                }

                if (item is IcingPirepReportRequest)
                {
                    Aircraft acTarget = item.Aircraft;
                    atcAI.HandleRequest(item);
                    IcingPirepEvaluatorScript icingScript = new IcingPirepEvaluatorScript(acTarget, atcAI, isProxy);
                    return (true, icingScript, acTarget);
                }
            }

            // Neither report type is pending, so the result is false with a null script and a null
            // aircraft.
            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // Returns null, not an empty list, when this controller cannot handle the aircraft.
            if (!atcAI.ReturnAircraftCanBeHandled(aircraft))
                return null;

            return new List<PlayerAction>
            {
                new TurbulencePirepAction(aircraft, commonData),
                new IcingPirepAction(aircraft, commonData)
            };
        }
    }
}
