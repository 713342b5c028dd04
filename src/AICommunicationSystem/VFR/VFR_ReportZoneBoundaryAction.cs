/*
 * Builds the fixed "zone boundary" report that an outbound listed transit aircraft makes, and
 * creates the zone-boundary request when the action is chosen.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Zone-boundary report for outbound listed transit aircraft.
    /// </summary>
    public class VFR_ReportZoneBoundaryAction : VFRPlayerAction
    {
        public VFR_ReportZoneBoundaryAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report at Zone Boundary";
            actionLlmHint = "The pilot reports crossing / leaving the control zone boundary while outbound.";
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new System.Collections.Generic.List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, zone boundary.",
                    $"{aircraft.AircraftData.CallsignSpoken}, zone boundary.")
            };

            ParseEvaluator parser = new ParseEvaluator();
            // The full phrase, its two words on their own and "leaving" are all keywords, so a
            // reply holding only one of them, or phrased as leaving the zone, can still match.
            parser.keywords.Add(new ParseKeyword("zone boundary", KeywordParseRule.Exact, "", ""));
            parser.keywords.Add(new ParseKeyword("zone", KeywordParseRule.Exact, "", ""));
            parser.keywords.Add(new ParseKeyword("boundary", KeywordParseRule.Exact, "", ""));
            parser.keywords.Add(new ParseKeyword("leaving", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(parser);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_ReportZoneBoundaryRequest(aircraft);
        }
    }
}
