/*
 * Defines the tower-frequency pilot calls: declaring a go-around, announcing arrival on the tower
 * frequency, and requesting departure from the holding point. The arrival and departure actions
 * read the assigned runway from the aircraft's state flags. They turn it into text and spoken
 * forms with ScriptCommon.ReturnTextSpeakRunway in the aircraft's region, then choose phrase
 * variants from flight-plan and departure-state flags. Each RegenerateAction replaces the
 * transmission and appends one keyword evaluator, and ReturnRequest maps each action to its tower
 * request.
 */
using System;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    public class GoAroundRequestAction : IFRPlayerAction
    {
        public GoAroundRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Declare Go Around";
            actionLlmHint =
                "The pilot is declaring their landing is unstable, unsafe or they require to go around for another try. "
                + "Common phrases: 'Going around.', 'On the go.'.";
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            // One fixed phrase. The keywords also accept "missed approach" and "the go" forms.
            transmission.textSpeakPhrases = new()
            {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", going around.",
                    aircraft.AircraftData.CallsignSpoken + ", going around.")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("go around", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("going around", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("the go", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("1 the go", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("missed approach", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new TowerGoAroundRequest(aircraft);
        }
    }

    public class TowerArrivalRequestAction : IFRPlayerAction
    {
        public TowerArrivalRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Announce on Frequency";
            actionLlmHint =
                "The pilot is announcing their arrival on the tower frequency. "
                + "Common phrases: '[callsign], [approach type], [runway number].', "
                + "'Visual runway [runway number].'.";
            // Set only on the arrival announcement among these tower actions.
            autoRespondAnnounceAction = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // This placeholder is kept when no runway is assigned, and the flight plan's planned
            // destination runway then still feeds the approach-type lookup below.
            TextSpeakPhrase tsApproachRw = new TextSpeakPhrase(".");
            string approachRw = aircraft.FlightPlan.planDestRunway;
            if (aircraft.AircraftStateFlags.HasAssignedRunway)
            {
                // An assigned runway replaces planDestRunway both for the approach-type lookup and
                // for the visual phrase.
                approachRw = aircraft.AircraftStateFlags.assignedRunway;
                Phraseology toPhraseology = aircraft.AircraftData.Region;
                tsApproachRw = ScriptCommon.ReturnTextSpeakRunway(approachRw, toPhraseology);
                // Prefixed with " runway ", so the visual variant reads, for example, "visual
                // runway [runway]".
                tsApproachRw = new TextSpeakPhrase(" runway " + tsApproachRw.text, " runway " +
                                                                                   tsApproachRw.speak);
            }

            // Each word of the tuned controller's comm name is capitalised, because the call opens
            // by addressing that facility.
            string commName = StringUtilities.CapitalizeFirstLetterInAllWords(aircraft.TunedControllerAI.CommDetails
                .commName);
            string arrivalAirportIcao = aircraft.FlightPlan.planDestinationIcao;
            Airport arriveAirport = commonData.AirportData.ReturnAirportByIcao(arrivalAirportIcao);
            TextSpeakPhrase tsApproach = aircraft.FlightPlan.approachName;
            // The flight-plan approach name is used when the last flight-plan waypoint is the
            // first of the approach, or when the airport reports a Procedure approach for this
            // runway. Otherwise the call is built as a visual approach.
            TextSpeakPhrase tsRwOrVisual = (aircraft.FlightPlan.lastInFpIsFirstInApproach || aircraft.ReturnApproachType(arriveAirport, approachRw) == Airport.ApproachType.Procedure)
                ? tsApproach
                : new TextSpeakPhrase("visual " + tsApproachRw.text, "visual " + tsApproachRw.speak);

            transmission = new Transmission();
            // A single phrase of the form "[Comm Name], [callsign], [approach or visual runway].".
            transmission.textSpeakPhrases = new()
            {
                new TextSpeakPhrase(commName + ", " + aircraft.AircraftData.CallsignText + ", " + tsRwOrVisual.text + ".",
                    commName + ", " + aircraft.AircraftData.CallsignSpoken + ", " + tsRwOrVisual.speak + ".")
            };
            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("with you", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("on frequency", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("visual", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("ILS", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("ils", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("runway", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("landing", KeywordParseRule.Exact));
            // A null flight number becomes an empty string, so ParseKeyword is never given null
            // here.
            parseEvaluator.keywords.Add(new ParseKeyword(aircraft.AircraftData.FlightNumber??"", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new TowerArrivalRequest(aircraft);
        }
    }

    public class TowerDepartureRequestAction : IFRPlayerAction
    {
        public TowerDepartureRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Departure";
            actionLlmHint =
                "The pilot is holding short of their departure runway and is requesting to takeoff. "
                + "Common phrases: 'Request departure.', "
                + "'Ready for departure.', 'Holding short [runway number].'.";
            // Set true here, as on the pushback and taxi-to-runway actions.
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string depRw = aircraft.AircraftStateFlags.assignedRunway;
            // Without an assigned runway, this bare "." ends every phrase, so the call reads
            // "[callsign], holding short.". With a runway it becomes ", runway [rw].".
            TextSpeakPhrase tsDepartureRw = new TextSpeakPhrase(".");
            // Left at its default when no runway is assigned; the keyword lines below read it
            // either way.
            TextSpeakPhrase tsWarningDepartureRw = default;
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (aircraft.AircraftStateFlags.HasAssignedRunway)
            {
                Phraseology toPhraseology = aircraft.AircraftData.Region;
                tsDepartureRw = ScriptCommon.ReturnTextSpeakRunway(depRw, toPhraseology);
                // Keeps the bare runway, without the ", runway" prefix or final period, for the
                // holding-short keywords below.
                tsWarningDepartureRw = new TextSpeakPhrase(tsDepartureRw.text, tsDepartureRw.speak);
                tsDepartureRw = new TextSpeakPhrase(", runway " + tsDepartureRw.text + ".", ", runway " +
                                                                                            tsDepartureRw.speak + ".");
            }

            transmission = new Transmission();
            
            // Backtrack is checked before the departure queue, and both produce only "ready for
            // departure". The holding-short wording appears only when neither flag is set.
            if (flags.hasBacktrackInstruction)
            {
                // Backtrack before takeoff
                transmission.textSpeakPhrases = new()
                {
                    new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", ready for departure" + tsDepartureRw.text,
                        aircraft.AircraftData.CallsignSpoken + ", ready for departure" + tsDepartureRw.speak)
                };
            }
            else if (flags.isInDepartureQueue)
            {
                // Sequenced in the departure queue
                transmission.textSpeakPhrases = new()
                {
                    new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", ready for departure" + tsDepartureRw.text,
                        aircraft.AircraftData.CallsignSpoken + ", ready for departure" + tsDepartureRw.speak)
                };
            }
            else
            {
                //approved stock phrase
                transmission.textSpeakPhrases = new()
                {
                    new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", holding short" + tsDepartureRw.text, aircraft.AircraftData.CallsignSpoken + ", holding short" + tsDepartureRw.speak),
                    new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", ready for departure" + tsDepartureRw.text, aircraft.AircraftData.CallsignSpoken + ", ready for departure" + tsDepartureRw.speak)
                };
                // Occasionally add a rarer phrase
                if (UnityEngine.Random.Range(0, 25) == 0)
                {
                    // Random.Range(0, 25) returns 0 to 24, so this third phrase is added on about
                    // 1 in 25 regenerations (4%).
                    transmission.textSpeakPhrases.Add(new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", ready to aviate" + tsDepartureRw.text,
                        aircraft.AircraftData.CallsignSpoken + ", ready to aviate" + tsDepartureRw.speak));
                }   
            }

            // The keywords are the same whichever branch built the phrases. The holding-short
            // forms use the bare runway in text and spoken form, with and without "runway" and
            // "of".
            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("ready to go", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("ready for departure", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("ready to aviate", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("request departure", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("holding short runway " + tsWarningDepartureRw.text, KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("holding short runway " + tsWarningDepartureRw.speak, KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("holding short " + tsWarningDepartureRw.text, KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("holding short " + tsWarningDepartureRw.speak, KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("holding short of " + tsWarningDepartureRw.text, KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("holding short of " + tsWarningDepartureRw.speak, KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new TowerDepartureRequest(aircraft);
        }
    }
}
