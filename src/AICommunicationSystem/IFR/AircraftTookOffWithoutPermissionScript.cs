/*
 * Builds the exchange for an aircraft rolling without takeoff clearance. The controller orders an
 * immediate stop, the pilot gives a hesitant acknowledgement, and any reply from the player is
 * accepted.
 */
using UnityEngine;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Fired when an aircraft begins its takeoff roll without holding takeoff clearance.
    /// Issues an immediate scold telling it to stop.
    /// </summary>
    public class AircraftTookOffWithoutPermissionScript : ScriptGenerator
    {
        public AircraftTookOffWithoutPermissionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(callsignText + ", IMMEDIATELY! IMMEDIATELY STOP your takeoff roll! You do not have takeoff clearance!", callsignSpoken + ", IMMEDIATELY! IMMEDIATELY STOP your takeoff roll! You do not have takeoff clearance!");

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);

            action.transmission.NewPhrase("Umm, roger that, " + callsignText + ".", "Umm, roger that, " + callsignSpoken + ".");

            // The evaluator sets no keyword, and passOnAnyResponse lets whatever the pilot says
            // count as the readback, so no particular wording is required.
            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
            evaluator.passOnAnyResponse = true;

            return script;
        }
    }
}
