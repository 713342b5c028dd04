/*
 * Composes the pilot's reply when asked to pass their message for traffic information, in one of
 * two shapes chosen by IsOnGround when RegenerateAction runs. On the ground the call is the
 * airframe name plus "on the ground, request traffic information". Airborne, it gives airframe
 * name, departure label, present position and rounded altitude, taken from the shared
 * VFR_PassMessageForServiceAction helpers. The action lives in an exclusive sub-menu and returns
 * AerodromeServiceTrafficInfoMessageRequest.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR Aerodrome Service Pass-Message-TrafficInfo action. Fires AerodromeServiceTrafficInfoMessage.
    /// Wording adapts to ground vs airborne (ground: simple
    /// "Type on the ground, request traffic information.").
    /// </summary>
    public class AerodromeServicePassTrafficInfoMessageAction : VFRPlayerAction
    {
        public AerodromeServicePassTrafficInfoMessageAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Pass Message";
            actionLlmHint = "The pilot passes their details after being asked to pass their message: type, route, position, altitude.";
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string typeTerm = aircraft.AircraftData.AirframeName ?? "aircraft";

            (string fromDigits, string fromWords) = VFR_PassMessageForServiceAction.ResolveDepartureLabel(aircraft, commonData);
            (string posDigits, string posWords) = VFR_PassMessageForServiceAction.ResolvePresentPosition(aircraft);
            // Nearest hundred feet by adding 50 and then truncating division: 2980 gives 3030,
            // then 30, then 3000.
            float altRounded = (int)(aircraft.AircraftData.Altitude + 50f) / 100 * 100;
            string altDigits = $"altitude {(int)altRounded} feet";
            string altWords  = $"altitude {StringUtilities.NumberToWords((int)altRounded)} feet";

            // Read once per regeneration, so the wording follows the aircraft's state when the
            // phrase was last rebuilt, not when it is sent.
            bool onGround = aircraft.AircraftData.IsOnGround;

            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    onGround
                        ? new TextSpeakPhrase(
                            aircraft.AircraftData.CallsignText + ", " + typeTerm + " on the ground, request traffic information.",
                            aircraft.AircraftData.CallsignSpoken + ", " + typeTerm + " on the ground, request traffic information.")
                        : new TextSpeakPhrase(
                            aircraft.AircraftData.CallsignText + ", " + typeTerm + " from " + fromDigits + ", " + posDigits + ", " + altDigits + ".",
                            aircraft.AircraftData.CallsignSpoken + ", " + typeTerm + " from " + fromWords + ", " + posWords + ", " + altWords + ".")
                }
            };

            // The keywords span both shapes: "traffic" and "ground" occur in the ground call, and
            // "feet" in the airborne one.
            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("traffic", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("feet", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("ground", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new AerodromeServiceTrafficInfoMessageRequest(aircraft);
        }
    }
}
