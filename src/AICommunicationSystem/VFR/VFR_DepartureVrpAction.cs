/*
 * Built per VRP. Each instance labels itself with the VRP's DisplayName and puts it into a
 * taxi-for-departure request that opens with the tuned station and callsign. Its keywords are
 * "departure" plus the words of the VRP's Name. Choosing it arms the VFR departure, records the
 * VRP and its direction in the state flags, and closes the chained menu before returning a
 * VFR_TaxiRequest.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    // VRP step of the chained VFR departure menu: names a specific departure
    // VRP, which becomes the requested departure VRP and direction.
    public class VFR_DepartureVrpAction : VFRPlayerAction
    {
        readonly AirportVRP vrp;

        public VFR_DepartureVrpAction(Aircraft aircraft, CommonData commonData, AirportVRP vrp, int actionPriority) : base(aircraft, commonData)
        {
            this.vrp = vrp;

            actionName = "VRP: " + vrp.DisplayName;
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true; // choosing a VRP hides the submenu

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            // Example: a VRP displayed as "Lake" gives "..., request taxi for VFR departure via
            // the Lake VRP."; the gate phrase is empty away from a gate or ramp.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase(
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignText + VFR_DepartureExpanderAction.ReturnGatePhrase(aircraft).text + ", "
                        + aircraft.AircraftData.AirframeName + ", request taxi for VFR departure via the " + vrp.DisplayName + " VRP.",
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignSpoken + VFR_DepartureExpanderAction.ReturnGatePhrase(aircraft).speak + ", "
                        + aircraft.AircraftData.AirframeName + ", request taxi for VFR departure via the " + vrp.DisplayName + " VRP.")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("departure", KeywordParseRule.Exact));

            // Keywords come from Name, lowercased word by word, while the label and phrases use
            // DisplayName; a Name of "Golf Course" adds "golf" and "course".
            foreach (string word in vrp.Name.Split(' '))
                parseEvaluator.keywords.Add(new ParseKeyword(word.ToLowerInvariant(), KeywordParseRule.Exact));

            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;

            stateFlags.SetLookingForVFRDeparture(true);
            stateFlags.requestedVfrDepartureVrp = vrp.DisplayName;
            // Same pairing as the transcript match in VFR_DepartureExpanderAction.ReturnRequest,
            // so both routes leave the same flags for a given VRP.
            stateFlags.requestedVfrDepartureDirection = vrp.cardinalFromAirport;
            stateFlags.showTaxiIntentionSubMenu = false;
            // None closes the chained menu and the taxi intention submenu is already cleared
            // above.
            stateFlags.vfrDepartureMenuStage = AircraftStateFlags.VfrDepartureMenuStage.None;

            return new VFR_TaxiRequest(aircraft);
        }
    }
}
