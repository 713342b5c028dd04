/*
 * Builds the menu entry that opens the change-intention submenu while in the circuit. Its phrases
 * show three sample requests, and its keywords cover each intention phrase prefixed with
 * "request", plus "change intention". OnSubMenuExpand raises showChangeIntentionSubMenu, which the
 * chosen US_VFR_ChangeCircuitIntentionAction later clears. ReturnRequest returns a change request
 * flagged false and sets no intention.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_ChangeIntentionExpanderAction : VFRPlayerAction
    {
        public US_VFR_ChangeIntentionExpanderAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Change Intention";
            actionLlmHint = "The pilot wants to change their landing intention mid-circuit. " +
                            "Common phrases: 'Request touch and go.', 'Request full stop.', 'Request low approach.'";
            passIfAnyEvaluatorsFound = true;
            isSubMenuExpander = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            // There is one example transmission for each of three common intentions. Stop and go
            // and the option are matched below but not shown here.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, request touch and go.",
                    $"{aircraft.AircraftData.CallsignSpoken}, request touch and go."),
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, request full stop.",
                    $"{aircraft.AircraftData.CallsignSpoken}, request full stop."),
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, request low approach.",
                    $"{aircraft.AircraftData.CallsignSpoken}, request low approach.")
            };

            ParseEvaluator element = new ParseEvaluator();
            // Each intention keyword starts with the word "request", so a bare "full stop" is not
            // in this list. "change intention" is the only keyword without it.
            element.keywords.Add(new ParseKeyword("request touch", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("request full stop", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("request low approach", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("request stop and go", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("request the option", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("change intention", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(element);
        }

        public override void OnSubMenuExpand()
        {
            aircraft.AircraftStateFlags.showChangeIntentionSubMenu = true;
        }

        public override AtcRequestBase ReturnRequest()
        {
            // No intention is committed here. That happens when a submenu entry is chosen.
            return new VFR_ChangeCircuitIntentionRequest(aircraft, false);
        }
    }
}
