using UnityEngine;
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Task listener for VFR circuit direction change requests.
    /// Detects pending VFR_CircuitDirectionChangeRequest targeting this AI and creates
    /// the appropriate region-specific change-direction script.
    /// Also provides a player action (wheel menu) ReturnRequestActions() for direct input.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Tower/Circuit Direction Change Request Listener")]
    public class VFR_CircuitDirectionChangeRequestListener : AITaskBase
    {
        /// <summary>
        /// Returns on the first matching request, so at most one direction change is handled per
        /// evaluation; later requests wait for a later tick.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];
                Aircraft aircraft = request.Aircraft;

                if (request is VFR_CircuitDirectionChangeRequest)
                {
                    AircraftStateFlags flags = aircraft.AircraftStateFlags;

                    // Parse runway/direction from the transcript, default to opposite of current
                    string newDirection = ParseDirectionFromVoice(atcAI.CommonData);
                    if (string.IsNullOrEmpty(newDirection))
                    {
                        string runwayId = !string.IsNullOrEmpty(flags.vfrCircuitRunway)
                            ? flags.vfrCircuitRunway
                            : flags.assignedRunway;
                        // With no override and no airport, the current direction is taken as
                        // "left", so the default new direction becomes "right".
                        string currentDir = string.IsNullOrEmpty(flags.overrideCircuitDirection)
                            ? (atcAI.Airport?.GetCircuitDirection(runwayId) ?? "left")
                            : flags.overrideCircuitDirection;
                        // Any value other than "right", including an unexpected string, flips to
                        // "left".
                        newDirection = currentDir == "right" ? "left" : "right";
                    }

                    // The override is written before the region switch, so it stays set even when
                    // the region is unknown and no script is made.
                    flags.overrideCircuitDirection = newDirection;

                    EventLogger.Log($"[VFR - Debug] CircuitDirectionChange: {aircraft.AircraftData.CallsignText} → {newDirection}", true);

                    ScriptGenerator changeScript;
                    switch (atcAI.VFRAIRegion)
                    {
                        case ControllerAI.AIRegion.US:
                            changeScript = new US_VFR_CircuitDirectionChangeScript(aircraft, atcAI, isProxy, newDirection);
                            break;
                        case ControllerAI.AIRegion.UK:
                            changeScript = new UK_VFR_CircuitDirectionChangeScript(aircraft, atcAI, isProxy, newDirection);
                            break;
                        case ControllerAI.AIRegion.AU:
                            changeScript = new AU_VFR_CircuitDirectionChangeScript(aircraft, atcAI, isProxy, newDirection);
                            break;
                        default:
                            EventLogger.Log("[VFR - Debug] VFR_CircuitDirectionChangeRequestListener: Error.. unknown AI Region supplied", true);
                            // An unknown region still consumes the request so it is not retried
                            // every tick, and the loop goes on to later requests.
                            atcAI.HandleRequest(request);
                            continue;
                    }

                    atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(request);
                    return (true, changeScript, aircraft);
                }
            }

            return (false, null, null);
        }

        /// <summary>
        /// Extract "left" or "right" from the speech transcription.
        /// Returns null if not found — caller will default to opposite of current.
        /// </summary>
        private static string ParseDirectionFromVoice(CommonData commonData)
        {
            // Falls back to the previous utterance only when the current word list is empty.
            var words = commonData.SpeechTranscription.Words;
            if (words.Count == 0)
                words = commonData.SpeechTranscription.LastWords;

            // Scan for a direction keyword — "request left" / "request right" / "right downwind" etc.
            foreach (string word in words)
            {
                // Only trailing punctuation is stripped; the first "left" or "right" in word order
                // wins, so "right ... left" yields "right".
                string w = word.ToLower().TrimEnd(',', '.', '!', '?');
                if (w == "right") return "right";
                if (w == "left")  return "left";
            }

            return null;
        }

        /// <summary>
        /// Player action trigger — shows "Change Circuit Direction" in wheel menu
        /// when aircraft is in a circuit and on tower frequency.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // Each guard hides the wheel action; the aircraft must be at this airport,
            // VFR-cleared, circuit-seeking and not yet cleared to land.
            if (VFR_TowerJoinCheckInAction.IsAwaitingTowerCheckIn(aircraft, atcAI)) return null;
            if (aircraft.AircraftStateFlags.hasDescentInstruction) return null;
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            if (!aircraft.AircraftStateFlags.hasVFRClearance) return null;
            if (!aircraft.AircraftStateFlags.lookingForVFRCircuits) return null;
            if (aircraft.AircraftStateFlags.hasLandingClearance) return null;
            // On the ground only when ready for departure and not yet cleared for takeoff
            if (aircraft.AircraftData.IsOnGround)
            {
                // On the ground the change is offered only between ready-for-departure and takeoff
                // clearance.
                if (!aircraft.AircraftStateFlags.isReadyForDeparture) return null;
                if (aircraft.AircraftStateFlags.hasTakeoffClearance) return null;
            }

            return new List<PlayerAction> { new VFR_CircuitDirectionChangeAction(aircraft, commonData, atcAI) };
        }
    }
}
