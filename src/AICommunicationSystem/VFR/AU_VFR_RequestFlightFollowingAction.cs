/*
 * Builds the player's radio call asking approach for flight following, along with the keywords
 * that recognise it when spoken. The constructor sets the menu label, the language-model hint and
 * the match mode, then calls RegenerateAction. That method composes callsign, airframe name,
 * present position, rounded altitude, a QNH suffix and a request tail, taking the position, QNH
 * and tail from the shared VFR_PassMessageForServiceAction helpers. ReturnRequest records the
 * chosen service type on the aircraft's state flags and hands back the request object.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR "Request Flight Following" action. The pilot passes type, position and
    /// altitude and requests flight following from approach.
    /// </summary>
    public class AU_VFR_RequestFlightFollowingAction : VFRPlayerAction
    {
        public AU_VFR_RequestFlightFollowingAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Request Flight Following";
            actionLlmHint = "The pilot wants Surveillance Information Service from approach. Common phrases: 'Request flight following.', 'Request surveillance information service.'";
            passIfAnyEvaluatorsFound = true;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string callsignRaw = aircraft.AircraftData.AirframeName ?? "aircraft";
            // Rounds to the nearest hundred feet by adding 50, truncating to int and
            // integer-dividing. For example, 2449 gives 2499, then 24, then 2400, while 2450 gives
            // 2500. Altitudes from 0 up to 49 feet give 0.
            int altRounded = (int)(aircraft.AircraftData.Altitude + 50f) / 100 * 100;
            string altDigits = $"{altRounded} feet";
            string altWords  = $"{StringUtilities.NumberToWords(altRounded)} feet";

            (string posDigits, string posWords) = VFR_PassMessageForServiceAction.ResolvePresentPosition(aircraft);
            (string qnhDigits, string qnhWords) = VFR_PassMessageForServiceAction.ResolveQnhSuffix(aircraft);
            (string tailDigits, string tailWords) = VFR_PassMessageForServiceAction.ResolveServiceRequestTail(aircraft, commonData);

            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(
                        aircraft.AircraftData.CallsignText + ", " + callsignRaw + ", " + posDigits + ", altitude " + altDigits + qnhDigits + ", request flight following" + tailDigits + ".",
                        aircraft.AircraftData.CallsignSpoken + ", " + callsignRaw + ", " + posWords + ", altitude " + altWords + qnhWords + ", request flight following" + tailWords + ".")
                }
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            // Any of three phrases identifies the call: the plain "flight following", the longer
            // service name, or its short form "sis".
            parseEvaluator.keywords.Add(new ParseKeyword("flight following", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("surveillance information", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("sis", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // The flag is set before the request is built, so the request and anything reading the
            // flags afterwards already see FlightFollowing.
            aircraft.AircraftStateFlags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.FlightFollowing;
            return new VFR_RequestServiceRequest(aircraft);
        }
    }
}
