/*
 * Builds a request to cross a US Class B, C or D surface area. The phrase includes an optional
 * station prefix, callsign, optional airframe, position relative to the tuned controller's airport
 * and an altitude that is omitted when it rounds to zero. Position comes from
 * `VFR_PassMessageForServiceAction.ResolvePositionRelativeToAirport`. Selection returns a
 * `VFR_RequestTransitRequest`.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Pilot request to transition (cross) through a Class B/C/D zone without landing.
    /// Player-fluid: accepts callsign, position (airport or "N miles south"), optional altitude.
    /// </summary>
    public class US_VFR_RequestTransitAction : VFRPlayerAction
    {
        /// <summary>
        /// Holds the class letter word used in both the label and the phrase.
        /// </summary>
        private readonly string className;

        public US_VFR_RequestTransitAction(Aircraft aircraft, CommonData commonData, UsSurfaceClass surfaceClass) : base(aircraft, commonData)
        {
            // Charlie and Bravo map to their own names, and any other surface class value becomes
            // "Delta".
            className = surfaceClass == UsSurfaceClass.Charlie ? "Charlie" : (surfaceClass == UsSurfaceClass.Bravo ? "Bravo" : "Delta");
            actionName = "Request " + className + " Transition";
            actionLlmHint = "The pilot is requesting to transition (cross) through the Class B/C/D airspace without landing. Common phrases: 'Request transition through the Bravo/Charlie/Delta', 'Request transition through your airspace', 'Transitioning southbound through the Class Delta'.";
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The null-conditional chain yields an empty station when no controller or comm
            // details exist, and the prefix then disappears.
            var station = aircraft.TunedControllerAI?.CommDetails?.commName ?? string.Empty;
            var stationPrefix = string.IsNullOrEmpty(station) ? string.Empty : station + ", ";
            var airframe = aircraft.AircraftData.AirframeName ?? string.Empty;
            // The airframe is inserted after the callsign only when it is known.
            var airframeSuffix = string.IsNullOrEmpty(airframe) ? string.Empty : ", " + airframe;

            (string positionText, string positionSpoken) = VFR_PassMessageForServiceAction.ResolvePositionRelativeToAirport(aircraft, aircraft.TunedControllerAI?.Airport);

            // Rounded to the nearest hundred with no clamp, so a value below 50 ft becomes 0.
            int altitudeRounded = Mathf.RoundToInt(aircraft.AircraftData.Altitude / 100f) * 100;
            // A zero or negative rounded altitude drops the " at …" part entirely. For example,
            // 1249 ft gives " at 1200", and 30 ft gives nothing.
            string altitudeText = altitudeRounded > 0 ? $" at {altitudeRounded}" : string.Empty;
            string altitudeSpoken = altitudeRounded > 0 ? " at " + StringUtilities.NumberToWords(altitudeRounded) : string.Empty;

            transmission = new Transmission();
            // The text and spoken forms differ in callsign, position and altitude wording, and
            // share the class name.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    stationPrefix + aircraft.AircraftData.CallsignText + airframeSuffix + ", " + positionText + altitudeText +
                        ", request transition through the Class " + className + ".",
                    stationPrefix + aircraft.AircraftData.CallsignSpoken + airframeSuffix + ", " + positionSpoken + altitudeSpoken +
                        ", request transition through the Class " + className + ".")
            };

            var parseEval = new ParseEvaluator();
            // "transition" and "transit" each match on their own, so "request transit" adds no new
            // match beyond them.
            parseEval.keywords.Add(new ParseKeyword("transition", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("request transit", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("transit", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // The request carries only the aircraft; the class is not passed on.
            return new VFR_RequestTransitRequest(aircraft);
        }
    }
}
