/*
 * Builds a player report of leaving the current altitude in a climb or descent, either open-ended
 * or toward a given target altitude. The direction and target are fixed at construction and read
 * by RegenerateAction to choose both the wording and the keywords used to match the reply. When
 * given a menu priority the action becomes an exclusive sub-menu entry. OnSubMenuExpand records in
 * the state flags that the altitude sub-menu is shown and which direction it is for, and
 * ReturnRequest hides that sub-menu before creating the report request.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Reports an altitude change — either climbing or descending.
    /// Optionally specifies a target altitude ("leaving 2000 for 3500, climbing").
    /// </summary>
    public class VFR_ReportAltitudeChangeAction : VFRPlayerAction
    {
        private readonly bool isClimb;
        private readonly int targetAltitudeFt;

        /// <param name="isClimb">True for climbing, false for descending.</param>
        /// <param name="targetAltitudeFt">0 = no target.</param>
        public VFR_ReportAltitudeChangeAction(Aircraft aircraft, CommonData commonData, bool isClimb, int targetAltitudeFt = 0, int menuPriority = 0) : base(aircraft, commonData)
        {
            // Both fields must be set before RegenerateAction runs at the end of the constructor,
            // since it reads them.
            this.isClimb = isClimb;
            this.targetAltitudeFt = targetAltitudeFt;
            // With a target the label uses N0 formatting, so a climb to 3500 shows "Climb 3,500
            // ft" under a culture that groups thousands with commas. Without a target it reads
            // "Report Climbing" or "Report Descending".
            actionName = targetAltitudeFt > 0
                ? $"{(isClimb ? "Climb" : "Descend")} {targetAltitudeFt:N0} ft"
                : (isClimb ? "Report Climbing" : "Report Descending");
            // A value of zero or less leaves the base priority and sub-menu setting untouched.
            if (menuPriority > 0)
            {
                priority = menuPriority;
                isExclusiveSubMenu = true;
            }
            actionLlmHint = isClimb
                ? "The pilot advises they are climbing to a new altitude (Traffic Service advisory). Phrases: 'climbing to altitude 3,500', 'leaving 2,000 climbing'."
                : "The pilot advises they are descending to a new altitude (Traffic Service advisory). Phrases: 'descending to altitude 1,500', 'leaving 3,000 descending'.";
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            AircraftData data = aircraft.AircraftData;
            // Rounds to the nearest hundred with Mathf.RoundToInt, which sends an exact half to
            // the even integer: 2450 feet gives 2400 and 2550 gives 2600. Negative altitudes are
            // clamped to 0.
            int currentAlt = Mathf.Max(0, Mathf.RoundToInt(data.Altitude / 100f) * 100);
            string verb = isClimb ? "climbing" : "descending";

            transmission = new Transmission();
            if (targetAltitudeFt > 0)
            {
                transmission.textSpeakPhrases = new System.Collections.Generic.List<TextSpeakPhrase>
                {
                    new TextSpeakPhrase(
                        $"{data.CallsignText}, leaving {currentAlt} for {targetAltitudeFt}, {verb}.",
                        $"{data.CallsignSpoken}, leaving {StringUtilities.NumberToWords(currentAlt)} for {StringUtilities.NumberToWords(targetAltitudeFt)}, {verb}.")
                };
            }
            else
            {
                transmission.textSpeakPhrases = new System.Collections.Generic.List<TextSpeakPhrase>
                {
                    new TextSpeakPhrase(
                        $"{data.CallsignText}, leaving altitude {currentAlt} feet, {verb}.",
                        $"{data.CallsignSpoken}, leaving altitude {StringUtilities.NumberToWords(currentAlt)} feet, {verb}.")
                };
            }

            ParseEvaluator parser = new ParseEvaluator();
            // With a target only that number is matched, under the numeric rule; the climb and
            // descend words are used only for the open-ended report.
            if (targetAltitudeFt > 0)
            {
                parser.keywords.Add(new ParseKeyword($"{targetAltitudeFt}", KeywordParseRule.NumericExact, "", ""));
            }
            else if (isClimb)
            {
                parser.keywords.Add(new ParseKeyword("climbing", KeywordParseRule.Exact, "", ""));
                parser.keywords.Add(new ParseKeyword("climb to", KeywordParseRule.Exact, "", ""));
            }
            else
            {
                parser.keywords.Add(new ParseKeyword("descending", KeywordParseRule.Exact, "", ""));
                parser.keywords.Add(new ParseKeyword("descend to", KeywordParseRule.Exact, "", ""));
            }

            parseEntry.parseEvaluators.Add(parser);
        }

        public override AtcRequestBase ReturnRequest()
        {
            aircraft.AircraftStateFlags.showAltitudeChangeSubMenu = false;
            return new VFR_ReportAltitudeChangeRequest(aircraft, isClimb, targetAltitudeFt);
        }

        public override void OnSubMenuExpand()
        {
            aircraft.AircraftStateFlags.showAltitudeChangeSubMenu = true;
            aircraft.AircraftStateFlags.altitudeChangeSubMenuIsClimb = isClimb;
        }
    }
}
