/*
 * Builds the player's join and return-to-field radio calls for the VFR action menu. Each class
 * sets its menu fields in its constructor and then calls RegenerateAction. RegenerateAction
 * rebuilds the transmission from the tuned controller's station name, the callsign and, in two
 * classes, the ATIS letter, and adds a keyword evaluator to parseEntry. The expander opens the
 * join submenu by setting showRequestJoinSubMenu and clearing requestedJoinVrpName; each VRP entry
 * writes its own name there when chosen. The three join classes return a VFR_RequestJoinRequest
 * for the same aircraft, and the return-to-field class returns a VFR_ReturnToFieldRequest.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Plain join call whose menu label, model hint and spoken wording can each be replaced by the
    /// caller; any override left null falls back to the default text.
    /// </summary>
    public class VFR_RequestJoinAction : VFRPlayerAction
    {
        /// <summary>
        /// Replaces the words after the callsign in both the written and the spoken phrase; null
        /// keeps "request join".
        /// </summary>
        private readonly string pilotPhraseOverride;

        public VFR_RequestJoinAction(Aircraft aircraft, CommonData commonData, string actionNameOverride = null, string llmHintOverride = null, string pilotPhraseOverride = null)
            : base(aircraft, commonData)
        {
            this.actionName = actionNameOverride ?? "Request Join";
            this.actionLlmHint = llmHintOverride ?? "The pilot is requesting to join the circuit. Common phrases: 'Request join.', '[callsign], [type], [position], request join.'.";
            this.pilotPhraseOverride = pilotPhraseOverride;
            passIfAnyEvaluatorsFound = true;
            // Called last so that the transmission and evaluator are built from the fields set
            // above.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // With no tuned controller the null-conditional yields null, and the call is addressed
            // to "Tower".
            string stationName = aircraft.TunedControllerAI?.CommDetails.commName ?? "Tower";
            // Text and speech share one override, so both forms always read the same. With no
            // override and no tuned controller the result is "Tower, {text callsign}, request
            // join.".
            string pilotText = pilotPhraseOverride ?? "request join";
            string pilotSpeak = pilotPhraseOverride ?? "request join";

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(stationName + ", " + aircraft.AircraftData.CallsignText + ", " + pilotText + ".", stationName + ", " + aircraft.AircraftData.CallsignSpoken + ", " + pilotSpeak + ".")
            };

            // Six exact keywords; the short ones "join" and "inbound" also occur inside the longer
            // phrases such as "request to join".
            ParseEvaluator eval = new ParseEvaluator();
            eval.keywords.Add(new ParseKeyword("request join", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("report inbound", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("inbound", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request to join", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requesting join", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("join", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(eval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_RequestJoinRequest(aircraft);
        }
    }

    /// <summary>
    /// Option-key submenu expander on the Request Join page. Clicking opens a list of join VRPs;
    /// choosing one issues a Request Join with that VRP recorded as the requested join point.
    /// </summary>
    public class VFR_RequestJoinExpanderAction : VFRPlayerAction
    {
        public VFR_RequestJoinExpanderAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            this.actionName = "Request Join";
            this.actionLlmHint = "The pilot is requesting to join the circuit / inbound to land. Common phrases: 'Request join.', 'Request to join.', 'Requesting join.', 'Report inbound.', 'Inbound for landing/circuits.'.";
            passIfAnyEvaluatorsFound = true;
            // Marks this entry as a submenu expander; the paired OnSubMenuExpand override below
            // sets the flags for the VRP list.
            isSubMenuExpander = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string stationName = aircraft.TunedControllerAI?.CommDetails.commName ?? "Tower";
            Airport airport = aircraft.TunedControllerAI?.Airport;
            // The ATIS clause is added only when the tuned controller has an airport with an ATIS
            // frequency. Otherwise both strings are empty and the call is "{station}, {callsign},
            // request join.".
            bool hasAtis = airport != null && airport.hasAtisFrequency;
            string atisLetterText = hasAtis ? ", information " + airport.atisInformationLetter : string.Empty;   // "text" field prose, e.g. ", information J"
            string atisLetterSpeak = hasAtis ? ", information " + airport.atisInformationPhonetic : string.Empty; // "speak" field spoken form, e.g. ", information juliet"

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    stationName + ", " + aircraft.AircraftData.CallsignText + atisLetterText + ", request join.",
                    stationName + ", " + aircraft.AircraftData.CallsignSpoken + atisLetterSpeak + ", request join.")
            };

            // The keyword list is identical to VFR_RequestJoinAction's.
            ParseEvaluator eval = new ParseEvaluator();
            eval.keywords.Add(new ParseKeyword("request join", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("report inbound", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("inbound", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request to join", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requesting join", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("join", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(eval);
        }

        public override void OnSubMenuExpand()
        {
            // Opening the submenu also clears any VRP left from an earlier choice, so the list
            // starts with no join point recorded.
            aircraft.AircraftStateFlags.showRequestJoinSubMenu = true;
            aircraft.AircraftStateFlags.requestedJoinVrpName = string.Empty;
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Plain "Request Join" (no via target) - close any open sub-menu.
            aircraft.AircraftStateFlags.showRequestJoinSubMenu = false;
            // Clearing the name means a request sent from this entry carries no join point left
            // over from an earlier VRP choice.
            aircraft.AircraftStateFlags.requestedJoinVrpName = string.Empty;
            return new VFR_RequestJoinRequest(aircraft);
        }
    }

    /// <summary>
    /// A single join VRP entry shown once the pilot has opened the Request Join sub-menu via the option key.
    /// Selecting it issues a Request Join with that VRP recorded as the requested join point.
    /// </summary>
    public class VFR_RequestJoinVrpAction : VFRPlayerAction
    {
        /// <summary>
        /// Written into requestedJoinVrpName when this entry is chosen; a null argument is stored
        /// as an empty string.
        /// </summary>
        private readonly string vrpName;

        public VFR_RequestJoinVrpAction(Aircraft aircraft, CommonData commonData, string vrpName, int actionPriority)
            : base(aircraft, commonData)
        {
            this.vrpName = vrpName ?? string.Empty;
            // A null name therefore shows as "Via: ".
            actionName = "Via: " + this.vrpName;
            // The priority comes from the caller rather than being a fixed value.
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string stationName = aircraft.TunedControllerAI?.CommDetails.commName ?? "Tower";
            Airport airport = aircraft.TunedControllerAI?.Airport;
            bool hasAtis = airport != null && airport.hasAtisFrequency;
            string atisLetterText = hasAtis ? ", information " + airport.atisInformationLetter : string.Empty;   // "text" field prose, e.g. ", information J"
            string atisLetterSpeak = hasAtis ? ", information " + airport.atisInformationPhonetic : string.Empty; // "speak" field spoken form, e.g. ", information juliet"

            // The call does not name the VRP; its text and speech are the same as the expander's.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    stationName + ", " + aircraft.AircraftData.CallsignText + atisLetterText + ", request join.",
                    stationName + ", " + aircraft.AircraftData.CallsignSpoken + atisLetterSpeak + ", request join.")
            };

            ParseEvaluator eval = new ParseEvaluator();
            // Only the exact phrase "request join" is listed here, unlike the expander's six
            // keywords.
            eval.keywords.Add(new ParseKeyword("request join", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(eval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Closes the submenu and stores the chosen VRP before the request is built, so the
            // aircraft's flags already hold the join point when VFR_RequestJoinRequest is created.
            aircraft.AircraftStateFlags.showRequestJoinSubMenu = false;
            aircraft.AircraftStateFlags.requestedJoinVrpName = vrpName;
            return new VFR_RequestJoinRequest(aircraft);
        }
    }

    /// <summary>
    /// Pilot asks to return and land at their departure field while still inside the zone.
    /// </summary>
    public class VFR_ReturnToFieldAction : VFRPlayerAction
    {
        public VFR_ReturnToFieldAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Return to Field";
            actionLlmHint = "The pilot is asking to return and land back at the departure airfield without leaving the zone. Common phrases: 'Request rejoin.', 'Request return to the field.'.";
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string stationName = aircraft.TunedControllerAI?.CommDetails.commName ?? "Tower";
            // The phrase depends on the controller's region: US gets "request return to the field"
            // and every other region gets "request rejoin". A null controller makes the lifted
            // comparison false, so that case also gets "request rejoin".
            string phrase = aircraft.TunedControllerAI?.VFRAIRegion == ControllerAI.AIRegion.US ? "request return to the field" : "request rejoin";

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    stationName + ", " + aircraft.AircraftData.CallsignText + ", " + phrase + ".",
                    stationName + ", " + aircraft.AircraftData.CallsignSpoken + ", " + phrase + ".")
            };

            // The keywords cover both regional phrasings, whichever one the transmission uses.
            ParseEvaluator eval = new ParseEvaluator();
            eval.keywords.Add(new ParseKeyword("request rejoin", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request to rejoin", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("rejoin", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("return to the field", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("return to field", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("returning to the field", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("back to the field", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(eval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_ReturnToFieldRequest(aircraft);
        }
    }
}
