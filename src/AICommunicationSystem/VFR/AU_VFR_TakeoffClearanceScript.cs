/*
 * Supplies the Australian wording for a VFR takeoff clearance through overrides of a shared
 * takeoff base: wind formatting, the no-delay variant, circuit direction text, and two builders,
 * one for aircraft staying in circuits and one for departures. Both builders splice the inherited
 * wind, noDelay, circuitDirection and cautionWakeTurbulence strings into their phrases, so the
 * small overrides shape fragments that the builders then use.
 */
using UnityEngine;
using AICommunicationSystem;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// AU VFR specific: VFR takeoff clearance.
    /// Wind prefix, no delay options, caution wake turbulence.
    /// </summary>
    public class AU_VFR_TakeoffClearanceScript : VFR_TakeoffClearanceScriptBase
    {
        public AU_VFR_TakeoffClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand, AircraftData.WakeDesignation lastWakeOnRunway)
            : base(targetAircraft, controllerAI, isProxy, isCommand, lastWakeOnRunway)
        {
        }

        /// <summary>
        /// Appends ", " so the wind sits directly before "runway"; null or empty wind yields an
        /// empty string and the phrase reads "commName, runway ...".
        /// </summary>
        protected override string FormatWind(string rawWind)
        {
            if (!string.IsNullOrEmpty(rawWind))
                return rawWind + ", ";
            return string.Empty;
        }

        /// <summary>
        /// Roll 0 gives ", keep it rolling", 1 gives ", no delay", and any other value, negative
        /// included, gives ", immediate"; each starts with a comma so it attaches straight after
        /// "cleared for takeoff".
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
        /// Direction is passed through unchanged; the circuit builder appends " hand circuits" or "
        /// hand" itself.
        /// </summary>
        protected override string ProcessCircuitDirection(string rawDirection)
        {
            return rawDirection; // AU uses plain "left hand" / "right hand"
        }

        /// <summary>
        /// The ATC phrase puts the wake turbulence caution after the closing period, so when
        /// present it reads as a separate sentence.
        /// </summary>
        protected override void BuildCircuitCommunication(Script script)
        {
            string commName = ControllerAI.CommDetails.commName;

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", " + commName + ", " + wind + "runway " + tsRunway.text + ", " + "cleared for takeoff, " + circuitDirection + " hand circuits" + noDelay + "." + cautionWakeTurbulence,
                callsignSpoken + ", " + commName + ", " + wind + "runway " + tsRunway.speak + ", " + "cleared for takeoff, " + circuitDirection + " hand circuits" + noDelay + "." + cautionWakeTurbulence);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Takeoff", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction",circuitDirection + " hand");

            pilotComm = script.NewPilotCommunication();
            // The action is created with empty text, and its readback is added afterwards as a
            // phrase on its transmission.
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.takeoff, true, "", "");
            action.transmission.NewPhrase("Cleared for takeoff runway " + tsRunway.text + ", " + circuitDirection + " hand circuits, " + callsignText + ".", "Cleared for takeoff runway " + tsRunway.speak + ", " + circuitDirection + " hand circuits, " + callsignSpoken + ".");

            // A single Standalone evaluator carries both the runway and circuit direction keywords
            // and one "Negative" correction restating the full clearance.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
            evaluator.NewKeyword(circuitDirection ?? "", KeywordParseRule.Exact, "", "");
            evaluator.atcResponse.NewPhrase("Negative, " + callsignText + ", cleared for takeoff runway " + tsRunway.text + ", " + circuitDirection + " hand circuits.", "Negative, " + callsignSpoken + ", cleared for takeoff runway " + tsRunway.speak + ", " + circuitDirection + " hand circuits.");
        }

        /// <summary>
        /// Same shape as the circuit builder without the circuit direction: the readback names only
        /// runway and callsign, and the one evaluator checks only the runway.
        /// </summary>
        protected override void BuildDepartureCommunication(Script script)
        {
            string commName = ControllerAI.CommDetails.commName;

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", " + commName + ", " + wind + "runway " + tsRunway.text + ", " + "cleared for takeoff" + noDelay + "." + cautionWakeTurbulence,
                callsignSpoken + ", " + commName + ", " + wind + "runway " + tsRunway.speak + ", " + "cleared for takeoff" + noDelay + "." + cautionWakeTurbulence);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Takeoff", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Departure", "VFR Departure");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.takeoff, true, "", "");
            action.transmission.NewPhrase("Cleared for takeoff runway " + tsRunway.text + ", " + callsignText + ".", "Cleared for takeoff runway " + tsRunway.speak + ", " + callsignSpoken + ".");

            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
            evaluator.atcResponse.NewPhrase("Negative, " + callsignText + ", cleared for takeoff runway " + tsRunway.text + ".", "Negative, " + callsignSpoken + ", cleared for takeoff runway " + tsRunway.speak + ".");
        }
    }
}
