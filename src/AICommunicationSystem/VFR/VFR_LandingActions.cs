/*
 * Builds the Australian downwind report actions: an expander that opens the circuit intention
 * submenu, and one entry per landing intention inside it. Both rebuild their phrases from the
 * callsign and from the runway that ScriptCommon.ReturnTextSpeakRunway gives for assignedRunway,
 * with no station name. Both return an AU_VFR_ReportBaseRequest. Only a chosen intention entry
 * writes the landing intention into the aircraft flags and closes the submenu; the expander's
 * ReturnRequest leaves the intention as it was.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Top-level downwind report. Sending it directly returns the request without touching
    /// vfrLandingIntention; expanding it shows the intention list instead.
    /// </summary>
    public class AU_VFR_ReportBaseAction : VFRPlayerAction
    {
        public AU_VFR_ReportBaseAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Report Downwind";
            actionLlmHint = "The pilot is reporting downwind with their landing intention. Australian phraseology: 'Downwind runway XX for touch and go/full stop'. ATC will respond with sequence and tell pilot to report turning base.";
            passIfAnyEvaluatorsFound = true;
            isSubMenuExpander = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // A single call supplies both the written and spoken runway, so the two phrase forms
            // name it consistently for the aircraft's region.
            TextSpeakPhrase runway = ScriptCommon.ReturnTextSpeakRunway(aircraft.AircraftStateFlags.assignedRunway, aircraft.AircraftData.Region);

            transmission = new Transmission();
            // Four alternatives: downwind with "runway", then the runway alone with touch and go,
            // with full stop, or with nothing added.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    aircraft.AircraftData.CallsignText + ", downwind runway " + runway.text + ".",
                    aircraft.AircraftData.CallsignSpoken + ", downwind runway " + runway.speak + "."),
                new TextSpeakPhrase(
                    aircraft.AircraftData.CallsignText + ", downwind " + runway.text + ", touch and go.",
                    aircraft.AircraftData.CallsignSpoken + ", downwind " + runway.speak + ", touch and go."),
                new TextSpeakPhrase(
                    aircraft.AircraftData.CallsignText + ", downwind " + runway.text + ", full stop.",
                    aircraft.AircraftData.CallsignSpoken + ", downwind " + runway.speak + ", full stop."),
                new TextSpeakPhrase(
                    aircraft.AircraftData.CallsignText + ", downwind " + runway.text + ".",
                    aircraft.AircraftData.CallsignSpoken + ", downwind " + runway.speak + ".")
            };

            // The intention words are listed here even though this action records no intention;
            // only the submenu entries set one.
            ParseEvaluator evalElement = new ParseEvaluator();
            evalElement.keywords.Add(new ParseKeyword("downwind", KeywordParseRule.Exact, "", ""));
            evalElement.keywords.Add(new ParseKeyword("mid downwind", KeywordParseRule.Exact, "", ""));
            evalElement.keywords.Add(new ParseKeyword("touch and go", KeywordParseRule.Exact, "", ""));
            evalElement.keywords.Add(new ParseKeyword("touch go", KeywordParseRule.Exact, "", ""));
            evalElement.keywords.Add(new ParseKeyword("touch", KeywordParseRule.Exact, "", ""));
            evalElement.keywords.Add(new ParseKeyword("fullstop", KeywordParseRule.Exact, "", ""));
            evalElement.keywords.Add(new ParseKeyword("full stop", KeywordParseRule.Exact, "", ""));
            evalElement.keywords.Add(new ParseKeyword("low approach", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(evalElement);
        }

        public override void OnSubMenuExpand()
        {
            // Show the intention submenu
            aircraft.AircraftStateFlags.showCircuitIntentionSubMenu = true;
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new AU_VFR_ReportBaseRequest(aircraft);
        }
    }

    /// <summary>
    /// Submenu action for selecting specific landing intention when reporting downwind (AU version)
    /// </summary>
    public class AU_VFR_ReportDownwindIntentionAction : VFRPlayerAction
    {
        /// <summary>
        /// Fixed at construction. It decides the phrase wording, the extra keywords and the value
        /// written by ReturnRequest.
        /// </summary>
        private AircraftStateFlags.VFRLandingIntention intention;

        public AU_VFR_ReportDownwindIntentionAction(Aircraft aircraft, CommonData commonData, AircraftStateFlags.VFRLandingIntention intention, string label, int actionPriority)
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
            TextSpeakPhrase runway = ScriptCommon.ReturnTextSpeakRunway(aircraft.AircraftStateFlags.assignedRunway, aircraft.AircraftData.Region);
            string intentionText = GetIntentionText();

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    aircraft.AircraftData.CallsignText + ", downwind runway " + runway.text + ", " + intentionText + ".",
                    aircraft.AircraftData.CallsignSpoken + ", downwind runway " + runway.speak + ", " + intentionText + "."),
                new TextSpeakPhrase(
                    aircraft.AircraftData.CallsignText + ", downwind " + runway.text + ", " + intentionText + ".",
                    aircraft.AircraftData.CallsignSpoken + ", downwind " + runway.speak + ", " + intentionText + ".")
            };

            // Every entry shares "downwind"; AddIntentionKeywords adds the words that tell the
            // entries apart.
            ParseEvaluator evalElement = new ParseEvaluator();
            evalElement.keywords.Add(new ParseKeyword("downwind", KeywordParseRule.Exact, "", ""));
            AddIntentionKeywords(evalElement);
            parseEntry.parseEvaluators.Add(evalElement);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // The current and the last intention both receive the same value before the request is
            // created.
            aircraft.AircraftStateFlags.vfrLandingIntention = intention;
            aircraft.AircraftStateFlags.lastVfrLandingIntention = intention;
            // Only TheOption also turns on SetLookingForVFRCircuits; the other intentions leave
            // that state as it was.
            if (intention == AircraftStateFlags.VFRLandingIntention.TheOption)
            {
                aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
            }
            // Close submenu
            aircraft.AircraftStateFlags.showCircuitIntentionSubMenu = false;
            return new AU_VFR_ReportBaseRequest(aircraft);
        }

        private string GetIntentionText()
        {
            // TheOption has no case here, so an AU entry built for it says "touch and go", as does
            // any other unlisted value.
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
                default:
                    return "touch and go";
            }
        }

        private void AddIntentionKeywords(ParseEvaluator element)
        {
            // Adds two words for most intentions and one for StopAndGo. An unlisted value such as
            // TheOption adds none, which leaves "downwind" as the only keyword.
            switch (intention)
            {
                case AircraftStateFlags.VFRLandingIntention.TouchAndGo:
                    element.keywords.Add(new ParseKeyword("touch and go", KeywordParseRule.Exact, "", ""));
                    element.keywords.Add(new ParseKeyword("touch", KeywordParseRule.Exact, "", ""));
                    break;
                case AircraftStateFlags.VFRLandingIntention.FullStopLanding:
                    element.keywords.Add(new ParseKeyword("full stop", KeywordParseRule.Exact, "", ""));
                    // "land" is listed alongside "full stop" only for the full-stop entry.
                    element.keywords.Add(new ParseKeyword("land", KeywordParseRule.Exact, "", ""));
                    break;
                case AircraftStateFlags.VFRLandingIntention.LowApproach:
                    element.keywords.Add(new ParseKeyword("low approach", KeywordParseRule.Exact, "", ""));
                    element.keywords.Add(new ParseKeyword("low", KeywordParseRule.Exact, "", ""));
                    break;
                case AircraftStateFlags.VFRLandingIntention.StopAndGo:
                    element.keywords.Add(new ParseKeyword("stop and go", KeywordParseRule.Exact, "", ""));
                    break;
            }
        }
    }
}
