/*
 * Builds one entry of the post-landing intention submenu (taxi to parking, circuits or a VFR
 * departure), chosen by the ArrivalIntention passed in. RegenerateAction turns the intention into
 * a request phrase addressed to the tuned controller. It also builds a keyword evaluator that
 * always holds "taxi" and adds words for the intention. When the entry is chosen, ReturnRequest
 * adjusts the aircraft's VFR state flags, hides the submenu by clearing
 * showArrivalIntentionSubMenu, and returns a VFR_ArrivalTaxiRequest built with true, where the
 * top-level VFR_ArrivalTaxiRequestAction passes false.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class VFR_ArrivalIntentionAction : VFRPlayerAction
    {
        // One generator builds the arrival intention menu: parking, circuits or VFR departure.
        public enum ArrivalIntention { Parking, Circuits, Departure }

        ArrivalIntention intention;
        /// <summary>
        /// Wording placed after "request taxi " for the Circuits case only; the default "for
        /// circuits" gives "request taxi for circuits".
        /// </summary>
        string circuitLabel;

        public VFR_ArrivalIntentionAction(Aircraft aircraft, CommonData commonData, ArrivalIntention intention, string label, int actionPriority, string circuitLabel = "for circuits") : base(aircraft, commonData)
        {
            this.intention = intention;
            this.circuitLabel = circuitLabel;
            actionName = label;
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;       // choosing an intention replaces the menu
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Example: Circuits with circuitLabel "for closed pattern" yields "request taxi for
            // closed pattern"; the last arm runs only for an enum value outside the three named
            // ones.
            string requestPhrase = intention switch
            {
                ArrivalIntention.Parking => "request taxi to parking",
                ArrivalIntention.Circuits => "request taxi " + circuitLabel,
                ArrivalIntention.Departure => "request taxi, VFR departure",
                _ => "request taxi"
            };

            transmission = new Transmission();
            // Both forms begin with the tuned controller's commName, so TunedControllerAI must be
            // non-null whenever this runs; text uses CallsignText and speech CallsignSpoken.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase(
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignText + ", " + requestPhrase + ".",
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignSpoken + ", " + requestPhrase + ".")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            // All three intentions share "taxi"; the switch below only adds words on top of it.
            parseEvaluator.keywords.Add(new ParseKeyword("taxi", KeywordParseRule.Exact));
            switch (intention)
            {
                case ArrivalIntention.Parking:
                    parseEvaluator.keywords.Add(new ParseKeyword("parking", KeywordParseRule.Exact));
                    break;
                // Singular and plural are both listed, together with "closed" and "pattern", so
                // several ways of naming circuits are keywords of this entry.
                case ArrivalIntention.Circuits:
                    parseEvaluator.keywords.Add(new ParseKeyword("circuits", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("circuit", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("closed", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("pattern", KeywordParseRule.Exact));
                    break;
                case ArrivalIntention.Departure:
                    parseEvaluator.keywords.Add(new ParseKeyword("departure", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("depart", KeywordParseRule.Exact));
                    break;
            }

            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        /// <summary>
        /// The intention sets its state flag before the submenu is closed. Parking clears both
        /// flags, as a spoken parking request does (VFRIntentionParser).
        /// </summary>
        public override AtcRequestBase ReturnRequest()
        {
            // Circuits open a circuit session from the ground; departure arms
            // the VFR departure path; parking drops a circuit or departure left from before the landing.
            switch (intention)
            {
                case ArrivalIntention.Parking:
                    aircraft.AircraftStateFlags.SetLookingForVFRCircuits(false);
                    aircraft.AircraftStateFlags.SetLookingForVFRDeparture(false);
                    break;
                case ArrivalIntention.Circuits:
                    // Circuits goes through BeginCircuitSessionFromGround rather than a single
                    // flag setter; this arm itself writes no departure flag.
                    aircraft.AircraftStateFlags.BeginCircuitSessionFromGround();
                    break;
                case ArrivalIntention.Departure:
                    aircraft.AircraftStateFlags.SetLookingForVFRDeparture(true);
                    break;
            }

            // Cleared after the flags, so the submenu closes whichever intention was picked; the
            // true argument differs from the false passed by the top-level taxi action.
            aircraft.AircraftStateFlags.showArrivalIntentionSubMenu = false;
            return new VFR_ArrivalTaxiRequest(aircraft, true);
        }
    }
}
