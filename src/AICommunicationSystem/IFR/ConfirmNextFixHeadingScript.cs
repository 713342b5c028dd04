/*
 * Answers a request to confirm the aircraft's next fix or heading by restating what it is
 * currently doing. If the aircraft is on a vector segment or its current waypoint is a go-around
 * point, ScriptCommon.ReturnVectorInstruction rebuilds the current vector instruction into words,
 * info-box items and readback evaluators. Otherwise the controller states the current direct-to
 * fix, and the next one if it is part of the flight plan. When there is no current waypoint, the
 * controller says 'unable' instead. For a player aircraft, a callsign check can be queued ahead of
 * all this.
 */
using System;
using System.Linq;
using static AICommunicationSystem.ScriptCommon;

namespace AICommunicationSystem.IFR
{
    public class ConfirmNextFixHeadingScript : ScriptGenerator
    {
        /// <summary>
        /// When true, no callsign verification step is added for a player aircraft.
        /// </summary>
        private bool skipCallsign;
        
        public ConfirmNextFixHeadingScript(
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

            bool isOnVector = stateFlags.currentVectorInstruction.IsInVectorSegment;
            WaypointPath waypointPath = TargetAircraft.WaypointPath;

            if (TargetAircraft.IsPlayer && !skipCallsign)
            {
                // The callsign check is added to the script before the ATC and pilot
                // communications below, and it receives this generator and an empty phrase.
                EvaluatorCommunication checkCallsign = commScript.NewEvaluatorCommunication(true);
                checkCallsign.pushScriptOnStart =
                    new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, this, new TextSpeakPhrase(string.Empty));    
            }
            
            // If on a vector, we want to re-spit the vector
            if (isOnVector || waypointPath.CurrentWaypoint.isGoAround)
            {
                TsVectorInstruction tsInstructions =
                    ScriptCommon.ReturnVectorInstruction(TargetAircraft, ControllerAI, stateFlags.currentVectorInstruction);
                
                TextSpeakPhrase tsVectorInstruction = tsInstructions.instruction;
                
                atcComm = commScript.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(callsignText + ", " + tsVectorInstruction.text + ".",
                    callsignSpoken + ", " + tsVectorInstruction.speak + ".");
                // Copies each info-box entry from the rebuilt instruction, so the box matches what
                // is spoken.
                foreach (InfoBoxItemData.InfoBoxData headingItem in tsInstructions.infoBoxItems.infoBoxItems)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem(headingItem.title, headingItem.info);
                }

                pilotComm = commScript.NewPilotCommunication(false);

                action = pilotComm.NewAction(TargetAircraft,
                    commonData, ScriptCommon.acknowledgeInstruction, true, string.Empty, string.Empty);
                action.transmission.NewPhrase(
                    StringUtilities.CapitalizeFirstInSentence(tsVectorInstruction.text) + ", " + callsignText + ".",
                    StringUtilities.CapitalizeFirstInSentence(tsVectorInstruction.speak) + ", " + callsignSpoken + ".");

                // Replaces the action's evaluator list with a copy of the evaluators built for
                // this instruction, so the readback is checked against the same vector terms.
                action.parseEntry.parseEvaluators = tsInstructions.evaluators.ToList();
            }
            // Else if not on vector, repeat the waypoint path heading
            else
            {
                Waypoint currentWp = waypointPath.CurrentWaypoint;

                // With no current waypoint there is nothing to confirm, so the script answers
                // 'unable', takes a generic acknowledgement and returns early.
                if (currentWp.Equals(Waypoint.invalidWaypoint))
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
                string waypointId = waypointPath.CurrentWaypoint.nameId;
                string waypointSpoken = waypointPath.CurrentWaypoint.nameSpoken;

                TextSpeakPhrase tsNextWp = new TextSpeakPhrase();
                Waypoint nextWp = waypointPath.NextWaypoint;
                // The next fix is named only when it is valid and in the flight plan, which turns
                // the call into 'going direct' plus the current fix, then ', then to' plus the
                // next fix. Otherwise tsNextWp stays empty and adds nothing.
                if (!nextWp.Equals(Waypoint.invalidWaypoint) && nextWp.isInFlightPlan)
                {
                    tsNextWp = new TextSpeakPhrase(", then to " + nextWp.nameId, ", then to " + nextWp.nameSpoken);
                }
                
                atcComm = commScript.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(callsignText + ", I show you going direct " + waypointId + tsNextWp.text + ".",
                    callsignSpoken + ",  I show you going direct " + waypointSpoken + tsNextWp.speak + ".");

                pilotComm = commScript.NewPilotCommunication(false);
                string genericPhraseAck = ScriptCommon.ReturnGenericAcknowledgeInformation();
                
                action = pilotComm.NewAction(TargetAircraft,
                    commonData, ScriptCommon.acknowledgeInstruction, true, string.Empty, string.Empty);
                action.transmission.NewPhrase(StringUtilities.CapitalizeFirstInSentence(genericPhraseAck) + ", direct to " + waypointId + tsNextWp.text + ", " + callsignText + ".",
                    StringUtilities.CapitalizeFirstInSentence(genericPhraseAck) + ", direct to " + waypointSpoken + tsNextWp.speak + ", " + callsignSpoken + ".");  
                // As in the unable case, the readback gets a keyword-free evaluator flagged
                // passOnAnyResponse.
                action.parseEntry.NewEvaluator(true, 0).passOnAnyResponse = true;
            }

            return commScript;
        }

    }
}
