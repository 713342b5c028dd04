/*
 * Top-level taxi request for a VFR aircraft that has landed. It is both an action with its own
 * transmission and a submenu expander. Expanding sets showArrivalIntentionSubMenu, which
 * VFR_ArrivalIntentionAction clears again when one of its entries is picked. Choosing this action
 * directly returns a VFR_ArrivalTaxiRequest built with false.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    // Top-level "Request Taxi" on a VFR arriving aircraft. Expanding it reveals
    // the arrival intention submenu.
    public class VFR_ArrivalTaxiRequestAction : VFRPlayerAction
    {
        public VFR_ArrivalTaxiRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Taxi";
            actionLlmHint = "The pilot has just landed VFR and is requesting taxi from ground. Common phrases: 'Request taxi.', 'Request taxi to parking.', 'Request taxi for circuits.'.";
            passIfAnyEvaluatorsFound = true;
            isSubMenuExpander = true;        // reveals the intention submenu
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase(
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignText + ", request taxi.",
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignSpoken + ", request taxi.")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            // Both the full phrase and bare "taxi" are keywords, so a transcript naming only taxi
            // still contains one of them.
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("taxi", KeywordParseRule.Exact));

            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override void OnSubMenuExpand()
        {
            aircraft.AircraftStateFlags.showArrivalIntentionSubMenu = true;
        }

        public override AtcRequestBase ReturnRequest()
        {
            // false here, where every intention entry passes true after setting its state flags.
            return new VFR_ArrivalTaxiRequest(aircraft, false);
        }
    }
}
