/*
 * Builds one submenu entry that asks to change the landing intention for the current circuit to a
 * fixed VFRLandingIntention. The constructor marks it as an exclusive submenu item and builds its
 * phrase and keywords through RegenerateAction, which uses the two switch helpers. When chosen,
 * ReturnRequest commits the intention to the aircraft's state flags and closes the
 * change-intention submenu that US_VFR_ChangeIntentionExpanderAction opened. It then returns a
 * change request flagged true, where the expander passes false.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_ChangeCircuitIntentionAction : VFRPlayerAction
    {
        /// <summary>
        /// Fixed at construction. Every phrase, every keyword set and the value committed in
        /// ReturnRequest come from it.
        /// </summary>
        private readonly AircraftStateFlags.VFRLandingIntention intention;

        public US_VFR_ChangeCircuitIntentionAction(Aircraft aircraft, CommonData commonData,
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
            // Example: FullStopLanding gives "<callsign>, request full stop.".
            string intentionText = GetIntentionText();
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, request {intentionText}.",
                    $"{aircraft.AircraftData.CallsignSpoken}, request {intentionText}.")
            };

            ParseEvaluator element = new ParseEvaluator();
            AddIntentionKeywords(element);
            parseEntry.parseEvaluators.Add(element);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Both the current and the last intention are set. VFR_ReportDownwindQuickAction reads
            // lastVfrLandingIntention to offer the same choice on the next downwind.
            aircraft.AircraftStateFlags.vfrLandingIntention = intention;
            aircraft.AircraftStateFlags.lastVfrLandingIntention = intention;
            // Only the option also turns on looking for VFR circuits. Other intentions leave that
            // state as it was.
            if (intention == AircraftStateFlags.VFRLandingIntention.TheOption)
                aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
            aircraft.AircraftStateFlags.showChangeIntentionSubMenu = false;
            return new VFR_ChangeCircuitIntentionRequest(aircraft, true);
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
                // Any enum value not listed falls back to the touch and go text.
                default: return "touch and go";
            }
        }

        private void AddIntentionKeywords(ParseEvaluator element)
        {
            // Each intention adds its full phrase plus shorter forms such as "touch" or "low", and
            // full stop also accepts "land". A value not listed adds no keywords and leaves the
            // evaluator empty.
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
