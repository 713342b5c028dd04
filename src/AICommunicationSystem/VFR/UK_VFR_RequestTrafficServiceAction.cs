/*
 * Offers the UK Traffic Service request, either inside the flight-service submenu or standalone.
 * It mirrors the Basic Service action, but records Traffic as the requested service type, closes
 * the submenu and returns a generic `VFR_RequestServiceRequest`.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    // British "Traffic Service": position "not under my control", traffic info, QNH, conditions.
    public class UK_VFR_RequestTrafficServiceAction : VFRPlayerAction
    {
        public UK_VFR_RequestTrafficServiceAction(Aircraft aircraft, CommonData commonData, bool isInSubMenu = true) : base(aircraft, commonData)
        {
            // The label gains a colon only in the submenu form.
            actionName = isInSubMenu ? "Request: Traffic Service" : "Request Traffic Service";
            priority = 5;
            passIfAnyEvaluatorsFound = true;
            // The action is exclusive to the submenu only when built for it.
            isExclusiveSubMenu = isInSubMenu;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            // The phrase is addressed to the tuned controller's comm name, which is read on every
            // rebuild.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignText + ", request traffic service.",
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignSpoken + ", request traffic service.")
            };
            var parseEval = new ParseEvaluator();
            parseEval.keywords.Add(new ParseKeyword("traffic service", KeywordParseRule.Exact));
            // Bare "traffic" also matches, allowing a one-word answer.
            parseEval.keywords.Add(new ParseKeyword("traffic", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // The service type is passed to the request through the state flags, and the submenu
            // flag is reset so the Basic/Traffic choice closes.
            aircraft.AircraftStateFlags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.Traffic;
            aircraft.AircraftStateFlags.showFlightServiceSubMenu = false;
            return new VFR_RequestServiceRequest(aircraft);
        }
    }
}
