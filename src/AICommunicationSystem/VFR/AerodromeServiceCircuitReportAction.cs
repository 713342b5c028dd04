using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR Aerodrome Service circuit position report: downwind, base, or final to land
    /// or for a touch and go.
    /// </summary>
    public class AerodromeServiceCircuitReportAction : VFRPlayerAction
    {
        private readonly string leg;
        private readonly bool finalTouchAndGo;

        /// <summary>
        /// leg is "downwind", "base" or "final"; finalTouchAndGo only matters for "final".
        /// </summary>
        public AerodromeServiceCircuitReportAction(Aircraft aircraft, CommonData commonData, string leg, bool finalTouchAndGo)
            : base(aircraft, commonData)
        {
            this.leg = leg ?? string.Empty;
            this.finalTouchAndGo = finalTouchAndGo && IsFinal;

            string legName = StringUtilities.CapitalizeFirstInString(this.leg);
            actionName = IsFinal
                ? (this.finalTouchAndGo ? "Report Final (Touch and Go)" : "Report Final (Landing)")
                : "Report " + legName;
            actionLlmHint = IsFinal
                ? (this.finalTouchAndGo
                    ? "The pilot in the circuit reports final for a touch and go. Phrases: 'final, touch and go', 'final for touch and go'."
                    : "The pilot in the circuit reports final to land. Phrases: 'final', 'final to land', 'final, full stop'.")
                : "The pilot in the circuit reports the " + this.leg + " leg. Phrases: '" + this.leg + "', 'turning " + this.leg + "'.";
            passIfAnyEvaluatorsFound = true;

            RegenerateAction();
        }

        private bool IsFinal => leg == "final";

        public override void RegenerateAction()
        {
            // Every leg names the runway when one is known; final also states the intention.
            string runway = aircraft.AircraftStateFlags.assignedRunway;
            TextSpeakPhrase runwayPhrase = !string.IsNullOrEmpty(runway)
                ? ScriptCommon.ReturnTextSpeakRunway(runway, aircraft.AircraftData.Region)
                : new TextSpeakPhrase(string.Empty, string.Empty);
            string runwayText = !string.IsNullOrEmpty(runwayPhrase.text) ? " runway " + runwayPhrase.text : "";
            string runwaySpeak = !string.IsNullOrEmpty(runwayPhrase.speak) ? " runway " + runwayPhrase.speak : "";
            string intention = IsFinal ? (finalTouchAndGo ? ", touch and go" : ", to land") : "";

            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(
                        aircraft.AircraftData.CallsignText + ", " + leg + runwayText + intention + ".",
                        aircraft.AircraftData.CallsignSpoken + ", " + leg + runwaySpeak + intention + ".")
                }
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword(leg, KeywordParseRule.Exact));
            // The two final reports are told apart by the intention heard with them.
            if (IsFinal && finalTouchAndGo)
            {
                parseEvaluator.keywords.Add(new ParseKeyword("touch and go", KeywordParseRule.Exact));
                parseEvaluator.keywords.Add(new ParseKeyword("touch", KeywordParseRule.Exact));
            }
            else if (IsFinal)
            {
                parseEvaluator.keywords.Add(new ParseKeyword("to land", KeywordParseRule.Exact));
                parseEvaluator.keywords.Add(new ParseKeyword("full stop", KeywordParseRule.Exact));
            }
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            if (IsFinal)
                return new AerodromeServiceFinalReportRequest(aircraft, finalTouchAndGo);
            return new AerodromeServiceCircuitReportRequest(aircraft, leg);
        }
    }
}
