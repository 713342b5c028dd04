/*
 * Builds the player radio calls a VFR aircraft can make to check in, change runway, ask Delivery,
 * Clearance or Ground for a departure or closed-traffic clearance, and request startup. Each
 * constructor sets the menu properties and then calls RegenerateAction. RegenerateAction builds a
 * text/spoken phrase pair from the aircraft, controller and airport data, and adds keyword
 * evaluators for matching transcriptions. ReturnRequest turns a chosen action into an ATC request
 * object. Expander actions raise a show flag in AircraftStateFlags from OnSubMenuExpand. Their
 * child choices write the picked runway or intention into the same flags, lower that show flag and
 * then return the request.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    // =====================
    // Controller AI check-in actions
    // =====================

    /// <summary>
    /// Player checks in with the tuned controller before passing a request.
    /// </summary>
    public class VFR_PassMessageRequestAction : VFRPlayerAction
    {
        public VFR_PassMessageRequestAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            // With showAction false the call is kept out of the shown actions, so matching rests
            // on the controller-name keyword added in RegenerateAction.
            actionName = "Check In";
            // The sample phrase in the hint is put together from the same commName and
            // CallsignText that RegenerateAction uses for the displayed line.
            actionLlmHint = "The pilot is checking in with the controller on frequency before requesting something, with the expected response 'pass your message'. " +
                            "Common phrases: '" + aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignText + ".'.";
            showAction = false;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The transmission is replaced on every regeneration, so the phrase follows the
            // current tuned controller and callsign. The text half uses CallsignText and the
            // spoken half uses CallsignSpoken.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignText + ".",
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignSpoken),
            };

            ParseEvaluator evaluator = new ParseEvaluator();
            // TunedControllerAI and its CommDetails are dereferenced without a null check here and
            // in the constructor, so this action needs a tuned controller. The only keyword is
            // that facility's name, matched with the Exact rule.
            evaluator.keywords.Add(new ParseKeyword(aircraft.TunedControllerAI.CommDetails.commName, KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(evaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_PassMessageRequest(aircraft);
        }
    }

    /// <summary>
    /// One specific runway choice in the runway change sub-menu - records the
    /// requested runway and closes the sub-menu.
    /// </summary>
    public class VFR_RunwayChangeIntentionAction : VFRPlayerAction
    {
        /// <summary>
        /// Runway identifier this choice stands for. It feeds the phrase lookup, the RunwayExact
        /// keyword and the requestedRunwayChange flag.
        /// </summary>
        private readonly string targetRunwayId;
        /// <summary>
        /// Controller whose Region is passed to ScriptCommon.ReturnTextSpeakRunway whenever the
        /// runway's text and spoken forms are looked up.
        /// </summary>
        private readonly ControllerAI atcAI;

        public VFR_RunwayChangeIntentionAction(Aircraft aircraft, CommonData commonData, ControllerAI atcAI, string runwayId, int actionPriority)
            : base(aircraft, commonData)
        {
            this.atcAI = atcAI;
            targetRunwayId = runwayId;
            // The returned phrase is discarded here, and RegenerateAction repeats the same lookup
            // with the same arguments.
            ScriptCommon.ReturnTextSpeakRunway(runwayId, atcAI.Region); // load runway
            actionName = "Runway " + runwayId;
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            // Marked as an exclusive sub-menu entry, the same flag the runway, startup-intention
            // and transit VRP choices set.
            isExclusiveSubMenu = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The text form goes into the displayed phrase and the speak form into the spoken one,
            // for example "request runway " followed by each form.
            TextSpeakPhrase textSpeakRunway = ScriptCommon.ReturnTextSpeakRunway(targetRunwayId, atcAI.Region);

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    aircraft.AircraftData.CallsignText + ", request runway " + textSpeakRunway.text + ".",
                    aircraft.AircraftData.CallsignSpoken + ", request runway " + textSpeakRunway.speak + "."),
            };

            ParseEvaluator evaluator = new ParseEvaluator();
            // The keyword is the identifier alone under the RunwayExact rule, so naming the runway
            // is what separates this choice from its sibling choices.
            evaluator.keywords.Add(new ParseKeyword(targetRunwayId, KeywordParseRule.RunwayExact, "", ""));
            parseEntry.parseEvaluators.Add(evaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // The flag is written before the request object is created, so it already holds this
            // runway when VFR_RunwayChangeRequest is built from the aircraft. The sub-menu flag
            // raised by the expander's OnSubMenuExpand is then lowered.
            aircraft.AircraftStateFlags.requestedRunwayChange = targetRunwayId;
            aircraft.AircraftStateFlags.showRunwayChangeSubMenu = false;
            return new VFR_RunwayChangeRequest(aircraft);
        }
    }

    /// <summary>
    /// Player requests to change their assigned runway -
    /// expands a sub-menu of available runways on the current frequency.
    /// </summary>
    public class VFR_RunwayChangeRequestAction : VFRPlayerAction
    {
        /// <summary>
        /// Controller whose Airport supplies the runway list for the per-runway keywords.
        /// </summary>
        private ControllerAI atcAI;

        public VFR_RunwayChangeRequestAction(Aircraft aircraft, CommonData commonData, ControllerAI atcAI)
            : base(aircraft, commonData)
        {
            this.atcAI = atcAI;
            actionName = "Request Runway Change";
            actionLlmHint = "The pilot is requesting a change to their assigned runway. " +
                            "Common phrases: 'Request runway change.', 'Request different runway.', 'Request runway [number].'.";
            priority = 7;
            passIfAnyEvaluatorsFound = true;
            isSubMenuExpander = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    aircraft.AircraftData.CallsignText + ", request runway change.",
                    aircraft.AircraftData.CallsignSpoken + ", request runway change."),
            };

            // Five fixed phrases match a generic change request that names no runway.
            ParseEvaluator evaluatorText = new ParseEvaluator();
            evaluatorText.keywords.Add(new ParseKeyword("runway change", KeywordParseRule.Exact, "", ""));
            evaluatorText.keywords.Add(new ParseKeyword("request runway", KeywordParseRule.Exact, "", ""));
            evaluatorText.keywords.Add(new ParseKeyword("different runway", KeywordParseRule.Exact, "", ""));
            evaluatorText.keywords.Add(new ParseKeyword("new runway", KeywordParseRule.Exact, "", ""));
            evaluatorText.keywords.Add(new ParseKeyword("change runway", KeywordParseRule.Exact, "", ""));

            // With no airport on the controller, only the five fixed phrases are added.
            if (atcAI.Airport != null)
            {
                foreach (RunwayDetails runway in atcAI.Airport.runways)
                {
                    // The assigned runway gets no keywords. For example, with 27 assigned and
                    // runways 09 and 27 listed, only "request 09" and "request runway 09" are
                    // added.
                    if (runway.runwayIdentifier == aircraft.AircraftStateFlags.assignedRunway)
                    {
                        continue;
                    }
                    // Naming a runway here matches this expander (the choices are listed only once
                    // the sub-menu is open), so ReturnRequest stores the runway named.
                    evaluatorText.keywords.Add(new ParseKeyword("request " + runway.runwayIdentifier, KeywordParseRule.RunwayExact, "", ""));
                    evaluatorText.keywords.Add(new ParseKeyword("request runway " + runway.runwayIdentifier, KeywordParseRule.RunwayExact, "", ""));
                }
            }

            parseEntry.parseEvaluators.Add(evaluatorText);
        }

        public override void OnSubMenuExpand()
        {
            // Raises the flag that VFR_RunwayChangeIntentionAction.ReturnRequest lowers again once
            // a runway is picked.
            aircraft.AircraftStateFlags.showRunwayChangeSubMenu = true;
        }

        /// <summary>
        /// A spoken request is sent at once, with the runway it names stored (null when it names
        /// none, so the controller asks for one).
        /// </summary>
        public override AtcRequestBase ReturnRequest()
        {
            // The runway is taken from the current transcription text and its word list by the IFR
            // evaluator script, not from the keyword that matched.
            string namedRunway = IFR.RequestRunwayChangeEvaluatorScript.MatchRunwayFromTranscription(aircraft, commonData.SpeechTranscription.Transcription, commonData.SpeechTranscription.Words, commonData);
            // Null or empty both become null, so the flag holds either a runway identifier or
            // null, never an empty string. This path leaves showRunwayChangeSubMenu as it is.
            aircraft.AircraftStateFlags.requestedRunwayChange = string.IsNullOrEmpty(namedRunway) ? null : namedRunway;
            return new VFR_RunwayChangeRequest(aircraft);
        }
    }

    // =====================================================================
    // AU VFR departure/airways requests (Delivery/Ground/Tower AU Class C)
    // =====================================================================

    /// <summary>
    /// Player requests AU VFR airways clearance (Class C, pre-taxi) - call phrase
    /// states destination and ATIS if available. Answered as a VFR departure
    /// clearance request.
    /// </summary>
    public class AU_VFR_RequestAirwaysClearanceAction : VFRPlayerAction
    {
        public AU_VFR_RequestAirwaysClearanceAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Request Airways Clearance";
            actionLlmHint = "AU Class C pre-taxi VFR airways clearance request to Delivery/Ground, stating destination and ATIS. " +
                            "Phrases: 'Request airways clearance.', '[Facility], [callsign], [type], VFR to [destination], received [ATIS], request airways clearance.'";
            // Priority 0 is the same value the plain US VFR departure call uses.
            priority = 0;
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string callsignText = aircraft.AircraftData.CallsignText;
            string callsignSpoken = aircraft.AircraftData.CallsignSpoken;
            // The null-conditional chain drops the facility prefix when there is no tuned
            // controller or no CommDetails, so the call then starts with the callsign.
            string commName = aircraft.TunedControllerAI?.CommDetails?.commName ?? string.Empty;
            string commPrefix = string.IsNullOrEmpty(commName) ? string.Empty : commName + ", ";
            string airframeSuffixText = string.IsNullOrEmpty(aircraft.AircraftData.AirframeName) ? string.Empty : ", " + aircraft.AircraftData.AirframeName;
            // The spoken airframe suffix reuses the text form unchanged.
            string airframeSuffixSpoken = airframeSuffixText;

            string destinationPartText = string.Empty;
            // A destination is added only with a flight plan whose destination ICAO is a key in
            // AirportsByIcao. Otherwise the call stays a bare "VFR". The formatted name is used
            // for both text and speech.
            if (aircraft.AircraftStateFlags.hasFlightPlan)
            {
                string destIcao = aircraft.FlightPlan.planDestinationIcao;
                if (commonData.AirportData.AirportsByIcao.TryGetValue(destIcao, out Airport destAirport))
                {
                    destinationPartText = " to " + WordConverter.FormatAirportName(destAirport.name);
                }
            }

            string atisPartText = string.Empty;
            string atisPartSpoken = string.Empty;
            Airport localAirport = aircraft.TunedControllerAI?.Airport;
            // The ATIS part needs a local airport with an ATIS frequency and a non-empty
            // information letter. The text gets the letter and the speech gets the phonetic form.
            if (localAirport != null && localAirport.hasAtisFrequency && !string.IsNullOrEmpty(localAirport.atisInformationLetter))
            {
                atisPartText = ", received " + localAirport.atisInformationLetter;
                atisPartSpoken = ", received " + localAirport.atisInformationPhonetic;
            }

            // Example: with commName "Ground", callsign "ABC", airframe "C172", no flight plan and
            // letter "D", the text reads "Ground, ABC, C172, VFR, received D, request clearance."
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    commPrefix + callsignText + airframeSuffixText + ", VFR" + destinationPartText + atisPartText + ", request clearance.",
                    commPrefix + callsignSpoken + airframeSuffixSpoken + ", VFR" + destinationPartText + atisPartSpoken + ", request clearance."),
            };

            ParseEvaluator evaluatorText = new ParseEvaluator();
            evaluatorText.keywords.Add(new ParseKeyword("airways clearance", KeywordParseRule.Exact, "", ""));
            // "airways" on its own is also a keyword, so a shortened call still hits this
            // evaluator.
            evaluatorText.keywords.Add(new ParseKeyword("airways", KeywordParseRule.Exact, "", ""));
            evaluatorText.keywords.Add(new ParseKeyword("request clearance", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(evaluatorText);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Returns the same request type that US_VFR_RequestDepartureClearanceAction returns,
            // with false in the argument that action fills from withFlightFollowing.
            return new US_VFR_DepartureClearanceRequest(aircraft, false);
        }
    }

    // =====================================================================
    // US VFR departure/closed-traffic requests (Clearance/Ground/Tower US Class B/C)
    // =====================================================================

    /// <summary>
    /// Player in US Class C pre-taxi phase requests to stay in the pattern for
    /// closed traffic/pattern work rather than depart.
    /// </summary>
    public class US_VFR_RequestClosedTrafficClearanceAction : VFRPlayerAction
    {
        public US_VFR_RequestClosedTrafficClearanceAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Clearance: Closed Traffic";
            actionLlmHint = "The pilot tells Clearance Delivery they are staying in the pattern rather than departing. " +
                            "Phrases: 'Request closed traffic.', '[Facility], [callsign], [type] with information [ATIS], request closed traffic.', 'We'd like to stay in the pattern.'";
            // Priority 90 is set well apart from the 0 and 1 used by the departure calls.
            priority = 90;
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string callsignText = aircraft.AircraftData.CallsignText;
            string callsignSpoken = aircraft.AircraftData.CallsignSpoken;
            string commName = aircraft.TunedControllerAI?.CommDetails?.commName ?? string.Empty;
            string commPrefix = string.IsNullOrEmpty(commName) ? string.Empty : commName + ", ";
            string airframeSuffixText = string.IsNullOrEmpty(aircraft.AircraftData.AirframeName) ? string.Empty : ", " + aircraft.AircraftData.AirframeName;
            string airframeSuffixSpoken = airframeSuffixText;

            string atisPartText = string.Empty;
            string atisPartSpoken = string.Empty;
            Airport localAirport = aircraft.TunedControllerAI?.Airport;
            // Unlike the AU call, the ATIS part is added whenever an information letter is set,
            // without checking hasAtisFrequency. It is worded "with information".
            if (localAirport != null && !string.IsNullOrEmpty(localAirport.atisInformationLetter))
            {
                atisPartText = ", with information " + localAirport.atisInformationLetter;
                atisPartSpoken = ", with information " + localAirport.atisInformationPhonetic;
            }

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    commPrefix + callsignText + airframeSuffixText + atisPartText + ", request closed traffic.",
                    commPrefix + callsignSpoken + airframeSuffixSpoken + atisPartSpoken + ", request closed traffic."),
            };

            ParseEvaluator evaluatorText = new ParseEvaluator();
            // Keywords cover the common ways of saying the aircraft stays in the pattern.
            evaluatorText.keywords.Add(new ParseKeyword("closed traffic", KeywordParseRule.Exact, "", ""));
            evaluatorText.keywords.Add(new ParseKeyword("closed pattern", KeywordParseRule.Exact, "", ""));
            evaluatorText.keywords.Add(new ParseKeyword("pattern work", KeywordParseRule.Exact, "", ""));
            evaluatorText.keywords.Add(new ParseKeyword("stay in the pattern", KeywordParseRule.Exact, "", ""));
            evaluatorText.keywords.Add(new ParseKeyword("remain in the pattern", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(evaluatorText);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new US_VFR_ClosedTrafficRedirectRequest(aircraft);
        }
    }

    /// <summary>
    /// Player in US Class B/C pre-taxi phase requests a VFR departure,
    /// optionally with Flight Following.
    /// </summary>
    public class US_VFR_RequestDepartureClearanceAction : VFRPlayerAction
    {
        /// <summary>
        /// Chooses the flight-following variant. It changes the name, the priority, the phrase
        /// ending, the extra evaluator and the flag passed to the request.
        /// </summary>
        private readonly bool withFlightFollowing;

        public US_VFR_RequestDepartureClearanceAction(Aircraft aircraft, CommonData commonData, bool withFlightFollowing = false)
            : base(aircraft, commonData)
        {
            this.withFlightFollowing = withFlightFollowing;
            actionName = withFlightFollowing ? "VFR Departure + Flight Following" : "Request VFR Departure";
            actionLlmHint = "US Class B/C pre-taxi VFR departure request to Clearance/Ground, stating destination. " +
                            "Phrases: 'Request VFR departure to [destination].', '[Facility], [callsign], [type] with information [ATIS], VFR to [destination][, request flight following].'";
            // The flight-following variant gets priority 1 and the plain variant gets 0.
            priority = withFlightFollowing ? 1 : 0;
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string callsignText = aircraft.AircraftData.CallsignText;
            string callsignSpoken = aircraft.AircraftData.CallsignSpoken;
            string commName = aircraft.TunedControllerAI?.CommDetails?.commName ?? string.Empty;
            string commPrefix = string.IsNullOrEmpty(commName) ? string.Empty : commName + ", ";
            string airframeSuffixText = string.IsNullOrEmpty(aircraft.AircraftData.AirframeName) ? string.Empty : ", " + aircraft.AircraftData.AirframeName;
            string airframeSuffixSpoken = airframeSuffixText;

            string destinationPartText = string.Empty;
            if (aircraft.AircraftStateFlags.hasFlightPlan)
            {
                string destIcao = aircraft.FlightPlan.planDestinationIcao;
                if (commonData.AirportData.AirportsByIcao.TryGetValue(destIcao, out Airport destAirport))
                {
                    destinationPartText = " to " + WordConverter.FormatAirportName(destAirport.name);
                }
            }

            string atisPartText = string.Empty;
            string atisPartSpoken = string.Empty;
            Airport localAirport = aircraft.TunedControllerAI?.Airport;
            // ATIS follows the closed-traffic rule, needing only a non-empty letter, and comes
            // before "VFR" in the phrase.
            if (localAirport != null && !string.IsNullOrEmpty(localAirport.atisInformationLetter))
            {
                atisPartText = ", with information " + localAirport.atisInformationLetter;
                atisPartSpoken = ", with information " + localAirport.atisInformationPhonetic;
            }

            // The same suffix is used in text and speech.
            string ffPart = withFlightFollowing ? ", request flight following" : string.Empty;

            // Example with flight following and a formatted destination of Northfield: "Clearance,
            // ABC, C172, with information D, VFR to Northfield, request flight following."
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    commPrefix + callsignText + airframeSuffixText + atisPartText + ", VFR" + destinationPartText + ffPart + ".",
                    commPrefix + callsignSpoken + airframeSuffixSpoken + atisPartSpoken + ", VFR" + destinationPartText + ffPart + "."),
            };

            ParseEvaluator evaluatorText = new ParseEvaluator();
            // Both variants get this evaluator, including the bare "vfr" and "with information"
            // keywords.
            evaluatorText.keywords.Add(new ParseKeyword("vfr", KeywordParseRule.Exact, "", ""));
            evaluatorText.keywords.Add(new ParseKeyword("vfr departure", KeywordParseRule.Exact, "", ""));
            evaluatorText.keywords.Add(new ParseKeyword("request vfr", KeywordParseRule.Exact, "", ""));
            evaluatorText.keywords.Add(new ParseKeyword("with information", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(evaluatorText);

            // Only the flight-following variant adds a second evaluator, keyed on "flight
            // following".
            if (withFlightFollowing)
            {
                ParseEvaluator evaluatorFF = new ParseEvaluator();
                evaluatorFF.keywords.Add(new ParseKeyword("flight following", KeywordParseRule.Exact, "", ""));
                parseEntry.parseEvaluators.Add(evaluatorFF);
            }
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new US_VFR_DepartureClearanceRequest(aircraft, withFlightFollowing);
        }
    }

    // =====================================================================
    // Startup / Departure intention requests (CTAF / Approach Centres)
    // =====================================================================

    /// <summary>
    /// Startup-intention choice (circuits or VFR departure) shown beneath the
    /// Request Startup sub-menu.
    /// </summary>
    public class VFR_StartupIntentionAction : VFRPlayerAction
    {
        /// <summary>
        /// The two intentions offered under the Request Startup sub-menu. The choice decides the
        /// phrase wording, the second keyword and which state flag ReturnRequest sets.
        /// </summary>
        public enum StartupIntention { Circuits, Departure }

        private StartupIntention intention;

        public VFR_StartupIntentionAction(Aircraft aircraft, CommonData commonData, StartupIntention intention, string label, int actionPriority)
            : base(aircraft, commonData)
        {
            this.intention = intention;
            actionName = label;
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Circuits read "request startup for circuits". Departure reads "request startup VFR
            // departure".
            string intentionText = intention == StartupIntention.Circuits ? "for circuits" : "VFR departure";

            // Fallback location used when there is no gate, or when the gate's type is neither
            // Gate nor Ramp.
            TextSpeakPhrase gateNamePhrase = new TextSpeakPhrase("general aviation", "general aviation");
            GateDetails atGate = aircraft.AircraftData.AtGate;
            if (atGate != null)
            {
                if (atGate.gateType == GateDetails.GateType.Gate || atGate.gateType == GateDetails.GateType.Ramp)
                {
                    // A null gate text or speak becomes empty, which leaves "at ," in the phrase.
                    gateNamePhrase = new TextSpeakPhrase(atGate.TextSpeakGateName.text ?? string.Empty, atGate.TextSpeakGateName.speak ?? string.Empty);
                }
            }

            // ATIS comes from the closest airport and is added only when it has an ATIS frequency.
            // The letter itself is not checked for emptiness here.
            Airport closestAirport = aircraft.ReturnClosestAirport();
            string atisText = "";
            string atisSpoken = "";
            if (closestAirport != null && closestAirport.hasAtisFrequency)
            {
                atisText = ", information " + closestAirport.atisInformationLetter + " received";
                atisSpoken = ", information " + closestAirport.atisInformationPhonetic + " received";
            }

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignText + " " + aircraft.AircraftData.AirframeName + " at " + gateNamePhrase.text + ", request startup " + intentionText + atisText + ".",
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignSpoken + " " + aircraft.AircraftData.AirframeName + " at " + gateNamePhrase.speak + ", request startup " + intentionText + atisSpoken),
            };

            ParseEvaluator evaluator = new ParseEvaluator();
            // "startup" is shared with VFR_StartupRequestAction's keywords. The second keyword is
            // what tells the two intention choices apart.
            evaluator.keywords.Add(new ParseKeyword("startup", KeywordParseRule.Exact, "", ""));
            if (intention == StartupIntention.Circuits)
            {
                evaluator.keywords.Add(new ParseKeyword("circuits", KeywordParseRule.Exact, "", ""));
            }
            else
            {
                evaluator.keywords.Add(new ParseKeyword("departure", KeywordParseRule.Exact, "", ""));
            }
            parseEntry.parseEvaluators.Add(evaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            if (intention == StartupIntention.Circuits)
            {
                // Circuits start a circuit session from the ground. Any other intention marks the
                // aircraft as looking for a VFR departure.
                aircraft.AircraftStateFlags.BeginCircuitSessionFromGround();
            }
            else
            {
                aircraft.AircraftStateFlags.SetLookingForVFRDeparture(true);
            }
            // The sub-menu flag is lowered only after the intention has been recorded.
            aircraft.AircraftStateFlags.showStartupIntentionSubMenu = false;
            // Both intentions return the same request type. The difference is carried by the state
            // flags set just above.
            return new VFR_StartupRequest(aircraft);
        }
    }

    /// <summary>
    /// Expands the startup-intention sub-menu, revealing the Circuits or
    /// Departure startup intentions.
    /// </summary>
    public class VFR_StartupRequestAction : VFRPlayerAction
    {
        public VFR_StartupRequestAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Request Startup";
            actionLlmHint = "The pilot is requesting engine start from the gate for circuits or a VFR departure. " +
                            "Common phrases: 'Request startup.'.";
            // No priority is set here, so whatever the base class leaves in place applies.
            passIfAnyEvaluatorsFound = true;
            isSubMenuExpander = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            TextSpeakPhrase gateNamePhrase = new TextSpeakPhrase("general aviation", "general aviation");
            GateDetails atGate = aircraft.AircraftData.AtGate;
            if (atGate != null)
            {
                // Only Gate and Ramp types put their own name in the call. Any other type, or no
                // gate, keeps "general aviation".
                if (atGate.gateType == GateDetails.GateType.Gate || atGate.gateType == GateDetails.GateType.Ramp)
                {
                    if (UnityEngine.Random.Range(0, 2) == 0)
                    {
                        gateNamePhrase = new TextSpeakPhrase(atGate.TextSpeakGateName.text ?? string.Empty, atGate.TextSpeakGateName.speak ?? string.Empty);
                    }
                    else
                    {
                        gateNamePhrase = new TextSpeakPhrase(atGate.TextSpeakGateName.text ?? string.Empty, atGate.TextSpeakGateName.speak ?? string.Empty);
                    }
                }
            }

            // ATIS uses the same closest-airport rule as the intention choices, and requires an
            // ATIS frequency.
            Airport closestAirport = aircraft.ReturnClosestAirport();
            string atisText = "";
            string atisSpoken = "";
            if (closestAirport != null && closestAirport.hasAtisFrequency)
            {
                atisText = ", information " + closestAirport.atisInformationLetter + " received";
                atisSpoken = ", information " + closestAirport.atisInformationPhonetic + " received";
            }

            // Unlike the intention choices, this phrase names no intention and has no comma before
            // "request startup".
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignText + " " + aircraft.AircraftData.AirframeName + " at " + gateNamePhrase.text + " request startup" + atisText + ".",
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignSpoken + " " + aircraft.AircraftData.AirframeName + " at " + gateNamePhrase.speak + " request startup" + atisSpoken),
            };

            ParseEvaluator evaluator = new ParseEvaluator();
            evaluator.keywords.Add(new ParseKeyword("request startup", KeywordParseRule.Exact, "", ""));
            // "startup" and "start up" cover both spellings a transcription may produce.
            evaluator.keywords.Add(new ParseKeyword("startup", KeywordParseRule.Exact, "", ""));
            evaluator.keywords.Add(new ParseKeyword("start up", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(evaluator);
        }

        public override void OnSubMenuExpand()
        {
            // Raises the flag that VFR_StartupIntentionAction.ReturnRequest lowers again after
            // recording the intention.
            aircraft.AircraftStateFlags.showStartupIntentionSubMenu = true;
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Returning a request straight from the expander sets no intention flag and leaves
            // showStartupIntentionSubMenu as it is.
            return new VFR_StartupRequest(aircraft);
        }
    }
}
