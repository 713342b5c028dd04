/*
 * Answers a pilot's with-you check-in for the first pending GenericWithYou request and marks that
 * request handled. The reply is NoFlightPlanScript when the aircraft has no flight plan, otherwise
 * the aircraft is announced and VerifyCallsignAltitudeScript is returned. The check-in is offered
 * to the player only for airborne aircraft not yet announced here and not on an approach TRACON
 * handles.
 */
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Center/Center With You")]
    public class CenterWithYouListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];

                if (!(request is GenericWithYou))
                {
                    continue;
                }

                Aircraft associatedAircraft = request.Aircraft;

                // This path does not call AnnounceAircraft, so the aircraft stays unannounced to
                // this controller.
                if (!associatedAircraft.AircraftStateFlags.hasFlightPlan)
                {
                    var hasNoFlightPlanScript = new NoFlightPlanScript(associatedAircraft, atcAI, isProxy);
                    atcAI.HandleRequest(request);

                    return (true, hasNoFlightPlanScript, request.Aircraft);
                }

                // CenterRadarContact acts only on aircraft for which ReturnAircraftAnnounced is
                // true, and ReturnRequestActions below stops offering the check-in once it is.
                atcAI.AnnounceAircraft(associatedAircraft);

                atcAI.HandleRequest(request);
                var scriptToReturn = new VerifyCallsignAltitudeScript(associatedAircraft, atcAI, isProxy);
                return (true, scriptToReturn, associatedAircraft);
            }

            return (false, null, null);
        }

        public override System.Collections.Generic.List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI,
            CommonData commonData)
        {
            if (atcAI.ReturnAircraftAnnounced(aircraft))
            {
                return null;
            }

            var flags = aircraft.AircraftStateFlags;

            if (aircraft.AircraftData.IsOnGround)
            {
                return null;
            }

            // Skip aircraft on an approach that TRACON already handles.
            if (flags.isOnApproach && flags.traconHandlesApproach)
            {
                return null;
            }

            return new System.Collections.Generic.List<PlayerAction>()
            {
                new GenericWithYouAction(aircraft, commonData, false, string.Empty)
            };
        }
    }
}
