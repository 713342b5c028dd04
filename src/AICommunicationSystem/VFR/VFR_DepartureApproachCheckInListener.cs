/*
 * Handles VFR departures that have been handed to approach by a UK or AU controller.
 * ReturnRequestActions offers check-in and radio check to an airborne VFR aircraft that has been
 * handed over but has not yet checked in, and whose recorded departure airport, if any, is this
 * controller's. OnEvaluate answers the first such check-in request, marks the aircraft checked in
 * and starts radar-control service tracking on this frequency. The flightService fields it sets
 * are read by the FIS handoff and flight-info broadcast listeners.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Approach/Departure Approach Check-In Listener")]
    public class VFR_DepartureApproachCheckInListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Other regions neither answer check-ins nor offer them.
            if (atcAI.VFRAIRegion != ControllerAI.AIRegion.UK && atcAI.VFRAIRegion != ControllerAI.AIRegion.AU)
            {
                return (false, null, null);
            }

            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                // The cast yields null for any other request type, so only check-in requests are
                // considered.
                var request = atcAI.PendingRequests[i] as VFR_DepartureCheckInRequest;
                if (request == null) continue;

                var aircraft = request.Aircraft;
                if (aircraft == null) continue;

                var flags = aircraft.AircraftStateFlags;
                if (!flags.vfrDepartureHandedToApproach || flags.vfrDepartureCheckedInWithApproach)
                {
                    // Not handed to approach or already checked in: discard.
                    atcAI.HandleRequest(request);
                    continue;
                }

                // The aircraft is announced on every accepted check-in, without first checking
                // whether it is already announced.
                atcAI.AnnounceAircraft(aircraft);

                // Track the service as radar control on this approach frequency.
                flags.flightServiceType = AircraftStateFlags.FlightServiceType.RadarControl;
                flags.flightServiceCommValue = atcAI.CommDetails.commValue;
                // The start time feeds the flight-info broadcast's initial delay, since radar
                // control on an approach frequency counts as a service there.
                flags.flightServiceStartTime = Time.time;
                // Setting this flag makes later check-in requests for the aircraft be discarded
                // and removes the check-in menu.
                flags.vfrDepartureCheckedInWithApproach = true;

                atcAI.HandleRequest(request);
                return (true, new VFR_DepartureApproachCheckInScript(aircraft, atcAI, isProxy), aircraft);
            }

            return (false, null, null);
        }

        public override System.Collections.Generic.List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (atcAI.VFRAIRegion != ControllerAI.AIRegion.UK && atcAI.VFRAIRegion != ControllerAI.AIRegion.AU)
            {
                return null;
            }

            var flags = aircraft.AircraftStateFlags;
            if (!flags.isVfr) return null;
            if (!flags.vfrDepartureHandedToApproach) return null;
            if (flags.vfrDepartureCheckedInWithApproach) return null;
            // A departure from another airport is stale here (as the joins treat it), not this unit's check-in.
            if (!string.IsNullOrEmpty(flags.vfrDepartureAirportIcao) && flags.vfrDepartureAirportIcao != atcAI.Airport?.icaoId) return null;
            // The check-in is offered only while airborne.
            if (aircraft.AircraftData.IsOnGround) return null;

            var checkIn = new VFR_DepartureCheckInAction(aircraft, commonData);
            // The radio check is marked as an exclusive submenu, offered next to the check-in.
            var radioCheck = new RadioCheckAction(aircraft, commonData) { isExclusiveSubMenu = true };
            return new System.Collections.Generic.List<PlayerAction> { checkIn, radioCheck };
        }
    }
}
