/*
 * Offers the UK Basic Service request, either as an entry in the flight-service submenu or as a
 * standalone action, and speaks "request basic service" to the tuned controller. On selection it
 * records Basic as the requested service type in the aircraft's state flags and closes the submenu
 * before returning a generic `VFR_RequestServiceRequest`.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    // British "Basic Service": flight information only — position, QNH, conditions, wind.
    public class UK_VFR_RequestBasicServiceAction : VFRPlayerAction
    {
        public UK_VFR_RequestBasicServiceAction(Aircraft aircraft, CommonData commonData, bool isInSubMenu = true) : base(aircraft, commonData)
        {
            // The colon form is used inside the submenu and the plain form when the action stands
            // alone.
            actionName = isInSubMenu ? "Request: Basic Service" : "Request Basic Service";
            priority = 5;
            passIfAnyEvaluatorsFound = true;
            // The action is only exclusive to the submenu when it is built for that submenu.
            isExclusiveSubMenu = isInSubMenu;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            // The station name is read from the tuned controller each time the phrase is rebuilt.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignText + ", request basic service.",
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignSpoken + ", request basic service.")
            };
            var parseEval = new ParseEvaluator();
            parseEval.keywords.Add(new ParseKeyword("basic service", KeywordParseRule.Exact));
            // Plain "basic" also matches, so a short answer to a "which service" prompt is
            // accepted.
            parseEval.keywords.Add(new ParseKeyword("basic", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // The request object carries only the aircraft, so the chosen service type travels
            // through this flag.
            aircraft.AircraftStateFlags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.Basic;
            aircraft.AircraftStateFlags.showFlightServiceSubMenu = false;
            return new VFR_RequestServiceRequest(aircraft);
        }
    }
}
