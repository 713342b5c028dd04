/*
 * Composes a pilot weather report call to the tuned station. The call carries the station name,
 * the frequency in use, the position relative to that station's airport, the airframe name, the
 * altitude rounded to the hundred, and weather clauses produced by PirepWeather.BuildClauses. Text
 * and spoken forms are built side by side, with digits for display and words for speech. Each
 * piece that depends on the tuned controller drops out when none is tuned, and ReturnRequest hands
 * over an AerodromeServicePirepRequest.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR Aerodrome Service PIREP (Pilot Report) action. The pilot reports position,
    /// type, altitude and observed weather to the tuned station.
    /// </summary>
    public class AerodromeServiceFilePirepAction : VFRPlayerAction
    {
        public AerodromeServiceFilePirepAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "File PIREP";
            actionLlmHint = "The pilot is filing a pilot weather report (PIREP) with flight service. Phrases: 'with a PIREP', 'pilot report', 'PIREP'.";
            passIfAnyEvaluatorsFound = true;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            ControllerAI aerodrome = aircraft.TunedControllerAI;
            string userCommName = aerodrome != null
                ? StringUtilities.CapitalizeFirstLetterInAllWords(aerodrome.CommDetails.commName) + ", "
                : "";

            string freqText = "";
            string freqSpeak = "";
            // The " on <frequency>" clause appears only when a controller is tuned and has a
            // non-empty comm value. Its format comes from ReturnTextSpeakFrequencyByComm for that
            // controller's region.
            if (aerodrome != null && !string.IsNullOrEmpty(aerodrome.CommDetails.commValue))
            {
                TextSpeakPhrase fp = StringUtilities.ReturnTextSpeakFrequencyByComm(aerodrome.CommDetails.commValue, aerodrome.Region);
                freqText = " on " + fp.text;
                freqSpeak = " on " + fp.speak;
            }

            string callsignRaw = !string.IsNullOrEmpty(aircraft.AircraftData.AirframeName)
                ? aircraft.AircraftData.AirframeName + ", "
                : "";
            // Rounds to the nearest hundred via Mathf.RoundToInt. For example, 3480 gives 34.8,
            // then 35, then 3500, while an exact half such as 2450 rounds to the even hundred,
            // 2400.
            int altRounded = Mathf.RoundToInt(aircraft.AircraftData.Altitude / 100f) * 100;
            string altDigits = altRounded.ToString();
            string altWords = StringUtilities.NumberToWords(altRounded);

            string positionDigits = "";
            string positionWords = "";
            Airport nearest = aerodrome?.Airport;
            if (nearest != null)
            {
                float distNm = TransformUtilities.WorldCoordDistanceMilesFloat(nearest.WorldCoord, aircraft.WorldPosition.worldCoord);
                // Distances under half a mile still report as 1, so the call never says zero
                // miles; 2.6 rounds to 3.
                int distInt = Mathf.Max(1, Mathf.RoundToInt(distNm));
                string bearing = StringUtilities.GetCompassDirectionCardinal(
                    TransformUtilities.WorldCoordBearingBetween(nearest.WorldCoord, aircraft.WorldPosition.worldCoord));
                // The airport's name, lower-cased and then capitalised per word, is preferred; the
                // ICAO id is used when the name is empty.
                string outward = !string.IsNullOrEmpty(nearest.name)
                    ? StringUtilities.CapitalizeFirstLetterInAllWords(nearest.name.ToLower())
                    : nearest.icaoId;
                positionDigits = $"{distInt} miles {bearing} of {outward}, ";
                positionWords = $"{StringUtilities.NumberToWords(distInt)} miles {bearing} of {outward}, ";
            }

            // Receives the airport only when a controller is tuned. The two weather clauses come
            // back through the out strings and end the transmission.
            PirepWeather.BuildClauses(aircraft, aerodrome?.Airport, commonData,
                out string weatherDigits, out string weatherWords);

            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(
                        userCommName + aircraft.AircraftData.CallsignText + freqText + " with a PIREP: " +
                        positionDigits + callsignRaw + altDigits + " feet, " + weatherDigits + ".",
                        userCommName + aircraft.AircraftData.CallsignSpoken + freqSpeak + " with a PIREP: " +
                        positionWords + callsignRaw + altWords + " feet, " + weatherWords + ".")
                }
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("pirep", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("pilot report", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new AerodromeServicePirepRequest(aircraft);
        }
    }
}
