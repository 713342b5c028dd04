/*
 * Builds the approach controller's go-around instruction. It first assigns the altitude of the
 * first waypoint in the flight plan's go-around path, then turns it into a phrase using the
 * destination transition altitude. It tells the aircraft to fly runway heading or centerline and
 * maintain that altitude, and it checks the readback for the exact altitude. When the script
 * finishes, the controller refreshes its actions for the aircraft.
 */
using System;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    public class TraconInitiateGoAroundScript : ScriptGenerator
    {
        public TraconInitiateGoAroundScript
        (
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy
        )
            :base
            (
                targetAircraft,
                controllerAI,
                isProxy
            )
        {
            
        }

        public override
        Script
        GenerateScript
        ()
        {
            var commonData = ControllerAI.CommonData;
           
            Script _script = new Script(OnScriptComplete);

            var aircraftStateFlags = TargetAircraft.AircraftStateFlags;
            var flightPlan = TargetAircraft.FlightPlan;
            var phraseology = ControllerAI.Region;
            // The go-around altitude is the planned altitude of the first waypoint in the
            // go-around path.
            var tempAlt = flightPlan.goAround.ReturnFirstWaypointInPath().plannedAlt;
            aircraftStateFlags.SetAssignedAltitude(tempAlt, useMetricAltitude, TargetAircraft.ReturnRouteBearing());
            // Marks this altitude as already spoken, since the transmission below states it.
            aircraftStateFlags.lastSpokenAltitude = aircraftStateFlags.assignedAltitude;
            
            // Uses the destination transition altitude, not the origin one, because the go-around
            // happens at arrival. Int32.Parse throws if the value is not numeric.
            int transitionAltitude = Int32.Parse(TargetAircraft.FlightPlan.planDestinationTransitionAltitude);
            var tsClimbAlt = StringUtilities.ReturnAltitudeDynamic
            (
                aircraftStateFlags.assignedAltitude,
                transitionAltitude,
                phraseology, out _, false, useMetricAltitude
            );

            // FAA regions say "runway heading"; all others say "runway centerline".
            var rwyOrCl = (int) ControllerAI.Region == (int)Phraseology.FAA ? "Fly runway heading" : "Fly runway centerline";
            atcComm = _script.NewAtcCommunication();
            atcComm.transmission.NewPhrase
            (
                $"{callsignText}, I'm going to bring you around for another try. {rwyOrCl}, maintain {tsClimbAlt.text}.",
                $"{callsignSpoken}, I'm going to bring you around for another try. {rwyOrCl}, maintain {tsClimbAlt.speak}."
            );
            // The info-box text says "Fly Runway Heading" whatever rwyOrCl holds.
            atcComm.infoBoxItemData.NewInfoBoxItem("Go Around Instruction", "Fly Runway Heading");
            atcComm.infoBoxItemData.NewInfoBoxItem("Maintain", tsClimbAlt.text ?? "");

            pilotComm = _script.NewPilotCommunication();
            action = pilotComm.NewAction
            (
                TargetAircraft,
                commonData,
                ScriptCommon.goAround,
                true
            );

            var genericAck = StringUtilities.CapitalizeFirstInSentence(ScriptCommon.ReturnGenericAcknowledge());
            action.transmission.NewPhrase
            (
                $"{genericAck}, {rwyOrCl}, maintain {tsClimbAlt.text}, {callsignText}.",
                $"{genericAck}, {rwyOrCl}, maintain {tsClimbAlt.speak}, {callsignSpoken}."
            );
            
            evaluator = action.parseEntry.NewEvaluator();
            // The readback passes when it contains the altitude as an exact number.
            evaluator.NewKeyword(tsClimbAlt.text ?? "", KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase(tsClimbAlt);

            return _script;
        }

        public override
        void
        OnScriptComplete()
        {
            // Lets the controller re-check the aircraft for its next action once the instruction
            // is done.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
