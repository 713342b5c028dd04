/*
 * Serves one of two roles, chosen at construction. It is either a plain "request frequency change"
 * call or, with expandToPicker, a "Report Changing Frequencies" parent whose expansion sets
 * showChangingFrequencySubMenu on the aircraft's state flags. Subclasses can change the call
 * wording and its keyword through the two virtual properties. ReturnRequest clears the sub-menu
 * flag and the requested station and comm before returning VFR_ChangingFrequencyRequest, so no
 * particular station is carried.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Tier 1 "Request Frequency Change" action. When built as a picker parent it
    /// expands into the station choices instead.
    /// </summary>
    public class UK_VFR_ChangingFrequencyAction : VFRPlayerAction
    {
        private readonly bool expandToPicker;

        public UK_VFR_ChangingFrequencyAction(Aircraft aircraft, CommonData commonData, bool expandToPicker = false, int actionPriority = 1)
            : base(aircraft, commonData)
        {
            this.expandToPicker = expandToPicker;
            actionName = expandToPicker ? "Report Changing Frequencies" : "Request Frequency Change";
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            // A picker parent becomes a sub-menu expander. Otherwise a priority above 1 places the
            // plain call in an exclusive sub-menu, and the default priority of 1 leaves it as
            // neither.
            if (expandToPicker)
            {
                isSubMenuExpander = true;
            }
            else if (actionPriority > 1)
            {
                isExclusiveSubMenu = true;
            }

            RegenerateAction();
        }

        public override void OnSubMenuExpand()
        {
            // A plain instance expands nothing and leaves the flags untouched.
            if (!expandToPicker)
            {
                return;
            }

            aircraft.AircraftStateFlags.showChangingFrequencySubMenu = true;
        }

        /// <summary>
        /// The words of the call after the callsign, and the keyword that hears them.
        /// </summary>
        protected virtual string CallWords => "request frequency change";
        /// <summary>
        /// Whatever this returns is added as one more exact keyword beside the three fixed
        /// "changing" and "leaving" phrases.
        /// </summary>
        protected virtual string CallKeyword => "request frequency change";

        public override void RegenerateAction()
        {
            string userCommName = aircraft.AircraftData.CallsignText;
            string userCommNameSpeak = aircraft.AircraftData.CallsignSpoken;

            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(
                        userCommName + ", " + CallWords + ".",
                        userCommNameSpeak + ", " + CallWords + ".")
                }
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("changing to", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("changing frequency", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("leaving frequency", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword(CallKeyword, KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            // Empty strings here mark a generic change. The station-choice action instead writes
            // its name and frequency into these same fields.
            flags.showChangingFrequencySubMenu = false;
            flags.requestedFrequencyChangeStation = string.Empty;
            flags.requestedFrequencyChangeComm = string.Empty;
            return new VFR_ChangingFrequencyRequest(aircraft);
        }
    }
}
