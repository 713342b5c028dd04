/*
 * Builds one pilot action that reports the aircraft's callsign and current altitude, with one
 * evaluator for the callsign and one for the altitude. The altitude is rounded to a whole number,
 * passed through RoundToNearestHundred and raised to at least 1000. It is then formatted against
 * the origin transition altitude for the controller's phraseology.
 */
using UnityEngine;
using static StringUtilities;
using static AICommunicationSystem.ScriptCommon;

namespace AICommunicationSystem.IFR
{
    public class VerifyCallsignAltitudeScript : ScriptGenerator
    {
        public VerifyCallsignAltitudeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(
            targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign/Altitude", true, $"{callsignText}.",
                callsignSpoken);

            // Example: 1234.6 becomes 1235 before RoundToNearestHundred. Any result under 1000,
            // such as from a reading of 640, is raised to 1000 by the next check.
            float currentAltitude = ExtensionMethods.RoundToNearestHundred(
                Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude));

            if (currentAltitude < 1000)
                currentAltitude = 1000;

            // The origin transition altitude string must hold a whole number, because int.Parse
            // throws on empty or non-numeric text.
            int transitionAltitude = int.Parse(TargetAircraft.FlightPlan.planOriginTransitionAltitude);
            
            Phraseology phraseology = ControllerAI.Region;
            TextSpeakPhrase altitudePhrase =
                StringUtilities.ReturnAltitudeDynamic((int)currentAltitude,
                    transitionAltitude, phraseology, out bool isFlightLevel, false,
                    useMetricAltitude);
            

            action.transmission.NewPhrase($"{callsignText}, {altitudePhrase.text}.",
                $"{callsignSpoken}, {altitudePhrase.speak}.");

            evaluator = action.parseEntry.NewEvaluator();
            // The callsign number must be matched; the reply set here asks the aircraft to say its
            // callsign.
            evaluator.NewKeyword(callsignNumber, KeywordParseRule.CallsignExactNumeric);

            evaluator.atcResponse.NewPhrase("Aircraft calling, say callsign.");

            evaluator = action.parseEntry.NewEvaluator();
            // A three-, four- or five-digit number other than the callsign number counts as the altitude.
            evaluator.NewKeyword("XXX", KeywordParseRule.NumericFormat, callsignNumber);
            evaluator.NewKeyword("XXXX", KeywordParseRule.NumericFormat, callsignNumber);
            evaluator.NewKeyword("XXXXX", KeywordParseRule.NumericFormat, callsignNumber);
            // Spoken forms such as "flight level", "FL", "thousand" and "hundred" are accepted
            // along with the numeric forms.
            evaluator.NewKeyword("flight level", KeywordParseRule.Exact);
            evaluator.NewKeyword("FL", KeywordParseRule.Exact);
            evaluator.NewKeyword("thousand", KeywordParseRule.Exact);
            evaluator.NewKeyword("hundred", KeywordParseRule.Exact);

            evaluator.atcResponse.NewPhrase($"{callsignText}, say altitude.",
                $"{callsignSpoken}, say altitude.");

            return script;
        }
    }
}
