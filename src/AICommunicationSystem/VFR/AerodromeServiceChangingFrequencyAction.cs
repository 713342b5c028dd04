using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR Aerodrome Service frequency change. The pilot tells the station it is leaving the
    /// frequency; when built as the sub-menu opener it expands into the nearby stations instead.
    /// </summary>
    public class AerodromeServiceChangingFrequencyAction : VFRPlayerAction
    {
        private readonly bool startingSubMenu;

        public AerodromeServiceChangingFrequencyAction(Aircraft aircraft, CommonData commonData, bool startingSubMenu, int priority)
            : base(aircraft, commonData)
        {
            this.startingSubMenu = startingSubMenu;
            // Inside the station list this is the generic "other station" choice.
            actionName = startingSubMenu ? "Report Changing Frequency" : "Changing Frequency";
            actionLlmHint = "The pilot announces to the uncontrolled field's station that they are leaving the frequency. Phrases: 'changing frequency', 'changing to', 'leaving frequency'.";
            this.priority = priority;
            passIfAnyEvaluatorsFound = true;
            if (startingSubMenu)
            {
                // An opener shows the station list instead of standing as a final choice.
                isSubMenuExpander = true;
            }
            else if (aircraft.AircraftStateFlags.showChangingFrequencySubMenu)
            {
                isExclusiveSubMenu = true;
            }

            RegenerateAction();
        }

        /// <summary>
        /// Only the opener shows the station sub-menu.
        /// </summary>
        public override void OnSubMenuExpand()
        {
            if (!startingSubMenu)
            {
                return;
            }

            aircraft.AircraftStateFlags.showChangingFrequencySubMenu = true;
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(
                        aircraft.AircraftData.CallsignText + ", changing frequency.",
                        aircraft.AircraftData.CallsignSpoken + ", changing frequency.")
                }
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("changing frequency", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("changing to", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("leaving frequency", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("frequency change", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // The sub-menu is closed and no station is recorded, so the request carries none from
            // an earlier choice.
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            flags.showChangingFrequencySubMenu = false;
            flags.requestedFrequencyChangeStation = string.Empty;
            flags.requestedFrequencyChangeComm = string.Empty;
            return new AerodromeServiceChangingFrequencyRequest(aircraft);
        }
    }
}
