/*
 * Composes the full flight-following request: callsign, airframe, present position, rounded
 * altitude, an optional QNH suffix and a service tail. Position, QNH and tail come from three
 * static helpers on `VFR_PassMessageForServiceAction`, each returning a text form and a spoken
 * form. On selection it records FlightFollowing as the requested service type and returns the
 * generic `VFR_RequestServiceRequest`, which reads that flag.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Facility-aware pass-message + request-service for VFR "Flight Following" (Approach) or "VFR Advisories" (TRACON).
    /// </summary>
    public class US_VFR_RequestFlightFollowingAction : VFRPlayerAction
    {
        public US_VFR_RequestFlightFollowingAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Flight Following";
            actionLlmHint = "The pilot wants VFR Flight Following from approach control. Common phrases: 'Request flight following.', 'Request VFR advisories.'";
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Falls back to the word "aircraft" when no airframe name is set.
            string airframeName = aircraft.AircraftData.AirframeName ?? "aircraft";
            // Round to the nearest 100 ft: ATC expects a clean block altitude.
            int altitudeRounded = (int)(aircraft.AircraftData.Altitude + 50f) / 100 * 100;
            // Rounding adds 50 and then truncates through integer division. For example, 2449
            // gives 2499 / 100 * 100 = 2400, and 2450 gives 2500.
            string altitude = $"{altitudeRounded} feet";

            (string positionText, string positionSpoken) = VFR_PassMessageForServiceAction.ResolvePresentPosition(aircraft);

            (string qnhSuffixText, string qnhSuffixSpoken) = VFR_PassMessageForServiceAction.ResolveQnhSuffix(aircraft);

            (string requestTailText, string requestTailSpoken) = VFR_PassMessageForServiceAction.ResolveServiceRequestTail(aircraft, commonData);

            // Spoken altitude uses words, so the text and speech forms differ only in how numbers
            // are written.
            string altitudeSpoken = StringUtilities.NumberToWords(altitudeRounded) + " feet";
            string callsign = aircraft.AircraftData.CallsignText;
            string callsignSpoken = aircraft.AircraftData.CallsignSpoken;

            transmission = new Transmission();
            // The QNH suffix and request tail are appended with no separator added here, so any
            // comma or spacing must come from the helpers.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    callsign + ", " + airframeName + ", " + positionText + ", altitude " + altitude + qnhSuffixText + ", request flight following" + requestTailText + ".",
                    callsignSpoken + ", " + airframeName + ", " + positionSpoken + ", altitude " + altitudeSpoken + qnhSuffixSpoken + ", request flight following" + requestTailSpoken + ".")
            };

            var parseEval = new ParseEvaluator();
            parseEval.keywords.Add(new ParseKeyword("flight following", KeywordParseRule.Exact));
            // Both the singular and plural "VFR advisory" forms match, as well as "radar
            // advisories".
            parseEval.keywords.Add(new ParseKeyword("vfr advisories", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("vfr advisory", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("radar advisories", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // The shared service request learns the service type only through this flag.
            aircraft.AircraftStateFlags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.FlightFollowing;
            return new VFR_RequestServiceRequest(aircraft);
        }
    }
}
