using System;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Submenu expander action for self-announcing a circuit leg (downwind, base or final).
    /// </summary>
    public class VFR_SelfAnnouncePatternExpanderAction : VFRPlayerAction
    {
        private readonly VFR_SelfAnnounceRequest.CallType callType;

        /// <summary>
        /// Builds the action for the given call type.
        /// </summary>
        /// <param name="aircraft">Aircraft to configure.</param>
        /// <param name="commonData">Common controller data.</param>
        /// <param name="callType">Type of call to make.</param>
        /// <param name="actionPriority">Priority assigned to the action in the UI.</param>
        public VFR_SelfAnnouncePatternExpanderAction(Aircraft aircraft, CommonData commonData, VFR_SelfAnnounceRequest.CallType callType, int actionPriority) : base(aircraft, commonData)
        {
            this.callType = callType;
            // Any call type other than Downwind or Base is labelled "Announce Final", so a
            // non-circuit call type still produces the final label.
            actionName = callType switch
            {
                VFR_SelfAnnounceRequest.CallType.Downwind => "Announce Downwind",
                VFR_SelfAnnounceRequest.CallType.Base => "Announce Base",
                _ => "Announce Final"
            };
            priority = actionPriority;

            // The action opens a submenu rather than transmitting. The placeholder "Announce
            // position." transmission set below is never spoken.
            isSubMenuExpander = true;
            passIfAnyEvaluatorsFound = true;

            RegenerateAction();
        }

        /// <summary>
        /// Prepares the transmission and the keyword used to recognise the announced leg.
        /// </summary>
        public override void RegenerateAction()
        {
            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>
                {
                    new TextSpeakPhrase("Announce position.", "Announce position.")
                }
            };

            ParseEvaluator evaluator = new ParseEvaluator();
            List<ParseKeyword> keywords = evaluator.keywords;
            // Exactly one keyword is matched: the lowercase leg word, using the same fallback to
            // "final" as the label.
            keywords.Add(new ParseKeyword(callType switch
            {
                VFR_SelfAnnounceRequest.CallType.Downwind => "downwind", VFR_SelfAnnounceRequest.CallType.Base => "base", _ => "final"
            }, KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(evaluator);
        }

        /// <summary>
        /// Records the selected circuit call on the aircraft's state flags.
        /// </summary>
        public override void OnSubMenuExpand()
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            // The enum is stored as an int. Reordering CallType members changes the value that
            // readers of this flag see.
            flags.unicomPatternSubMenuCall = (int)callType;
        }
    }
}
