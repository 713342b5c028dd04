/*
 * Builds one weather message from the source aerodrome's METAR data and the pressure area at the
 * aircraft's position. Each part goes into paired text and speech builders only when its values
 * are present. A shared flag decides whether a comma separator is needed, and a fixed 'no
 * significant weather change' fills in when nothing was appended.
 */
using System.Text;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// UK FIS on-demand flight information: weather from the source aerodrome only -
    /// wind, QNH and the regional pressure setting at the pilot's position.
    /// </summary>
    public class UK_VFR_FlightInfoBroadcastScript : VFR_FlightInfoBroadcastScriptBase
    {
        public UK_VFR_FlightInfoBroadcastScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
                                                Airport sourceAirport)
            : base(targetAircraft, controllerAI, isProxy, sourceAirport)
        {
        }

        protected override TextSpeakPhrase BuildPhrase()
        {
            // With no source airport all three values are null, and each later emptiness check
            // treats null like an empty string.
            string qnh         = sourceAirport?.llmMetarData.QNH;
            string windDir     = sourceAirport?.llmMetarData.windDirectionDegrees;
            string windKnots   = sourceAirport?.llmMetarData.windSpeed;

            StringBuilder text  = new StringBuilder();
            StringBuilder speak = new StringBuilder();

            text.Append(callsignText).Append(", ");
            speak.Append(callsignSpoken).Append(", ");

            // The airport's name is preferred, falling back to its ICAO id. With neither, the
            // 'weather' lead-in is left out.
            string airportSpoken = !string.IsNullOrEmpty(sourceAirport?.name) ? sourceAirport.name : sourceAirport?.icaoId;
            if (!string.IsNullOrEmpty(airportSpoken))
            {
                text.Append(airportSpoken).Append(" weather, ");
                speak.Append(airportSpoken).Append(" weather, ");
            }

            bool appendedAny = false;

            // Wind needs both direction and speed: '250' and '12' give 'wind 250 degrees, 12
            // knots'. If either is missing, the wind is dropped entirely.
            if (!string.IsNullOrEmpty(windDir) && !string.IsNullOrEmpty(windKnots))
            {
                text.Append("wind ").Append(windDir).Append(" degrees, ").Append(windKnots).Append(" knots");
                speak.Append("wind ").Append(windDir).Append(" degrees, ").Append(windKnots).Append(" knots");
                appendedAny = true;
            }

            if (!string.IsNullOrEmpty(qnh))
            {
                if (appendedAny) { text.Append(", "); speak.Append(", "); }

                string spokenQnh = StringUtilities.AppendHectopascalsIfLow(qnh);
                text.Append("QNH ").Append(spokenQnh);
                // The text shows 'QNH' while speech spells it out letter by letter. Both forms
                // take the value returned by AppendHectopascalsIfLow.
                speak.Append("Q N H ").Append(spokenQnh);
                appendedAny = true;
            }

            // Regional pressure setting at the pilot's current position, appended only when
            // an area covers it and its value differs from the local QNH above.
            string areaName, areaValue;
            // The comparison with the local QNH is on the raw strings, not on numeric values.
            if (AreaQnh.TryResolveNamed(ControllerAI.CommonData,
                                        TargetAircraft.WorldPosition.worldCoord,
                                        out areaName, out areaValue)
                && areaValue != qnh)
            {
                string regionalPhrase = AreaQnh.FormatRps(areaName, areaValue);
                if (!string.IsNullOrEmpty(regionalPhrase))
                {
                    if (appendedAny) { text.Append(", "); speak.Append(", "); }
                    text.Append(regionalPhrase);
                    speak.Append(regionalPhrase);
                    appendedAny = true;
                }
            }

            // Example: no airport name, no wind, no QNH and no covering area leave only 'CS, no
            // significant weather change.'
            if (!appendedAny)
            {
                text.Append("no significant weather change");
                speak.Append("no significant weather change");
            }

            text.Append(".");
            speak.Append(".");

            return new TextSpeakPhrase(text.ToString(), speak.ToString());
        }
    }
}
