/*
 * Builds the short check-in a pilot makes after a flight-following handoff: facility name,
 * callsign and current altitude rounded to 100 ft. The facility name comes from
 * `VFR_ServiceCoverageMonitorListener.FacilityDisplayName` and is omitted when no controller is
 * tuned. Selecting it returns a `US_VFR_FFCheckInRequest`.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Player check-in after an Approach/Departure flight-following handoff. Quick action: contextual callsign + PRESENT altitude only (no full position).
    /// </summary>
    public class US_VFR_FFCheckInAction : VFRPlayerAction
    {
        public US_VFR_FFCheckInAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = ScriptCommon.announceOnFreq;
            actionLlmHint = "The pilot is checking in with the next facility after a flight-following handoff. Common phrases: '[station], [callsign], level [altitude]', 'with you at [altitude]', 'checking in'.";
            isExclusiveSubMenu = true;
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            AircraftData data = aircraft.AircraftData;
            // With no tuned controller the name is empty, and the callout below collapses to
            // nothing.
            string tunedName = aircraft.TunedControllerAI == null
                ? string.Empty
                : VFR_ServiceCoverageMonitorListener.FacilityDisplayName(aircraft.TunedControllerAI.CommDetails, false);
            // The ", " separator is added only when there is a name, so the phrase never starts
            // with a stray comma.
            string facilityCallout = string.IsNullOrEmpty(tunedName) ? string.Empty : tunedName + ", ";

            // Rounds to the nearest hundred and clamps at zero. For example, 3449 ft gives 34.49 →
            // 34 → 3400, and a negative reading becomes 0.
            int altitudeRounded = Mathf.Max(0, Mathf.RoundToInt(data.Altitude / 100f) * 100);

            transmission = new Transmission();
            // The text form writes the altitude as digits, while the spoken form converts the same
            // number to words.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    string.Format("{0}{1}, level {2}.", facilityCallout, data.CallsignText, altitudeRounded),
                    facilityCallout + data.CallsignSpoken + ", level " + StringUtilities.NumberToWords(altitudeRounded) + ".")
            };

            var parseEval = new ParseEvaluator();
            parseEval.keywords.Add(new ParseKeyword("level", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("with you", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("checking in", KeywordParseRule.Exact));
            // "climbing" and "descending" are accepted although the phrase itself always says
            // "level".
            parseEval.keywords.Add(new ParseKeyword("climbing", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("descending", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new US_VFR_FFCheckInRequest(aircraft);
        }
    }
}
