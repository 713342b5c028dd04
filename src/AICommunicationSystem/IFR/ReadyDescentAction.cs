using System.Collections.Generic;

namespace AICommunicationSystem.IFR
{
    // player can contact any ATC controller to signal the ready for descent, this informs the AI that the player wants to descend
    public class ReadyDescentAction : IFRPlayerAction
    {
        public ReadyDescentAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            // text that is seen in the radios
            actionName = "Call Ready for Descent";

            // Built in the constructor so the phrases and keywords exist before the action is
            // first shown.
            RegenerateAction();
        }

        // builds the phrases and keywords; extra phrases are offered when the
        // tuned controller isn't busy
        public override void RegenerateAction()
        {
            // No tuned controller is treated like a busy one, so only the short phrase is offered.
            bool controllerBusy = aircraft.TunedControllerAI == null || aircraft.TunedControllerAI.AreCommsBusy();
            // A new Transmission each time, so regenerating replaces the earlier phrases instead
            // of adding to them.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>();
            if (!controllerBusy){
                // Each phrase pairs the displayed text using CallsignText with a spoken form using
                // CallsignSpoken.
                transmission.textSpeakPhrases.Add(new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", ready for descent.", aircraft.AircraftData.CallsignSpoken + ", ready for descent."));
                transmission.textSpeakPhrases.Add(new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", approaching our top of descent, ready for descent.", aircraft.AircraftData.CallsignSpoken + ", approaching our top of descent, ready for descent."));
                transmission.textSpeakPhrases.Add(new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", approaching our top of descent, ready for lower.", aircraft.AircraftData.CallsignSpoken + ", approaching our top of descent, ready for lower."));
            }
            else
            {
                transmission.textSpeakPhrases.Add(new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", ready for descent.", aircraft.AircraftData.CallsignSpoken + ", ready for descent."));
            }
            
            // Parse keywords are what are detected in the user's atc command
            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("ready for descent", KeywordParseRule.Exact, "", ""));
            parseEvaluator.keywords.Add(new ParseKeyword("ready 4 descent", KeywordParseRule.Exact, "", ""));
            parseEvaluator.keywords.Add(new ParseKeyword("ready descent", KeywordParseRule.Exact, "", ""));
            parseEvaluator.keywords.Add(new ParseKeyword("ready to descend", KeywordParseRule.Exact, "", ""));
            parseEvaluator.keywords.Add(new ParseKeyword("ready to descent", KeywordParseRule.Exact, "", ""));
            parseEvaluator.keywords.Add(new ParseKeyword("ready for lower", KeywordParseRule.Exact, "", ""));
            parseEvaluator.keywords.Add(new ParseKeyword("requesting descent", KeywordParseRule.Exact, "", ""));
            parseEvaluator.keywords.Add(new ParseKeyword("requesting descend", KeywordParseRule.Exact, "", ""));
            // parseEntry is not reset here, so each call to RegenerateAction adds another
            // evaluator to it.
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }
        
        // this registers the ready for descent request for the script generator
        public override AtcRequestBase ReturnRequest()
        {
            // A new request is created on every call, tied to this action's aircraft.
            return new ReadyDescentRequest(aircraft);
        }

    }
}
