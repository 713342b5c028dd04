/*
 * Composes the inbound pilot's reply when asked to pass their message: airframe name, departure
 * label, present position and altitude, ending with "for landing". Departure and position wording
 * comes from the shared VFR_PassMessageForServiceAction helpers, each returning a digits form for
 * text and a words form for speech. The action sits in an exclusive sub-menu and returns
 * AerodromeServiceJoinMessageRequest.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR Aerodrome Service Pass-Message-Join action. The inbound pilot passes type,
    /// departure point, position, altitude and landing intention.
    /// </summary>
    public class AerodromeServicePassJoinMessageAction : VFRPlayerAction
    {
        public AerodromeServicePassJoinMessageAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Pass Message";
            actionLlmHint = "The pilot passes their inbound details to the FISO: type, departure point, position, altitude, landing intention.";
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // A null airframe name falls back to the word "aircraft".
            string typeTerm = aircraft.AircraftData.AirframeName ?? "aircraft";

            (string fromDigits, string fromWords) = VFR_PassMessageForServiceAction.ResolveDepartureLabel(aircraft, commonData);
            (string posDigits, string posWords) = VFR_PassMessageForServiceAction.ResolvePresentPosition(aircraft);
            // Rounded to the nearest hundred by adding 50, truncating and integer-dividing, so
            // 1549 gives 1500 and 1550 gives 1600. The float always holds a whole number, so the
            // int casts below lose nothing.
            float altRounded = (int)(aircraft.AircraftData.Altitude + 50f) / 100 * 100;
            string altDigits = $"altitude {(int)altRounded} feet";
            string altWords  = $"altitude {StringUtilities.NumberToWords((int)altRounded)} feet";

            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(
                        aircraft.AircraftData.CallsignText + ", " + typeTerm + " inbound from " + fromDigits + ", "
                            + posDigits + ", " + altDigits + ", for landing.",
                        aircraft.AircraftData.CallsignSpoken + ", " + typeTerm + " inbound from " + fromWords + ", "
                            + posWords + ", " + altWords + ", for landing.")
                }
            };

            // Any of "inbound", "landing" or "feet" identifies the call, and all three appear in
            // the generated wording.
            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("inbound", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("landing", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("feet", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new AerodromeServiceJoinMessageRequest(aircraft);
        }
    }
}
