/*
 * Lets the player report birds to the controller. RegenerateAction builds the readback
 * "<callsign>, report bird activity in vicinity." in text and spoken forms and adds an evaluator
 * of bird-related phrases registered with the Exact rule. ReturnRequest always yields a
 * ReportBirdActivityRequest for the aircraft, whatever the transcript said. The constructor sets
 * an LLM hint describing the intent and calls RegenerateAction, so the action is complete once
 * built.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{
    public class BirdReportAction : PlayerAction
    {
        public BirdReportAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Bird Activity";
            actionLlmHint = "Pilot is reporting bird activity in the vicinity or runway.";
            showAction = false;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Each call replaces the transmission but appends one more evaluator to
            // parseEntry.parseEvaluators instead of replacing the earlier ones.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", report bird activity in vicinity.", aircraft.AircraftData.CallsignSpoken + ", report bird activity in vicinity.")
            };

            ParseEvaluator eval = new ParseEvaluator();
            // Both the singular and plural of "report bird" are listed. The "geese" and "birds"
            // entries pair the noun with a following word, so a lone "birds" is not among the
            // keywords.
            eval.keywords.Add(new ParseKeyword("report bird", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("report birds", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("bird activity", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("geese in", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("geese on", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("geese around", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("birds in", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("birds on", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("birds around", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("we have birds", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("we see birds", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("there's birds", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("there are birds", KeywordParseRule.Exact, "", ""));

            parseEntry.parseEvaluators.Add(eval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new ReportBirdActivityRequest(aircraft);
        }
    }
}
