/*
 * Defines the player's report of having left the runway. RegenerateAction names the assigned
 * runway in the message when one is set, or says "clear of the active" when none is. It also adds
 * an evaluator of short exact keywords. The constructor sets priority 1 and turns on
 * passIfAnyEvaluatorsFound, and ReturnRequest yields a ReportClearOfRunwayRequest.
 */
namespace AICommunicationSystem
{
    public class ReportClearOfRunwayAction : PlayerAction
    {
        public ReportClearOfRunwayAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Clear of Runway";
            actionLlmHint = "The pilot reports they have landed and exited the runway. Common phrases: 'Clear of runway 16R.', 'Clear of the active.', 'Off the active.', 'Runway vacated.'.";
            priority = 1;
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Read at regeneration time, so a runway assigned later appears only after
            // RegenerateAction runs again.
            string assignedRunway = aircraft.AircraftStateFlags.assignedRunway;
            transmission = new Transmission();

            // Null and empty both take the generic "active" wording.
            if (!string.IsNullOrEmpty(assignedRunway))
            {
                // Converts the runway designator into text and spoken forms for the aircraft's
                // region before it goes into the message.
                TextSpeakPhrase runwayTextSpeak = AICommunicationSystem.ScriptCommon.ReturnTextSpeakRunway(assignedRunway, aircraft.AircraftData.Region);
                transmission.NewPhrase(
                    $"{aircraft.AircraftData.CallsignText}, clear of runway {runwayTextSpeak.text}.",
                    $"{aircraft.AircraftData.CallsignSpoken}, clear of runway {runwayTextSpeak.speak}.");
            }
            else
            {
                transmission.NewPhrase(
                    $"{aircraft.AircraftData.CallsignText}, clear of the active.",
                    $"{aircraft.AircraftData.CallsignSpoken}, clear of the active.");
            }

            ParseEvaluator eval0 = new ParseEvaluator();
            eval0.keywords.Add(new ParseKeyword("clear of", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("off the active", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("vacated", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(eval0);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new ReportClearOfRunwayRequest(aircraft);
        }
    }
}
