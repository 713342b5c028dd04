/*
 * Builds the menu entry for reporting traffic in sight: one fixed phrase and a single evaluator of
 * sighting keywords. Choosing it returns a traffic-in-sight request and writes no aircraft state.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class VFR_ReportTrafficInSightAction : VFRPlayerAction
    {
        public VFR_ReportTrafficInSightAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Traffic In Sight";
            actionLlmHint = "The pilot is reporting that they have the traffic in sight. " +
                            "Common phrases: 'Traffic in sight', 'Visual', 'Tally', 'We have visual on the traffic', 'Traffic sighted'.";
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, traffic in sight.",
                    $"{aircraft.AircraftData.CallsignSpoken}, traffic in sight.")
            };

            ParseEvaluator el = new ParseEvaluator();
            el.keywords.Add(new ParseKeyword("traffic in sight", KeywordParseRule.Exact));
            el.keywords.Add(new ParseKeyword("traffic sighted", KeywordParseRule.Exact));
            // Single words such as "visual" and "tally" are accepted alongside the full phrases,
            // matching the short forms in the hint.
            el.keywords.Add(new ParseKeyword("visual", KeywordParseRule.Exact));
            el.keywords.Add(new ParseKeyword("tally", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(el);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // The request receives only the aircraft. Which traffic was sighted is not passed from
            // here.
            return new VFR_ReportTrafficInSightRequest(aircraft);
        }
    }
}
