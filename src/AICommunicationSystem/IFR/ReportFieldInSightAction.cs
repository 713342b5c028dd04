/*
 * Defines the player action of reporting the airport or runway in sight under IFR. The constructor
 * sets the action's name and a hint string with sample phrases, then builds the transmission and
 * parse keywords through RegenerateAction; ReturnRequest turns the action into an
 * AirportInSightRequest for the same aircraft.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    public class ReportFieldInSightAction : IFRPlayerAction
    {
        /// <summary>
        /// Name and hint are set before RegenerateAction runs, which then builds the transmission
        /// and keywords from this aircraft's callsign.
        /// </summary>
        public ReportFieldInSightAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            this.actionName = "Report Field in Sight";
            this.actionLlmHint = "The pilot is reporting that they have the airport or runway in visually sight. " +
                                 "Common phrases: 'Field in sight.', 'Airport in sight.', 'Runway in sight.', 'We have the field.'.";
            RegenerateAction();
        }

        /// <summary>
        /// The transmission is replaced outright with one phrase, so calling this again picks up
        /// the aircraft's current callsign text and spoken form.
        /// </summary>
        public override void RegenerateAction()
        {
            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>
                {
                    new TextSpeakPhrase(
                        aircraft.AircraftData.CallsignText + ", field in sight.",
                        aircraft.AircraftData.CallsignSpoken + ", field in sight.")
                }
            };

            // All keywords use the Exact rule; besides the plain phrases the list holds
            // sound-alike spellings of the same report, such as "field insight", "field and site"
            // or "film sight", alongside the correct forms.
            var evaluator = new ParseEvaluator();
            evaluator.keywords.Add(new ParseKeyword("field in sight", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("airport in sight", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("air port in sight", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("runway in sight", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("field insight", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("field and site", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("airport insight", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("air port insight", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("airport and site", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("air port and site", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("runway insight", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("runway and site", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("have the field", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("we have the field", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("we have the runway", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("happy field", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("field inside", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("feel inside", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("field and side", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("film set", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("film side", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("film sight", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("feel in sight", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("field assign", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(evaluator);
        }

        /// <summary>
        /// Returns a new AirportInSightRequest on every call, bound to this action's aircraft.
        /// </summary>
        public override AtcRequestBase ReturnRequest()
        {
            return new AirportInSightRequest(aircraft);
        }
    }
}
