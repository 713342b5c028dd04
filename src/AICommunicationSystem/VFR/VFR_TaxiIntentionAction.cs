/*
 * Builds one exit-intention entry for a VFR aircraft on the ground, optionally tied to a departure
 * direction. The constructor stores the intention, circuit wording, direction and requireFfSpoken.
 * It can also make the entry an expander that opens the flight-following direction submenu through
 * showFfDepartureDirectionSubMenu. RegenerateAction composes the taxi request, using "request taxi
 * information" on radio or flight service frequencies, and builds one keyword evaluator, or extra
 * evaluators for flight following and the direction when requireFfSpoken is set. ReturnRequest
 * closes both submenus, writes the intention into the state flags and returns a VFR_TaxiRequest.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    // An exit-intention choice -- circuits, departure, or departure with flight
    // following. The departure variants can expand to a direction-pick step.
    // Only the flight-following variant sets vfrTaxiWantsFF.
    public class VFR_TaxiIntentionAction : VFRPlayerAction
    {
        public enum TaxiIntention { Circuits, Departure, DepartureWithFF }

        TaxiIntention intention;
        string circuitLabel;
        /// <summary>
        /// Null or empty means no direction: no suffix, no direction keyword, and
        /// requestedVfrDepartureDirection left untouched on return.
        /// </summary>
        string departureDirection;
        /// <summary>
        /// When true, "flight following" and the direction move out of the main evaluator into
        /// evaluators of their own.
        /// </summary>
        bool requireFfSpoken;

        public VFR_TaxiIntentionAction(
            Aircraft aircraft,
            CommonData commonData,
            TaxiIntention intention,
            string label,
            int actionPriority,
            string circuitLabel = "for circuits",
            string departureDirection = null,
            bool expandToDirections = false,
            bool requireFfSpoken = false)
            : base(aircraft, commonData)
        {
            this.intention = intention;
            this.circuitLabel = circuitLabel;
            this.departureDirection = departureDirection;
            this.requireFfSpoken = requireFfSpoken;

            actionName = label;
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;       // choosing an intention replaces the menu

            // Expanding is opt-in per instance, while isExclusiveSubMenu is set on every instance.
            isSubMenuExpander = expandToDirections;

            RegenerateAction();
        }

        public override void OnSubMenuExpand()
        {
            // Reveal the direction submenu for a departure with flight following.
            aircraft.AircraftStateFlags.showFfDepartureDirectionSubMenu = true;
        }

        public override void RegenerateAction()
        {
            // Example: direction "north" with DepartureWithFF gives "for VFR departure to the
            // north, with flight following"; Circuits leaves the direction out of its phrase.
            string directionSuffix = !string.IsNullOrEmpty(departureDirection) ? " to the " + departureDirection : string.Empty;

            string requestPhrase = intention switch
            {
                TaxiIntention.Circuits => circuitLabel,
                TaxiIntention.DepartureWithFF => "for VFR departure" + directionSuffix + ", with flight following",
                _ => "for VFR departure" + directionSuffix
            };

            TextSpeakPhrase gatePhrase = new TextSpeakPhrase();

            GateDetails atGate = aircraft.AircraftData.AtGate;
            if (atGate != null)
            {
                if (atGate.gateType == GateDetails.GateType.Gate || atGate.gateType == GateDetails.GateType.Ramp)
                {
                    gatePhrase = new TextSpeakPhrase(
                        ", at " + atGate.TextSpeakGateName.text,
                        ", at " + atGate.TextSpeakGateName.speak);
                }
            }

            // Radio / flight service stations ask for taxi information instead of taxi.
            Frequency taxiFrequency = aircraft.TunedControllerAI.CommDetails.frequency;
            // Example: on a FlightService frequency a circuits entry reads "..., request taxi
            // information for circuits."; every other frequency uses "request taxi".
            string taxiRequestVerb = (taxiFrequency == Frequency.Radio || taxiFrequency == Frequency.FlightService)
                ? "request taxi information"
                : "request taxi";

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase(
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignText + gatePhrase.text + ", "
                        + aircraft.AircraftData.AirframeName + ", " + taxiRequestVerb + " " + requestPhrase + ".",
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignSpoken + gatePhrase.speak + ", "
                        + aircraft.AircraftData.AirframeName + ", " + taxiRequestVerb + " " + requestPhrase +".")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            // Every variant has "taxi"; circuits add circuit words, departures add "departure"
            // and, unless requireFfSpoken is set, the flight-following and direction keywords.
            parseEvaluator.keywords.Add(new ParseKeyword("taxi", KeywordParseRule.Exact));

            if (intention == TaxiIntention.Circuits)
            {
                parseEvaluator.keywords.Add(new ParseKeyword("circuits", KeywordParseRule.Exact));
                parseEvaluator.keywords.Add(new ParseKeyword("closed", KeywordParseRule.Exact));
                parseEvaluator.keywords.Add(new ParseKeyword("pattern", KeywordParseRule.Exact));
            }
            else
            {
                parseEvaluator.keywords.Add(new ParseKeyword("departure", KeywordParseRule.Exact));
                if (intention == TaxiIntention.DepartureWithFF && !requireFfSpoken)
                    parseEvaluator.keywords.Add(new ParseKeyword("flight following", KeywordParseRule.Exact));
                // The whole direction string is one keyword here, while
                // VFR_DepartureDirectionAction splits it on spaces.
                if (!string.IsNullOrEmpty(departureDirection) && !requireFfSpoken)
                    parseEvaluator.keywords.Add(new ParseKeyword(departureDirection, KeywordParseRule.Exact));
            }

            parseEntry.parseEvaluators.Add(parseEvaluator);

            // When flight following must be spoken, it and the direction get
            // evaluators of their own.
            if (requireFfSpoken)
            {
                // Added for every intention when requireFfSpoken is true, Circuits included,
                // because this block does not check the intention.
                ParseEvaluator ffEvaluator = new ParseEvaluator();
                ffEvaluator.keywords.Add(new ParseKeyword("flight following", KeywordParseRule.Exact));
                parseEntry.parseEvaluators.Add(ffEvaluator);

                if (!string.IsNullOrEmpty(departureDirection))
                {
                    ParseEvaluator dirEvaluator = new ParseEvaluator();
                    dirEvaluator.keywords.Add(new ParseKeyword(departureDirection, KeywordParseRule.Exact));
                    parseEntry.parseEvaluators.Add(dirEvaluator);

                    // A direction longer than five characters, such as "northeast" (9), gets a
                    // second evaluator with the same keyword; "north" (5) or "west" (4) gets only
                    // one.
                    if (departureDirection.Length > 5)
                    {
                        ParseEvaluator exclEvaluator = new ParseEvaluator();
                        exclEvaluator.keywords.Add(new ParseKeyword(departureDirection, KeywordParseRule.Exact));
                        parseEntry.parseEvaluators.Add(exclEvaluator);
                    }
                }
            }
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Cleared first, for every intention including Circuits.
            aircraft.AircraftStateFlags.showFfDepartureDirectionSubMenu = false;

            // A circuit taxi request opens the session on the spot; a departure
            // one arms the VFR departure path.
            if (intention == TaxiIntention.Circuits)
            {
                aircraft.AircraftStateFlags.BeginCircuitSessionFromGround();
            }
            else
            {
                // Only a non-empty direction is written; otherwise any direction already in the
                // flags stays.
                if (!string.IsNullOrEmpty(departureDirection))
                {
                    aircraft.AircraftStateFlags.requestedVfrDepartureDirection = departureDirection;
                }
                // Set after the direction; vfrTaxiWantsFF is set only for DepartureWithFF, and
                // plain Departure does not write it.
                aircraft.AircraftStateFlags.SetLookingForVFRDeparture(true);
                if (intention == TaxiIntention.DepartureWithFF)
                    aircraft.AircraftStateFlags.vfrTaxiWantsFF = true;
            }

            // Also closes the taxi intention submenu, so both submenus are hidden when the request
            // is returned.
            aircraft.AircraftStateFlags.showTaxiIntentionSubMenu = false;

            return new VFR_TaxiRequest(aircraft);
        }
    }
}
