/*
 * Defines the player's turbulence report. The constructor takes the name from ScriptCommon, sets
 * an LLM hint and priority 15, and calls RegenerateAction. That method formats the aircraft's
 * present altitude against the closest airport's transition level and metric setting. It then
 * builds a callsign message with that altitude and an evaluator of report phrases. ReturnRequest
 * yields a TurbulencePirepReportRequest, which the pirep listener answers with a turbulence
 * evaluator script.
 */
using System.Collections.Generic;
using AICommunicationSystem;

namespace AICommunicationSystem
{
    public class TurbulencePirepAction : PlayerAction
    {
        public TurbulencePirepAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = ScriptCommon.submitTurbulencePirep;
            actionLlmHint = "The pilot is reporting turbulence. Common phrases: 'We are experiencing turbulence.', 'Turbulence reported.'.";
            // One below the icing action's priority of 16.
            priority = 15;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The cast truncates toward zero, so an altitude of 12000.7 becomes 12000 before
            // formatting.
            int aircraftAltitude = (int)aircraft.AircraftData.Altitude;
            // The transition level reads the closest airport, falling back to zero when there is none.
            // The metric check below also guards against a null airport.
            int aircraftTransitionLevel = aircraft.ReturnClosestAirport()?.transitionLevel ?? 0;

            // Metric is used only when the airport uses it and the build enables it.
            bool usesMetricAltitude = (aircraft.ReturnClosestAirport()?.usesMetricAltitude ?? false) &&
                                      commonData.VersionMaster.BuildVersion.EnableMetricAltitude;

            // The out value is discarded; only the text and speak forms of the result go into the
            // message.
            TextSpeakPhrase altitudeTextSpeak = StringUtilities.ReturnAltitudeDynamic(aircraftAltitude,
                                                                                         aircraftTransitionLevel,
                                                                                         aircraft.AircraftData.Region,
                                                                                         out _,
                                                                                         false,
                                                                                         usesMetricAltitude);

            // A comma separates the altitude in this message; the icing message has none.
            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>
                {
                    new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, experiencing turbulence, {altitudeTextSpeak.text}.", $"{aircraft.AircraftData.CallsignSpoken}, experiencing turbulence, {altitudeTextSpeak.speak}.")
                }
            };

            // The evaluator is created through parseEntry, and its keywords use Exact, while the
            // icing action uses NumericExact.
            ParseEvaluator eval0 = parseEntry.NewEvaluator();
            eval0.NewKeyword("report turbulence", KeywordParseRule.Exact);
            eval0.NewKeyword("report light turbulence", KeywordParseRule.Exact);
            eval0.NewKeyword("report medium turbulence", KeywordParseRule.Exact);
            eval0.NewKeyword("report heavy turbulence", KeywordParseRule.Exact);
            eval0.NewKeyword("report extreme turbulence", KeywordParseRule.Exact);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new TurbulencePirepReportRequest(aircraft);
        }
    }
}
