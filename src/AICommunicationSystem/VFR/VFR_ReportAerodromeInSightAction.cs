/*
 * Aerodrome-in-sight report: RegenerateAction offers two equivalent phrasings with the callsign
 * last, "Aerodrome in sight" and "Field in sight". It also builds a keyword matcher, and
 * ReturnRequest yields a VFR_ReportAerodromeInSightRequest.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    // "Aerodrome in Sight" / "Field in Sight" report for VFR inbounds, used for the
    // Approach → Tower handoff.
    public class VFR_ReportAerodromeInSightAction : VFRPlayerAction
    {
        public VFR_ReportAerodromeInSightAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Aerodrome in Sight";
            actionLlmHint = "The pilot has the destination aerodrome in sight and is ready for the Approach→Tower handoff.";
            // No priority is set here, so it keeps whatever the base class gives.
            this.passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"Aerodrome in sight, {aircraft.AircraftData.CallsignText}.",
                    $"Aerodrome in sight, {aircraft.AircraftData.CallsignSpoken}."),
                new TextSpeakPhrase(
                    $"Field in sight, {aircraft.AircraftData.CallsignText}.",
                    $"Field in sight, {aircraft.AircraftData.CallsignSpoken}.")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            // The bare "sight" keyword already covers the field, aerodrome and airfield forms, and
            // any other phrase containing it.
            parseEvaluator.keywords.Add(new ParseKeyword("sight", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("field in sight", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("aerodrome in sight", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("airfield in sight", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_ReportAerodromeInSightRequest(aircraft);
        }
    }
}
