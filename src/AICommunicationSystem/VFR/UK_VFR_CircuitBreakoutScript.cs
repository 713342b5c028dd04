/*
 * Builds the UK breakout instruction for an aircraft taken off its approach: three phrasings that
 * turn it in breakoutDirection and ask for a downwind report, an info-box line without the
 * direction, and a readback that repeats the turn.
 */
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// UK circuit breakout script.
    /// Used by UK_VFR_ValidatorAI.ExecuteOrbit().
    /// Instructs the aircraft to break off from final and rejoin the circuit from downwind.
    /// </summary>
    public class UK_VFR_CircuitBreakoutScript : VFR_CircuitBreakoutScriptBase
    {
        public UK_VFR_CircuitBreakoutScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string breakoutDirection)
            : base(targetAircraft, controllerAI, isProxy, breakoutDirection) { }

        protected override void BuildBreakoutCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication();

            // breakoutDirection is inserted as given, so "right" produces ", turn right, rejoin
            // and report downwind, due to traffic.". This script uses no traffic clause or
            // reportTraffic suffix.
            atcComm.transmission.NewPhrase(
                $"{callsignText}, turn {breakoutDirection}, rejoin and report downwind, due to traffic.",
                $"{callsignSpoken}, turn {breakoutDirection}, rejoin and report downwind, due to traffic.");

            atcComm.transmission.NewPhrase(
                $"{callsignText}, apologies, turn {breakoutDirection}, rejoin and report downwind, due to traffic.",
                $"{callsignSpoken}, apologies, turn {breakoutDirection}, rejoin and report downwind, due to traffic.");

            atcComm.transmission.NewPhrase(
                $"{callsignText}, break off approach, turn {breakoutDirection} and rejoin, report downwind.",
                $"{callsignSpoken}, break off approach, turn {breakoutDirection} and rejoin, report downwind.");

            // The info box leaves out the turn direction; only the phrases and the readback carry
            // it.
            atcComm.infoBoxItemData.NewInfoBoxItem("Instruction", "Rejoin circuit, report downwind");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            // Readback example with "right": "Turning right, will report downwind, " then the
            // callsign.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Turning {breakoutDirection}, will report downwind, {callsignText}.",
                $"Turning {breakoutDirection}, will report downwind, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator();
        }
    }
}
