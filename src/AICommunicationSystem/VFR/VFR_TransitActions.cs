/*
 * Builds the player calls for a VFR control-zone transit: asking for a different entry or exit
 * VRP, picking the entry and exit VRPs from a nested menu, and reporting to radar or Tower
 * mid-transit. Expanders raise a show flag in AircraftStateFlags from OnSubMenuExpand. Each chosen
 * child writes its VRP names into the same flags, lowers the show flag and returns the request.
 * Entry and exit choices share their phrase with VFR_PassTransitMessageAction.BuildTransitMessage.
 * VRP choices match on the lowercased words of the VRP name, so any spoken word of it counts.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    // =====================================================================
    // SUB-MENU ACTIONS
    // =====================================================================

    /// <summary>
    /// Expands a sub-menu of alternative transit crossing VRPs during a zone transit
    /// (eg "Enter via the Waterhouse VRP").
    /// </summary>
    public class VFR_TransitChangeVrpExpanderAction : VFRPlayerAction
    {
        /// <summary>
        /// Picks entry or exit wording for the name, hint, phrase and keywords, and is passed on to
        /// VFR_TransitChangeVrpRequest.
        /// </summary>
        private readonly bool isEntry;

        public VFR_TransitChangeVrpExpanderAction(Aircraft aircraft, CommonData commonData, bool isEntry)
            : base(aircraft, commonData)
        {
            this.isEntry = isEntry;
            actionName = isEntry ? "Change Entry VRP" : "Change Exit VRP";
            actionLlmHint = isEntry
                ? "The pilot asks to enter the control zone via a different VRP during a zone transit. " +
                  "Phrases: 'Can we enter by the {VRP} VRP?', 'Request entry via {VRP}.'"
                : "The pilot asks to leave the control zone via a different VRP during a zone transit. " +
                  "Phrases: 'Can we exit by the {VRP} VRP?', 'Request exit via {VRP}.'";
            priority = 6;
            passIfAnyEvaluatorsFound = true;
            isSubMenuExpander = true;
            // Set explicitly to false, unlike the VRP choice actions, which are exclusive unless
            // voice-only.
            isExclusiveSubMenu = false;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    isEntry
                        ? "Can we enter by a different VRP, " + aircraft.AircraftData.CallsignText + "?"
                        : "Can we exit by a different VRP, " + aircraft.AircraftData.CallsignText + "?",
                    isEntry
                        ? "Can we enter by a different VRP, " + aircraft.AircraftData.CallsignSpoken + "?"
                        : "Can we exit by a different VRP, " + aircraft.AircraftData.CallsignSpoken + "?"),
            };

            ParseEvaluator evaluator = new ParseEvaluator();
            // Only "change" or "different" plus entry or exit match here. A VRP name alone is
            // matched by the choice actions.
            evaluator.keywords.Add(new ParseKeyword(isEntry ? "change entry" : "change exit", KeywordParseRule.Exact, "", ""));
            evaluator.keywords.Add(new ParseKeyword(isEntry ? "different entry" : "different exit", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(evaluator);
        }

        public override void OnSubMenuExpand()
        {
            // Raises the flag that the choice actions and a successful ReturnRequest below lower
            // again.
            aircraft.AircraftStateFlags.showTransitChangeVrpSubMenu = true;
        }

        public override AtcRequestBase ReturnRequest()
        {
            // The current transcription's words are used, and when that list is empty, the
            // previous transcription's words are used instead.
            List<string> wordsToUse = commonData.SpeechTranscription.Words;
            if (wordsToUse.Count == 0)
            {
                wordsToUse = commonData.SpeechTranscription.LastWords;
            }

            // With no tuned controller, a null airport is passed to the VRP search.
            AirportVRP foundVrp = VRPRouting.FindVrpInWords(aircraft.TunedControllerAI != null ? aircraft.TunedControllerAI.Airport : null, wordsToUse);
            // When no VRP is found in the words, no request is returned and the sub-menu flag is
            // left as it was.
            if (foundVrp == null)
            {
                return null;
            }

            // The flag is lowered only once a VRP has been found, and the request carries that
            // VRP's DisplayName.
            aircraft.AircraftStateFlags.showTransitChangeVrpSubMenu = false;
            return new VFR_TransitChangeVrpRequest(aircraft, foundVrp.DisplayName, isEntry);
        }
    }

    /// <summary>
    /// One specific alternative crossing VRP choice - says
    /// "Can we enter/exit by the X VRP?"
    /// </summary>
    public class VFR_TransitChangeVrpChoiceAction : VFRPlayerAction
    {
        private readonly string vrpName;
        private readonly bool isEntry;

        /// <summary>
        /// With voiceOnly the choice is hidden and not exclusive, so it is reachable only through
        /// its keywords.
        /// </summary>
        public VFR_TransitChangeVrpChoiceAction(Aircraft aircraft, CommonData commonData, string vrpName, bool isEntry, int actionPriority, bool voiceOnly = false)
            : base(aircraft, commonData)
        {
            this.vrpName = vrpName ?? string.Empty;
            this.isEntry = isEntry;
            // Example for "Water Tower" on entry: the voice-only name is "Enter via Water Tower"
            // and the menu name is "Via: Water Tower".
            actionName = voiceOnly ? (isEntry ? "Enter via " + this.vrpName : "Exit via " + this.vrpName) : "Via: " + this.vrpName;
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = !voiceOnly;
            showAction = !voiceOnly;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string phrase = isEntry ? "enter" : "exit";
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    "Can we " + phrase + " by the " + vrpName + " VRP, " + aircraft.AircraftData.CallsignText + "?",
                    "Can we " + phrase + " by the " + vrpName + " VRP, " + aircraft.AircraftData.CallsignSpoken + "?"),
            };

            ParseEvaluator evaluatorVrp = new ParseEvaluator();
            // Splitting on single spaces can give empty parts where spaces repeat, and those are
            // skipped. "Water Tower" yields the keywords "water" and "tower".
            string[] vrpWords = vrpName.Split(' ');
            foreach (string vrpWord in vrpWords)
            {
                if (!string.IsNullOrEmpty(vrpWord))
                {
                    evaluatorVrp.keywords.Add(new ParseKeyword(vrpWord.ToLowerInvariant(), KeywordParseRule.Exact, "", ""));
                }
            }
            parseEntry.parseEvaluators.Add(evaluatorVrp);

            // A second evaluator requires a direction word: "enter" or "entry" for entry, and
            // "exit", "leave" or "leaving" for exit.
            ParseEvaluator evaluatorWord = new ParseEvaluator();
            if (isEntry)
            {
                evaluatorWord.keywords.Add(new ParseKeyword("enter", KeywordParseRule.Exact, "", ""));
                evaluatorWord.keywords.Add(new ParseKeyword("entry", KeywordParseRule.Exact, "", ""));
            }
            else
            {
                evaluatorWord.keywords.Add(new ParseKeyword("exit", KeywordParseRule.Exact, "", ""));
                evaluatorWord.keywords.Add(new ParseKeyword("leave", KeywordParseRule.Exact, "", ""));
                evaluatorWord.keywords.Add(new ParseKeyword("leaving", KeywordParseRule.Exact, "", ""));
            }
            parseEntry.parseEvaluators.Add(evaluatorWord);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Lowers the change-VRP sub-menu flag raised by
            // VFR_TransitChangeVrpExpanderAction.OnSubMenuExpand.
            aircraft.AircraftStateFlags.showTransitChangeVrpSubMenu = false;
            return new VFR_TransitChangeVrpRequest(aircraft, vrpName, isEntry);
        }
    }

    /// <summary>
    /// Expands the entry-VRP tree: child pick = Entry only (no exit yet);
    /// grandchildren are exits limited to the other crossing.
    /// </summary>
    public class VFR_TransitEntryVrpAction : VFRPlayerAction
    {
        private readonly string vrpName;

        public VFR_TransitEntryVrpAction(Aircraft aircraft, CommonData commonData, string vrpName, int actionPriority)
            : base(aircraft, commonData)
        {
            this.vrpName = vrpName ?? string.Empty;
            actionName = "Entry: " + this.vrpName;
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;
            // This action is both a child of the VRP menu and an expander for its own exit
            // choices.
            isSubMenuExpander = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // An empty exit name asks BuildTransitMessage for the entry-only form of the transit
            // message.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                VFR_PassTransitMessageAction.BuildTransitMessage(aircraft, commonData, vrpName, string.Empty),
            };

            ParseEvaluator evaluatorVrp = new ParseEvaluator();
            string[] vrpWords = vrpName.Split(' ');
            foreach (string vrpWord in vrpWords)
            {
                if (!string.IsNullOrEmpty(vrpWord))
                {
                    evaluatorVrp.keywords.Add(new ParseKeyword(vrpWord.ToLowerInvariant(), KeywordParseRule.Exact, "", ""));
                }
            }
            parseEntry.parseEvaluators.Add(evaluatorVrp);
        }

        public override void OnSubMenuExpand()
        {
            // Expanding records this entry and clears any earlier exit, so the exit choices below
            // start from this entry alone.
            aircraft.AircraftStateFlags.transitChosenEntryVrpName = vrpName;
            aircraft.AircraftStateFlags.transitChosenExitVrpName = string.Empty;
        }

        public override AtcRequestBase ReturnRequest()
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            // Picking the entry itself closes the transit menu and sends the message with no exit.
            flags.showTransitVrpSubMenu = false;
            flags.transitChosenEntryVrpName = vrpName;
            flags.transitChosenExitVrpName = string.Empty;
            return new VFR_PassTransitMessageRequest(aircraft);
        }
    }

    /// <summary>
    /// Child of an entry — sets exit and sends the transit message (no exit submenu).
    /// </summary>
    public class VFR_TransitExitVrpAction : VFRPlayerAction
    {
        /// <summary>
        /// Entry name carried down from the parent VFR_TransitEntryVrpAction. It is stored back
        /// into the flags when this exit is sent.
        /// </summary>
        private readonly string entryName;
        private readonly string exitName;

        public VFR_TransitExitVrpAction(Aircraft aircraft, CommonData commonData, string entryName, string exitName, int actionPriority)
            : base(aircraft, commonData)
        {
            this.entryName = entryName ?? string.Empty;
            this.exitName = exitName ?? string.Empty;
            actionName = "Exit: " + this.exitName;
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                VFR_PassTransitMessageAction.BuildTransitMessage(aircraft, commonData, entryName, exitName),
            };

            // Only the exit name's words are keywords, so naming the entry is not needed to select
            // this exit.
            ParseEvaluator evaluatorVrp = new ParseEvaluator();
            string[] vrpWords = exitName.Split(' ');
            foreach (string vrpWord in vrpWords)
            {
                if (!string.IsNullOrEmpty(vrpWord))
                {
                    evaluatorVrp.keywords.Add(new ParseKeyword(vrpWord.ToLowerInvariant(), KeywordParseRule.Exact, "", ""));
                }
            }
            parseEntry.parseEvaluators.Add(evaluatorVrp);
        }

        public override AtcRequestBase ReturnRequest()
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            // Both names are written together, so the flags hold the full entry and exit pair when
            // the request is created.
            flags.showTransitVrpSubMenu = false;
            flags.transitChosenEntryVrpName = entryName;
            flags.transitChosenExitVrpName = exitName;
            return new VFR_PassTransitMessageRequest(aircraft);
        }
    }

    // =====================================================================
    // ATZ RADAR->TOWER CHECK-IN
    // =====================================================================

    /// <summary>
    /// Player re-contacts radar after completing the ATZ crossing on a zone transit.
    /// </summary>
    public class VFR_TransitRadarCheckInAction : VFRPlayerAction
    {
        public VFR_TransitRadarCheckInAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Announce On Frequency";
            actionLlmHint = "The pilot re-contacts the radar unit after completing the ATZ crossing on a zone transit. " +
                            "Phrases: '{Radar}, {callsign}, back with you.', '{Radar}, {callsign}, crossing complete.'.";
            priority = 1;
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The null-conditional applies only to TunedControllerAI. "Radar" is used when there
            // is no tuned controller, and CommDetails itself is not null-checked.
            string radarName = aircraft.TunedControllerAI?.CommDetails.commName ?? "Radar";

            transmission = new Transmission();
            // Two phrases are offered, "crossing complete" and "back with you", and both end in
            // the text or spoken callsign.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    radarName + ", " + aircraft.AircraftData.CallsignText + ", crossing complete.",
                    radarName + ", " + aircraft.AircraftData.CallsignSpoken + ", crossing complete."),
                new TextSpeakPhrase(
                    radarName + ", " + aircraft.AircraftData.CallsignText + ", back with you.",
                    radarName + ", " + aircraft.AircraftData.CallsignSpoken + ", back with you."),
            };

            ParseEvaluator evaluator = new ParseEvaluator();
            evaluator.keywords.Add(new ParseKeyword("back with you", KeywordParseRule.Exact, "", ""));
            evaluator.keywords.Add(new ParseKeyword("crossing complete", KeywordParseRule.Exact, "", ""));
            evaluator.keywords.Add(new ParseKeyword("with you", KeywordParseRule.Exact, "", ""));
            evaluator.keywords.Add(new ParseKeyword("on frequency", KeywordParseRule.Exact, "", ""));
            // The bare "radar" keyword lets a call that only names the unit match.
            evaluator.keywords.Add(new ParseKeyword("radar", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(evaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_TransitRadarCheckInRequest(aircraft);
        }
    }

    /// <summary>
    /// Player initial Tower call after a mid-transit radar handoff (pre-ATZ).
    /// </summary>
    public class VFR_TransitTowerCheckInAction : VFRPlayerAction
    {
        public VFR_TransitTowerCheckInAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Announce On Frequency";
            actionLlmHint = "The pilot makes their initial call to Tower after being handed off from radar mid zone transit, for the ATZ/overhead crossing. " +
                            "Phrases: '{Tower}, {callsign}, zone transit.', '{Tower}, {callsign}, transit via the overhead.'.";
            priority = 1;
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Same fallback rule as the radar call, with "Tower" used when there is no tuned
            // controller.
            string towerName = aircraft.TunedControllerAI?.CommDetails.commName ?? "Tower";

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    towerName + ", " + aircraft.AircraftData.CallsignText + ", zone transit.",
                    towerName + ", " + aircraft.AircraftData.CallsignSpoken + ", zone transit."),
            };

            ParseEvaluator evaluator = new ParseEvaluator();
            // The bare "transit" and "tower" keywords let shortened calls match, next to the
            // generic "with you" and "on frequency".
            evaluator.keywords.Add(new ParseKeyword("transit", KeywordParseRule.Exact, "", ""));
            evaluator.keywords.Add(new ParseKeyword("zone transit", KeywordParseRule.Exact, "", ""));
            evaluator.keywords.Add(new ParseKeyword("with you", KeywordParseRule.Exact, "", ""));
            evaluator.keywords.Add(new ParseKeyword("on frequency", KeywordParseRule.Exact, "", ""));
            evaluator.keywords.Add(new ParseKeyword("tower", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(evaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_TransitTowerCheckInRequest(aircraft);
        }
    }
}
