/*
 * Shows the UK "Request Service" entry that opens a Basic/Traffic submenu. Expanding it sets
 * `showFlightServiceSubMenu`. The Basic and Traffic actions clear that flag again when chosen and
 * record the service type. Its own phrase list and keywords cover both services, so speech naming
 * either one can match this entry directly.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    // UK "Request Service" -> Basic / Traffic submenu (the US Request Advisories pattern).
    public class UK_VFR_RequestServiceExpanderAction : VFRPlayerAction
    {
        public UK_VFR_RequestServiceExpanderAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Service";
            // The hint separates this request from circuit join and inbound calls for whatever
            // matches pilot speech to actions.
            actionLlmHint = "The pilot wants a flight information service. Common phrases: 'Request Basic Service.', 'Request Traffic Service.'. NOT for joining the circuit or landing — a join/inbound request is the Request Join action.";
            passIfAnyEvaluatorsFound = true;
            // Being an expander, selecting this entry opens the submenu through `OnSubMenuExpand`.
            isSubMenuExpander = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            // Two phrasings are offered, one for each service the submenu leads to.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignText + ", request basic service.",
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignSpoken + ", request basic service."),
                new TextSpeakPhrase(
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignText + ", request traffic service.",
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignSpoken + ", request traffic service.")
            };
            var parseEval = new ParseEvaluator();
            parseEval.keywords.Add(new ParseKeyword("basic service", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("traffic service", KeywordParseRule.Exact));
            // Generic "request service" matches as well as either named service.
            parseEval.keywords.Add(new ParseKeyword("request service", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEval);
        }

        public override void OnSubMenuExpand()
        {
            // Shares this flag with the Basic and Traffic actions, which reset it to false.
            aircraft.AircraftStateFlags.showFlightServiceSubMenu = true;
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Unlike the two submenu actions, no service type is recorded here;
            // `requestedFlightServiceType` keeps whatever value it already had.
            return new VFR_RequestServiceRequest(aircraft);
        }
    }
}
