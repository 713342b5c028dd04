/*
 * Builds the menu entry asking for the opposite circuit direction. The constructor works out the
 * current direction once, flips it, and uses the result for the label, hint, phrase and keywords.
 * ReturnRequest returns a direction change request that receives only the aircraft.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class VFR_CircuitDirectionChangeAction : VFRPlayerAction
    {
        /// <summary>
        /// Used only in the constructor, for the airport lookup and the region choice.
        /// </summary>
        private ControllerAI atcAI;
        private string requestedDirection;

        public VFR_CircuitDirectionChangeAction(Aircraft aircraft, CommonData commonData, ControllerAI atcAI)
            : base(aircraft, commonData)
        {
            this.atcAI = atcAI;

            // A circuit-specific runway wins. The assigned runway is the fallback when it is null
            // or empty.
            string runway = aircraft.AircraftStateFlags.vfrCircuitRunway;
            if (string.IsNullOrEmpty(runway))
                runway = aircraft.AircraftStateFlags.assignedRunway;

            // Start from the airport's recommendation (or a prior override) and flip it
            string currentDirection = aircraft.AircraftStateFlags.overrideCircuitDirection;
            if (string.IsNullOrEmpty(currentDirection) && atcAI.Airport != null)
                currentDirection = atcAI.Airport.GetCircuitDirection(runway);
            // Anything other than exactly "right" flips to "right". A current "left" gives
            // "right", and so does a missing value when there is no override and no airport.
            requestedDirection = currentDirection == "right" ? "left" : "right";

            // US labels read "Traffic", AU labels "Circuit" and every other region "Circuits". So
            // a current left circuit in the US yields "Request Right Traffic".
            string plural = atcAI.VFRAIRegion == ControllerAI.AIRegion.US ? "Traffic"
                                : (atcAI.VFRAIRegion == ControllerAI.AIRegion.AU ? "Circuit" : "Circuits");
            actionName = $"Request {StringUtilities.CapitalizeFirstLetterInAllWords(requestedDirection)} {plural}";
            actionLlmHint = $"The pilot is requesting {requestedDirection} hand circuit direction instead of the standard pattern. " +
                            $"Common phrases: 'Request {requestedDirection} circuits.', 'Request {requestedDirection} traffic.'.";
            priority = 6;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            // The phrase always says "circuits", whatever the region-specific label says.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, request {requestedDirection} circuits.",
                    $"{aircraft.AircraftData.CallsignSpoken}, request {requestedDirection} circuits.")
            };

            ParseEvaluator element = new ParseEvaluator();
            element.keywords.Add(new ParseKeyword($"request {requestedDirection}", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword($"{requestedDirection} circuits", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword($"{requestedDirection} traffic", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword($"{requestedDirection} circuit", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword($"{requestedDirection} pattern", KeywordParseRule.Exact));
            // These two keywords name no direction, so they apply whichever way the circuit is
            // being flipped.
            element.keywords.Add(new ParseKeyword("opposite direction", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("opposite circuit", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(element);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_CircuitDirectionChangeRequest(aircraft);
        }
    }
}
