/*
 * Lets the pilot withdraw a pending zone transit request with a fixed "disregard, cancel my zone
 * transit request" call. The action is matched by common cancel words and returns a
 * `VFR_CancelTransitRequest`. It touches no state flags itself.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Cancels a pending zone transit request.
    /// </summary>
    public class VFR_CancelTransitRequestAction : VFRPlayerAction
    {
        public VFR_CancelTransitRequestAction(Aircraft aircraft, CommonData commonData, bool exclusiveWindow = true) : base(aircraft, commonData)
        {
            actionName = "Cancel Transit Request";
            actionLlmHint = "The pilot is cancelling/withdrawing their zone transit request. Phrases: 'Disregard, cancel my transit request.', 'Cancel zone transit.'.";
            // Priority 1 is the lowest numeric priority among the actions here that set one
            // explicitly.
            priority = 1;
            passIfAnyEvaluatorsFound = true;
            // The caller decides whether the action is confined to an exclusive submenu; by
            // default it is.
            isExclusiveSubMenu = exclusiveWindow;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    aircraft.AircraftData.CallsignText + ", disregard, cancel my zone transit request.",
                    aircraft.AircraftData.CallsignSpoken + ", disregard, cancel my zone transit request.")
            };
            var parseEval = new ParseEvaluator();
            // Generic cancel words are used, including both spellings of "never mind".
            parseEval.keywords.Add(new ParseKeyword("cancel", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("disregard", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("never mind", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("nevermind", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Any clearing of the pending transit is left to the returned request.
            return new VFR_CancelTransitRequest(aircraft);
        }
    }
}
