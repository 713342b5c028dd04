/*
 * Defines the player's icing report. The constructor takes the name from ScriptCommon, sets an LLM
 * hint and priority 16, and calls RegenerateAction. That method builds a callsign message giving
 * the aircraft's present altitude, formatted against the closest airport's transition level and
 * metric setting, plus an evaluator of report phrases. ReturnRequest yields an
 * IcingPirepReportRequest, which the pirep listener turns into an icing evaluator script.
 */
using System.Collections.Generic;
using AICommunicationSystem;

namespace AICommunicationSystem
{
    public class IcingPirepAction : PlayerAction
    {
        public IcingPirepAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = ScriptCommon.submitIcePirep;
            actionLlmHint = "The pilot is reporting icing conditions. Common phrases: 'We are experiencing icing.', 'We have ice accumulation on the wings.'.";
            priority = 16;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The cast truncates toward zero, so an altitude of 3500.9 is formatted as 3500.
            int aircraftAltitude = (int)aircraft.AircraftData.Altitude;
            // With no closest airport, the transition level is 0.
            int aircraftTransitionLevel = aircraft.ReturnClosestAirport()?.transitionLevel ?? 0;

            // Metric is used only when the airport uses it and the build enables it; with no
            // airport the altitude is not metric.
            bool usesMetricAltitude = (aircraft.ReturnClosestAirport()?.usesMetricAltitude ?? false) &&
                                      commonData.VersionMaster.BuildVersion.EnableMetricAltitude;

            // The out value is discarded; only the text and speak forms of the result are used.
            TextSpeakPhrase altitudeTextSpeak = StringUtilities.ReturnAltitudeDynamic(aircraftAltitude,
                                                                                         aircraftTransitionLevel,
                                                                                         aircraft.AircraftData.Region,
                                                                                         out _,
                                                                                         false,
                                                                                         usesMetricAltitude);

            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>
                {
                    new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, experiencing icing {altitudeTextSpeak.text}.", $"{aircraft.AircraftData.CallsignSpoken}, experiencing icing {altitudeTextSpeak.speak}.")
                }
            };

            // These keywords use NumericExact, unlike the Exact rule in the turbulence action.
            ParseEvaluator eval0 = parseEntry.NewEvaluator();
            eval0.NewKeyword("report icing", KeywordParseRule.NumericExact);
            eval0.NewKeyword("report ice", KeywordParseRule.NumericExact);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new IcingPirepReportRequest(aircraft);
        }
    }
}
