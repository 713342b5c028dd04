/*
 * Builds the tool definitions a language model is offered for traffic and weather questions, and
 * the handlers that answer those calls. Each Define method returns a pair: a nested dictionary
 * shaped as a function-calling tool schema, and a short markdown-style prompt section with example
 * questions. Each Return method logs the call, passes the shared CommonData to RalroFenUtilities
 * and returns the string built there as the function result. Nothing is cached: every call builds
 * fresh objects.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalroFen
{
    public static class RalroFenModelFunctions
    {
        public static (object functionDefinition, string promptContext) DefineAircraftTrafficInfo()
        {
            // With strict set to true, an empty properties map and additionalProperties false, the
            // schema declares a call with no arguments, so the model can trigger it but cannot
            // pass values such as a callsign. The description holds the answer-format rules, such
            // as using airframe names and full airport names and summarizing long lists, because
            // it is the text the model reads when phrasing the result.
            var aircraftTrafficFunction = new Dictionary<string, object>
            {
                { "type", "function" },
                { "function", new Dictionary<string, object>
                    {
                        { "name", "get_aircraft_traffic_info" },
                        { "description", "Returns information on all nearby aircraft traffic around you, closest first. Used for situational awareness, as in things around or behind you. Each aircraft includes both aircraft_type (ICAO code like B738) and airframe_name (full name like Boeing 737-800). Always use the airframe_name when referring to aircraft type in your response (e.g., say 'Boeing 737' not 'B737'). Provide information based on relative direction and distance, starting with the closest aircraft. Returned by this function includes aircraft type, airframe name, callsign, wake_category, squawk, heading, air speed, altitude, departure airport, destination airport, current state, distance and relative position. Use full airport names not icao codes (e.g., KLAS = Las Vegas) without 'intl', 'international' or similar terms. Can be called to answer questions using an aircraft callsign e.g. 'Where is Southwest 973 going?' for individual traffic queries. Avoid replying with lists over two entries and just summarize." },
                        { "strict", true },
                        { "parameters", new Dictionary<string, object>
                            {
                                { "type", "object" },
                                { "properties", new Dictionary<string, object>() },
                                { "additionalProperties", false }
                            }
                        }
                    }
                }
            };

            // The leading and trailing newlines keep this section apart from others when several
            // are concatenated into one prompt.
            var aircraftTrafficInfoContext = "\n### get_aircraft_traffic_info Function.\nIf you need information on aircraft traffic or aircraft around you then use the get_aircraft_traffic_info function. " +
                                               "Examples to use get_aircraft_traffic_info function: 'What aircraft are in front on me?' or 'Where is southwest 312 going to?' or " +
                                               "'How far is that aircraft off to my 3 o clock?' or 'What is delta 141's air speed?'.\n";

            return (aircraftTrafficFunction, aircraftTrafficInfoContext);
        }
        
        /// <summary>
        /// findCallsign is logged and forwarded unchanged; how it narrows the result is decided
        /// inside RalroFenUtilities.ReturnTrafficContextsJson.
        /// </summary>
        public static string ReturnAircraftTrafficInfo(string findCallsign, CommonData commonData)
        {
            // Logging before the lookup means the request is recorded even if the lookup throws.
            EventLogger.Log("[LLM] ReturnAircraftTrafficInfo called with callSign: " + findCallsign, false);
            string trafficContexts = RalroFenUtilities.ReturnTrafficContextsJson(findCallsign, commonData);
            return trafficContexts;
        }
        
        public static (object functionDefinition, string promptContext) DefineWeatherInfo()
        {
            // Like the traffic tool, the parameter schema is empty, so no airport is passed in.
            // The description tells the model to assume the closest airport and to say it lacks
            // data for airports outside the returned weather. It also tells the model to report
            // QFE as unavailable, rather than compute it, when the data has no QFE field.
            var weatherInfoFunction = new Dictionary<string, object>
            {
                { "type", "function" },
                { "function", new Dictionary<string, object>
                    {
                        { "name", "get_weather_info" },
                        { "description", "Returns weather information about both airports the pilot is flying from and to. If they're asking about weather in mid flight or an airport that is not in the weather_info then respond that you don't have that information available. If airport not specified assume the closest one. Returns info on weather report time, winds heading, wind speed, visibility, altimeter, QNH, QFE, temperature, as well as transition level (also referred to as 'transition' or 'transition altitude') transition altitude, and any other relevant weather information. Use full airport names not icao codes (e.g., KLAS = Las Vegas) without 'international', 'intl' or similar terms. QNH is pronounced using letters, eg. 'q n h XXXX'. QFE is pronounced using letters, eg. 'q f e XXXX'. Altimeter is pronounced 'Altimeter XXXX.' Output rule: Always say QNH with number. Example 'QNH at location is 1234' should be said as 'Location QNH 1234'. Output rule: Always say QFE with number. Example 'QFE at location is 1001' should be said as 'Location QFE 1001'. QFE is the pressure setting adjusted for airport elevation. Output rule: QFE is ONLY available in ICAO regions (UK, Europe, Australia). If the weather data does NOT contain a QFE field, respond with 'QFE is not available in this airspace, altimeter is [value]' instead. Do NOT calculate QFE yourself. Output rule: Always say Altimeter with number. Example 'Altimeter at location is 1234' should be said as 'Location Altimeter 1234'. " },
                        { "strict", true },
                        { "parameters", new Dictionary<string, object>
                            {
                                { "type", "object" },
                                { "properties", new Dictionary<string, object>() },
                                { "additionalProperties", false }
                            }
                        }
                    }
                }
            };

            // Uses the same newline framing as the traffic section, so both can be joined into one
            // prompt.
            var weatherInfoContext = "\n### get_weather_info Function.\n\nIf you need information on or around airports weather then use the get_weather_info function. " +
                                     "Examples to use get_weather_info function: 'What's the weather at Los Angeles?' or 'Tell me the barometer, QNH, QFE, Altimeter at KLAX?' or " +
                                     "'What is the departure and arrival weather at Heathrow?' or 'what is the transition altitude at Glasgow?' or 'what are the winds at Tokyo?' or " +
                                     "'what is the wind direction and visibility?' or 'what is the transition level at KMSY?' \n";

            return (weatherInfoFunction, weatherInfoContext);
        }
        
        /// <summary>
        /// region and commonData go straight to RalroFenUtilities.ReturnWeatherContexts, so the
        /// returned text is exactly what that method builds. The only thing added here is the log
        /// line.
        /// </summary>
        public static string ReturnWeatherInfo(CommonData commonData, Phraseology region)
        {
            EventLogger.Log("[LLM] ReturnWeatherInfo called.", false);
            string weatherInfo = RalroFenUtilities.ReturnWeatherContexts(commonData, region);
            return weatherInfo;
        }
    }
}
