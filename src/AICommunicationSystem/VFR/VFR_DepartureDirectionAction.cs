/*
 * One entry in the direction list of the chained VFR departure menu, either a named direction or
 * "No Preference" when the direction is null or empty. HasDirection drives the label, the "to the
 * <direction>" suffix in both phrase forms, and which keywords the evaluator gets. ReturnRequest
 * writes the choice into the aircraft's state flags, clears any VRP left from the VRP branch,
 * closes the taxi intention submenu and resets the menu stage to None before returning a
 * VFR_TaxiRequest.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    // Direction step of the chained VFR departure menu ("No Preference" or a
    // direction): the request reads "to the <direction>".
    public class VFR_DepartureDirectionAction : VFRPlayerAction
    {
        readonly string direction; // null/empty = "No Preference"

        bool HasDirection => !string.IsNullOrEmpty(direction);

        public VFR_DepartureDirectionAction(Aircraft aircraft, CommonData commonData, string direction, int actionPriority) : base(aircraft, commonData)
        {
            this.direction = direction;

            // Example: "north east" becomes "Direction: North east", because Capitalize raises
            // only the first character.
            actionName = HasDirection ? "Direction: " + Capitalize(direction) : "No Preference";
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true; // choosing a direction hides the submenu

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // With direction "west" the text ends "request taxi for VFR departure to the west.";
            // with no direction it ends "departure.".
            string directionPhrase = HasDirection ? " to the " + direction : string.Empty;

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase(
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignText + VFR_DepartureExpanderAction.ReturnGatePhrase(aircraft).text + ", "
                        + aircraft.AircraftData.AirframeName + ", request taxi for VFR departure" + directionPhrase + ".",
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignSpoken + VFR_DepartureExpanderAction.ReturnGatePhrase(aircraft).speak + ", "
                        + aircraft.AircraftData.AirframeName + ", request taxi for VFR departure" + directionPhrase + ".")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("departure", KeywordParseRule.Exact));

            if (HasDirection)
            {
                // Each space-separated word becomes its own keyword: "north east" adds "north" and
                // "east".
                foreach (string word in direction.Split(' '))
                    parseEvaluator.keywords.Add(new ParseKeyword(word, KeywordParseRule.Exact));
            }
            else
            {
                parseEvaluator.keywords.Add(new ParseKeyword("no preference", KeywordParseRule.Exact));
            }

            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;

            stateFlags.SetLookingForVFRDeparture(true);
            // No Preference stores null rather than an empty string.
            stateFlags.requestedVfrDepartureDirection = HasDirection ? direction : null;
            // Cleared because picking a direction means no VRP was chosen on this pass through the
            // menu.
            stateFlags.requestedVfrDepartureVrp = null;
            stateFlags.showTaxiIntentionSubMenu = false;
            // None ends the chained menu; the expander sets a stage again the next time it opens.
            stateFlags.vfrDepartureMenuStage = AircraftStateFlags.VfrDepartureMenuStage.None;

            return new VFR_TaxiRequest(aircraft);
        }

        static string Capitalize(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;

            // Reached only for a non-empty string; ToUpperInvariant keeps the casing independent
            // of the current culture.
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }
    }
}
