/*
 * Answers a controller's invitation to make a request by withdrawing it. It offers five disregard
 * phrasings and matches common withdrawal words. On selection it clears `vfrAwaitingRequestChoice`
 * and resets the requested service type to None before returning a `VFR_DisregardRequestRequest`.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Context action shown when the controller invites a request (awaitingRequestChoice): the pilot no longer
    /// wants to make that request. Resets the flags and answers the controller's "disregard".
    /// </summary>
    public class VFR_DisregardRequestAction : VFRPlayerAction
    {
        public VFR_DisregardRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            // The label "Nevermind" is shown; the phrases themselves say "disregard" or "never
            // mind".
            actionName = "Nevermind";
            actionLlmHint = "The pilot no longer wants to make the request the controller just invited. Common phrases: 'Disregard.', 'Never mind.', 'Cancel that request.'";
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string callsignText = aircraft.AircraftData.CallsignText;
            string callsignSpoken = aircraft.AircraftData.CallsignSpoken;
            transmission = new Transmission();
            // Five phrasings are accepted: the callsign either leads or trails, with optional
            // "thanks" and a "cancel that request" form.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(callsignText + ", disregard.", callsignSpoken + ", disregard."),
                new TextSpeakPhrase("Disregard, " + callsignText + ".", "Disregard, " + callsignSpoken + "."),
                new TextSpeakPhrase(callsignText + ", disregard, thanks.", callsignSpoken + ", disregard, thanks."),
                new TextSpeakPhrase(callsignText + ", never mind, thanks.", callsignSpoken + ", never mind, thanks."),
                new TextSpeakPhrase(callsignText + ", cancel that request.", callsignSpoken + ", cancel that request.")
            };
            var parseEval = new ParseEvaluator();
            // "withdraw" and "cancel that" match in addition to the disregard and never-mind
            // spellings.
            parseEval.keywords.Add(new ParseKeyword("disregard", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("nevermind", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("never mind", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("cancel that", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("withdraw", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Both flags are reset, so a later request starts without a leftover pending choice or
            // service type.
            aircraft.AircraftStateFlags.vfrAwaitingRequestChoice = false;
            aircraft.AircraftStateFlags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.None;
            return new VFR_DisregardRequestRequest(aircraft);
        }
    }
}
