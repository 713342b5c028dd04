/*
 * Supplies the US/Canada wording for a VFR takeoff clearance, building on the base class's wind,
 * runway, delay, wake caution and circuit direction parts. The circuit builder clears the aircraft
 * for takeoff, tells it to make left or right traffic and report midfield downwind, and sets the
 * aircraft's report-downwind flag. For an intersection departure, both builders add "at <taxiway>"
 * to the ATC phrase, but the readbacks and correction phrases name only the runway. Each evaluator
 * requires the spoken runway; the circuit evaluator also requires the direction.
 */
namespace AICommunicationSystem.VFR
{
    using UnityEngine;

    /// <summary>
    /// US/Canada VFR takeoff clearance.
    /// Circuit departures are told to make left or right traffic and report midfield downwind.
    /// </summary>
    public class US_VFR_TakeoffClearanceScript : VFR_TakeoffClearanceScriptBase
    {
        public US_VFR_TakeoffClearanceScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool isCommand,
            AircraftData.WakeDesignation lastWakeOnRunway)
            : base(targetAircraft, controllerAI, isProxy, isCommand, lastWakeOnRunway)
        {
        }

        /// <summary>
        /// Same rule as the UK version: a trailing ", " after a non-empty wind, and nothing for an
        /// empty one.
        /// </summary>
        protected override string FormatWind(string rawWind)
        {
            // Comma separator after the wind.
            return string.IsNullOrEmpty(rawWind)
                ? string.Empty
                : rawWind + ", ";
        }

        /// <summary>
        /// A roll of 0 gives "no delay" and every other value gives "immediate". Unlike the UK
        /// version, there is no "keep it rolling".
        /// </summary>
        protected override string GetNoDelay(int roll)
        {
            switch (roll)
            {
                case 0:  return ", no delay";
                default: return ", immediate";
            }
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling tower, say callsign.");
        }

        /// <summary>
        /// "Right-hand" becomes "right", while an empty or unrecognised direction becomes "left".
        /// </summary>
        protected override string ProcessCircuitDirection(string rawDirection)
        {
            // Normalize to "right" if the direction mentions it, otherwise "left".
            return rawDirection.ToLower().Contains("right") ? "right" : "left";
        }

        protected override void BuildCircuitCommunication(Script script)
        {
            // For an intersection departure this reads "runway 27 at <taxiway>"; otherwise it is
            // just "runway 27". The second string builds the spoken form the same way.
            string rwySpoken = isIntersectionDeparture
                ? "runway " + tsRunway.text + " at " + intersectionTaxiwayText
                : "runway " + tsRunway.text;
            string rwySpokenSpeak = isIntersectionDeparture
                ? "runway " + tsRunway.speak + " at " + intersectionTaxiwaySpeak
                : "runway " + tsRunway.speak;

            // The flag is set when the script is generated, before the clearance is actually
            // transmitted.
            TargetAircraft.AircraftStateFlags.atcRequestedReportDownwind = true;

            atcComm = script.NewAtcCommunication();
            // Example: "<callsign>, <wind>, runway 27, cleared for takeoff, make left traffic,
            // report midfield downwind, no delay." followed by any wake caution text.
            atcComm.transmission.NewPhrase(
                callsignText + ", " + wind + rwySpoken + ", cleared for takeoff, make " + circuitDirection +
                " traffic, report midfield downwind" + noDelay + "." + cautionWakeTurbulence,
                callsignSpoken + ", " + wind + rwySpokenSpeak + ", cleared for takeoff, make " + circuitDirection +
                " traffic, report midfield downwind" + noDelay + "." + cautionWakeTurbulence
            );
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Takeoff", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Traffic Pattern", "Make " + circuitDirection + " traffic");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.takeoff);
            // Read-back: "Runway 27, cleared for takeoff, left traffic, <callsign>"
            // (No "make " prefix on the pilot side.)
            action.transmission.NewPhrase(
                "Runway " + tsRunway.text + ", cleared for takeoff, " + circuitDirection + " traffic, " + callsignText + ".",
                "Runway " + tsRunway.speak + ", cleared for takeoff, " + circuitDirection + " traffic, " + callsignSpoken + "."
            );
            // The runway and direction are required in the readback. The intersection taxiway is
            // not.
            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.NewKeyword(circuitDirection ?? "");
            // The correction names the runway without the intersection.
            evaluator.atcResponse.NewPhrase(
                "Negative, " + callsignText + ", cleared for takeoff runway " + tsRunway.text + ", " + circuitDirection + " traffic.",
                "Negative, " + callsignSpoken + ", cleared for takeoff runway " + tsRunway.speak + ", " + circuitDirection + " traffic."
            );
        }

        protected override void BuildDepartureCommunication(Script script)
        {
            // Same intersection handling as the circuit builder.
            string rwySpoken = isIntersectionDeparture
                ? "runway " + tsRunway.text + " at " + intersectionTaxiwayText
                : "runway " + tsRunway.text;
            string rwySpokenSpeak = isIntersectionDeparture
                ? "runway " + tsRunway.speak + " at " + intersectionTaxiwaySpeak
                : "runway " + tsRunway.speak;

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText + ", " + wind + rwySpoken + ", cleared for takeoff" + noDelay + "." + cautionWakeTurbulence,
                callsignSpoken + ", " + wind + rwySpokenSpeak + ", cleared for takeoff" + noDelay + "." + cautionWakeTurbulence
            );
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Takeoff", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Departure", "VFR Departure");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.takeoff);
            // Two readback phrasings are registered, one without the runway and one with it.
            action.transmission.NewPhrase(
                "Cleared for takeoff, " + callsignText + ".",
                "Cleared for takeoff, " + callsignSpoken + "."
            );
            action.transmission.NewPhrase(
                "Runway " + tsRunway.text + ", cleared for takeoff, " + callsignText + ".",
                "Runway " + tsRunway.speak + ", cleared for takeoff, " + callsignSpoken + "."
            );
            evaluator = action.parseEntry.NewEvaluator();
            // Only the spoken runway is a keyword for this evaluator.
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase(
                "Negative, " + callsignText + ", cleared for takeoff runway " + tsRunway.text + ".",
                "Negative, " + callsignSpoken + ", cleared for takeoff runway " + tsRunway.speak + "."
            );
        }
    }
}
