/*
 * GenerateScript builds one ATC transmission and one pilot readback that passes on any reply; the
 * greeting and airport name are used only outside an information aerodrome. The active runway id
 * is captured in a field during generation and written to the aircraft in OnScriptComplete, so
 * completion must follow generation. Completion also sets the circuit stage and the runway and QNH
 * flags.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// ATC response to an Aerodrome Service join request.  Gives the runway, circuit direction, wind, QNH when known and traffic; at an information aerodrome the pilot is also asked to report downwind.  On completion the aircraft is placed in the circuit.
    /// </summary>
    public class AerodromeServiceJoinInfoScript : ScriptGenerator
    {
        public AerodromeServiceJoinInfoScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        /// <summary>
        /// Null until GenerateScript runs; its value then becomes the aircraft's assigned runway on
        /// completion.
        /// </summary>
        private string activeId;

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            bool info = AerodromeServicePhrases.IsInformation(ControllerAI);

            // Called with null instead of TargetAircraft, unlike the airfield info script.
            TextSpeakPhrase runway = AerodromeServicePhrases.ActiveRunway(ControllerAI, null);
            (string qnhText, string qnhSpeak, bool qnhKnown) = AerodromeServicePhrases.Qnh(ControllerAI);
            string activityAppend = qnhKnown ? $", {qnhText}" : "";
            string activitySpeak = qnhKnown ? $", {qnhSpeak}" : "";
            string wind = AerodromeServicePhrases.SurfaceWind(ControllerAI);

            string greetingSeg = "";
            if (!info)
            {
                string greeting = ScriptCommon.GreetingOnce(ControllerAI.CommonData, TargetAircraft);
                greetingSeg = !string.IsNullOrEmpty(greeting) ? " " + greeting.Trim() : "";
            }
            // The airport name plus a trailing space, placed before "runway"; empty at an
            // information aerodrome or when there is no airport.
            string commName = !info && ControllerAI.Airport != null ? ControllerAI.Airport.name + " " : "";
            TextSpeakPhrase traffic = AerodromeServicePhrases.Traffic(ControllerAI, TargetAircraft, false);

            activeId = AerodromeServicePhrases.ActiveRunwayId(ControllerAI, null);
            string circuitDirection = ControllerAI.Airport != null && !string.IsNullOrEmpty(activeId) ? ControllerAI.Airport.GetCircuitDirection(activeId) : null;
            // Only the exact strings "left" and "right" give a circuit-hand segment; null or any
            // other value gives none.
            string circuitHandSeg = circuitDirection == "left" ? ", left-hand circuit" : circuitDirection == "right" ? ", right-hand circuit" : "";
            string windSeg = !string.IsNullOrEmpty(wind) ? ", " + wind : "";

            // closingSegText ends the ATC call in both text and speech, and closingSegSpeak ends
            // the pilot readback in both. For example, at an information aerodrome ATC ends with
            // "..., report downwind." and the pilot with "..., wilco, callsign."
            string closingSegText = info ? ", report downwind" : "";
            string closingSegSpeak = info ? ", wilco" : "";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText},{greetingSeg} {commName}runway {runway.text}{circuitHandSeg}{windSeg}{activityAppend}, {traffic.text}{closingSegText}.", $"{callsignSpoken},{greetingSeg} {commName}runway {runway.speak}{circuitHandSeg}{windSeg}{activitySpeak}, {traffic.speak}{closingSegText}.");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Readback", true, $"Runway {runway.text}{circuitHandSeg}{activityAppend}{closingSegSpeak}, {callsignText}.", $"Runway {runway.speak}{circuitHandSeg}{activitySpeak}{closingSegSpeak}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true);
            evaluator.passOnAnyResponse = true;

            return script;
        }

        public override void OnScriptComplete()
        {
            TargetAircraft.AircraftStateFlags.aerodromeServiceStage = AircraftStateFlags.AerodromeServiceStage.InCircuit;
            TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo = true;
            // The circuit reports name the runway given here.
            TargetAircraft.AircraftStateFlags.assignedRunway = activeId;
            TargetAircraft.AircraftStateFlags.hasReceivedQNH = true;
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
