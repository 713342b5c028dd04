/*
 * Clear-of-runway reports come in two kinds: an expander that opens a sub-menu, and intention
 * actions meant for that sub-menu. Expanding sets the aircraft's showClearOfRunwaySubMenu flag.
 * Choosing an intention clears that flag and returns a request carrying the chosen
 * ArrivalIntention. Both kinds build "clear of runway {rwy}" from the assigned runway, or "clear
 * of the active" when none is assigned. Both register the same base keywords, and the intention
 * action adds a second evaluator with its own intention's words.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ClearOfRunwayExpanderAction : VFRPlayerAction
    {
        public VFR_ClearOfRunwayExpanderAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Clear of Runway";
            actionLlmHint = "The pilot reports they have landed and exited the runway. Common phrases: 'Clear of runway 26.', 'Runway vacated.', 'Off the active.'";
            priority = 1;
            passIfAnyEvaluatorsFound = true;
            // Marks this action as the sub-menu opener; OnSubMenuExpand below is what raises the
            // flag.
            isSubMenuExpander = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string runway = aircraft.AircraftStateFlags.assignedRunway;

            transmission = new Transmission();
            // A null or empty runway skips runway formatting entirely, so ReturnTextSpeakRunway is
            // only called here with a real value.
            if (!string.IsNullOrEmpty(runway))
            {
                TextSpeakPhrase runwaySpeak = ScriptCommon.ReturnTextSpeakRunway(runway, aircraft.AircraftData.Region);
                transmission.NewPhrase(
                    $"{aircraft.AircraftData.CallsignText}, clear of runway {runwaySpeak.text}.",
                    $"{aircraft.AircraftData.CallsignSpoken}, clear of runway {runwaySpeak.speak}.");
            }
            else
            {
                transmission.NewPhrase(
                    $"{aircraft.AircraftData.CallsignText}, clear of the active.",
                    $"{aircraft.AircraftData.CallsignSpoken}, clear of the active.");
            }

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("clear of", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("off the active", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("vacated", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override void OnSubMenuExpand()
        {
            // VFR_ClearOfRunwayIntentionAction.ReturnRequest is what sets this back to false.
            aircraft.AircraftStateFlags.showClearOfRunwaySubMenu = true;
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Returning a request from the expander directly gives one with no intention, and
            // leaves the sub-menu flag as it is.
            return new ReportClearOfRunwayRequest(aircraft);
        }
    }

    public class VFR_ClearOfRunwayIntentionAction : VFRPlayerAction
    {
        /// <summary>
        /// Fixed at construction; it selects the intention keywords and is passed into the request.
        /// </summary>
        private readonly VFR_ArrivalIntentionAction.ArrivalIntention intention;
        /// <summary>
        /// Inserted verbatim into both the text and spoken phrases, so it must already be in a
        /// speakable form.
        /// </summary>
        private readonly string intentionSpoken;

        public VFR_ClearOfRunwayIntentionAction(Aircraft aircraft, CommonData commonData, VFR_ArrivalIntentionAction.ArrivalIntention intention, string buttonLabel, string intentionSpoken, int actionPriority, bool voiceOnly = false) : base(aircraft, commonData)
        {
            // Both fields must be set before RegenerateAction runs, because the phrase and the
            // keyword switch read them.
            this.intention = intention;
            this.intentionSpoken = intentionSpoken;

            // Example: label "Parking" gives "Clear of Runway Parking" for a voice-only variant,
            // and "Clear: Parking" for a button variant.
            actionName = voiceOnly ? $"Clear of Runway {buttonLabel}" : $"Clear: {buttonLabel}";
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            // Only button variants are exclusive sub-menu entries.
            isExclusiveSubMenu = !voiceOnly;
            // Voice-only variants keep keyword matching active but hide the button.
            showAction = !voiceOnly;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string runway = aircraft.AircraftStateFlags.assignedRunway;
            // The same empty-runway choice is made twice, once with the .text form here and once
            // with the .speak form below, so the two halves always agree.
            string runwayText = !string.IsNullOrEmpty(runway)
                ? $"clear of runway {ScriptCommon.ReturnTextSpeakRunway(runway, aircraft.AircraftData.Region).text}"
                : "clear of the active";
            string runwaySpokenText = !string.IsNullOrEmpty(runway)
                ? $"clear of runway {ScriptCommon.ReturnTextSpeakRunway(runway, aircraft.AircraftData.Region).speak}"
                : "clear of the active";

            transmission = new Transmission();
            transmission.NewPhrase(
                $"{aircraft.AircraftData.CallsignText}, {runwayText}, {intentionSpoken}.",
                $"{aircraft.AircraftData.CallsignSpoken}, {runwaySpokenText}, {intentionSpoken}.");

            // Shared "clear of runway" phrase matcher.
            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("clear of", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("off the active", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("vacated", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("runway", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);

            // Intention-specific keywords.
            ParseEvaluator intentionEvaluator = new ParseEvaluator();
            // Each known intention adds its own wordings. Any other value leaves this evaluator
            // with no keywords, though it is still added.
            switch (intention)
            {
                case VFR_ArrivalIntentionAction.ArrivalIntention.Parking:
                    intentionEvaluator.keywords.Add(new ParseKeyword("parking", KeywordParseRule.Exact));
                    intentionEvaluator.keywords.Add(new ParseKeyword("stand", KeywordParseRule.Exact));
                    intentionEvaluator.keywords.Add(new ParseKeyword("ramp", KeywordParseRule.Exact));
                    break;
                case VFR_ArrivalIntentionAction.ArrivalIntention.Circuits:
                    intentionEvaluator.keywords.Add(new ParseKeyword("circuits", KeywordParseRule.Exact));
                    intentionEvaluator.keywords.Add(new ParseKeyword("circuit", KeywordParseRule.Exact));
                    intentionEvaluator.keywords.Add(new ParseKeyword("closed", KeywordParseRule.Exact));
                    intentionEvaluator.keywords.Add(new ParseKeyword("pattern", KeywordParseRule.Exact));
                    break;
                case VFR_ArrivalIntentionAction.ArrivalIntention.Departure:
                    intentionEvaluator.keywords.Add(new ParseKeyword("departure", KeywordParseRule.Exact));
                    intentionEvaluator.keywords.Add(new ParseKeyword("depart", KeywordParseRule.Exact));
                    break;
            }
            parseEntry.parseEvaluators.Add(intentionEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Closes the sub-menu that the expander opened, before handing back the request.
            aircraft.AircraftStateFlags.showClearOfRunwaySubMenu = false;
            return new VFR_ClearOfRunwayWithIntentionRequest(aircraft, intention);
        }
    }
}
