/*
 * Answers VFR traffic-in-sight reports. OnEvaluate takes the first pending
 * VFR_ReportTrafficInSightRequest, closes it and returns the region's reply. It also clears
 * awaitingTrafficInSightReport, which ReturnRequestActions requires before it offers the report to
 * an airborne, VFR-cleared aircraft.
 */
using UnityEngine;
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Tower/Report Traffic In Sight Listener")]
    public class VFR_ReportTrafficInSightListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];
                var aircraft = request.Aircraft;
                if (request is VFR_ReportTrafficInSightRequest)
                {
                    ScriptGenerator traffic;
                    // A US aircraft that is sequenced and awaiting clearance gets the reply that
                    // also carries the clearance. For other aircraft, any region other than US or
                    // AU gets the UK reply.
                    if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US && aircraft.AircraftStateFlags.sequencedAwaitingClearance)
                        traffic = new US_VFR_TrafficInSightWithClearanceScript(aircraft, atcAI, isProxy);
                    else
                        traffic = atcAI.VFRAIRegion switch
                        {
                            ControllerAI.AIRegion.US => new US_VFR_TrafficInSightScript(aircraft, atcAI, isProxy),
                            ControllerAI.AIRegion.AU => new AU_VFR_TrafficInSightScript(aircraft, atcAI, isProxy),
                            _                        => new UK_VFR_TrafficInSightScript(aircraft, atcAI, isProxy)
                        };
                    atcAI.HandleRequest(request);
                    aircraft.AircraftStateFlags.awaitingTrafficInSightReport = false;
                    return (true, traffic, aircraft);
                }
            }

            return (false, null, null);
        }

        /// <summary>
        /// Each failed gate returns null, so the action is offered only while a report is awaited.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (aircraft.AircraftData.IsOnGround)
                return null;
            if (!aircraft.AircraftStateFlags.hasVFRClearance)
                return null;
            if (!aircraft.AircraftStateFlags.awaitingTrafficInSightReport)
                return null;
            var flags = aircraft.AircraftStateFlags;
            // With a nonzero calledTrafficTargetId, the report is withheld while
            // flightServiceCommValue equals this controller's commValue. A null CommDetails gives
            // a null comm, which matches only a null flightServiceCommValue.
            if (flags.calledTrafficTargetId != 0)
            {
                string currentComm = atcAI.CommDetails?.commValue;
                if (flags.flightServiceCommValue == currentComm)
                    return null;
            }

            return new List<PlayerAction>
            {
                new VFR_ReportTrafficInSightAction(aircraft, commonData)
            };
        }
    }
}
