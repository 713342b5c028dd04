/*
 * Supplies the UK wording for a VFR takeoff clearance. The base class provides the wind, runway,
 * delay phrase, wake caution and circuit direction, and these overrides decide how those parts are
 * formatted. The two builders then assemble the tower call and the takeoff readback, one for
 * circuit traffic and one for departing traffic. Both open with the full callsign and the tower's
 * comm name, and add info box items. Both create a takeoff action whose evaluator requires the
 * spoken runway; the circuit version also requires the circuit direction.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_TakeoffClearanceScript : VFR_TakeoffClearanceScriptBase
    {
        public UK_VFR_TakeoffClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            bool isCommand, AircraftData.WakeDesignation lastWakeOnRunway)
            : base(targetAircraft, controllerAI, isProxy, isCommand, lastWakeOnRunway) { }

        /// <summary>
        /// A non-empty wind gets a trailing ", " so it can sit directly before "runway". An empty
        /// or null wind adds nothing, giving "&lt;callsign&gt;, &lt;station&gt;, runway 27, ...".
        /// </summary>
        protected override string FormatWind(string rawWind)
        {
            // UK convention: comma separator.
            if (!string.IsNullOrEmpty(rawWind))
                return rawWind + ", ";
            return string.Empty;
        }

        /// <summary>
        /// A roll of 0 gives "keep it rolling" and 1 gives "no delay". Any other value, including a
        /// negative one, gives "immediate". The result starts with a comma and is inserted just
        /// before the closing full stop.
        /// </summary>
        protected override string GetNoDelay(int roll)
        {
            switch (roll)
            {
                case 0: return ", keep it rolling";
                case 1: return ", no delay";
                default: return ", immediate";
            }
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling for departure, say callsign.");
        }

        /// <summary>
        /// The direction is returned unchanged and used verbatim before " hand circuits". The US
        /// version instead normalises it to "left" or "right".
        /// </summary>
        protected override string ProcessCircuitDirection(string rawDirection)
        {
            return rawDirection;
        }

        protected override void BuildCircuitCommunication(Script script)
        {
            // The controller's comm name follows the callsign as the station identifier.
            string atcCallsign = ControllerAI.CommDetails.commName;
            atcComm = script.NewAtcCommunication();
            // Example: "<callsign>, <station>, <wind>, runway 27, cleared for takeoff, left hand
            // circuits, no delay." followed by any wake turbulence caution text.
            atcComm.transmission.NewPhrase(
                callsignTextFull + ", " + atcCallsign + ", " + wind + "runway " + tsRunway.text +
                ", cleared for takeoff, " + circuitDirection + " hand circuits" + noDelay + "." + cautionWakeTurbulence,
                callsignSpokenFull + ", " + atcCallsign + ", " + wind + "runway " + tsRunway.speak +
                ", cleared for takeoff, " + circuitDirection + " hand circuits" + noDelay + "." + cautionWakeTurbulence
            );
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Takeoff", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", circuitDirection + " hand");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.takeoff);
            action.transmission.NewPhrase(
                "Cleared for takeoff runway " + tsRunway.text + ", " + circuitDirection + " hand circuits, " + callsignText + ".",
                "Cleared for takeoff runway " + tsRunway.speak + ", " + circuitDirection + " hand circuits, " + callsignSpoken + "."
            );
            evaluator = action.parseEntry.NewEvaluator();
            // A null spoken runway becomes an empty keyword, so the evaluator never receives null.
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.NewKeyword(circuitDirection ?? "");
            // This correction repeats the runway and circuit direction after "Negative".
            evaluator.atcResponse.NewPhrase(
                "Negative, " + callsignText + ", cleared for takeoff runway " + tsRunway.text + ", " + circuitDirection + " hand circuits.",
                "Negative, " + callsignSpoken + ", cleared for takeoff runway " + tsRunway.speak + ", " + circuitDirection + " hand circuits."
            );
        }

        /// <summary>
        /// Same structure as the circuit clearance, without the circuit clause. Its evaluator
        /// checks only the runway.
        /// </summary>
        protected override void BuildDepartureCommunication(Script script)
        {
            string atcCallsign = ControllerAI.CommDetails.commName;
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignTextFull + ", " + atcCallsign + ", " + wind + "runway " + tsRunway.text +
                ", cleared for takeoff" + noDelay + "." + cautionWakeTurbulence,
                callsignSpokenFull + ", " + atcCallsign + ", " + wind + "runway " + tsRunway.speak +
                ", cleared for takeoff" + noDelay + "." + cautionWakeTurbulence
            );
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Takeoff", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Departure", "VFR Departure");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.takeoff);
            action.transmission.NewPhrase(
                "Cleared for takeoff runway " + tsRunway.text + ", " + callsignText + ".",
                "Cleared for takeoff runway " + tsRunway.speak + ", " + callsignSpoken + "."
            );
            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase(
                "Negative, " + callsignText + ", cleared for takeoff runway " + tsRunway.text + ".",
                "Negative, " + callsignSpoken + ", cleared for takeoff runway " + tsRunway.speak + "."
            );
        }
    }
}
