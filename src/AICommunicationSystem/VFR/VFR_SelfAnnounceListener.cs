/*
 * Handles pilot self-announce calls on a unicom controller and builds the player's self-announce
 * menu from per-aircraft flags. OnEvaluate first handles pending self-announce requests. It then
 * scans the player aircraft tuned to this controller to show a one-time reminder and to track
 * air-to-ground transitions in flags such as unicomAirborneInRange and unicomPostLanding.
 * ReturnRequestActions reads those same flags to choose a departure or taxi submenu, the ground
 * menu, a pattern-intention submenu or the airborne menu. OnEvaluate returns (false, null, null)
 * on every path.
 */
using AICommunicationSystem;
using AICommunicationSystem.VFR;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Unicom/Self Announce Listener")]
    public class VFR_SelfAnnounceListener : AITaskBase
    {
        /// <summary>
        /// Shared radius for both methods, compared with the distance from the airport's world
        /// coordinate: 14.9 counts as in range, 15.1 does not, and exactly 15 is still in range in
        /// both places.
        /// </summary>
        internal const float announceRangeNm = 15f;

        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Controllers that are not unicom skip all request handling and flag tracking.
            if (!atcAI.IsUnicom) return (false, null, null);

            // Process any pending VFR_SelfAnnounce requests.
            for (int i = atcAI.PendingRequests.Count - 1; i >= 0; i--)
            {
                // Walking from the end keeps the lower indices valid if handling removes the
                // current entry; requests of other types are left untouched.
                if (atcAI.PendingRequests[i] is not VFR_SelfAnnounceRequest req) continue;
                atcAI.HandleRequest(req);
                // The current request is cleared right after handling, so it does not stay set
                // once this pass ends.
                atcAI.SetCurrentRequest(null);

                // Post-landing: once the pilot announces clear of the runway, reset the ground arrival state.
                if (req.Aircraft != null && req.Aircraft.IsPlayer
                    && req.Call == VFR_SelfAnnounceRequest.CallType.ClearOfRunway)
                {
                    // Set unicomPostLanding back afterwards so the post-landing menu stays
                    // available while taxiing in.
                    req.Aircraft.AircraftStateFlags.ResetForVFRGroundArrival(false);
                    // This must come after the reset, because ReturnRequestActions counts
                    // unicomPostLanding as landed and keeps offering Clear of runway and the
                    // taxi-to-parking choice.
                    req.Aircraft.AircraftStateFlags.unicomPostLanding = true;
                }

                // Any handled call can change which menu entries apply, so the aircraft's actions
                // are rebuilt.
                if (req.Aircraft != null)
                    atcAI.TryRefreshActions(req.Aircraft);
            }

            // For each player aircraft tuned to this unicom, show a one-time info-box reminder.
            // Also detect arrival transitions (airborne in range → on ground) and reset
            // the per-flight VFR state accordingly.
            for (int i = 0; i < atcAI.AllControlledAircraft.Count; i++)
            {
                Aircraft a = atcAI.AllControlledAircraft[i];
                if (a == null) continue;
                if (!a.IsPlayer) continue;
                // Only the player aircraft currently tuned to this controller get the reminder and
                // transition tracking.
                if (a.TunedControllerAI != atcAI) continue;

                var flags = a.AircraftStateFlags;

                // The flag is set before the event fires, so later evaluations do not raise the
                // reminder again.
                if (!flags.unicomNoAtcReminderShown)
                {
                    flags.unicomNoAtcReminderShown = true;
                    var infoBoxItem = new InfoBoxItemData { additive = true };
                    infoBoxItem.NewInfoBoxItem("CTAF / UNICOM", "No ATC on frequency<br>Announce in the blind");
                    atcAI.OnUpdateInfoBoxItems.Invoke(infoBoxItem);
                }

                // Compute whether this aircraft is currently in announce range of the airport.
                if (atcAI.Airport == null) continue;
                // Computed on every pass, so the range recorded while airborne and the range
                // checked at touchdown both reflect the current position.
                bool inAnnounceRangeMiles = TransformUtilities.WorldCoordDistanceMilesFloat(
                    atcAI.Airport.WorldCoord, a.WorldPosition.worldCoord) <= VFR_SelfAnnounceListener.announceRangeNm;

                if (!a.AircraftData.IsOnGround)
                {
                    // Airborne. Reset state so the post-landing menu is fresh
                    // when the aircraft lands.
                    flags.unicomTaxiedForCircuits = false;
                    // Actions are refreshed only when one of these flags was actually set, not on
                    // every airborne evaluation.
                    if (flags.unicomPostLanding || flags.showUnicomDepartSubMenu
                        || flags.showUnicomTaxiSubMenu)
                    {
                        flags.unicomPostLanding = false;
                        flags.showUnicomDepartSubMenu = false;
                        flags.showUnicomTaxiSubMenu = false;
                        atcAI.TryRefreshActions(a);
                    }
                    // Remember whether the aircraft is airborne in range; the post-landing
                    // menu is offered on the landing edge below.
                    flags.unicomAirborneInRange = inAnnounceRangeMiles;
                }
                else
                {
                    // Just transitioned from airborne-in-range to on-ground.
                    if (flags.unicomAirborneInRange)
                    {
                        // Clearing the flag makes this landing edge act once; setting the pattern
                        // submenu to -1 closes any open intention menu, since ReturnRequestActions
                        // tests for >= 0.
                        flags.unicomAirborneInRange = false;
                        flags.unicomPatternSubMenuCall = -1;
                        // Example: an aircraft airborne 10 miles out that touches down 16 miles
                        // from the airport passes the edge, but gets no post-landing menu.
                        if (inAnnounceRangeMiles)
                        {
                            flags.unicomPostLanding = true;
                            atcAI.TryRefreshActions(a);
                        }
                    }
                }
            }

            // The listener never hands back a script or aircraft; its work is done through the
            // flags and refreshes above.
            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // Returning null means no self-announce menu at all: non-unicom controller, AI
            // aircraft, non-VFR flight, no airport, or out of range.
            if (!atcAI.IsUnicom) return null;
            if (!aircraft.IsPlayer) return null;
            if (!aircraft.AircraftStateFlags.isVfr) return null;

            // Only present the VFR self-announce menu within range of the unicom ATCAI's airport.
            if (atcAI.Airport == null) return null;
            if (TransformUtilities.WorldCoordDistanceMilesFloat(
                    atcAI.Airport.WorldCoord, aircraft.WorldPosition.worldCoord) > announceRangeNm) return null;

            var actions = new List<PlayerAction>();
            var flags = aircraft.AircraftStateFlags;

            if (aircraft.AircraftData.IsOnGround)
            {
                // Either flag counts as landed, so the post-landing entries survive after the
                // ground-arrival reset.
                bool hasLanded = flags.hasLanded || flags.unicomPostLanding;
                // The submenus take precedence over the main ground menu, with departure checked
                // before taxi, and each ends with a cancel entry.
                if (flags.showUnicomDepartSubMenu)
                {
                    // Departure submenu: "remaining" is listed first after a circuit taxi, last otherwise.
                    int slotD = 1;
                    // After a circuit taxi, "remaining" takes slot 1 and the directions start at
                    // 2; otherwise the directions start at 1 and "remaining" takes the next free
                    // slot.
                    if (flags.unicomTaxiedForCircuits)
                        actions.Add(new VFR_SelfAnnounceAction(aircraft, commonData,
                            VFR_SelfAnnounceRequest.CallType.Departing, slotD++, "remaining", null, null));
                    foreach (string dir in VFR_SelfAnnounceAction.departDirections)
                        actions.Add(new VFR_SelfAnnounceAction(aircraft, commonData,
                            VFR_SelfAnnounceRequest.CallType.Departing, slotD++, dir, null, null));
                    if (!flags.unicomTaxiedForCircuits)
                        actions.Add(new VFR_SelfAnnounceAction(aircraft, commonData,
                            VFR_SelfAnnounceRequest.CallType.Departing, slotD++, "remaining", null, null));
                    actions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                    return actions;
                }
                if (flags.showUnicomTaxiSubMenu)
                {
                    int slotT = 1;
                    // Slots shift with this entry: after landing, parking is 1, departure 2 and
                    // circuits 3; otherwise departure is 1 and circuits 2.
                    if (hasLanded)
                    {
                        actions.Add(new VFR_SelfAnnounceAction(aircraft, commonData,
                            VFR_SelfAnnounceRequest.CallType.Taxi, slotT++, null, null, "parking"));
                    }
                    actions.Add(new VFR_SelfAnnounceAction(aircraft, commonData,
                        VFR_SelfAnnounceRequest.CallType.Taxi, slotT++, null, null, "departure"));
                    actions.Add(new VFR_SelfAnnounceAction(aircraft, commonData,
                        VFR_SelfAnnounceRequest.CallType.Taxi, slotT++, null, null, "circuits"));
                    actions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                    return actions;
                }
                if (hasLanded)
                {
                    // After landing, offer "Clear of runway" first.
                    actions.Add(new VFR_SelfAnnounceAction(aircraft, commonData,
                        VFR_SelfAnnounceRequest.CallType.ClearOfRunway, 1, null, null, null));
                }
                // The ground menu keeps fixed slots 2 to 5 whether or not slot 1 (Clear of runway)
                // is present.
                actions.Add(new VFR_SelfAnnounceTaxiExpanderAction(aircraft, commonData, 2));
                actions.Add(new VFR_SelfAnnounceAction(aircraft, commonData,
                    VFR_SelfAnnounceRequest.CallType.LineUp, 3, null, null, null));
                actions.Add(new VFR_SelfAnnounceDepartExpanderAction(aircraft, commonData, 4));
                actions.Add(new VFR_SelfAnnounceAction(aircraft, commonData,
                    VFR_SelfAnnounceRequest.CallType.Backtrack, 5, null, null, null));
                return actions;
            }

            // Airborne: if a pattern slot submenu is active, show intention choices only.
            if (flags.unicomPatternSubMenuCall >= 0)
            {
                // The stored integer is cast back to the call type, so each intention entry
                // announces that same pattern leg.
                var patternCall = (VFR_SelfAnnounceRequest.CallType)flags.unicomPatternSubMenuCall;
                int sub = 1;
                foreach (string intent in VFR_SelfAnnounceAction.patternIntentions)
                    actions.Add(new VFR_SelfAnnounceAction(aircraft, commonData,
                        patternCall, sub++, null, intent, null));
                actions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                return actions;
            }

            // Slots follow insertion order. UK: Inbound 1, OverheadJoin 2, DeadSide 3, Crosswind
            // 4, Downwind 5 up to Overflight 9. AU: Inbound 1, Crosswind 2, Downwind 3. Other
            // regions: Inbound 1, Downwind 2.
            int slot = 1;
            actions.Add(new VFR_SelfAnnounceAction(aircraft, commonData,
                VFR_SelfAnnounceRequest.CallType.Inbound, slot++, null, null, null));
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.UK)
            {
                actions.Add(new VFR_SelfAnnounceAction(aircraft, commonData,
                    VFR_SelfAnnounceRequest.CallType.OverheadJoin, slot++, null, null, null));
                actions.Add(new VFR_SelfAnnounceAction(aircraft, commonData,
                    VFR_SelfAnnounceRequest.CallType.DeadSide, slot++, null, null, null));
            }
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.UK || atcAI.VFRAIRegion == ControllerAI.AIRegion.AU)
            {
                actions.Add(new VFR_SelfAnnounceAction(aircraft, commonData,
                    VFR_SelfAnnounceRequest.CallType.Crosswind, slot++, null, null, null));
            }
            // Downwind, Base and Final use the pattern expander action with their call type,
            // unlike the single-call entries around them.
            actions.Add(new VFR_SelfAnnouncePatternExpanderAction(aircraft, commonData,
                VFR_SelfAnnounceRequest.CallType.Downwind, slot++));
            actions.Add(new VFR_SelfAnnouncePatternExpanderAction(aircraft, commonData,
                VFR_SelfAnnounceRequest.CallType.Base, slot++));
            actions.Add(new VFR_SelfAnnouncePatternExpanderAction(aircraft, commonData,
                VFR_SelfAnnounceRequest.CallType.Final, slot++));
            actions.Add(new VFR_SelfAnnounceAction(aircraft, commonData,
                VFR_SelfAnnounceRequest.CallType.GoAround, slot++, null, null, null));
            actions.Add(new VFR_SelfAnnounceAction(aircraft, commonData,
                VFR_SelfAnnounceRequest.CallType.Overflight, slot++, null, null, null));
            return actions;
        }
    }
}
