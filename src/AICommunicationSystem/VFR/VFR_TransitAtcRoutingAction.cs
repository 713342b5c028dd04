namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// "Routing: ATC Decides" — passes the transit message with the suggested entry/exit,
    /// leaving the routing to ATC.
    /// </summary>
    public class VFR_TransitAtcRoutingAction : VFRPlayerAction
    {
        public VFR_TransitAtcRoutingAction(Aircraft aircraft, CommonData commonData, int actionPriority) : base(aircraft, commonData)
        {
            actionName = "Routing: ATC Decides";
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Sends the same message as the transit pass message with its suggested routing, so no
            // VRP choice is made by the pilot.
            var (entryName, exitName) = VFR_PassTransitMessageAction.SuggestedRouting(aircraft);
            transmission = new Transmission();
            transmission.textSpeakPhrases = new System.Collections.Generic.List<TextSpeakPhrase>
            {
                VFR_PassTransitMessageAction.BuildTransitMessage(aircraft, commonData, entryName, exitName)
            };

            ParseEvaluator parser = new ParseEvaluator();
            parser.keywords.Add(new ParseKeyword("atc decides", KeywordParseRule.Exact, "", ""));
            parser.keywords.Add(new ParseKeyword("your discretion", KeywordParseRule.Exact, "", ""));
            // A menu choice is taken by the words of its own message, which holds neither of the two
            // above: the transit message's words, more of them than a VRP choice's name gives.
            parser.keywords.Add(new ParseKeyword("vfr", KeywordParseRule.Exact, "", ""));
            parser.keywords.Add(new ParseKeyword("feet", KeywordParseRule.Exact, "", ""));
            parser.keywords.Add(new ParseKeyword("transit", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(parser);
        }

        public override AtcRequestBase ReturnRequest()
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            // Closes the VRP sub-menu and clears any partial choice, just as
            // VFR_PassTransitMessageAction does.
            flags.showTransitVrpSubMenu = false;
            flags.transitChosenEntryVrpName = string.Empty;
            flags.transitChosenExitVrpName = string.Empty;
            return new VFR_PassTransitMessageRequest(aircraft);
        }
    }
}
