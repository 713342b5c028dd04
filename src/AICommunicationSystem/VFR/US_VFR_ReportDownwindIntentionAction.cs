/*
 * Builds one entry of the circuit-intention submenu: a downwind report paired with a fixed landing
 * intention. The constructor marks it as an exclusive submenu item and calls RegenerateAction.
 * That method reads the assigned runway for two sample phrases and combines the downwind keyword
 * with the intention's own keywords through AddIntentionKeywords. ReturnRequest commits the
 * intention to the aircraft's state flags, closes the submenu that US_VFR_ReportDownwindAction
 * opened, and returns the same downwind report type that action returns.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_ReportDownwindIntentionAction : VFRPlayerAction
    {
        /// <summary>
        /// Set once in the constructor. The phrase, the keywords and ReturnRequest all read it.
        /// </summary>
        private AircraftStateFlags.VFRLandingIntention intention;

        public US_VFR_ReportDownwindIntentionAction(Aircraft aircraft, CommonData commonData,
            AircraftStateFlags.VFRLandingIntention intention, string label, int actionPriority)
            : base(aircraft, commonData)
        {
            this.intention = intention;
            actionName = label;
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Example: with TouchAndGo the first phrase reads "<callsign>, downwind runway
            // <runway>, touch and go.", where the runway text comes from the assigned runway.
            TextSpeakPhrase rwy = ScriptCommon.ReturnTextSpeakRunway(aircraft.AircraftStateFlags.assignedRunway, aircraft.AircraftData.Region);
            string intentionText = GetIntentionText();

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, downwind runway {rwy.text}, {intentionText}.",
                    $"{aircraft.AircraftData.CallsignSpoken}, downwind runway {rwy.speak}, {intentionText}."),
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, left downwind {rwy.text}, {intentionText}.",
                    $"{aircraft.AircraftData.CallsignSpoken}, left downwind {rwy.speak}, {intentionText}.")
            };

            ParseEvaluator element = new ParseEvaluator();
            // The downwind word shares one evaluator with the intention keywords that
            // AddIntentionKeywords adds next.
            element.keywords.Add(new ParseKeyword("downwind", KeywordParseRule.Exact));
            AddIntentionKeywords(element);
            parseEntry.parseEvaluators.Add(element);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Writing lastVfrLandingIntention as well lets VFR_ReportDownwindQuickAction offer
            // this intention on the next circuit.
            aircraft.AircraftStateFlags.vfrLandingIntention = intention;
            aircraft.AircraftStateFlags.lastVfrLandingIntention = intention;
            // Choosing the option also sets the aircraft looking for VFR circuits. No other
            // intention touches that state.
            if (intention == AircraftStateFlags.VFRLandingIntention.TheOption)
                aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
            // Clears the flag that US_VFR_ReportDownwindAction.OnSubMenuExpand raised.
            aircraft.AircraftStateFlags.showCircuitIntentionSubMenu = false;
            return new VFR_ReportDownwindRequest(aircraft);
        }

        private string GetIntentionText()
        {
            switch (intention)
            {
                case AircraftStateFlags.VFRLandingIntention.TouchAndGo:     return "touch and go";
                case AircraftStateFlags.VFRLandingIntention.FullStopLanding: return "full stop";
                case AircraftStateFlags.VFRLandingIntention.LowApproach:    return "low approach";
                case AircraftStateFlags.VFRLandingIntention.StopAndGo:      return "stop and go";
                case AircraftStateFlags.VFRLandingIntention.TheOption:      return "the option";
                // Unlisted values fall back to touch and go, so the phrase never lacks an
                // intention.
                default: return "touch and go";
            }
        }

        private void AddIntentionKeywords(ParseEvaluator element)
        {
            // These are the same keyword sets as the change-intention entry. An unlisted value
            // adds none, which leaves only "downwind" in the evaluator.
            switch (intention)
            {
                case AircraftStateFlags.VFRLandingIntention.TouchAndGo:
                    element.keywords.Add(new ParseKeyword("touch and go", KeywordParseRule.Exact));
                    element.keywords.Add(new ParseKeyword("touch go", KeywordParseRule.Exact));
                    element.keywords.Add(new ParseKeyword("touch", KeywordParseRule.Exact));
                    break;
                case AircraftStateFlags.VFRLandingIntention.FullStopLanding:
                    element.keywords.Add(new ParseKeyword("full stop", KeywordParseRule.Exact));
                    element.keywords.Add(new ParseKeyword("fullstop", KeywordParseRule.Exact));
                    element.keywords.Add(new ParseKeyword("land", KeywordParseRule.Exact));
                    break;
                case AircraftStateFlags.VFRLandingIntention.LowApproach:
                    element.keywords.Add(new ParseKeyword("low approach", KeywordParseRule.Exact));
                    element.keywords.Add(new ParseKeyword("low", KeywordParseRule.Exact));
                    break;
                case AircraftStateFlags.VFRLandingIntention.StopAndGo:
                    element.keywords.Add(new ParseKeyword("stop and go", KeywordParseRule.Exact));
                    element.keywords.Add(new ParseKeyword("stop go", KeywordParseRule.Exact));
                    break;
                case AircraftStateFlags.VFRLandingIntention.TheOption:
                    element.keywords.Add(new ParseKeyword("the option", KeywordParseRule.Exact));
                    element.keywords.Add(new ParseKeyword("option", KeywordParseRule.Exact));
                    break;
            }
        }
    }
}
