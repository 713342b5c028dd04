/*
 * Builds the pilot's VFR pass message for a flight-service request, in a display text and a
 * separately worded spoken form: callsign, airframe, route, present position, rounded altitude, an
 * optional QNH and "VFR". RegenerateAction fills the transmission from the static resolvers and
 * registers the keywords used to match the player's reply, and ReturnRequest creates the service
 * request once the action is chosen. The resolvers are internal static so the transit pass message
 * can reuse the same route, position and QNH wording. Each resolver returns a (text, spoken) pair
 * and falls back to a generic word or an empty suffix, not null, when data is missing.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Pass-message transmission for a flight service request: route, present position, altitude and QNH.
    /// </summary>
    public class VFR_PassMessageForServiceAction : VFRPlayerAction
    {
        /// <summary>
        /// An airport within this many miles is named as the position reference ahead of any VOR.
        /// </summary>
        private const float airportReferenceMaxNm = 20f;
        /// <summary>
        /// Search radius for the nearest VOR, and also the farthest an airport may be and still be
        /// named when no VOR is closer; beyond both the position reads "present position".
        /// </summary>
        private const float vorReferenceMaxNm = 80f;

        public VFR_PassMessageForServiceAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Pass Message";
            priority = 5;
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;
            // Builds the transmission and keywords at once, after the base fields above are set,
            // so the action is complete as soon as it exists.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string airframe = aircraft.AircraftData.AirframeName ?? "aircraft";
            // The cast binds before the division, so this rounds to the nearest hundred feet: 2449
            // becomes 2499, then 24, then 2400, while 2450 becomes 2500. Integer division
            // truncates toward zero, so -80 gives -30, then 0.
            int altitude = (int)(aircraft.AircraftData.Altitude + 50f) / 100 * 100;
            string altitudeText = altitude + " feet";
            string altitudeSpoken = StringUtilities.NumberToWords(altitude) + " feet";
            var (routeClauseText, routeClauseSpoken) = ResolveRouteClause(aircraft, commonData);
            var (positionText, positionSpoken) = ResolvePresentPosition(aircraft);
            // The QNH suffix carries its own leading space and is empty when no value is found,
            // which is why the template appends it straight after the altitude with no comma.
            var (qnhSuffixText, qnhSuffixSpoken) = ResolveQnhSuffix(aircraft);

            transmission = new Transmission();
            transmission.textSpeakPhrases = new System.Collections.Generic.List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, {airframe}, {routeClauseText}, {positionText}, altitude {altitudeText}{qnhSuffixText}, VFR.",
                    $"{aircraft.AircraftData.CallsignSpoken}, {airframe}, {routeClauseSpoken}, {positionSpoken}, altitude {altitudeSpoken}{qnhSuffixSpoken}, VFR.")
            };

            // The three exact keywords are words that occur in the message itself, so a reply that
            // follows the message can match this action.
            ParseEvaluator parser = new ParseEvaluator();
            parser.keywords.Add(new ParseKeyword("vfr", KeywordParseRule.Exact, "", ""));
            parser.keywords.Add(new ParseKeyword("feet", KeywordParseRule.Exact, "", ""));
            parser.keywords.Add(new ParseKeyword("from", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(parser);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_PassMessageServiceRequest(aircraft);
        }

        /// <summary>Departure/destination clause (full text + spoken airport names).</summary>
        internal static (string text, string spoken) ResolveRouteClause(Aircraft aircraft, CommonData commonData)
        {
            var (departureText, departureSpoken) = ResolveDepartureLabel(aircraft, commonData);
            var (destinationText, destinationSpoken) = ResolveDestinationLabel(aircraft, commonData);

            // A flight is local only when the departure ICAO is present and equals the destination
            // ignoring case, e.g. "EGKB" and "egkb". An empty departure never counts as local, so
            // a flight plan with no airports gives "from departure to destination".
            string departure = aircraft.FlightPlan?.planDepartureIcao;
            string destination = aircraft.FlightPlan?.planDestinationIcao;
            if (!string.IsNullOrEmpty(departure) && string.Equals(departure, destination, System.StringComparison.OrdinalIgnoreCase))
            {
                return ($"on a local flight from {departureText}", $"on a local flight from {departureSpoken}");
            }

            return ($"from {departureText} to {destinationText}", $"from {departureSpoken} to {destinationSpoken}");
        }

        /// <summary>Optional destination suffix for flight-service requests (local flights return empty).</summary>
        internal static (string text, string spoken) ResolveServiceRequestTail(Aircraft aircraft, CommonData commonData)
        {
            // Same local-flight test as the route clause. A local flight adds nothing; otherwise
            // both forms start with a space so they can be appended directly after other text.
            string departure = aircraft.FlightPlan?.planDepartureIcao;
            string destination = aircraft.FlightPlan?.planDestinationIcao;
            if (!string.IsNullOrEmpty(departure) && string.Equals(departure, destination, System.StringComparison.OrdinalIgnoreCase))
            {
                return (string.Empty, string.Empty);
            }

            var (destinationText, destinationSpoken) = ResolveDestinationLabel(aircraft, commonData);
            return ($" to {destinationText}", $" to {destinationSpoken}");
        }

        /// <summary>
        /// Picks the label in three steps: the word "destination" when no ICAO is filed; the
        /// airport's parsed name, used for both text and speech, when the airport data knows the
        /// ICAO and the parsed name is not empty; otherwise the raw ICAO as text, with a spoken
        /// form made by the registration converter.
        /// </summary>
        internal static (string text, string spoken) ResolveDestinationLabel(Aircraft aircraft, CommonData commonData)
        {
            string destinationIcao = aircraft.FlightPlan?.planDestinationIcao;
            if (string.IsNullOrEmpty(destinationIcao))
            {
                return ("destination", "destination");
            }

            if (commonData?.AirportData != null)
            {
                Airport destinationAirport = commonData.AirportData.ReturnAirportByIcao(destinationIcao);
                if (destinationAirport != null && !string.IsNullOrEmpty(destinationAirport.name))
                {
                    string airportName = WordConverter.ParseAirportName(destinationAirport.name).Trim();
                    if (!string.IsNullOrEmpty(airportName))
                    {
                        return (airportName, airportName);
                    }
                }
            }

            return (destinationIcao, StringUtilities.ParseRegistrationToSpoken(destinationIcao).Trim());
        }

        /// <summary>
        /// Same three-step choice as the destination label, with "departure" as the placeholder
        /// when no departure ICAO is filed.
        /// </summary>
        internal static (string text, string spoken) ResolveDepartureLabel(Aircraft aircraft, CommonData commonData)
        {
            string departureIcao = aircraft.FlightPlan?.planDepartureIcao;
            if (string.IsNullOrEmpty(departureIcao))
            {
                return ("departure", "departure");
            }

            if (commonData?.AirportData != null)
            {
                Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(departureIcao);
                if (departureAirport != null && !string.IsNullOrEmpty(departureAirport.name))
                {
                    string airportName = WordConverter.ParseAirportName(departureAirport.name).Trim();
                    if (!string.IsNullOrEmpty(airportName))
                    {
                        return (airportName, airportName);
                    }
                }
            }

            return (departureIcao, StringUtilities.ParseRegistrationToSpoken(departureIcao).Trim());
        }

        /// <summary>
        /// No suffix is given for FAA-region controllers or when the tuned airport's METAR reports
        /// pressure in inches. Otherwise the value is taken, in order, from the tuned airport's
        /// METAR, then AreaQnh for the aircraft's position, then the closest airport's METAR unless
        /// that one is in inches. If all three are empty, nothing is added.
        /// </summary>
        internal static (string text, string spoken) ResolveQnhSuffix(Aircraft aircraft)
        {
            if (aircraft.TunedControllerAI?.Region == Phraseology.FAA)
            {
                return (string.Empty, string.Empty);
            }

            if (aircraft.TunedControllerAI?.Airport?.llmMetarData is LLMFormattedMetar tunedMetar && tunedMetar.qnhIsInches)
            {
                return (string.Empty, string.Empty);
            }

            string qnh = aircraft.TunedControllerAI?.Airport?.llmMetarData.QNH;
            if (string.IsNullOrEmpty(qnh))
            {
                qnh = AreaQnh.Resolve(aircraft.TunedControllerAI != null ? aircraft.TunedControllerAI.CommonData : null,
                    aircraft.WorldPosition.worldCoord);
            }
            if (string.IsNullOrEmpty(qnh) && aircraft.ReturnClosestAirport()?.llmMetarData is LLMFormattedMetar nearMetar && !nearMetar.qnhIsInches)
            {
                qnh = nearMetar.QNH;
            }

            if (string.IsNullOrEmpty(qnh))
            {
                return (string.Empty, string.Empty);
            }

            string qnhSpoken = StringUtilities.AppendHectopascalsIfLow(qnh);
            // Both forms start with a space so they follow the altitude directly; only the spoken
            // form spells the letters apart, while the value string is shared.
            return ($" on QNH {qnhSpoken}", $" on Q N H {qnhSpoken}");
        }

        /// <summary>
        /// Measures from the given airport, as the transit message does with the tuned controller's
        /// airport. With no airport, or one without a name, it falls back to the nearest
        /// airport-or-VOR search below.
        /// </summary>
        internal static (string text, string spoken) ResolvePositionRelativeToAirport(Aircraft aircraft, Airport airport)
        {
            if (airport == null || string.IsNullOrEmpty(airport.name))
            {
                return ResolvePresentPosition(aircraft);
            }

            string airportName = WordConverter.ParseAirportName(airport.name).Trim();
            return BuildPositionPhrase(aircraft.WorldPosition.worldCoord, airport.WorldCoord, airportName, airportName);
        }

        /// <summary>Position as miles and cardinal bearing from the nearest airport or VOR.</summary>
        internal static (string text, string spoken) ResolvePresentPosition(Aircraft aircraft)
        {
            WorldCoordinate aircraftCoord = aircraft.WorldPosition.worldCoord;
            Airport nearestAirport = aircraft.ReturnNearestAirportToPosition();
            // A missing or nameless nearest airport gets float.MaxValue, which fails both airport
            // checks and lets any VOR found win the comparison below.
            float airportDistanceNm = nearestAirport != null && !string.IsNullOrEmpty(nearestAirport.name)
                ? TransformUtilities.WorldCoordDistanceMilesFloat(nearestAirport.WorldCoord, aircraftCoord)
                : float.MaxValue;

            if (airportDistanceNm <= airportReferenceMaxNm)
            {
                string airportName = WordConverter.ParseAirportName(nearestAirport.name).Trim();
                return BuildPositionPhrase(aircraftCoord, nearestAirport.WorldCoord, airportName, airportName);
            }

            // Worked cases: airport at 30 miles and VOR at 25 gives the VOR; airport 30, VOR 40
            // gives the airport through the next check; airport 90 with no VOR within 80 gives
            // "present position". An equal distance goes to the VOR.
            if (NearestVorResolver.TryGetNearest(aircraftCoord, vorReferenceMaxNm, out string vorIdent, out var vorCoord, out float vorDistanceNm)
                && vorDistanceNm <= airportDistanceNm)
            {
                return BuildPositionPhrase(aircraftCoord, vorCoord, $"the {vorIdent} VOR", $"the {vorIdent} V O R");
            }

            if (airportDistanceNm <= vorReferenceMaxNm)
            {
                string airportName = WordConverter.ParseAirportName(nearestAirport.name).Trim();
                return BuildPositionPhrase(aircraftCoord, nearestAirport.WorldCoord, airportName, airportName);
            }

            return ("present position", "present position");
        }

        private static (string text, string spoken) BuildPositionPhrase(
            WorldCoordinate aircraftCoord,
            WorldCoordinate referenceCoord,
            string referenceText,
            string referenceSpoken)
        {
            // Distance is rounded to whole miles with a floor of one, so an aircraft 0.3 miles
            // away is reported as 1. Bearing runs from the reference to the aircraft, so the
            // cardinal word says where the aircraft lies relative to the reference.
            int distanceNm = Mathf.Max(1, Mathf.RoundToInt(TransformUtilities.WorldCoordDistanceMilesFloat(referenceCoord, aircraftCoord)));
            string bearing = StringUtilities.GetCompassDirectionCardinal(TransformUtilities.WorldCoordBearingBetween(referenceCoord, aircraftCoord));

            string text = $"{distanceNm} miles {bearing} of {referenceText}";
            // The text form uses digits, while the spoken form converts the distance to words.
            string spoken = $"{StringUtilities.NumberToWords(distanceNm)} miles {bearing} of {referenceSpoken}";
            return (text, spoken);
        }
    }
}
