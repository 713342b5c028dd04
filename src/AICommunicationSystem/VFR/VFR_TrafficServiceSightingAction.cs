/*
 * Builds the pilot's answer to a traffic-in-sight question, either a sighting or a report of still
 * looking, chosen by the flag passed to the constructor. RegenerateAction sets the wording, a list
 * of accepted reply phrases for that answer, and the controller's question on the parser's ATC
 * response. ReturnRequest names the traffic aircraft the answer refers to, preferring a pending
 * response target over the last called traffic.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Pilot reports visual on / still looking for the called traffic (the
    /// "affirm / negative" answer to ATC's traffic-in-sight question).
    /// </summary>
    public class VFR_TrafficServiceSightingAction : VFRPlayerAction
    {
        private readonly bool inSight;

        public VFR_TrafficServiceSightingAction(Aircraft aircraft, CommonData commonData, bool inSight) : base(aircraft, commonData)
        {
            this.inSight = inSight;
            actionName = inSight ? "Traffic In Sight" : "Looking for Aircraft";
            priority = inSight ? 1 : 2;
            actionLlmHint = inSight
                ? "The pilot reports the called traffic in sight. Phrases: 'Traffic in sight', 'Visual', 'Tally', or a plain 'Affirm' when ATC has asked 'do you have the traffic in sight?'."
                : "The pilot is still looking for the called traffic. Phrases: 'Looking for traffic', 'Still looking', 'Traffic not in sight', 'Negative contact', looser forms like 'We're on the lookout' / 'Searching for the traffic', or a plain 'Negative' when ATC has asked 'do you have the traffic in sight?'.";
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string phrase = inSight
                ? "traffic in sight"
                : "looking for traffic";
            transmission = new Transmission();
            transmission.textSpeakPhrases = new System.Collections.Generic.List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, {phrase}.",
                    $"{aircraft.AircraftData.CallsignSpoken}, {phrase}.")
            };

            ParseEvaluator parser = new ParseEvaluator();
            if (inSight)
            {
                parser.keywords.Add(new ParseKeyword("traffic in sight", KeywordParseRule.Exact, "", ""));
                parser.keywords.Add(new ParseKeyword("traffic sighted", KeywordParseRule.Exact, "", ""));
                parser.keywords.Add(new ParseKeyword("visual", KeywordParseRule.Exact, "", ""));
                parser.keywords.Add(new ParseKeyword("tally", KeywordParseRule.Exact, "", ""));
                // A bare "affirm" or "affirmative" is taken as in sight, matching a yes to the
                // question set on the ATC response below.
                parser.keywords.Add(new ParseKeyword("affirm", KeywordParseRule.Exact, "", ""));
                parser.keywords.Add(new ParseKeyword("affirmative", KeywordParseRule.Exact, "", ""));
            }
            else
            {
                parser.keywords.Add(new ParseKeyword("looking", KeywordParseRule.Exact, "", ""));
                parser.keywords.Add(new ParseKeyword("still looking", KeywordParseRule.Exact, "", ""));
                parser.keywords.Add(new ParseKeyword("traffic not in sight", KeywordParseRule.Exact, "", ""));
                parser.keywords.Add(new ParseKeyword("not in sight", KeywordParseRule.Exact, "", ""));
                parser.keywords.Add(new ParseKeyword("negative contact", KeywordParseRule.Exact, "", ""));
                parser.keywords.Add(new ParseKeyword("no contact", KeywordParseRule.Exact, "", ""));
                // A bare "negative" is the still-looking answer; short and loose forms such as
                // "lookout" and "scanning" are listed as separate exact keywords alongside the
                // fuller phrases.
                parser.keywords.Add(new ParseKeyword("negative", KeywordParseRule.Exact, "", ""));
                parser.keywords.Add(new ParseKeyword("no joy", KeywordParseRule.Exact, "", ""));
                parser.keywords.Add(new ParseKeyword("lookout", KeywordParseRule.Exact, "", ""));
                parser.keywords.Add(new ParseKeyword("look out", KeywordParseRule.Exact, "", ""));
                parser.keywords.Add(new ParseKeyword("looking out", KeywordParseRule.Exact, "", ""));
                parser.keywords.Add(new ParseKeyword("searching", KeywordParseRule.Exact, "", ""));
                parser.keywords.Add(new ParseKeyword("scanning", KeywordParseRule.Exact, "", ""));
            }
            parser.elementAppendRule = ElementAppendRule.Standalone;

            // The controller's question is attached to this evaluator's ATC response, with the
            // callsign in both text and spoken form.
            parser.atcResponse.NewPhrase(
                $"{aircraft.AircraftData.CallsignText}, do you have the traffic in sight?",
                $"{aircraft.AircraftData.CallsignSpoken}, do you have the traffic in sight?");
            parseEntry.parseEvaluators.Add(parser);
        }

        public override AtcRequestBase ReturnRequest()
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            // Zero stands for no target here: the pending response target is used when it is set,
            // otherwise the called traffic target, which may itself be 0.
            int targetAircraftId = flags.pendingTrafficResponseTargetId != 0
                ? flags.pendingTrafficResponseTargetId
                : flags.calledTrafficTargetId;
            return new VFR_TrafficServiceSightingRequest(aircraft, inSight, targetAircraftId);
        }
    }
}
