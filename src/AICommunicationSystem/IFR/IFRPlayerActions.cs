/*
 * Defines the pilot requests a player can make to an IFR controller, one subclass of
 * IFRPlayerAction per request. Each constructor sets the inherited label fields (actionName,
 * actionLlmHint, priority and sometimes passIfAnyEvaluatorsFound or showAction) and then calls
 * RegenerateAction. RegenerateAction rebuilds the inherited transmission, a list of text/speech
 * phrase pairs the pilot can say, from the aircraft's current state. It also adds a keyword
 * ParseEvaluator to parseEntry for matching what the player said. ReturnRequest turns a chosen
 * action into the matching AtcRequestBase object for the same aircraft.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /*Player action types list for organization purposes.*/
    public class IfrClearanceRequestAction : IFRPlayerAction
    {

        /// <summary>
        /// Fields are set before RegenerateAction so the first build of phrases and keywords
        /// happens with the action fully labelled; priority 0 is the lowest value used by any
        /// action here.
        /// </summary>
        public IfrClearanceRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request IFR Clearance";
            actionLlmHint = "Request IFR clearance to the pilot's destination. Common phrases: " +
                            "'Request IFR clearance to [destination].', " +
                            "'Ready to copy IFR clearance to [destination].', " +
                            "'[Facility], [callsign], with information [ATIS], request IFR clearance to [destination].'.";
            priority = 0;
            RegenerateAction();
        }

        /// <summary>
        /// Collects callsign, destination, gate, ATIS letter, airframe and facility name, each with
        /// a presence flag. It blanks the optional extras when the controller is busy, then has
        /// BuildTransmissions turn them into phrase variants.
        /// </summary>
        public override void RegenerateAction()
        {
            string sCs       = aircraft.AircraftData.CallsignText;
            string spokenCs  = aircraft.AircraftData.CallsignSpoken;
            // Passed as the wake argument and appended straight after the callsign in the
            // facility-prefixed phrases, so anything put here shows up in those variants.
            string wc        = "";

            // Get destination airport name from flight plan (used in destination clauses)
            string destCity       = "";
            // Destination stays empty unless the aircraft has a flight plan and its destination
            // ICAO is found in AirportsByIcao; an unknown ICAO silently drops the destination
            // clause rather than failing.
            string destCitySpoken = "";
            if (aircraft.AircraftStateFlags.hasFlightPlan)
            {
                string destIcao = aircraft.FlightPlan.planDestinationIcao;
                if (commonData.AirportData.AirportsByIcao.TryGetValue(destIcao, out Airport destAirport))
                {
                    destCity = WordConverter.FormatAirportName(destAirport.name);
                    // The spoken destination reuses the formatted text name, so both halves of
                    // each phrase carry the same airport wording.
                    destCitySpoken = destCity;
                }
            }
            // With destCity "Boston" the clause becomes " to Boston"; with no destination it is
            // empty, so the phrase simply ends "request IFR clearance."
            string destClause       = string.IsNullOrEmpty(destCity) ? "" : " to " + destCity;
            string destClauseSpoken = string.IsNullOrEmpty(destCitySpoken) ? "" : " to " + destCitySpoken;

            string gateName       = "";
            string gateNameSpoken = "";
            GateDetails agGate = aircraft.AircraftData.AtGate;
            // A gate counts only if the aircraft is at one and its display text is non-empty; the
            // spoken name is read from the same TextSpeakGateName pair.
            if (agGate != null && !string.IsNullOrEmpty(agGate.TextSpeakGateName.text))
            {
                gateName       = agGate.TextSpeakGateName.text;
                gateNameSpoken = agGate.TextSpeakGateName.speak;
            }
            bool hasGate = !string.IsNullOrEmpty(gateName);

            // Get ATIS information letter from departure airport
            string atisLetter   = "";
            string atisPhonetic = "";
            // ATIS comes from the departure airport, not the destination, and needs the same
            // flight-plan and ICAO lookup as the destination above.
            if (aircraft.AircraftStateFlags.hasFlightPlan)
            {
                string depIcao = aircraft.FlightPlan.planDepartureIcao;
                if (commonData.AirportData.AirportsByIcao.TryGetValue(depIcao, out Airport depAirport))
                {
                    // Null ATIS fields collapse to empty strings, so hasAtis becomes false and no
                    // ATIS fragment is emitted.
                    atisLetter   = depAirport.atisInformationLetter   ?? "";
                    atisPhonetic = depAirport.atisInformationPhonetic ?? "";
                }
            }
            bool hasAtis = !string.IsNullOrEmpty(atisLetter);

            // A null airframe name likewise becomes empty, which turns off the aircraft-type
            // suffix used by the non-FAA phrases.
            string airframeName = aircraft.AircraftData.AirframeName ?? "";
            bool hasAircraftType = !string.IsNullOrEmpty(airframeName);

            // Controller facility name (e.g. "Boston Clearance Delivery")
            string facilityName       = aircraft.TunedControllerAI?.CommDetails?.commName ?? "";
            bool   hasFacility        = !string.IsNullOrEmpty(facilityName);

            // Region determines which phraseology pattern to use
            Phraseology region = aircraft.AircraftData.Region;

            // While the controller's comms are busy, drop gate, ATIS and aircraft type details.
            if (aircraft.TunedControllerAI != null && aircraft.TunedControllerAI.AreCommsBusy())
            {
                gateName = string.Empty;
                gateNameSpoken = string.Empty;
                hasGate = false;
                atisLetter = string.Empty;
                atisPhonetic = string.Empty;
                hasAtis = false;
                airframeName = string.Empty;
                hasAircraftType = false;
            }

            // A fresh Transmission replaces whatever an earlier regeneration built, so the phrase
            // list always reflects the current aircraft state.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new System.Collections.Generic.List<TextSpeakPhrase>();

            // Arguments are positional and pair text with spoken form; the gate is passed as the
            // position argument.
            BuildTransmissions(transmission.textSpeakPhrases, region,
                facilityName, hasFacility,
                sCs, spokenCs, wc,
                destClause, destClauseSpoken,
                gateName, gateNameSpoken, hasGate,
                atisLetter, atisPhonetic, hasAtis,
                airframeName, hasAircraftType);

            // These fixed phrases are what the player's input is matched against; all use the
            // Exact rule and carry no extra values.
            ParseEvaluator eval = new ParseEvaluator();
            eval.keywords.Add(new ParseKeyword("request clearance",        KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requesting our clearance", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requesting clearance",     KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request IFR clearance",    KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request IFR",              KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("ready for IFR",            KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("ready to copy",            KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("IFR to",                   KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(eval);
        }

        /// <summary>
        /// Builds every optional fragment up front as either a leading-comma snippet or an empty
        /// string. Each phrase can then be one plain concatenation in which absent details vanish.
        /// Variant order and count depend on region and on which flags are set.
        /// </summary>
        private static void BuildTransmissions(List<TextSpeakPhrase> list, Phraseology region,
            string facility, bool hasFacility, string cs, string csSpeak,
            string wake, string destClause, string destClauseSpeak,
            string pos, string posSpeak, bool hasPos,
            string atisLetter, string atisPhonetic, bool hasAtis,
            string aircraftType, bool hasType)
        {
            // The text and spoken facility prefixes are identical, as are the type suffixes below;
            // only callsign, destination, gate and ATIS differ between text and speech.
            string fPfx    = hasFacility ? facility + ", " : string.Empty;
            string fPfxSp  = hasFacility ? facility + ", " : string.Empty;
            // The text form uses the ATIS letter and the spoken form the phonetic word, e.g.
            // letter "B" with phonetic "Bravo" gives ", with Information B" and ", with
            // Information Bravo".
            string atisSfx   = hasAtis   ? ", with Information " + atisLetter    : string.Empty;
            string atisSfx2  = hasAtis   ? ", with Information " + atisPhonetic  : string.Empty;
            // The "received" form is used only in the short "IFR to" phrase that comes first when
            // both facility and gate are present.
            string atisRecd  = hasAtis   ? ", Information "      + atisLetter    + " received" : string.Empty;
            string atisRecdSp= hasAtis   ? ", Information "      + atisPhonetic  + " received" : string.Empty;
            string atisShort = hasAtis   ? ", Information "      + atisLetter          : string.Empty;
            string atisShortSp=hasAtis   ? ", Information "      + atisPhonetic        : string.Empty;
            string posSfx  = hasPos  ? ", " + pos        : string.Empty;
            string posSfxSp= hasPos  ? ", " + posSpeak   : string.Empty;
            string typeSfx  = hasType ? ", " + aircraftType : string.Empty;
            string typeSfxSp= hasType ? ", " + aircraftType : string.Empty;

            // The FAA branch yields seven phrases with facility and gate, four with facility only,
            // and two with neither.
            if (region == Phraseology.FAA)
            {
                // US: "[Facility], [callsign][, pos], request IFR clearance to [Airport][, with Information X]"
                if (hasFacility && hasPos)
                {
                    list.Add(new TextSpeakPhrase(
                        fPfx + cs + wake + posSfx + ", IFR" + destClause + atisRecd + ".",
                        fPfxSp + csSpeak + wake + posSfxSp + ", IFR" + destClauseSpeak + atisRecdSp + "."));
                    list.Add(new TextSpeakPhrase(
                        fPfx + cs + wake + posSfx + ", request IFR clearance" + destClause + atisSfx + ".",
                        fPfxSp + csSpeak + wake + posSfxSp + ", request IFR clearance" + destClauseSpeak + atisSfx2 + "."));
                    list.Add(new TextSpeakPhrase(
                        fPfx + cs + wake + posSfx + ", ready to copy IFR clearance" + destClause + atisSfx + ".",
                        fPfxSp + csSpeak + wake + posSfxSp + ", ready to copy IFR clearance" + destClauseSpeak + atisSfx2 + "."));
                }
                // Also runs when a gate exists, so gate-bearing and gate-less facility variants
                // are both offered. These put ATIS before the request instead of after the
                // destination.
                if (hasFacility)
                {
                    list.Add(new TextSpeakPhrase(
                        fPfx + cs + wake + atisSfx + ", request IFR clearance" + destClause + ".",
                        fPfxSp + csSpeak + wake + atisSfx2 + ", request IFR clearance" + destClauseSpeak + "."));
                    list.Add(new TextSpeakPhrase(
                        fPfx + cs + wake + atisSfx + ", ready to copy IFR clearance" + destClause + ".",
                        fPfxSp + csSpeak + wake + atisSfx2 + ", ready to copy IFR clearance" + destClauseSpeak + "."));
                }
                // These two bare callsign forms are added in every FAA case and ignore facility,
                // gate, ATIS and wake.
                list.Add(new TextSpeakPhrase(
                    cs + ", request IFR clearance" + destClause + ".",
                    csSpeak + ", request IFR clearance" + destClauseSpeak + "."));
                list.Add(new TextSpeakPhrase(
                    cs + ", ready to copy IFR clearance" + destClause + ".",
                    csSpeak + ", ready to copy IFR clearance" + destClauseSpeak + "."));
            }
            else
            {
                // The non-FAA branch yields three phrases with facility and ATIS, two with
                // facility but no ATIS, and one with no facility.
                if (hasFacility)
                {
                    // With facility header and aircraft type: type + position + destination + ATIS
                    list.Add(new TextSpeakPhrase(
                        fPfx + cs + wake + typeSfx + posSfx + ", request IFR clearance" + destClause + atisShort + ".",
                        fPfxSp + csSpeak + wake + typeSfxSp + posSfxSp + ", request IFR clearance" + destClauseSpeak + atisShortSp + "."));
                    // With facility header, aircraft type, ATIS, position, and destination
                    if (hasAtis)
                    {
                        // Moves ATIS ahead of the gate; it is added only when ATIS exists, because
                        // otherwise it would repeat the phrase above with the ATIS moved to an
                        // empty slot.
                        list.Add(new TextSpeakPhrase(
                            fPfx + cs + wake + typeSfx + atisSfx + posSfx + ", request IFR clearance" + destClause + ".",
                            fPfxSp + csSpeak + wake + typeSfxSp + atisSfx2 + posSfxSp + ", request IFR clearance" + destClauseSpeak + "."));
                    }
                }

                // Without facility header (always generated)
                // "[callsign], request IFR clearance[ to Airport]."
                list.Add(new TextSpeakPhrase(
                    cs + ", request IFR clearance" + destClause + ".",
                    csSpeak + ", request IFR clearance" + destClauseSpeak + "."));
            }
        }

        /// <summary>
        /// Hands back a new request object bound to this aircraft; the phrase chosen plays no part
        /// in the request built.
        /// </summary>
        public override AtcRequestBase ReturnRequest()
        {
            return new IfrCleranceRequest(aircraft);
        }
    }


    public class ChangeAltitudeRequestAction : IFRPlayerAction
    {
        /// <summary>
        /// Priority 13 is set before regeneration, like every other action in this group.
        /// </summary>
        public ChangeAltitudeRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Altitude Change";
            actionLlmHint = "The pilot is requesting to switch to a different altitude than the one they are at. Common phrases: " +
                            "'Requesting climb to [altitude].', " +
                            "'Requesting descent to [altitude].', " +
                            "'Requesting Flight Level XXX.'.";
            priority = 13;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            TextSpeakPhrase textSpeakPhrase;
            // Before cruise is reached the wording asks for a new cruise altitude; afterwards it
            // asks for an altitude change. Either way only one phrase is offered, and it states no
            // target altitude.
            if (aircraft.AircraftStateFlags.hasReachedCruise)
            {
                textSpeakPhrase = new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", request altitude change.", aircraft.AircraftData.CallsignSpoken + ", request altitude change.");
            }
            else
            {
                textSpeakPhrase = new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", request new cruise altitude.", aircraft.AircraftData.CallsignSpoken + ", request new cruise altitude.");
            }

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>() {
                textSpeakPhrase
            };

            // Both "request" and "requesting" forms are listed for each wording, since every
            // keyword uses the Exact rule.
            ParseEvaluator eval = new ParseEvaluator();
            eval.keywords.Add(new ParseKeyword("request altitude", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request new altitude", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request cruise altitude", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request new cruise altitude", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requesting altitude", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requesting new altitude", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requesting cruise altitude", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requesting new cruise altitude", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(eval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // The returned request carries only the aircraft; no altitude value is passed from
            // this action.
            return new AltitudeChangeRequest(aircraft);
        }
    }

    public class DirectToFixRequestAction : IFRPlayerAction
    {
        public DirectToFixRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Direct to Fix";
            actionLlmHint = "The pilot is requesting to fly direct to a fix or waypoint, skipping other waypoints in their plan. Common phrases: " +
                            "'Request direct to [fix].', " +
                            "'Direct to [fix].'.";
            priority = 14;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The phrase names no specific fix; which fix is meant is left to the request created
            // by ReturnRequest.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>() {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", request direct to fix.", aircraft.AircraftData.CallsignSpoken + ", request direct to fix.")
            };

            ParseEvaluator eval = new ParseEvaluator();
            // The single word "direct" is the broadest keyword here; "direct 2" spells "to" as
            // "2", as other actions in this group also do.
            eval.keywords.Add(new ParseKeyword("direct", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("direct to", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("direct 2", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request direct", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(eval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Returns the direct-to request for the same aircraft the phrases were built from.
            return new DirectToFixRequest(aircraft);
        }
    }

    public class RequestApproachChange : IFRPlayerAction
    {
        public RequestApproachChange(Aircraft aircraft, CommonData commonData) :base(aircraft, commonData)
        {
            actionName = "Request Approach Change";
            // Unlike most actions here this constructor sets no actionLlmHint, but does set
            // passIfAnyEvaluatorsFound, which the hold-for-release and pushback actions set too.
            passIfAnyEvaluatorsFound = true;
            priority = 10;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // One fixed phrase is offered; the approach wanted is not named in it.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>() {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", request approach change.", aircraft.AircraftData.CallsignSpoken + ", request approach change.")
            };

            ParseEvaluator eval = new ParseEvaluator();
            // Arrival and approach wordings are both listed, each in "request" and "requests"
            // forms.
            eval.keywords.Add(new ParseKeyword("request arrival", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requests arrival", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request arrival change", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requests arrival change", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request different arrival", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requests different arrival", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("different arrival", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("new arrival", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request approach", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requests approach", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request approach change", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requests approach change", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request different approach", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requests different approach", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("different approach", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("new approach", KeywordParseRule.Exact, "", ""));

            // Adds one keyword for every name variant of every approach available to this
            // aircraft, formatted for the tuned controller's region. The line reads
            // TunedControllerAI.Region directly, so it needs a tuned controller whenever the
            // action is built or regenerated.
            Dictionary<Approach, List<string>> dictionary = StringUtilities.ParseAndReturnApproachNameVariants(Singleton<FlightPlanningUtilities>.main.ReturnApproachesForAircraft(aircraft), commonData, aircraft.TunedControllerAI.Region);
            foreach (Approach key in dictionary.Keys)
            {
                dictionary[key].ForEach(delegate (string x)
                {
                    // Variant names are lowercased before they become keywords, so the approach
                    // keywords are stored in lower case.
                    eval.keywords.Add(new ParseKeyword(x.ToLower(), KeywordParseRule.Exact, "", ""));
                });
            }

            parseEntry.parseEvaluators.Add(eval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Returns the approach-change request for the same aircraft.
            return new ApproachChangeRequest(aircraft);
        }
    }

    public class RequestArrivalRunwayChangeAction : IFRPlayerAction
    {
        public RequestArrivalRunwayChangeAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Runway Change";
            actionLlmHint = "The pilot is requesting a change to their arrival runway from their currently assigned runway. Common phrases: " +
                            "'Request runway change.', " +
                            "'Can we switch runways?', " +
                            "'Requesting runway XX.'.";
            priority = 11;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The wording says "runway change" without naming a runway; this action has no
            // runway-specific keywords, unlike the departure version below.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>() {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", request runway change.", aircraft.AircraftData.CallsignSpoken + ", request runway change.")
            };

            ParseEvaluator eval = new ParseEvaluator();

            // Several keywords here, such as "request runway" and "new runway", also appear in the
            // departure-runway action; the two differ only in their arrival- or departure-specific
            // phrases.
            eval.keywords.Add(new ParseKeyword("arrival runway change", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requests runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request runway change", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requests runway change", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request arrival runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requests arrival runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request different runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requests different runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request different arrival runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requests different arrival runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request arrival runway change", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("different runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("new runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("new arrival runway", KeywordParseRule.Exact, "", ""));

            parseEntry.parseEvaluators.Add(eval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Returns the arrival runway change request for the same aircraft.
            return new RunwayChangeRequest(aircraft);
        }
    }

    public class RequestDepartureRunwayChangeAction : IFRPlayerAction
    {
        /// <summary>
        /// Controller whose airport runways feed the runway-specific keywords; the base constructor
        /// does not receive it.
        /// </summary>
        ControllerAI atcAI;

        public RequestDepartureRunwayChangeAction(Aircraft aircraft, CommonData commonData, ControllerAI atcAI) : base(aircraft, commonData)
        {
            // Must be assigned before RegenerateAction below, which reads atcAI to build the
            // runway keywords.
            this.atcAI = atcAI;
            actionName = "Request Departure Runway Change";
            actionLlmHint = "The pilot is requesting a change to their departure runway from their currently assigned runway. Common phrases: " +
                            "'Request runway change.', " +
                            "'Can we switch runways?', " +
                            "'Requesting runway [runway number].'.";
            priority = 10;

            // This is the only action here that sets showAction in its constructor.
            showAction = true;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Offers a single fixed phrase; no runway number is spoken even though runway-specific
            // keywords are accepted.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>() {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", request departure runway change.", aircraft.AircraftData.CallsignSpoken + ", request departure runway change.")
            };

            ParseEvaluator eval = new ParseEvaluator();

            // General runway change keywords
            eval.keywords.Add(new ParseKeyword("departure runway change", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requests runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request runway change", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requests runway change", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request departure runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requests departure runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request different runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requests different runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request different departure runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("requests different departure runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request departure runway change", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("different runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("new runway", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("new departure runway", KeywordParseRule.Exact, "", ""));

            // Exact runway keyword match for departure runways only if this is not a center controller
            // and it has an airport.
            if (!atcAI.IsCenter && atcAI.Airport != null)
            {
                foreach (RunwayDetails runwayDetails in atcAI.Airport.runways)
                {
                    string runwayIdentifier = runwayDetails.runwayIdentifier;
                    // Each runway adds two keywords under the RunwayExact rule; a runway
                    // identifier "27L" gives "request 27L" and "request runway 27L".
                    eval.keywords.Add(new ParseKeyword("request " + runwayIdentifier, KeywordParseRule.RunwayExact, "", ""));
                    eval.keywords.Add(new ParseKeyword("request runway " + runwayIdentifier, KeywordParseRule.RunwayExact, "", ""));
                }
            }

            parseEntry.parseEvaluators.Add(eval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Returns the departure runway request for the same aircraft, whatever runway was
            // named.
            return new DifferentDepartureRunwayRequest(aircraft);
        }
    }

    public class HeadingToFixRequestAction : IFRPlayerAction
    {
        /// <summary>
        /// Priority 10 is shared with several other actions here.
        /// </summary>
        public HeadingToFixRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Heading Next Fix";
            actionLlmHint = "The pilot is requesting an outgoing heading to their the next fix/waypoint in their flight plan. Common phrases: " +
                            "'Request heading to [fix].', " +
                            "'Vector to [fix].'.";
            priority = 10;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The spoken and text forms are the same question, with only the callsign differing.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>() {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", can you give me a heading to my next fix?", aircraft.AircraftData.CallsignSpoken + ", can you give me a heading to my next fix?")
            };

            ParseEvaluator eval = new ParseEvaluator();
            // Each wording appears with both "to" and "2", plus "for" and "my" variants, since all
            // keywords use the Exact rule.
            eval.keywords.Add(new ParseKeyword("heading 2 my next fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("heading to my next fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("heading 2 next fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("heading to next fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("heading for my next fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("heading 2 fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("heading to fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("heading for fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("heading for my fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("heading for my next fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("vector to fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("vector 2 fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("vector for fix", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(eval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Returns the heading-to-fix request for the same aircraft.
            return new HeadingToFixRequest(aircraft);
        }
    }

    public class NextFixRequestAction : IFRPlayerAction
    {
        public NextFixRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Verify Next Fix";
            actionLlmHint = "The pilot is asking for the name of their next fix/waypoint. Common phrases: " +
                            "'What is my next fix?', " +
                            "'Name of my next fix?'.";
            priority = 10;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Asks the controller to verify the next fix rather than naming one.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>() {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", please verify name of my next fix.", aircraft.AircraftData.CallsignSpoken + ", please verify name of my next fix.")
            };

            ParseEvaluator eval = new ParseEvaluator();
            // Short fragments such as "name of my" and "vector update" sit alongside the full
            // questions, so partial phrasings are also accepted.
            eval.keywords.Add(new ParseKeyword("name of my", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("where should I be going", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("what is my next fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("fix in my flight plan", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("fix on my flight plan", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("fix should I be going", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("fix should I be headed", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request next fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("confirm my next fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("confirm the name of my next fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request the name of my next fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request the next fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request next fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("verify name of my next fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("verify next fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("vector update", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("can we get the name of our next fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("can we get the name of my next fix", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("what is the name of my next fix", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(eval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Returns the next-fix request for the same aircraft.
            return new NextFixRequest(aircraft);
        }
    }

    public class HoldForReleaseRequestAction : IFRPlayerAction
    {
        public HoldForReleaseRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Holding for Release";
            actionLlmHint = "The pilot is holding short of the runway, waiting for clearance to take off. Common phrases: " +
                            "'Ready to go, runway [runway number].', " +
                            "'Holding short of runway [runway number].', " +
                            "'Holding for release.'.";
            // No priority is set here, unlike the altitude, fix and runway actions above; the same
            // is true of the pushback action.
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Starts as a one-argument phrase and is replaced only when a runway is assigned, so
            // the runway clause is omitted otherwise.
            TextSpeakPhrase shortOf = new TextSpeakPhrase(".");

            if (aircraft.AircraftStateFlags.HasAssignedRunway)
            {
                // The runway text and spoken forms come from ScriptCommon.ReturnTextSpeakRunway,
                // using the aircraft's region phraseology.
                string assignedRunway = aircraft.AircraftStateFlags.assignedRunway;
                Phraseology phraseology = aircraft.AircraftData.Region;
                TextSpeakPhrase runwayString = ScriptCommon.ReturnTextSpeakRunway(assignedRunway, phraseology);
                shortOf = new TextSpeakPhrase(", short of " + runwayString.text + ",", ", short of " + runwayString.speak + ",");
            }

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>() {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", " + shortOf.text + " holding for release.", aircraft.AircraftData.CallsignSpoken + ", " + shortOf.speak + "  holding for release.")
            };

            ParseEvaluator eval = new ParseEvaluator();
            // Includes single words such as "ready", "departure", "holding" and "release", so
            // input containing any of them can match this action.
            eval.keywords.Add(new ParseKeyword("ready", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("departure", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("ready to go", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request departure", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("holding short", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("takeoff", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("holding", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("release", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(eval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Returns the hold-for-release request for the same aircraft.
            return new HoldForReleaseRequest(aircraft);
        }
    }

    public class PushbackFollowUpRequestAction : IFRPlayerAction
    {
        public PushbackFollowUpRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Pushback — Follow Up";
            // The hint describes a follow-up to a pushback already requested, which is why both
            // phrases ask about a pending pushback.
            actionLlmHint = "The pilot was told to hold for traffic earlier and is following up on their still-pending pushback. Common phrases: " +
                            "'Still awaiting pushback.', " +
                            "'Any update on our pushback?'.";
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The gate clause is filled in only when the aircraft is at a Gate or Ramp type
            // location; any other gate type or no gate leaves it at its default.
            TextSpeakPhrase gateStr = default;
            GateDetails gate = aircraft.AircraftData.AtGate;
            if (gate != null && (gate.gateType == GateDetails.GateType.Gate || gate.gateType == GateDetails.GateType.Ramp))
            {
                gateStr = new TextSpeakPhrase(", " + gate.TextSpeakGateName.text, ", " + gate.TextSpeakGateName.speak);
            }

            // The first phrase may include the gate clause, while the second never does.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>() {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + gateStr.text + ", still awaiting pushback and start.", aircraft.AircraftData.CallsignSpoken + gateStr.speak + ", still awaiting pushback and start."),
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", any update on our pushback?", aircraft.AircraftData.CallsignSpoken + ", any update on our pushback?")
            };

            ParseEvaluator eval = new ParseEvaluator();
            eval.keywords.Add(new ParseKeyword("still awaiting pushback", KeywordParseRule.Exact, "", ""));
            // Includes the bare "update on", "pushback" and "push back", so general pushback
            // wording matches this action as well as the follow-up forms.
            eval.keywords.Add(new ParseKeyword("update on", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("request pushback", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("pushback", KeywordParseRule.Exact, "", ""));
            eval.keywords.Add(new ParseKeyword("push back", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(eval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Returns a PushbackRequest for the same aircraft, the same request type a first
            // pushback request would use.
            return new PushbackRequest(aircraft);
        }
    }
}
