/*
 * Turns pending VFR go-around requests into region-specific go-around scripts and decides when a
 * go-around action is offered for an aircraft. OnEvaluate scans the controller's pending requests
 * in order and acts on the first VFR_GoAroundRequest only. It takes the runway and circuit
 * direction from the aircraft's flags, announces the aircraft, marks the request handled and
 * returns the script. ReturnRequestActions gates the player action on the aircraft being airborne,
 * VFR and in a circuit or arrival state.
 */
using UnityEngine;
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Task listener for VFR go-around requests.
    /// Detects pending VFR_GoAroundRequest targeting this AI and creates
    /// the appropriate region-specific go-around script.
    /// Also provides a player action (wheel menu) ReturnRequestActions() for direct input.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Tower/Go Around Request Listener")]
    public class VFR_GoAroundRequestListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];
                Aircraft aircraft = request.Aircraft;

                if (request is VFR_GoAroundRequest)
                {
                    AircraftStateFlags flags = aircraft.AircraftStateFlags;
                    // The circuit runway takes priority; the assigned runway is used only when
                    // vfrCircuitRunway is null or empty.
                    string runwayId = !string.IsNullOrEmpty(flags.vfrCircuitRunway)
                        ? flags.vfrCircuitRunway
                        : flags.assignedRunway;
                    // A runtime override wins; otherwise the airport's direction for that runway
                    // is used, and "left" only when Airport or its answer is null. Example: no
                    // override and the airport returns "right" gives a go-around continuing right.
                    string direction = string.IsNullOrEmpty(flags.overrideCircuitDirection)
                        ? (atcAI.Airport?.GetCircuitDirection(runwayId) ?? "left")
                        : flags.overrideCircuitDirection;

                    EventLogger.Log($"[VFR - Debug] GoAroundRequest: {aircraft.AircraftData.CallsignText} initiating go-around, runway={runwayId}, direction={direction}", true);

                    ScriptGenerator goAroundScript;
                    switch (atcAI.VFRAIRegion)
                    {
                        case ControllerAI.AIRegion.US:
                            goAroundScript = new US_VFR_PlayerGoAroundScript(aircraft, atcAI, isProxy, direction, runwayId);
                            break;
                        case ControllerAI.AIRegion.UK:
                            goAroundScript = new UK_VFR_PlayerGoAroundScript(aircraft, atcAI, isProxy, direction, runwayId);
                            break;
                        case ControllerAI.AIRegion.AU:
                            goAroundScript = new AU_VFR_PlayerGoAroundScript(aircraft, atcAI, isProxy, direction, runwayId);
                            break;
                        // An unrecognised region falls back to the US script, so the request is
                        // still consumed rather than left pending.
                        default:
                            goAroundScript = new US_VFR_PlayerGoAroundScript(aircraft, atcAI, isProxy, direction, runwayId);
                            break;
                    }

                    // Only one request is handled per call; any later go-around requests stay
                    // pending for subsequent evaluations.
                    atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(request);
                    return (true, goAroundScript, aircraft);
                }
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            // Only on VFR aircraft that aren't already executing a go-around
            if (aircraft.AircraftData.IsOnGround) return null;
            if (!flags.isVfr) return null;
            // Stops a second go-around being offered while one is already under way.
            if (flags.isVfrGoAround) return null;

            // Offered when in landing phase, circuit intentions or final reported,
            // sequenced awaiting clearance, or awaiting a traffic-in-sight report.
            bool freshEntry = flags.isLandingPhase
                           || flags.hasReportedCircuitIntentions
                           || flags.hasReportedFinal
                           || flags.sequencedAwaitingClearance
                           || flags.awaitingTrafficInSightReport;

            if (!freshEntry) return null;

            var action = new VFR_GoAroundRequestAction(aircraft, commonData);
            // The action is returned for any of the five states above, but showAction is set only
            // in the landing phase; an aircraft that has merely reported circuit intentions gets
            // it with showAction false.
            action.showAction = flags.isLandingPhase;
            return new List<PlayerAction> { action };
        }
    }
}
