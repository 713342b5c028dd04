/*
 * Builds the VFR pass message for a zone transit: the shared route, position and QNH wording from
 * the service pass message, with position measured against the tuned controller's airport,
 * followed by a transit request naming suggested entry and exit VRPs. The action opens a VRP
 * sub-menu. OnSubMenuExpand raises the show flag and clears any chosen entry and exit in the
 * aircraft's state flags, and ReturnRequest lowers the flag and clears them again before creating
 * the transit request. SuggestedRouting and BuildTransitMessage are internal static so other
 * transit actions can build the same message.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Transit pass-message with an optional entry/exit VRP sub-selection.
    /// </summary>
    public class VFR_PassTransitMessageAction : VFRPlayerAction
    {
        public VFR_PassTransitMessageAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Pass Message";
            priority = 5;
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;
            isSubMenuExpander = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Uses the suggested VRPs for the tuned airport; the chosen entry and exit names in
            // the state flags are not read here.
            var (entryName, exitName) = SuggestedRouting(aircraft);

            transmission = new Transmission();
            transmission.textSpeakPhrases = new System.Collections.Generic.List<TextSpeakPhrase>
            {
                BuildTransitMessage(aircraft, commonData, entryName, exitName)
            };

            ParseEvaluator parser = new ParseEvaluator();
            parser.keywords.Add(new ParseKeyword("vfr", KeywordParseRule.Exact, "", ""));
            parser.keywords.Add(new ParseKeyword("feet", KeywordParseRule.Exact, "", ""));
            // "transit" and "via" come from the built message, though "via" appears in it only
            // when an entry VRP is named.
            parser.keywords.Add(new ParseKeyword("transit", KeywordParseRule.Exact, "", ""));
            parser.keywords.Add(new ParseKeyword("via", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(parser);
        }

        public override void OnSubMenuExpand()
        {
            aircraft.AircraftStateFlags.showTransitVrpSubMenu = true;
            aircraft.AircraftStateFlags.transitChosenEntryVrpName = string.Empty;
            aircraft.AircraftStateFlags.transitChosenExitVrpName = string.Empty;
        }

        public override AtcRequestBase ReturnRequest()
        {
            aircraft.AircraftStateFlags.showTransitVrpSubMenu = false;
            aircraft.AircraftStateFlags.transitChosenEntryVrpName = string.Empty;
            aircraft.AircraftStateFlags.transitChosenExitVrpName = string.Empty;
            return new VFR_PassTransitMessageRequest(aircraft);
        }

        internal static (string entryName, string exitName) SuggestedRouting(Aircraft aircraft)
        {
            // Without a tuned airport there is nothing to route by, so both names are empty and
            // the message asks for a plain zone transit.
            Airport airport = aircraft.TunedControllerAI?.Airport;
            if (airport == null)
            {
                return (string.Empty, string.Empty);
            }

            VFR_RequestTransitListener.ResolveTransitVrps(aircraft, airport, out AirportVRP entry, out AirportVRP exit);
            // A VRP that is not resolved becomes an empty name, not null, which is what the intent
            // checks in BuildTransitMessage test for.
            return (entry?.DisplayName ?? string.Empty, exitName: exit?.DisplayName ?? string.Empty);
        }

        internal static TextSpeakPhrase BuildTransitMessage(Aircraft aircraft, CommonData commonData, string entryName, string exitName)
        {
            string airframe = aircraft.AircraftData.AirframeName ?? "aircraft";
            // Same hundred-foot rounding as the service pass message: 3549 feet becomes 3599, then
            // 35, then 3500.
            int altitude = (int)(aircraft.AircraftData.Altitude + 50f) / 100 * 100;
            var (routeClauseText, routeClauseSpoken) = VFR_PassMessageForServiceAction.ResolveRouteClause(
                aircraft, commonData);
            var (positionText, positionSpoken) = VFR_PassMessageForServiceAction.ResolvePositionRelativeToAirport(
                aircraft, aircraft.TunedControllerAI?.Airport);
            var (qnhSuffixText, qnhSuffixSpoken) = VFR_PassMessageForServiceAction.ResolveQnhSuffix(aircraft);

            string transitIntentText;
            string transitIntentSpoken;
            // Worked cases: entry and exit both set gives "via A and B"; entry only gives "via A";
            // an exit without an entry falls to the generic zone-transit request, so a lone exit
            // is not named.
            if (!string.IsNullOrEmpty(entryName) && !string.IsNullOrEmpty(exitName))
            {
                transitIntentText = $" Request transit via {entryName} and {exitName}.";
                transitIntentSpoken = $" Request transit via {entryName} and {exitName}.";
            }
            else if (!string.IsNullOrEmpty(entryName))
            {
                transitIntentText = $" Request transit via {entryName}.";
                transitIntentSpoken = $" Request transit via {entryName}.";
            }
            else
            {
                transitIntentText = " Request zone transit.";
                transitIntentSpoken = " Request zone transit.";
            }

            // The altitude number is inlined before "feet", and the QNH suffix and transit intent
            // each bring their own leading space.
            string text =
                $"{aircraft.AircraftData.CallsignText}, {airframe}, {routeClauseText}, {positionText}, altitude {altitude} feet{qnhSuffixText}, VFR.{transitIntentText}";
            string spoken =
                $"{aircraft.AircraftData.CallsignSpoken}, {airframe}, {routeClauseSpoken}, {positionSpoken}, altitude {StringUtilities.NumberToWords(altitude)} feet{qnhSuffixSpoken}, VFR.{transitIntentSpoken}";
            return new TextSpeakPhrase(text, spoken);
        }
    }
}
