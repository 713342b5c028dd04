/*
 * Two actions for an intersection departure. VFR_IntersectionDepartureRequestAction is the
 * top-level request and submenu expander, and VFR_IntersectionDepartureChoiceAction is one entry
 * of the list it opens, built per IntersectionDeparturePoint. Expanding the request sets
 * showIntersectionIntentionSubMenu. Picking a choice clears that flag, records the taxiway and its
 * remaining length in the state flags, sets the aircraft's runway entry point to the taxi point,
 * and returns a VFR_IntersectionDepartureRequest. Choosing the top-level request directly returns
 * the same request type without writing any flags.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    // Player actions for the VFR intersection-departure request.
    public class VFR_IntersectionDepartureChoiceAction : VFRPlayerAction
    {
        private readonly IntersectionDeparturePoint intersection;

        public VFR_IntersectionDepartureChoiceAction(Aircraft aircraft, CommonData commonData, IntersectionDeparturePoint intersection, int actionPriority)
            : base(aircraft, commonData)
        {
            this.intersection = intersection;

            // Example: taxiway "C" with RemainingLengthFeet 4500 gives the label "Intersection C
            // (4500 feet available)".
            string feetLabel = $"{intersection.RemainingLengthFeet} feet available";
            actionName = "Intersection " + intersection.TaxiwayIcao + " (" + feetLabel + ")";

            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;
            priority = actionPriority;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase(
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignText + ", "
                        + aircraft.AircraftData.AirframeName + ", request taxi with intersection departure at " + intersection.TaxiwayIcao + ".",
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignSpoken + ", "
                        + aircraft.AircraftData.AirframeName + ", request taxi with intersection departure at " + intersection.TaxiwayName.speak + ".")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("intersection", KeywordParseRule.Exact));
            // The lowercased ICAO letter lets the player name the intersection.
            parseEvaluator.keywords.Add(new ParseKeyword(intersection.TaxiwayIcao.ToLower(), KeywordParseRule.Exact));

            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;

            // The ICAO goes into both intersectionTaxiwayIcao and requestedIntersectionIcao, and
            // the remaining length into intersectionToraFeet.
            stateFlags.isIntersectionDeparture = true;
            stateFlags.intersectionTaxiwayIcao = intersection.TaxiwayIcao;
            stateFlags.intersectionToraFeet = intersection.RemainingLengthFeet;
            stateFlags.requestedIntersectionIcao = intersection.TaxiwayIcao;
            // Taxi instructions for this intersection are still to be issued by the controller.
            stateFlags.hasTaxiInstructions = false;
            stateFlags.showIntersectionIntentionSubMenu = false;

            // Set before the request object is created, so the entry point is already in place
            // when VFR_IntersectionDepartureRequest is built.
            aircraft.SetValidatedRunwayEntryPoint(intersection.TaxiPoint.Position);

            return new VFR_IntersectionDepartureRequest(aircraft);
        }
    }

    public class VFR_IntersectionDepartureRequestAction : VFRPlayerAction
    {
        public VFR_IntersectionDepartureRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Intersection Departure";
            actionLlmHint = "The pilot is requesting an intersection departure. Common phrases: 'Request intersection departure.','We can accept intersection Hotel.','Can we get an intersection departure?'.";
            passIfAnyEvaluatorsFound = true;
            isSubMenuExpander = true;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Starts empty, so away from a gate or ramp nothing is inserted after the callsign.
            TextSpeakPhrase gatePhrase = new TextSpeakPhrase();

            GateDetails atGate = aircraft.AircraftData.AtGate;
            if (atGate != null)
            {
                if (atGate.gateType == GateDetails.GateType.Gate || atGate.gateType == GateDetails.GateType.Ramp)
                {
                    // With integer arguments Range(0, 2) returns 0 or 1, so the gate is named with
                    // or without "at" about half the time each, and every RegenerateAction call
                    // may pick again.
                    if (UnityEngine.Random.Range(0, 2) == 0)
                    {
                        gatePhrase = new TextSpeakPhrase(
                            ", " + atGate.TextSpeakGateName.text,
                            ", " + atGate.TextSpeakGateName.speak);
                    }
                    else
                    {
                        gatePhrase = new TextSpeakPhrase(
                            ", at " + atGate.TextSpeakGateName.text,
                            ", at " + atGate.TextSpeakGateName.speak);
                    }
                }
            }

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase(
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignText + gatePhrase.text + ", "
                        + aircraft.AircraftData.AirframeName + ", request taxi with intersection departure.",
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignSpoken + gatePhrase.speak + ", "
                        + aircraft.AircraftData.AirframeName + ", request taxi with intersection departure")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("intersection", KeywordParseRule.Exact));
            // Besides "intersection", "holding", "holding point" and both "can accept" phrases are
            // keywords, covering wording such as "We can accept intersection Hotel."
            parseEvaluator.keywords.Add(new ParseKeyword("holding", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("we can accept", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("can accept", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("holding point", KeywordParseRule.Exact));

            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override void OnSubMenuExpand()
        {
            aircraft.AircraftStateFlags.showIntersectionIntentionSubMenu = true;
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Unlike the choice entries, this writes no state flags and leaves
            // showIntersectionIntentionSubMenu as it is.
            return new VFR_IntersectionDepartureRequest(aircraft);
        }
    }
}
