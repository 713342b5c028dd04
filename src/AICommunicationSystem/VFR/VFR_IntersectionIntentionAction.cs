/*
 * One entry of the intersection intention submenu, chosen by IntersectionIntention: circuits,
 * departure, or departure with flight following. RegenerateAction builds a taxi request that names
 * the intersection departure and includes the gate phrase when the aircraft stands at a gate or
 * ramp. Its keyword evaluator always holds "intersection" plus words for the intention.
 * ReturnRequest sets the matching state flags, clears showIntersectionIntentionSubMenu, and
 * returns a VFR_IntersectionDepartureRequest, the same type the top-level intersection request
 * returns.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class VFR_IntersectionIntentionAction : VFRPlayerAction
    {
        public enum IntersectionIntention { Circuits, Departure, DepartureWithFF }

        IntersectionIntention intention;
        /// <summary>
        /// Placed before "with intersection departure" for Circuits only; the default is "for
        /// circuits".
        /// </summary>
        string circuitLabel;

        public VFR_IntersectionIntentionAction(Aircraft aircraft, CommonData commonData, IntersectionIntention intention, string label, int actionPriority, string circuitLabel = "for circuits")
            : base(aircraft, commonData)
        {
            this.intention = intention;
            this.circuitLabel = circuitLabel;
            actionName = label;
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Example: Circuits with the default label gives "request taxi for circuits with
            // intersection departure"; Departure, or any unnamed value, takes the last arm.
            string requestPhrase = intention switch
            {
                IntersectionIntention.Circuits => circuitLabel + " with intersection departure",
                IntersectionIntention.DepartureWithFF => "with intersection departure, and flight following",
                _ => "with intersection departure"
            };

            TextSpeakPhrase gatePhrase = new TextSpeakPhrase();

            GateDetails atGate = aircraft.AircraftData.AtGate;
            if (atGate != null)
            {
                // Here the gate is always introduced with ", at", with no random choice as in
                // VFR_IntersectionDepartureRequestAction.
                if (atGate.gateType == GateDetails.GateType.Gate || atGate.gateType == GateDetails.GateType.Ramp)
                {
                    gatePhrase = new TextSpeakPhrase(
                        ", at " + atGate.TextSpeakGateName.text,
                        ", at " + atGate.TextSpeakGateName.speak);
                }
            }

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase(
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignText + gatePhrase.text + ", "
                        + aircraft.AircraftData.AirframeName + ", request taxi " + requestPhrase + ".",
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignSpoken + gatePhrase.speak + ", "
                        + aircraft.AircraftData.AirframeName + ", request taxi " + requestPhrase)
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("intersection", KeywordParseRule.Exact));

            switch (intention)
            {
                case IntersectionIntention.Circuits:
                    parseEvaluator.keywords.Add(new ParseKeyword("circuits", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("closed", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("pattern", KeywordParseRule.Exact));
                    break;
                case IntersectionIntention.Departure:
                    parseEvaluator.keywords.Add(new ParseKeyword("departure", KeywordParseRule.Exact));
                    break;
                // DepartureWithFF shares "departure" with Departure and adds "flight following" as
                // the word that tells them apart.
                case IntersectionIntention.DepartureWithFF:
                    parseEvaluator.keywords.Add(new ParseKeyword("departure", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("flight following", KeywordParseRule.Exact));
                    break;
            }

            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            switch (intention)
            {
                case IntersectionIntention.Circuits:
                    aircraft.AircraftStateFlags.BeginCircuitSessionFromGround();
                    break;
                case IntersectionIntention.Departure:
                    aircraft.AircraftStateFlags.SetLookingForVFRDeparture(true);
                    break;
                case IntersectionIntention.DepartureWithFF:
                    aircraft.AircraftStateFlags.SetLookingForVFRDeparture(true);
                    // vfrTaxiWantsFF is written only in this arm; plain Departure leaves it as it
                    // was.
                    aircraft.AircraftStateFlags.vfrTaxiWantsFF = true;
                    break;
            }

            // Cleared after every intention, so the submenu closes whichever entry was picked.
            aircraft.AircraftStateFlags.showIntersectionIntentionSubMenu = false;
            return new VFR_IntersectionDepartureRequest(aircraft);
        }
    }
}
