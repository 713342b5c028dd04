/*
 * Builds the menu entry for the downwind position report; it opens the circuit-intention submenu
 * rather than committing an intention itself. RegenerateAction reads the assigned runway through
 * ScriptCommon to fill three sample phrases and registers one broad keyword evaluator.
 * OnSubMenuExpand raises showCircuitIntentionSubMenu, which the chosen
 * US_VFR_ReportDownwindIntentionAction clears after writing the intention. ReturnRequest here
 * returns a downwind report without changing any intention flags.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_ReportDownwindAction : VFRPlayerAction
    {
        public US_VFR_ReportDownwindAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Report Downwind";
            actionLlmHint = "The pilot is reporting their position on downwind with landing intentions. " +
                            "Common phrases: 'Downwind touch and go.', 'Downwind full stop.', 'Request the option.'";
            passIfAnyEvaluatorsFound = true;
            isSubMenuExpander = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The runway comes as a text and spoken pair, so the written and spoken phrases stay
            // in step. It is read on each regeneration, so a changed assigned runway appears after
            // the next call.
            TextSpeakPhrase rwy = ScriptCommon.ReturnTextSpeakRunway(aircraft.AircraftStateFlags.assignedRunway, aircraft.AircraftData.Region);

            transmission = new Transmission();
            // The samples are a plain report plus two that name an intention. The "left downwind"
            // wording is fixed text and does not come from the circuit direction.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, downwind runway {rwy.text}.",
                    $"{aircraft.AircraftData.CallsignSpoken}, downwind runway {rwy.speak}."),
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, left downwind {rwy.text}, touch and go.",
                    $"{aircraft.AircraftData.CallsignSpoken}, left downwind {rwy.speak}, touch and go."),
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, downwind {rwy.text}, full stop.",
                    $"{aircraft.AircraftData.CallsignSpoken}, downwind {rwy.speak}, full stop.")
            };

            // Catch-all for submenu expansion: any utterance mentioning downwind or
            // a landing intention expands the circuit intention submenu
            ParseEvaluator element = new ParseEvaluator();
            element.keywords.Add(new ParseKeyword("downwind", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("touch and go", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("touch go", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("touch", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("full stop", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("fullstop", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("low approach", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("stop and go", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("stop go", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("the option", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("option", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(element);
        }

        public override void OnSubMenuExpand()
        {
            aircraft.AircraftStateFlags.showCircuitIntentionSubMenu = true;
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Nothing is written to the intention flags here, so the report carries whatever
            // vfrLandingIntention already held.
            return new VFR_ReportDownwindRequest(aircraft);
        }
    }
}
