/*
 * Deadside-descent report: one "descending deadside" phrase and a keyword matcher, with
 * ReturnRequest handing back a VFR_ReportDeadsideRequest.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    // "Descending deadside" report.
    public class VFR_ReportDeadsideAction : VFRPlayerAction
    {
        public VFR_ReportDeadsideAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Descending Deadside";
            actionLlmHint = "The pilot is reporting descending on the deadside of the circuit. Common phrases: 'Descending deadside.','Deadside.','Dead side'.";
            passIfAnyEvaluatorsFound = true;
            // Built once the hint and flag are set; no priority is assigned.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, descending deadside.",
                    $"{aircraft.AircraftData.CallsignSpoken}, descending deadside.")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("descending deadside", KeywordParseRule.Exact));
            // "deadside" and "dead side" cover the joined and split spellings of the word.
            parseEvaluator.keywords.Add(new ParseKeyword("deadside", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("dead side", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Only the aircraft is passed on; the request carries no extra data.
            return new VFR_ReportDeadsideRequest(aircraft);
        }
    }
}
