/*
 * Builds the UK downwind report actions: an expander that opens the circuit intention submenu, and
 * one entry per landing intention inside it. It follows the AU version closely but returns a
 * UK_VFR_ReportIntentionsRequest, and its entries also give TheOption its own wording and
 * keywords. Phrases carry the callsign and the runway from ScriptCommon.ReturnTextSpeakRunway, but
 * no station name. Only choosing an intention entry writes vfrLandingIntention and
 * lastVfrLandingIntention; the expander's ReturnRequest leaves them unchanged.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Submenu action for selecting specific landing intention when reporting downwind (UK version)
    /// </summary>
    public class UK_VFR_ReportIntentionAction : VFRPlayerAction
    {
        /// <summary>
        /// Set once in the constructor; both RegenerateAction and ReturnRequest read it.
        /// </summary>
        private AircraftStateFlags.VFRLandingIntention intention;

        public UK_VFR_ReportIntentionAction(Aircraft aircraft, CommonData commonData, AircraftStateFlags.VFRLandingIntention intention, string label, int actionPriority)
            : base(aircraft, commonData)
        {
            this.intention = intention;
            this.actionName = label;
            this.priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Resolved from assignedRunway each time the action is regenerated, so the phrase uses
            // the runway assigned at that moment.
            TextSpeakPhrase runway = ScriptCommon.ReturnTextSpeakRunway(aircraft.AircraftStateFlags.assignedRunway, aircraft.AircraftData.Region);
            string intentionText = GetIntentionText();

            transmission = new Transmission();
            // The second phrase leaves out the runway and puts a comma after downwind:
            // "{callsign}, downwind, {intention}.".
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    aircraft.AircraftData.CallsignText + ", downwind runway " + runway.text + ", " + intentionText + ".",
                    aircraft.AircraftData.CallsignSpoken + ", downwind runway " + runway.speak + ", " + intentionText + "."),
                new TextSpeakPhrase(
                    aircraft.AircraftData.CallsignText + ", downwind, " + intentionText + ".",
                    aircraft.AircraftData.CallsignSpoken + ", downwind, " + intentionText + ".")
            };

            ParseEvaluator evalElement = new ParseEvaluator();
            evalElement.keywords.Add(new ParseKeyword("downwind", KeywordParseRule.Exact, "", ""));
            AddIntentionKeywords(evalElement);
            parseEntry.parseEvaluators.Add(evalElement);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // The same value goes to both intention fields before the request object is built.
            aircraft.AircraftStateFlags.vfrLandingIntention = intention;
            aircraft.AircraftStateFlags.lastVfrLandingIntention = intention;
            // Only TheOption also marks the aircraft as looking for circuits; the other intentions
            // don't change that here.
            if (intention == AircraftStateFlags.VFRLandingIntention.TheOption)
            {
                aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
            }
            // Clears the flag that the expander's OnSubMenuExpand sets.
            aircraft.AircraftStateFlags.showCircuitIntentionSubMenu = false;
            return new UK_VFR_ReportIntentionsRequest(aircraft);
        }

        private string GetIntentionText()
        {
            // Unlike the AU copy, this maps TheOption to "the option"; any value without a case
            // falls back to "touch and go". For example, a LowApproach entry gives "{callsign},
            // downwind runway {runway}, low approach.".
            switch (intention)
            {
                case AircraftStateFlags.VFRLandingIntention.TouchAndGo:
                    return "touch and go";
                case AircraftStateFlags.VFRLandingIntention.FullStopLanding:
                    return "full stop";
                case AircraftStateFlags.VFRLandingIntention.LowApproach:
                    return "low approach";
                case AircraftStateFlags.VFRLandingIntention.StopAndGo:
                    return "stop and go";
                case AircraftStateFlags.VFRLandingIntention.TheOption:
                    return "the option";
                default:
                    return "touch and go";
            }
        }

        private void AddIntentionKeywords(ParseEvaluator element)
        {
            // StopAndGo gets one keyword and each other listed intention gets two; a value with no
            // case adds nothing beyond "downwind".
            switch (intention)
            {
                case AircraftStateFlags.VFRLandingIntention.TouchAndGo:
                    element.keywords.Add(new ParseKeyword("touch and go", KeywordParseRule.Exact, "", ""));
                    element.keywords.Add(new ParseKeyword("touch", KeywordParseRule.Exact, "", ""));
                    break;
                case AircraftStateFlags.VFRLandingIntention.FullStopLanding:
                    element.keywords.Add(new ParseKeyword("full stop", KeywordParseRule.Exact, "", ""));
                    element.keywords.Add(new ParseKeyword("land", KeywordParseRule.Exact, "", ""));
                    break;
                case AircraftStateFlags.VFRLandingIntention.LowApproach:
                    element.keywords.Add(new ParseKeyword("low approach", KeywordParseRule.Exact, "", ""));
                    element.keywords.Add(new ParseKeyword("low", KeywordParseRule.Exact, "", ""));
                    break;
                case AircraftStateFlags.VFRLandingIntention.StopAndGo:
                    element.keywords.Add(new ParseKeyword("stop and go", KeywordParseRule.Exact, "", ""));
                    break;
                case AircraftStateFlags.VFRLandingIntention.TheOption:
                    element.keywords.Add(new ParseKeyword("the option", KeywordParseRule.Exact, "", ""));
                    element.keywords.Add(new ParseKeyword("option", KeywordParseRule.Exact, "", ""));
                    break;
            }
        }
    }

    /// <summary>
    /// Submenu expander for selecting landing intentions on downwind (UK version shows TO/FULL STOP/LOW APPROACH)
    /// </summary>
    public class UK_VFR_ReportIntentionsAction : VFRPlayerAction
    {

        /// <summary>
        /// Expander that shows the intention list. Its own ReturnRequest sends the report without
        /// recording any intention.
        /// </summary>
        public UK_VFR_ReportIntentionsAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Report Downwind";
            actionLlmHint = "The pilot is reporting they are downwind with their intentions once they've finished their VFR circuit. Common phrases: 'Request low approach.'.";
            passIfAnyEvaluatorsFound = true;
            isSubMenuExpander = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            TextSpeakPhrase runway = ScriptCommon.ReturnTextSpeakRunway(aircraft.AircraftStateFlags.assignedRunway, aircraft.AircraftData.Region);

            transmission = new Transmission();
            // Three wordings; only the third uses the runway resolved above.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    aircraft.AircraftData.CallsignText + ", downwind.",
                    aircraft.AircraftData.CallsignSpoken + ", downwind."),
                new TextSpeakPhrase(
                    aircraft.AircraftData.CallsignText + ", on the downwind.",
                    aircraft.AircraftData.CallsignSpoken + ", on the downwind."),
                new TextSpeakPhrase(
                    aircraft.AircraftData.CallsignText + ", downwind " + runway.text + ".",
                    aircraft.AircraftData.CallsignSpoken + ", downwind " + runway.speak + ".")
            };

            // Lists broad words such as "touch" and "approach" next to the full intention phrases,
            // while each submenu entry lists a narrower set.
            ParseEvaluator evalElement = new ParseEvaluator();
            evalElement.keywords.Add(new ParseKeyword("downwind", KeywordParseRule.Exact, "", ""));
            evalElement.keywords.Add(new ParseKeyword("reporting intentions", KeywordParseRule.Exact, "", ""));
            evalElement.keywords.Add(new ParseKeyword("report intentions", KeywordParseRule.Exact, "", ""));
            evalElement.keywords.Add(new ParseKeyword("touch and go", KeywordParseRule.Exact, "", ""));
            evalElement.keywords.Add(new ParseKeyword("touch go", KeywordParseRule.Exact, "", ""));
            evalElement.keywords.Add(new ParseKeyword("touch", KeywordParseRule.Exact, "", ""));
            evalElement.keywords.Add(new ParseKeyword("fullstop", KeywordParseRule.Exact, "", ""));
            evalElement.keywords.Add(new ParseKeyword("full stop", KeywordParseRule.Exact, "", ""));
            evalElement.keywords.Add(new ParseKeyword("low approach", KeywordParseRule.Exact, "", ""));
            evalElement.keywords.Add(new ParseKeyword("approach", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(evalElement);
        }

        /// <summary>
        /// Sets the same flag that each UK_VFR_ReportIntentionAction clears when chosen.
        /// </summary>
        public override void OnSubMenuExpand()
        {
            // Show intention submenu
            aircraft.AircraftStateFlags.showCircuitIntentionSubMenu = true;
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Sent without the submenu, so vfrLandingIntention keeps whatever value it already
            // had.
            return new UK_VFR_ReportIntentionsRequest(aircraft);
        }
    }
}
