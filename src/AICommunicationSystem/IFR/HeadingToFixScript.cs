/*
 * Answers a heading-to-fix request. If the aircraft is already on a vector or heading for a
 * go-around waypoint, the controller restates that vector. Otherwise it gives a direct-to for the
 * current waypoint with a heading computed toward it. The vector wording comes from
 * ScriptCommon.ReturnVectorInstruction, fed with either the current or the custom vector
 * instruction held in the aircraft's state flags. With no current waypoint the reply is 'unable',
 * and a player aircraft first gets a callsign check unless skipCallsign is set.
 */
using System;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using static AICommunicationSystem.ScriptCommon;

namespace AICommunicationSystem.IFR
{
    public class HeadingToFixScript : ScriptGenerator
    {
        /// <summary>
        /// Set from the constructor, and switched to true by GenerateScript after it queues a
        /// callsign check.
        /// </summary>
        private bool skipCallsign;
        
        public HeadingToFixScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool skipCallsign)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsign = skipCallsign;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script commScript = new(OnScriptComplete);
            AircraftStateFlags stateFlags = TargetAircraft.AircraftStateFlags;

            // It's safe to cancel with maintain runway heading
            bool isAlreadyOnVector = stateFlags.currentVectorInstruction.IsInVectorSegment ||
                                     (!TargetAircraft.WaypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint) &&
                                      TargetAircraft.WaypointPath.CurrentWaypoint.isGoAround);
            
            WaypointPath waypointPath = TargetAircraft.WaypointPath;

            if (TargetAircraft.IsPlayer && !skipCallsign)
            {
                EvaluatorCommunication checkCallsign = commScript.NewEvaluatorCommunication(true);
                // Setting the field before this generator is handed to the callsign check means
                // any later GenerateScript call on this instance skips queuing another check.
                skipCallsign = true;
                checkCallsign.pushScriptOnStart =
                    new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, this, new TextSpeakPhrase(string.Empty));    
            }
            
            // Cancel vector instruction
            if (isAlreadyOnVector)
            {
                // Recalculates the current vector instruction before ReturnVectorInstruction reads
                // it, so the wording is built from the recalculated values rather than earlier
                // ones.
                stateFlags.currentVectorInstruction.RecalculateInstruction(); // bug fix if we have to jump back to this

                TsVectorInstruction tsInstructions =
                    ScriptCommon.ReturnVectorInstruction(TargetAircraft, ControllerAI,
                        stateFlags.currentVectorInstruction, false);
                
                TextSpeakPhrase tsVectorInstruction = tsInstructions.instruction;
                
                atcComm = commScript.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(callsignText + ", " + tsVectorInstruction.text + ".",
                    callsignSpoken + ", " + tsVectorInstruction.speak + ".");
                // Each info-box entry of the rebuilt instruction is copied into the ATC call.
                foreach (InfoBoxItemData.InfoBoxData headingItem in tsInstructions.infoBoxItems.infoBoxItems)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem(headingItem.title, headingItem.info);
                }

                pilotComm = commScript.NewPilotCommunication(false);

                action = pilotComm.NewAction(TargetAircraft,
                    commonData, ScriptCommon.acknowledgeInstruction, true, string.Empty, string.Empty);
                // The readback is the instruction with its first letter capitalized, followed by
                // the callsign; the line after replaces its evaluators with a copy of the
                // instruction's own.
                action.transmission.NewPhrase(
                    StringUtilities.CapitalizeFirstInSentence(tsVectorInstruction.text) + ", " + callsignText + ".",
                    StringUtilities.CapitalizeFirstInSentence(tsVectorInstruction.speak) + ", " + callsignSpoken + ".");

                // custom vector instruction
                action.parseEntry.parseEvaluators = tsInstructions.evaluators.ToList();
            }
            // Head to fix confirmation
            else
            {
                // No current waypoint leaves nothing to steer toward, so the controller says
                // 'unable', the pilot gives a generic acknowledgement and the method returns
                // early.
                if (waypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint))
                {
                    atcComm = commScript.NewAtcCommunication(false);
                    atcComm.transmission.NewPhrase(callsignText + ", unable.",
                        callsignSpoken + ", unable.");

                    pilotComm = commScript.NewPilotCommunication(false);
                    string unableAck = ScriptCommon.ReturnGenericAcknowledgeInformation();
                    
                    action = pilotComm.NewAction(TargetAircraft,
                        commonData, ScriptCommon.acknowledgeInstruction, true, string.Empty, string.Empty);
                    action.transmission.NewPhrase(StringUtilities.CapitalizeFirstInSentence(unableAck) + ", " + callsignText + ".",
                        StringUtilities.CapitalizeFirstInSentence(unableAck) + ", " + callsignSpoken + ".");
                    // The evaluator gets no keywords, only the passOnAnyResponse flag.
                    action.parseEntry.NewEvaluator(true, 0).passOnAnyResponse = true;
                    return commScript;
                }
                Waypoint currentWp = waypointPath.CurrentWaypoint;
                string waypointSpoken = currentWp.nameSpoken;
                
                // Real-time, updated
                stateFlags.customVectorInstruction.CalculateCustomVectorInstruction(currentWp, Waypoint.invalidWaypoint);
                
                // Uses the custom vector just recalculated toward the current waypoint, with no
                // second waypoint, and keeps only its instruction phrase; its info-box items and
                // evaluators are not used here.
                TextSpeakPhrase customVectorNewToCurrentWp =
                    ScriptCommon.ReturnVectorInstruction(TargetAircraft, ControllerAI,
                        stateFlags.customVectorInstruction, false).instruction;
                
                atcComm = commScript.NewAtcCommunication(false);
                // The waypoint's spoken name is used in both the text and speech forms of the
                // call.
                atcComm.transmission.NewPhrase(callsignText + ", " + "direct " + waypointSpoken + ", " + customVectorNewToCurrentWp.text + ".", 
                    callsignSpoken + ",  direct " + waypointSpoken + ", " + customVectorNewToCurrentWp.speak + ".");

                pilotComm = commScript.NewPilotCommunication(false);
                // This branch uses ReturnGenericAcknowledge, while the unable reply above uses
                // ReturnGenericAcknowledgeInformation.
                string genericPhraseAck = ScriptCommon.ReturnGenericAcknowledge();
                
                action = pilotComm.NewAction(TargetAircraft,
                    commonData, ScriptCommon.acknowledgeInstruction, true, string.Empty, string.Empty);
                action.transmission.NewPhrase(StringUtilities.CapitalizeFirstInSentence(genericPhraseAck) + ", direct " + 
                                              waypointSpoken + ", " + customVectorNewToCurrentWp.text + ", " + callsignText + ".",
                    StringUtilities.CapitalizeFirstInSentence(genericPhraseAck) + ", direct " + 
                                waypointSpoken + ", " + customVectorNewToCurrentWp.speak + ", " + callsignSpoken + ".");
                // As in the unable case, the readback evaluator has no keywords and is flagged
                // passOnAnyResponse.
                action.parseEntry.NewEvaluator(true, 0).passOnAnyResponse = true;
            }

            return commScript;
        }
    }
}
