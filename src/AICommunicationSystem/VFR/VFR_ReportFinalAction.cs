/*
 * Circuit position report whose wording depends on the isAU flag given at construction. For
 * Australian traffic it offers two "turning base" / "base turn" phrases. Otherwise it sends a
 * single "on final" call, and the landing clearance text from the aircraft's state is appended to
 * it on roughly three regenerations in ten. The keyword matcher follows the same split, and the
 * landing-type keywords are shared by both. Either way ReturnRequest yields a
 * VFR_ReportFinalRequest.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    // "Final" report, or "turning base" for Australian traffic.
    public class VFR_ReportFinalAction : VFRPlayerAction
    {
        bool isAU = false;

        public VFR_ReportFinalAction(Aircraft aircraft, CommonData commonData, bool isAU = false) : base(aircraft, commonData)
        {
            // Stored before RegenerateAction runs, because that method branches on it; the default
            // false gives the final report.
            this.isAU = isAU;
            actionName = isAU ? "Report Base" : "Report Final";
            actionLlmHint = isAU
                ? "The pilot is reporting turning base for landing. Australian phraseology: 'Turning base runway XX'. ATC will issue landing clearance."
                : "The pilot is reporting that they are on final approach to the runway. Landing types include touch and go, full stop landing, and low approach. Common phrases: 'On final.','Reporting on final', 'Final for low approach', 'Final for touch and go', 'Final for full stop'.";
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Formatted once from the assigned runway and region, then reused by every phrase
            // below.
            TextSpeakPhrase runway = ScriptCommon.ReturnTextSpeakRunway(aircraft.AircraftStateFlags.assignedRunway, aircraft.AircraftData.Region);
            transmission = new Transmission();

            if (isAU)
            {
                // Australian base reports only (no finals reports for AU)
                transmission.textSpeakPhrases = new List<TextSpeakPhrase>
                {
                    new TextSpeakPhrase(
                        $"{aircraft.AircraftData.CallsignText}, turning base, runway {runway.text}.",
                        $"{aircraft.AircraftData.CallsignSpoken}, turning base, runway {runway.speak}."),
                    new TextSpeakPhrase(
                        $"{aircraft.AircraftData.CallsignText}, base turn, runway {runway.text}.",
                        $"{aircraft.AircraftData.CallsignSpoken}, base turn, runway {runway.speak}.")
                };
            }
            else
            {
                // Read at regeneration time, so a clearance stored later only appears after
                // another RegenerateAction; it is used only in the 30% branch.
                string clearanceText = aircraft.AircraftStateFlags.vfrLandingClearanceText;

                // Probabilistic report phraseology: 30% chance to include the clearance text in the report
                if (UnityEngine.Random.Range(0f, 1f) < 0.3f)
                {
                    transmission.textSpeakPhrases = new List<TextSpeakPhrase>
                    {
                        new TextSpeakPhrase(
                            $"{aircraft.AircraftData.CallsignText}, on final, runway {runway.text}, {clearanceText}.",
                            $"{aircraft.AircraftData.CallsignSpoken}, on final, runway {runway.speak}, {clearanceText}.")
                    };
                }
                else
                {
                    transmission.textSpeakPhrases = new List<TextSpeakPhrase>
                    {
                        new TextSpeakPhrase(
                            $"{aircraft.AircraftData.CallsignText}, on final, runway {runway.text}.",
                            $"{aircraft.AircraftData.CallsignSpoken}, on final, runway {runway.speak}.")
                    };
                }
            }

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            if (isAU)
            {
                parseEvaluator.keywords.Add(new ParseKeyword("turning base", KeywordParseRule.Exact));
                parseEvaluator.keywords.Add(new ParseKeyword("base turn", KeywordParseRule.Exact));
                parseEvaluator.keywords.Add(new ParseKeyword("base", KeywordParseRule.Exact));
            }
            else
            {
                parseEvaluator.keywords.Add(new ParseKeyword("on final", KeywordParseRule.Exact));
                parseEvaluator.keywords.Add(new ParseKeyword("report final", KeywordParseRule.Exact));
                parseEvaluator.keywords.Add(new ParseKeyword("final", KeywordParseRule.Exact));
            }
            // Added for both regions, so a report that names a landing type still matches.
            parseEvaluator.keywords.Add(new ParseKeyword("low approach", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("full stop", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("touch and go", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_ReportFinalRequest(aircraft);
        }
    }
}
