/*
 * Builds the initial call asking the tuned controller for a zone transit, addressed by the
 * controller's communication name, and creates the transit request when the action is chosen.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// "Request Zone Transit" — asks the tuned controller for a transit of the control zone.
    /// </summary>
    public class VFR_RequestTransitAction : VFRPlayerAction
    {
        public VFR_RequestTransitAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Zone Transit";
            actionLlmHint = "The pilot is requesting to transit (cross) the control zone without landing. Common phrases: 'Request zone transit', 'Request traffic service and zone transit'.";
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Falls back to "Approach" when no controller is tuned or its name is null; an empty
            // name is used as it stands.
            string atcCallsign = aircraft.TunedControllerAI?.CommDetails.commName ?? "Approach";
            transmission = new Transmission();
            transmission.textSpeakPhrases = new System.Collections.Generic.List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{atcCallsign}, {aircraft.AircraftData.CallsignText}, request zone transit.",
                    $"{atcCallsign}, {aircraft.AircraftData.CallsignSpoken}, request zone transit.")
            };

            ParseEvaluator parser = new ParseEvaluator();
            parser.keywords.Add(new ParseKeyword("zone transit", KeywordParseRule.Exact, "", ""));
            parser.keywords.Add(new ParseKeyword("request transit", KeywordParseRule.Exact, "", ""));
            // The bare word "transit" is also a keyword, so a reply containing it can match even
            // without either of the two fuller phrases.
            parser.keywords.Add(new ParseKeyword("transit", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(parser);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_RequestTransitRequest(aircraft);
        }
    }
}
