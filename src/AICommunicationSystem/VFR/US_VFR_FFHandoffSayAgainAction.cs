/*
 * Provides the "say again the frequency" reply a pilot can give when a flight-following handoff
 * was missed. It speaks a fixed phrase with the callsign and matches several ways of asking. It
 * changes no state flags and simply returns a `VFR_FFHandoffSayAgainRequest`.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Context action on a VFR flight-following handoff prompt: the pilot missed which facility/frequency to contact and
    /// asks the controller to repeat it.
    /// </summary>
    public class US_VFR_FFHandoffSayAgainAction : VFRPlayerAction
    {
        public US_VFR_FFHandoffSayAgainAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            // Not marked as an exclusive submenu action, unlike the check-in actions.
            actionName = "Say Again Frequency";
            actionLlmHint = "The pilot missed a handoff instruction and is asking the controller to repeat which facility/frequency to contact. Common phrases: 'say again the frequency', 'confirm the frequency', 'who should I contact'.";
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            AircraftData data = aircraft.AircraftData;
            transmission = new Transmission();
            // Only one phrasing is offered; the callsign goes at the end.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    "Say again the frequency, " + data.CallsignText + ".",
                    "Say again the frequency, " + data.CallsignSpoken + ".")
            };
            var parseEval = new ParseEvaluator();
            // Generic "say again" matches as well as the frequency-specific forms.
            parseEval.keywords.Add(new ParseKeyword("say again", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("confirm frequency", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("confirm the frequency", KeywordParseRule.Exact));
            // Keywords are written in lowercase, "i" included.
            parseEval.keywords.Add(new ParseKeyword("who should i contact", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // No flags are touched; the controller-side request handles the repeat.
            return new VFR_FFHandoffSayAgainRequest(aircraft);
        }
    }
}
