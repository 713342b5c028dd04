using AICommunicationSystem;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Ground AI listener that catches <see cref="VFR_GroundFlightFollowingRequest"/>
    /// objects and VFR player pilots flagged as wanting flight following while taxiing
    /// (e.g. "<c>south with request flight following</c>"),
    /// and routes them to the actual <see cref="US_VFR_GroundFlightFollowingScript"/>.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Ground/Ground Flight Following Listener")]
    public class VFR_GroundFlightFollowingListener : AITaskBase
    {
        /// <summary>
        /// Returns the first aircraft to serve this pass, so at most one script is produced per
        /// evaluation. Non-US regions never run this listener.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            if (atcAI.VFRAIRegion != ControllerAI.AIRegion.US) return (false, null, null);

            // -------------------------------------------------------
            // Step 1: Handle any pending departure clearance or VFR_GroundFlightFollowingRequest
            // Step 2: Handle any aircraft with vfrTaxiWantsFF flag set (voice "south with request flight following")
            // -------------------------------------------------------

            // Step 1: pending departure clearances and flight-following requests.
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                if (atcAI.PendingRequests[i] is US_VFR_DepartureClearanceRequest depReq)
                {
                    // A departure clearance request in the list is passed on here. When no script
                    // comes back, the loop moves on so later requests still get evaluated.
                    var depScript = VFR_StartupRequestListener.ConsumeDepartureClearanceRequest(depReq, atcAI, isProxy);
                    if (depScript != null)
                        return (true, depScript, depReq.Aircraft);
                    continue;
                }

                if (atcAI.PendingRequests[i] is VFR_GroundFlightFollowingRequest req)
                {
                    var ffAircraft = req.Aircraft;
                    // A request with no aircraft is skipped without being handled, so it stays in
                    // the pending list.
                    if(ffAircraft == null) continue;

                    // Marks the request handled before the script is built, so a later evaluation
                    // cannot pick it up a second time.
                    atcAI.HandleRequest(req);

                    var ffScript = new US_VFR_GroundFlightFollowingScript(
                        ffAircraft, atcAI, isProxy);
                    return (true, ffScript, ffAircraft);
                }
            }
            
            // This pass only runs while comms are free, so a flagged player waits until the
            // frequency is quiet.
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US &&
                atcAI.Airport != null &&
                !atcAI.AreCommsBusy())
            {
                for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
                {
                    var ac = atcAI.VFR_ControlledAircraft[i];
                    if (ac == null || !ac.IsPlayer) continue;

                    var flags = ac.AircraftStateFlags;
                    if (!flags.vfrTaxiWantsFF) continue;

                    // Drop incoherent/stale FF-intent states before handling.
                    if (flags.vfrGroundFlightFollowingRequested ||
                        flags.usVfrDepartureWantsFF)
                    {
                        // Clearing the flag here keeps this aircraft from being re-checked on
                        // every evaluation while another flight-following state is already set.
                        flags.vfrTaxiWantsFF = false;
                        continue;
                    }

                    var ffScript = new US_VFR_GroundFlightFollowingScript(
                        ac, atcAI, isProxy);
                    // The flag is cleared before returning, so each spoken request produces
                    // exactly one flight-following script.
                    flags.vfrTaxiWantsFF = false;
                    return (true, ffScript, ac);
                }
            }
            return (false, null, null);
        }

        /// <summary>
        /// The flight-following request is offered only to a VFR aircraft on the ground at a US
        /// airport that has an approach frequency or an en-route approach handoff.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (atcAI.VFRAIRegion != ControllerAI.AIRegion.US) return null;
            if (atcAI.Airport == null) return null;
            // Flight following needs an approach frequency here or an en-route approach handoff.
            if (!atcAI.Airport.hasApproachFrequency &&
                !VFR_ServiceCoverageMonitorListener.TryGetUsEnRouteApproachHandoff(aircraft, atcAI, out _, out _, out _, excludeDestination: false))
                return null;

            var flags = aircraft.AircraftStateFlags;
            if (!flags.isVfr) return null;
            if (!aircraft.AircraftData.IsOnGround) return null;

            var actions = new List<PlayerAction>();

            // Offer flight following only while taxiing for a VFR departure.
            bool showVfrFfOnGround =
                flags.lookingForVFRDeparture &&
                !flags.lookingForVFRCircuits &&
                !flags.vfrGroundFlightFollowingRequested &&
                !flags.vfrTaxiWantsFF &&
                !flags.usVfrDepartureClearanceIssued;
            // The action stops showing once the player has asked by menu or by voice, or once a
            // departure clearance has been issued.
            if (showVfrFfOnGround)
            {
                actions.Add(
                    new US_VFR_RequestFlightFollowingGroundAction(aircraft, commonData));
            }
            // Returns null rather than an empty list when nothing applies.
            return actions.Count > 0 ? actions : null;
        }
    }
}
