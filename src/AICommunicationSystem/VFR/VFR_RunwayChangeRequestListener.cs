/*
 * Handles a VFR aircraft's request to use a different active runway, either on the ground before
 * departure or in the air before landing. OnEvaluate takes the first VFR_RunwayChangeRequest and
 * lists the active runways for that phase other than the assigned one. It then builds a
 * region-specific script, passing along the runway the player already picked if that runway is
 * still in the list. Requests with no alternative runway, or with an unknown region, are handled
 * without a script. ReturnRequestActions uses the same runway list, so the menu appears only when
 * a change is possible, and it expands into one numbered action per runway when the sub-menu flag
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem.VFR {
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Common/Runway Change Request Listener")]
    public class VFR_RunwayChangeRequestListener : AITaskBase {
        public override (
            bool,
            ScriptGenerator,
            Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy) {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++) {
                AtcRequestBase request = atcAI.PendingRequests[i];
                Aircraft aircraft = request.Aircraft;
                if (!(request is VFR_RunwayChangeRequest))
                    continue;
                // Ground position decides the phase: on the ground the departure-active runways
                // are offered, and in the air the arrival-active ones.
                bool isDeparture = aircraft.AircraftData.IsOnGround;
                List<RunwayDetails> availableRunways = GetAvailableRunways(atcAI, aircraft, isDeparture);
                // With no alternative runway, the request is handled without a script and the scan
                // moves on to the next request.
                if (availableRunways.Count == 0) {
                    atcAI.HandleRequest(request);
                    continue;
                }
                // A runway chosen from the sub-menu is used only if it is still in the current
                // list; e.g. an aircraft that picked runway 27 after 27 stopped being active gets
                // the script without a preset runway.
                string preSelected = aircraft.AircraftStateFlags.requestedRunwayChange;
                bool preSelectedValid = !string.IsNullOrEmpty(preSelected)
                                        && availableRunways.Any(r => r.runwayIdentifier == preSelected);
                ScriptGenerator newScript;
                switch (atcAI.VFRAIRegion) {
                    case ControllerAI.AIRegion.US:
                        newScript = preSelectedValid
                            ? new US_VFR_RunwayChangeScript(aircraft, atcAI, isProxy, isDeparture, availableRunways, preSelected)
                            : new US_VFR_RunwayChangeScript(aircraft, atcAI, isProxy, isDeparture, availableRunways);
                        break;
                    case ControllerAI.AIRegion.UK:
                        newScript = preSelectedValid
                            ? new UK_VFR_RunwayChangeScript(aircraft, atcAI, isProxy, isDeparture, availableRunways, preSelected)
                            : new UK_VFR_RunwayChangeScript(aircraft, atcAI, isProxy, isDeparture, availableRunways);
                        break;
                    case ControllerAI.AIRegion.AU:
                        newScript = preSelectedValid
                            ? new AU_VFR_RunwayChangeScript(aircraft, atcAI, isProxy, isDeparture, availableRunways, preSelected)
                            : new AU_VFR_RunwayChangeScript(aircraft, atcAI, isProxy, isDeparture, availableRunways);
                        break;
                    default:
                        EventLogger.Log("[VFR - Debug] VFR_RunwayChangeRequestListener: Error.. unknown AI Region supplied");
                        atcAI.HandleRequest(request);
                        continue;
                }
                // The pre-selection is cleared once a script is built, so a later request starts
                // without the old choice.
                aircraft.AircraftStateFlags.requestedRunwayChange = null;
                atcAI.AnnounceAircraft(aircraft);
                atcAI.HandleRequest(request);
                return (true, newScript, aircraft);
            }
            return (false, null, null);
        }

        /// <summary>
        /// Returns an empty list when the controller has no airport. Otherwise it keeps the runways
        /// active for the phase and drops the one matching the aircraft's assigned runway; with a
        /// null assigned runway nothing matches and every active runway is kept.
        /// </summary>
        static List<RunwayDetails> GetAvailableRunways(ControllerAI atcAI, Aircraft aircraft, bool isDeparture) {
            if (atcAI.Airport == null)
                return new List<RunwayDetails>();
            string currentRunway = aircraft.AircraftStateFlags.assignedRunway;
            return atcAI.Airport.runways
                .Where(r => (isDeparture ? r.isActiveDeparture : r.isActiveArrival))
                .Where(r => r.runwayIdentifier != currentRunway)
                .ToList();
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI,
            CommonData commonData) {
            if (VFR_TowerJoinCheckInAction.IsAwaitingTowerCheckIn(aircraft, atcAI))
                return null;
            if (aircraft.AircraftStateFlags.hasDescentInstruction)
                return null;
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft))
                return null;
            // On the ground the aircraft must hold taxi instructions but not yet be ready for
            // departure or cleared for takeoff. In the air it must hold a VFR clearance, be flying
            // circuits or have reported circuit intentions, and lack a landing clearance.
            bool onGround = aircraft.AircraftData.IsOnGround;
            if (onGround) {
                if (!aircraft.AircraftStateFlags.hasTaxiInstructions)
                    return null;
                if (aircraft.AircraftStateFlags.isReadyForDeparture)
                    return null;
                if (aircraft.AircraftStateFlags.hasTakeoffClearance)
                    return null;
                // Only VFR ground calls qualify — an IFR aircraft taxiing out is out of scope
                if (!aircraft.AircraftStateFlags.lookingForVFRCircuits &&
                    !aircraft.AircraftStateFlags.lookingForVFRDeparture)
                    return null;
            } else {
                if (!aircraft.AircraftStateFlags.hasVFRClearance)
                    return null;
                // Landing is only published once an intention exists
                if (!aircraft.AircraftStateFlags.lookingForVFRCircuits &&
                    !aircraft.AircraftStateFlags.hasReportedCircuitIntentions)
                    return null;
                if (aircraft.AircraftStateFlags.hasLandingClearance)
                    return null;
            }

            // onGround is passed as isDeparture, so the menu lists exactly the runways OnEvaluate
            // will offer.
            List<RunwayDetails> availableRunways = GetAvailableRunways(atcAI, aircraft, onGround);
            // Single runway: no alternative exists, so publishing would open an empty list
            if (availableRunways.Count == 0)
                return null;

            if (aircraft.AircraftStateFlags.showRunwayChangeSubMenu) {
                var subActions = new List<PlayerAction>();
                // Numbering starts at 1 and follows runway list order; e.g. two alternative
                // runways give items 1 and 2, then the cancel entry.
                int roleNumber = 1;
                foreach (RunwayDetails rwy in availableRunways) {
                    subActions.Add(new VFR_RunwayChangeIntentionAction(
                        aircraft,
                        commonData,
                        atcAI,
                        rwy.runwayIdentifier,
                        roleNumber));
                    roleNumber++;
                }
                subActions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                return subActions;
            }

            // Without the sub-menu flag, a single request action is shown instead of the runway
            // list.
            return new List<PlayerAction> {
                new VFR_RunwayChangeRequestAction(aircraft, commonData, atcAI)
            };
        }
    }
}
