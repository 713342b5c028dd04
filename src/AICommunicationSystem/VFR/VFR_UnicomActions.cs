/*
 * Builds the pilot-side menu entries for VFR radio calls: departure frequency changes, the
 * ready-for-departure call, and UNICOM self-announce calls with wording for the US, UK and AU
 * regions. Each action sets its label, LLM hint and priority in the constructor and then calls
 * RegenerateAction. That method rebuilds the written and spoken transmission and adds a keyword
 * ParseEvaluator to parseEntry. Choosing an action calls ReturnRequest, which updates
 * AircraftStateFlags and returns the request object for the controller side. Expander actions
 * raise a picker flag in OnSubMenuExpand, and the picker entries chosen from it lower that flag
 * again, so the flags in AircraftStateFlags are the state these classes share.
 */
namespace AICommunicationSystem.VFR
{
    using System.Collections.Generic;

    /// <summary>
    /// Sub-menu entry for a frequency change on leaving the field, either to a named
    /// station with its frequency or, when no station is given, an unspecified change.
    /// </summary>
    public class VFR_DepartureFreqChangeStationAction : VFRPlayerAction
    {
        /// <summary>
        /// Classified once, at construction, from the controller's airport; it selects both the
        /// prefix and the lead-in verb of the call.
        /// </summary>
        private readonly UkTowerFieldClass fieldClass;
        private readonly string airportName;
        private readonly string stationName;
        private readonly string freqText;
        private readonly string freqSpeak;

        public VFR_DepartureFreqChangeStationAction(Aircraft aircraft, CommonData commonData, ControllerAI atcAI, string stationName, string freqText, string freqSpeak, int actionPriority)
            : base(aircraft, commonData)
        {
            this.stationName = stationName;
            this.freqText = freqText;
            this.freqSpeak = freqSpeak;
            // An airport without a name, or a controller without an airport, leaves this empty, so
            // the TowerField prefix reads "clear of the  control zone".
            this.airportName = atcAI.Airport?.name ?? "";
            // Only the field class is kept; both out values of Classify are discarded.
            this.fieldClass = UkTowerFieldClassification.Classify(atcAI.Airport, out _, out _);
            // A null or empty station turns this entry into the catch-all "Other / Unspecified"
            // choice, and RegenerateAction then switches to the generic wording and keywords.
            actionName = string.IsNullOrEmpty(stationName) ? "Other / Unspecified" : "To: " + stationName;
            actionLlmHint = string.IsNullOrEmpty(stationName)
                ? "The pilot requests a frequency change without naming the next unit."
                : "The pilot changes frequency to " + stationName + ".";
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            // Flagged the same way as the other picker entries in this document, such as the
            // departing, pattern-intention and taxi variants of the self-announce action.
            isExclusiveSubMenu = true;
            // Called last because it reads stationName, freqText, freqSpeak, airportName and
            // fieldClass, which are all set above.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The same test drives both the phrase and the keyword set, so a named station is
            // never offered with the generic keywords.
            bool known = !string.IsNullOrEmpty(stationName);
            string callsignText = aircraft.AircraftData.CallsignText;
            string callsignSpoken = aircraft.AircraftData.CallsignSpoken;
            string pfxText;
            string pfxSpeak;
            // The prefix is built once and shared by both phrase branches. For example, an
            // ATZ-only field with a requested direction of "north" gives "leaving the ATZ to the
            // north, ".
            if (fieldClass == UkTowerFieldClass.AtzOnly)
            {
                // A direction the pilot requested earlier takes precedence; only when none is
                // stored is the current true heading turned into a cardinal word.
                string exitDirection = !string.IsNullOrEmpty(aircraft.AircraftStateFlags.requestedVfrDepartureDirection)
                    ? aircraft.AircraftStateFlags.requestedVfrDepartureDirection
                    : StringUtilities.GetCompassDirectionCardinal(aircraft.AircraftData.HeadingTrue);
                pfxText = pfxSpeak = "leaving the ATZ to the " + exitDirection + ", ";
            }
            else if (fieldClass == UkTowerFieldClass.TowerField)
            {
                pfxText = pfxSpeak = "clear of the " + airportName + " control zone, ";
            }
            else
            {
                // Any class other than AtzOnly and TowerField, such as Delegated, gets no position
                // prefix.
                pfxText = pfxSpeak = "";
            }
            // A new Transmission replaces the old one on every regeneration, so changes to the
            // callsign or to the departure direction appear the next time it runs.
            transmission = new Transmission();
            if (known)
            {
                // ATZ-only fields announce the change, while the other fields ask for it. At a
                // tower field named Northfield, for example, station "Area Radar" and frequency
                // "123.450" give "CALLSIGN, clear of the Northfield control zone, request change
                // to Area Radar, 123.450."
                string leadIn = fieldClass == UkTowerFieldClass.AtzOnly ? "changing to" : "request change to";
                transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(callsignText + ", " + pfxText + leadIn + " " + stationName + ", " + freqText + ".",
                        callsignSpoken + ", " + pfxSpeak + leadIn + " " + stationName + ", " + freqSpeak + ".")
                };
            }
            else
            {
                transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(callsignText + ", " + pfxText + "request frequency change.",
                        callsignSpoken + ", " + pfxSpeak + "request frequency change.")
                };
            }

            ParseEvaluator evaluator = new ParseEvaluator();
            if (known)
            {
                // The station name is split on single spaces, and words shorter than three
                // characters are dropped. "Area Radar" yields the keywords "area" and "radar",
                // both lower-cased.
                foreach (string word in stationName.Split(' '))
                {
                    if (word.Length >= 3)
                    {
                        evaluator.keywords.Add(new ParseKeyword(word.ToLowerInvariant(), KeywordParseRule.Exact));
                    }
                }
                // Both lead-in verbs are accepted whatever the field class, so the pilot can say
                // either form.
                evaluator.keywords.Add(new ParseKeyword("change to", KeywordParseRule.Exact));
                evaluator.keywords.Add(new ParseKeyword("changing to", KeywordParseRule.Exact));
            }
            else
            {
                // The catch-all entry matches the generic phrase or the words used in its own
                // label.
                evaluator.keywords.Add(new ParseKeyword("frequency change", KeywordParseRule.Exact));
                evaluator.keywords.Add(new ParseKeyword("unspecified", KeywordParseRule.Exact));
                evaluator.keywords.Add(new ParseKeyword("other", KeywordParseRule.Exact));
            }
            // The evaluator is appended to the entry's existing list of evaluators.
            parseEntry.parseEvaluators.Add(evaluator);
        }

        /// <summary>
        /// Closes the station picker, stores the chosen station (null becomes empty) and returns a
        /// frequency-change request.
        /// </summary>
        public override AtcRequestBase ReturnRequest()
        {
            aircraft.AircraftStateFlags.showChangingFrequencySubMenu = false;
            aircraft.AircraftStateFlags.requestedFrequencyChangeStation = stationName ?? string.Empty;
            // Only the station name is recorded here; the communication frequency field is cleared
            // rather than set from freqText.
            aircraft.AircraftStateFlags.requestedFrequencyChangeComm = string.Empty;
            return new VFR_FrequencyChangeRequest(aircraft);
        }
    }

    /// <summary>
    /// "Ready for Departure": the pilot's readiness call. It reads back the assigned runway
    /// whenever one has been assigned.
    /// </summary>
    public class VFR_DepartureRequestAction : VFRPlayerAction
    {
        public VFR_DepartureRequestAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Ready for Departure";
            actionLlmHint = "The pilot is ready for Departure. Common phrases: 'Ready for Departure.'.";
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Read unconditionally, but it is used only when HasAssignedRunway reports that a
            // runway is assigned.
            string runway = aircraft.AircraftStateFlags.assignedRunway;
            // This default ends the call with a plain full stop when no runway is assigned, giving
            // "CALLSIGN, ready for departure."
            TextSpeakPhrase runwayPhrase = new TextSpeakPhrase(".");
            if (aircraft.AircraftStateFlags.HasAssignedRunway)
            {
                Phraseology region = aircraft.AircraftData.Region;
                runwayPhrase = ScriptCommon.ReturnTextSpeakRunway(runway, region);
                // The formatted runway is wrapped so that it follows the fixed wording. If the
                // formatter returns the text "27", for example, the written call ends ", ready for
                // departure, runway 27."
                runwayPhrase = new TextSpeakPhrase(", runway " + runwayPhrase.text + ".", ", runway " + runwayPhrase.speak + ".");
            }
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase(
                    aircraft.AircraftData.CallsignText + ", ready for departure" + runwayPhrase.text,
                    aircraft.AircraftData.CallsignSpoken + ", ready for departure" + runwayPhrase.speak)
            };
            // Any one of these keywords matches. Because "departure" alone is included, "request
            // departure" is covered twice.
            ParseEvaluator departureReady = new ParseEvaluator();
            departureReady.keywords.Add(new ParseKeyword("ready", KeywordParseRule.Exact));
            departureReady.keywords.Add(new ParseKeyword("request departure", KeywordParseRule.Exact));
            departureReady.keywords.Add(new ParseKeyword("departure", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(departureReady);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Unlike the frequency-change actions, this call changes no state flags before it
            // returns its request.
            return new VFR_DepartureRequest(aircraft);
        }
    }

    /// <summary>
    /// Frequency-change request. In the UK the wording depends on the field: leaving the ATZ,
    /// a plain frequency change, reporting clear of the control zone, or requesting to leave it;
    /// where a station picker applies, the action expands into the station sub-menu. Elsewhere
    /// the call is a generic frequency-change request.
    /// </summary>
    public class VFR_FrequencyChangeRequestAction : VFRPlayerAction
    {
        /// <summary>
        /// Captured once at construction; RegenerateAction branches on this stored value, not on
        /// the controller's current region.
        /// </summary>
        private readonly ControllerAI.AIRegion region;
        private readonly string airportName;
        private readonly UkTowerFieldClass fieldClass;
        /// <summary>
        /// Set only in the UK branch. It stays false elsewhere, and isSubMenuExpander is not
        /// assigned outside the UK.
        /// </summary>
        private readonly bool isPickerExpander;

        public VFR_FrequencyChangeRequestAction(Aircraft aircraft, CommonData commonData, ControllerAI atcAI)
            : base(aircraft, commonData)
        {
            region = atcAI.VFRAIRegion;
            airportName = atcAI.Airport?.name ?? "";
            if (region == ControllerAI.AIRegion.UK)
            {
                // The field class is computed only for UK controllers; outside the UK it keeps its
                // default value and is never read.
                fieldClass = UkTowerFieldClassification.Classify(atcAI.Airport, out _, out _);
                bool lookingForVfrDeparture = aircraft.AircraftStateFlags.lookingForVFRDeparture;
                // The only UK case that does not open the station picker is a tower field while
                // the aircraft is not looking for a VFR departure, which is the request to leave
                // the zone from the circuit.
                isPickerExpander = lookingForVfrDeparture || fieldClass != UkTowerFieldClass.TowerField;
                // The checks run in order: the ATZ-only and Delegated classes win over the
                // lookingForVFRDeparture flag, so that flag only picks between the two tower-field
                // labels.
                if (fieldClass == UkTowerFieldClass.AtzOnly)
                {
                    actionName = "Report Leaving The ATZ";
                    actionLlmHint = "The pilot announces they are leaving the ATZ and changing frequency. Common phrases: 'Leaving the ATZ to the north, changing to {station}.'.";
                }
                else if (fieldClass == UkTowerFieldClass.Delegated)
                {
                    actionName = "Request Frequency Change";
                    actionLlmHint = "The pilot requests a change to their next unit after departure. Common phrases: 'Request change to {station} {frequency}', 'Request frequency change'.";
                }
                else if (lookingForVfrDeparture)
                {
                    actionName = "Report Leaving Control Zone";
                    actionLlmHint = "The pilot is reporting they are clear of the control zone (already cleared on the ground) and names their next unit. Common phrases: 'Clear of the zone, request change to {station}'.";
                }
                else
                {
                    actionName = "Request To Leave The Control Zone";
                    actionLlmHint = "The pilot is requesting permission to leave the control zone from the circuit. Common phrases: 'Request to leave the control zone', 'Request VFR departure'.";
                }
                // Opening the picker makes the station entries available, and those entries issue
                // the actual request.
                isSubMenuExpander = isPickerExpander;
            }
            else
            {
                actionName = "Request Frequency Change";
                actionLlmHint = "The pilot is requesting change of frequency. Common phrases: 'Request frequency change'.";
            }
            // A fixed priority; the station entries instead take theirs from the caller.
            priority = 9;
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        /// <summary>
        /// The flag raised here is lowered again by ReturnRequest in both this class and the
        /// station entries.
        /// </summary>
        public override void OnSubMenuExpand()
        {
            aircraft.AircraftStateFlags.showChangingFrequencySubMenu = true;
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            if (region == ControllerAI.AIRegion.UK)
            {
                List<TextSpeakPhrase> phrases = new List<TextSpeakPhrase>();
                // The wording branches here follow the same order as the labels chosen in the
                // constructor, so each label matches its call.
                if (fieldClass == UkTowerFieldClass.AtzOnly)
                {
                    // The call names the side on which the aircraft leaves the ATZ.
                    string exitDirection = !string.IsNullOrEmpty(aircraft.AircraftStateFlags.requestedVfrDepartureDirection)
                        ? aircraft.AircraftStateFlags.requestedVfrDepartureDirection
                        : StringUtilities.GetCompassDirectionCardinal(aircraft.AircraftData.HeadingTrue);
                    // The written form ends with a full stop and the spoken form does not; the
                    // same applies to the other calls in this method.
                    phrases.Add(new TextSpeakPhrase(
                        aircraft.AircraftData.CallsignText + ", leaving the ATZ to the " + exitDirection + ", request frequency change.",
                        aircraft.AircraftData.CallsignSpoken + ", leaving the ATZ to the " + exitDirection + ", request frequency change"));
                }
                else if (aircraft.AircraftStateFlags.lookingForVFRDeparture || fieldClass == UkTowerFieldClass.Delegated)
                {
                    // Fields with a control zone report clear of it first.
                    string clearOfZonePrefix = fieldClass == UkTowerFieldClass.TowerField
                        ? "clear of the " + airportName + " control zone, " : "";
                    // A Delegated field, or any class other than TowerField, gets an empty prefix
                    // and reads "CALLSIGN, request frequency change."
                    phrases.Add(new TextSpeakPhrase(
                        aircraft.AircraftData.CallsignText + ", " + clearOfZonePrefix + "request frequency change.",
                        aircraft.AircraftData.CallsignSpoken + ", " + clearOfZonePrefix + "request frequency change"));
                }
                else
                {
                    // Reached only by a tower field when the aircraft is not looking for a VFR
                    // departure, so the call asks permission to leave the zone.
                    phrases.Add(new TextSpeakPhrase(
                        aircraft.AircraftData.CallsignText + ", request to leave the " + airportName + " control zone.",
                        aircraft.AircraftData.CallsignSpoken + ", request to leave the " + airportName + " control zone"));
                }
                transmission.textSpeakPhrases = phrases;

                // One keyword set serves every UK wording. Broad words like "leave" and
                // "frequency" let any of the UK calls match whichever label is shown.
                ParseEvaluator zonePf = new ParseEvaluator();
                zonePf.keywords.Add(new ParseKeyword("clear of the zone", KeywordParseRule.Exact));
                zonePf.keywords.Add(new ParseKeyword("control zone", KeywordParseRule.Exact));
                zonePf.keywords.Add(new ParseKeyword("leave the zone", KeywordParseRule.Exact));
                zonePf.keywords.Add(new ParseKeyword("leave", KeywordParseRule.Exact));
                zonePf.keywords.Add(new ParseKeyword("leaving the atz", KeywordParseRule.Exact));
                zonePf.keywords.Add(new ParseKeyword("request departure", KeywordParseRule.Exact));
                zonePf.keywords.Add(new ParseKeyword("frequency change", KeywordParseRule.Exact));
                zonePf.keywords.Add(new ParseKeyword("frequency", KeywordParseRule.Exact));
                zonePf.keywords.Add(new ParseKeyword("change to", KeywordParseRule.Exact));
                zonePf.keywords.Add(new ParseKeyword("changing to", KeywordParseRule.Exact));
                parseEntry.parseEvaluators.Add(zonePf);
            }
            else
            {
                // Outside the UK there is a single generic call, whatever the field.
                transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(
                        aircraft.AircraftData.CallsignText + ", request frequency change.",
                        aircraft.AircraftData.CallsignSpoken + ", request frequency change")
                };

                // This set includes phrases for reporting clear of a zone or airspace class, so
                // those reports also select this action outside the UK.
                ParseEvaluator freqChanger = new ParseEvaluator();
                freqChanger.keywords.Add(new ParseKeyword("frequency change", KeywordParseRule.Exact));
                freqChanger.keywords.Add(new ParseKeyword("frequency", KeywordParseRule.Exact));
                freqChanger.keywords.Add(new ParseKeyword("change frequency", KeywordParseRule.Exact));
                freqChanger.keywords.Add(new ParseKeyword("clear of the zone", KeywordParseRule.Exact));
                freqChanger.keywords.Add(new ParseKeyword("clear of the class", KeywordParseRule.Exact));
                parseEntry.parseEvaluators.Add(freqChanger);
            }
        }

        /// <summary>
        /// Clears both the station and the frequency, so the request carries no named unit. Only
        /// the station entries fill in a station.
        /// </summary>
        public override AtcRequestBase ReturnRequest()
        {
            aircraft.AircraftStateFlags.showChangingFrequencySubMenu = false;
            aircraft.AircraftStateFlags.requestedFrequencyChangeStation = string.Empty;
            aircraft.AircraftStateFlags.requestedFrequencyChangeComm = string.Empty;
            return new VFR_FrequencyChangeRequest(aircraft);
        }
    }

    /// <summary>
    /// UNICOM self-announce calls: taxi, departing, inbound, circuit legs, overflight,
    /// overhead join, dead side, backtrack, line-up, go-around and clear of the runway.
    /// Each call is addressed to the aerodrome traffic and ends with the aerodrome name,
    /// with wording adapted to the US, UK or AU region.
    /// </summary>
    public class VFR_SelfAnnounceAction : VFRPlayerAction
    {
        // Labels for the sub-action picker.
        internal static readonly string[] departDirections = new string[] { "north", "east", "south", "west" };
        /// <summary>
        /// When departDirection equals this value, the entry means staying in the pattern or
        /// circuit rather than leaving toward a compass direction.
        /// </summary>
        internal const string departRemaining = "remaining";
        internal static readonly string[] patternIntentions = new string[] { "full stop", "touch and go" };
        /// <summary>
        /// Taxi intentions; parking and circuits change the wording in BuildBody, and circuits is
        /// also recorded in ReturnRequest.
        /// </summary>
        internal const string taxiDeparture = "departure";
        internal const string taxiCircuits = "circuits";
        internal const string taxiParking = "parking";

        /// <summary>
        /// Fixed for the life of the action, and it selects the label, the body wording, the runway
        /// source and the keyword.
        /// </summary>
        private readonly VFR_SelfAnnounceRequest.CallType callType;
        /// <summary>
        /// The three optional strings below are null for the plain entries and set only for picker
        /// variants.
        /// </summary>
        private readonly string departDirection;   // "remaining" (the pattern) or north|east|south|west
        private readonly string patternIntention;  // "full stop" / "touch and go"
        private readonly string taxiIntention;     // "departure" / "circuits" / "parking"

        /// <summary>
        /// Passing departDirection, patternIntention or taxiIntention turns the plain call into a
        /// labelled picker entry of the same call type.
        /// </summary>
        public VFR_SelfAnnounceAction(Aircraft aircraft, CommonData commonData, VFR_SelfAnnounceRequest.CallType callType, int actionPriority,
            string departDirection = null, string patternIntention = null, string taxiIntention = null)
            : base(aircraft, commonData)
        {
            this.callType = callType;
            this.departDirection = departDirection;
            this.patternIntention = patternIntention;
            this.taxiIntention = taxiIntention;
            // The default branch covers ClearOfRunway and any call type not listed above.
            switch (callType)
            {
                case VFR_SelfAnnounceRequest.CallType.Taxi: actionName = "Announce Taxi"; break;
                case VFR_SelfAnnounceRequest.CallType.Departing: actionName = "Announce Departing"; break;
                case VFR_SelfAnnounceRequest.CallType.Inbound: actionName = "Announce Inbound"; break;
                case VFR_SelfAnnounceRequest.CallType.Downwind: actionName = "Announce Downwind"; break;
                case VFR_SelfAnnounceRequest.CallType.Base: actionName = "Announce Base"; break;
                case VFR_SelfAnnounceRequest.CallType.Final: actionName = "Announce Final"; break;
                case VFR_SelfAnnounceRequest.CallType.Overflight: actionName = "Announce Overflight"; break;
                case VFR_SelfAnnounceRequest.CallType.OverheadJoin: actionName = "Announce Joining Overhead"; break;
                case VFR_SelfAnnounceRequest.CallType.GoAround: actionName = "Announce Going Around"; break;
                case VFR_SelfAnnounceRequest.CallType.Crosswind: actionName = "Announce Crosswind"; break;
                case VFR_SelfAnnounceRequest.CallType.DeadSide: actionName = "Announce Dead Side"; break;
                case VFR_SelfAnnounceRequest.CallType.Backtrack: actionName = "Announce Backtrack"; break;
                case VFR_SelfAnnounceRequest.CallType.LineUp: actionName = "Announce Lining Up"; break;
                default: actionName = "Announce Clear of Runway"; break;
            }
            // For example, "remaining" becomes "Departing: Remaining in Circuit" outside the US,
            // while "north" becomes "Departing: North". The region is read from the tuned
            // controller at construction time.
            if (!string.IsNullOrEmpty(departDirection))
            {
                actionName = departDirection == departRemaining
                    ? "Departing: Remaining in " + (Region() == ControllerAI.AIRegion.US ? "Pattern" : "Circuit")
                    : "Departing: " + StringUtilities.CapitalizeFirstLetterInAllWords(departDirection);
                isExclusiveSubMenu = true;
            }
            // If more than one optional string is given, the later checks overwrite the label set
            // by the earlier ones.
            if (!string.IsNullOrEmpty(patternIntention))
            {
                // e.g. "Downwind: Full Stop" / "Final: Touch And Go".
                actionName = CallLabel() + ": " + StringUtilities.CapitalizeFirstLetterInAllWords(patternIntention);
                isExclusiveSubMenu = true;
            }
            if (!string.IsNullOrEmpty(taxiIntention))
            {
                // Bare intent only: the call already reads "taxiing".
                actionName = "Taxi: " + StringUtilities.CapitalizeFirstLetterInAllWords(taxiIntention);
                isExclusiveSubMenu = true;
            }
            // The priority comes from the caller, so the picker can order its variants.
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The tuned controller's airport takes precedence, and the closest airport is only a
            // fallback. If both are null, the token becomes "traffic" and the runway lookup
            // returns empty values.
            Airport airport = aircraft.TunedControllerAI?.Airport ?? aircraft.ReturnClosestAirport();
            string airportToken = airport != null ? WordConverter.ParseAirportName(airport.name).Trim() : "traffic";
            // AU calls put the airframe name before the callsign.
            string aircraftType = "";
            // Only AU calls insert the airframe name, and only when it is non-empty; the trailing
            // space keeps it apart from the callsign.
            if (Region() == ControllerAI.AIRegion.AU && !string.IsNullOrEmpty(aircraft.AircraftData.AirframeName))
            {
                aircraftType = aircraft.AircraftData.AirframeName + " ";
            }
            (string runwayId, string runwayText, string runwaySpeak) = ResolveRunway(airport);
            (string bodyText, string bodySpeak) = BuildBody(airport, runwayId, runwayText, runwaySpeak);
            // The call is addressed to the field and ends with its name again. In the US, for
            // example, with the token "Northfield", runway "27" and a circuit direction of "left",
            // a downwind call reads "Northfield traffic, CALLSIGN, entering left downwind runway
            // 27, Northfield."
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase(
                    airportToken + " traffic, " + aircraftType + aircraft.AircraftData.CallsignText + ", " + bodyText + ", " + airportToken + ".",
                    airportToken + " traffic, " + aircraftType + aircraft.AircraftData.CallsignSpoken + ", " + bodySpeak + ", " + airportToken + ".")
            };

            // One keyword per call type.
            ParseEvaluator evaluator = new ParseEvaluator();
            // The picker variants of one call type share this single keyword, because it depends
            // only on callType.
            evaluator.keywords.Add(new ParseKeyword(PrimaryKeyword(), KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(evaluator);
        }

        /// <summary>
        /// Without a tuned controller the wording falls back to the US region.
        /// </summary>
        private ControllerAI.AIRegion Region()
        {
            return aircraft.TunedControllerAI != null ? aircraft.TunedControllerAI.VFRAIRegion : ControllerAI.AIRegion.US;
        }

        // Leg name used in the intention sub-menu labels.
        private string CallLabel()
        {
            // Used only for pattern-intention labels; any call type other than Downwind or Base is
            // labelled "Final".
            switch (callType)
            {
                case VFR_SelfAnnounceRequest.CallType.Downwind: return "Downwind";
                case VFR_SelfAnnounceRequest.CallType.Base: return "Base";
                default: return "Final";
            }
        }

        /// <summary>
        /// Returns the runway identifier for the circuit-hand lookup, together with its formatted
        /// text and spoken forms. All three are empty when there is no airport or no runway.
        /// </summary>
        private (string runwayId, string text, string speak) ResolveRunway(Airport airport)
        {
            if (airport == null)
            {
                return (string.Empty, string.Empty, string.Empty);
            }
            string runwayId = null;
            // Ground and departure calls use the active departure runway; every other call uses
            // the arrival runway the airport assigns to this aircraft.
            if (callType == VFR_SelfAnnounceRequest.CallType.Taxi ||
                callType == VFR_SelfAnnounceRequest.CallType.Departing ||
                callType == VFR_SelfAnnounceRequest.CallType.Backtrack ||
                callType == VFR_SelfAnnounceRequest.CallType.LineUp)
            {
                // The first runway flagged as the active departure is used. A null runway list or
                // no match leaves runwayId null, and the empty tuple is returned below.
                RunwayDetails departure = airport.runways?.Find(r => r != null && r.isActiveDeparture);
                runwayId = departure?.runwayIdentifier;
            }
            else
            {
                runwayId = airport.GetArrivalRunwayForAircraft(aircraft);
            }
            if (string.IsNullOrEmpty(runwayId))
            {
                return (string.Empty, string.Empty, string.Empty);
            }
            // The runway is formatted with the aircraft's own phraseology region, which may differ
            // from the controller region that Region() uses for the wording.
            TextSpeakPhrase phrase = ScriptCommon.ReturnTextSpeakRunway(runwayId, aircraft.AircraftData.Region);
            return (runwayId, phrase.text, phrase.speak);
        }

        /// <summary>
        /// Returns the middle of the call, between the callsign and the closing airport name.
        /// Missing runway details are handled per call type, either by generic words or by leaving
        /// the runway out.
        /// </summary>
        private (string text, string speak) BuildBody(Airport airport, string rwyId, string rwyText, string rwySpeak)
        {
            // The presence of a runway is judged from its formatted text, and textRwy and speakRwy
            // carry a leading space so they can be appended directly.
            bool hasRwy = !string.IsNullOrEmpty(rwyText);
            string textRwy = hasRwy ? " runway " + rwyText : string.Empty;
            string speakRwy = hasRwy ? " runway " + rwySpeak : string.Empty;

            ControllerAI.AIRegion region = Region();
            // Either flag counts as being on the ground after landing.
            bool landedState = aircraft.AircraftStateFlags.hasLanded || aircraft.AircraftStateFlags.unicomPostLanding;
            switch (callType)
            {
                case VFR_SelfAnnounceRequest.CallType.Taxi:
                    // After landing, a taxi call without an intention announces taxiing to parking.
                    if (taxiIntention == taxiParking || (string.IsNullOrEmpty(taxiIntention) && landedState))
                    {
                        // An explicit parking intention, or a landed aircraft with no intention
                        // chosen, gives a fixed call with no runway or gate.
                        return ("taxiing to parking", "taxiing to parking");
                    }
                    // Otherwise the call names the gate or ramp, the runway and any circuit intention.
                    string gatePrefix = string.Empty, gateSpeakPrefix = string.Empty;
                    GateDetails atGate = aircraft.AircraftData.AtGate;
                    // Only gates and ramps are named; any other parking type, or no gate at all,
                    // leaves the prefix empty.
                    if (atGate != null && (atGate.gateType == GateDetails.GateType.Gate || atGate.gateType == GateDetails.GateType.Ramp))
                    {
                        gatePrefix = "at " + atGate.TextSpeakGateName.text + ", ";
                        gateSpeakPrefix = "at " + atGate.TextSpeakGateName.speak + ", ";
                    }
                    // Only the circuits intention adds a suffix, so the departure intention reads
                    // the same as a plain taxi call.
                    string intentionSuffix = taxiIntention == taxiCircuits
                        ? (region == ControllerAI.AIRegion.US ? " for pattern work" : " for circuits") : string.Empty;
                    // For example, at a gate "A1" with runway "09", for circuits in the UK: "at
                    // A1, taxiing to runway 09 for circuits".
                    return (gatePrefix + "taxiing to" + (hasRwy ? textRwy : " the runway") + intentionSuffix,
                        gateSpeakPrefix + "taxiing to" + (hasRwy ? speakRwy : " the runway") + intentionSuffix);
                case VFR_SelfAnnounceRequest.CallType.Departing:
                    // In AU the call describes entering the runway, and the direction clause
                    // changes shape to match.
                    bool au = region == ControllerAI.AIRegion.AU;
                    string directionText = string.Empty;
                    // Remaining in the pattern is checked first, so the string "remaining" is
                    // never phrased as a compass direction.
                    if (departDirection == departRemaining)
                    {
                        directionText = region == ControllerAI.AIRegion.US ? ", remaining in the pattern"
                            : ", remaining in the circuit";
                    }
                    else if (!string.IsNullOrEmpty(departDirection))
                    {
                        // AU phrases the direction as "departing to the"; UK/US keep "to the".
                        directionText = au ? ", departing to the " + departDirection : " to the " + departDirection;
                    }
                    // AU announces entering the runway; elsewhere the call is departing the runway.
                    string lineup = au ? "entering" + (hasRwy ? textRwy : " the runway") : "departing" + textRwy;
                    // Outside AU a missing runway leaves just "departing", with no "the runway"
                    // filler.
                    string speakLineup = au ? "entering" + (hasRwy ? speakRwy : " the runway") : "departing" + speakRwy;
                    // An AU call with no direction falls back to "for departure". With runway
                    // "27", for example, it reads "entering runway 27 for departure", while a UK
                    // call to the north reads "departing runway 27 to the north".
                    if (au && string.IsNullOrEmpty(directionText))
                    {
                        directionText = " for departure";
                    }
                    return (lineup + directionText, speakLineup + directionText);
                case VFR_SelfAnnounceRequest.CallType.Backtrack:
                    // Each region has its own verb, and all of them fall back to "the runway" when
                    // no runway is known.
                    string backtrack = region == ControllerAI.AIRegion.UK ? "backtracking"
                        : region == ControllerAI.AIRegion.AU ? "entering and backtracking" : "back-taxiing";
                    return (backtrack + (hasRwy ? textRwy : " the runway"), backtrack + (hasRwy ? speakRwy : " the runway"));
                case VFR_SelfAnnounceRequest.CallType.LineUp:
                    // Without a runway the call reads "lining up on the runway".
                    return ("lining up" + (hasRwy ? textRwy : " on the runway"), "lining up" + (hasRwy ? speakRwy : " on the runway"));
                case VFR_SelfAnnounceRequest.CallType.Inbound:
                    (string presentText, string presentSpeak) = VFR_PassMessageForServiceAction.ResolvePresentPosition(aircraft);
                    (string inboundAltText, string inboundAltSpeak) = AltitudePart();
                    // The present position comes from the pass-message action and is followed by
                    // the rounded altitude, for example "..., 2400 feet, inbound for landing".
                    return (presentText + ", " + inboundAltText + ", inbound for landing",
                        presentSpeak + ", " + inboundAltSpeak + ", inbound for landing");
                case VFR_SelfAnnounceRequest.CallType.Downwind:
                    // US enters downwind, AU joins it, UK names the leg alone.
                    string phasePrefix = region == ControllerAI.AIRegion.US ? "entering "
                        : region == ControllerAI.AIRegion.AU ? "joining " : "";
                    // The circuit hand is either empty or a direction with a trailing space, so it
                    // joins "downwind" without any extra checks.
                    string circuitHand = ResolveCircuitHand(airport, rwyId);
                    (string intentionTextD, string intentionSpeakD) = IntentionClause(region);
                    return (phasePrefix + circuitHand + "downwind" + textRwy + intentionTextD,
                        phasePrefix + circuitHand + "downwind" + speakRwy + intentionSpeakD);
                case VFR_SelfAnnounceRequest.CallType.Base:
                    string circuitHandB = ResolveCircuitHand(airport, rwyId);
                    // UK calls say "base leg", while the other regions say "base".
                    string basePhase = region == ControllerAI.AIRegion.UK ? "base leg" : "base";
                    (string intentionTextB, string intentionSpeakB) = IntentionClause(region);
                    return (circuitHandB + basePhase + textRwy + intentionTextB, circuitHandB + basePhase + speakRwy + intentionSpeakB);
                case VFR_SelfAnnounceRequest.CallType.Final:
                    (string intentionTextF, string intentionSpeakF) = IntentionClause(region);
                    // Final has no circuit hand; only the runway and any intention are added.
                    return ("final" + textRwy + intentionTextF, "final" + speakRwy + intentionSpeakF);
                case VFR_SelfAnnounceRequest.CallType.Overflight:
                    (string presentTextO, string presentSpeakO) = VFR_PassMessageForServiceAction.ResolvePresentPosition(aircraft);
                    (string altTextO, string altSpeakO) = AltitudePart();
                    // Built the same way as the inbound call, but it ends with "overflying".
                    return (presentTextO + ", " + altTextO + ", overflying", presentSpeakO + ", " + altSpeakO + ", overflying");
                case VFR_SelfAnnounceRequest.CallType.OverheadJoin:
                    // Overhead join and dead side are never reworded by region; they only add the
                    // runway when one is known.
                    return ("joining overhead" + textRwy, "joining overhead" + speakRwy);
                case VFR_SelfAnnounceRequest.CallType.DeadSide:
                    return ("descending dead side" + textRwy, "descending dead side" + speakRwy);
                case VFR_SelfAnnounceRequest.CallType.Crosswind:
                    // AU announces a midfield crosswind join; UK/US report the crosswind leg.
                    if (region == ControllerAI.AIRegion.AU)
                    {
                        // AU uses a different phrase for the crosswind call; the UK and the US
                        // share the plain leg name.
                        return ("joining midfield crosswind" + textRwy, "joining midfield crosswind" + speakRwy);
                    }
                    return ("crosswind" + textRwy, "crosswind" + speakRwy);
                case VFR_SelfAnnounceRequest.CallType.GoAround:
                    // A go-around without a runway reads just "going around".
                    return ("going around" + textRwy, "going around" + speakRwy);
                // Reached by ClearOfRunway and by any call type not handled above.
                default:
                    // UK reports the runway vacated; elsewhere the call is clear of the runway.
                    if (region == ControllerAI.AIRegion.UK)
                    {
                        // In UK wording the runway comes first, as in "runway 27 vacated", or the
                        // call is just "runway vacated" when no runway is known.
                        return hasRwy ? ("runway " + rwyText + " vacated", "runway " + rwySpeak + " vacated") : ("runway vacated", "runway vacated");
                    }
                    return ("clear of" + (hasRwy ? textRwy : " the runway"), "clear of" + (hasRwy ? speakRwy : " the runway"));
            }
        }

        private (string text, string speak) AltitudePart()
        {
            // Adding 50 before the integer division by 100 rounds to the nearest hundred feet, for
            // example 2449.6 gives 2400 and 2450.0 gives 2500.
            int altitude = (int)(aircraft.AircraftData.Altitude + 50f) / 100 * 100;
            return (string.Format("{0} feet", altitude), StringUtilities.NumberToWords(altitude) + " feet");
        }

        // Leg intentions picked under the circuit calls ("downwind, to land").
        private (string text, string speak) IntentionClause(ControllerAI.AIRegion region)
        {
            // Plain circuit calls carry no intention, so this returns empty strings and the leg
            // call ends at the runway.
            if (string.IsNullOrEmpty(patternIntention))
            {
                return (string.Empty, string.Empty);
            }
            string phrase = patternIntention;
            // UK pilots announce a full stop as "to land".
            if (region == ControllerAI.AIRegion.UK && patternIntention == "full stop") { phrase = "to land"; }
            // The intention is added after a comma, for example ", touch and go", and the text and
            // spoken forms are the same.
            return (", " + phrase, ", " + phrase);
        }

        // Circuit direction for the runway followed by a space; empty when unknown.
        private static string ResolveCircuitHand(Airport airport, string runwayId)
        {
            // A missing airport or runway gives an empty hand, so the leg is named without "left"
            // or "right".
            if (airport == null || string.IsNullOrEmpty(runwayId))
            {
                return string.Empty;
            }
            string direction = airport.GetCircuitDirection(runwayId);
            // The trailing space is added only when a direction exists, which keeps the callers'
            // concatenation free of double spaces.
            return string.IsNullOrEmpty(direction) ? string.Empty : direction + " ";
        }

        // One distinctive keyword per call type.
        private string PrimaryKeyword()
        {
            // Each keyword echoes a word from the call's own body, so the spoken call can select
            // it.
            switch (callType)
            {
                case VFR_SelfAnnounceRequest.CallType.Taxi: return "taxiing";
                case VFR_SelfAnnounceRequest.CallType.Departing: return "departing";
                case VFR_SelfAnnounceRequest.CallType.Inbound: return "inbound";
                case VFR_SelfAnnounceRequest.CallType.Downwind: return "downwind";
                case VFR_SelfAnnounceRequest.CallType.Base: return "base";
                case VFR_SelfAnnounceRequest.CallType.Final: return "final";
                case VFR_SelfAnnounceRequest.CallType.Overflight: return "overflying";
                case VFR_SelfAnnounceRequest.CallType.OverheadJoin: return "overhead";
                case VFR_SelfAnnounceRequest.CallType.GoAround: return "going around";
                case VFR_SelfAnnounceRequest.CallType.Crosswind: return "crosswind";
                case VFR_SelfAnnounceRequest.CallType.DeadSide: return "dead side";
                case VFR_SelfAnnounceRequest.CallType.Backtrack: return "backtrack";
                case VFR_SelfAnnounceRequest.CallType.LineUp: return "lining up";
                // ClearOfRunway, and any unlisted call type, match on "clear".
                default: return "clear";
            }
        }

        /// <summary>
        /// Lowers every self-announce picker flag whichever entry was chosen, so no picker stays
        /// open after a call is made.
        /// </summary>
        public override AtcRequestBase ReturnRequest()
        {
            // Close every VFR UNICOM picker and record the chosen taxi intention.
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            flags.showUnicomDepartSubMenu = false;
            flags.showUnicomTaxiSubMenu = false;
            // The pattern picker is tracked by a call index rather than a bool, and it is reset to
            // -1 together with the other two flags.
            flags.unicomPatternSubMenuCall = -1;
            if (callType == VFR_SelfAnnounceRequest.CallType.Taxi && !string.IsNullOrEmpty(taxiIntention))
            {
                // Recorded only when a taxi intention was picked, so a plain taxi call leaves the
                // previous value in place.
                flags.unicomTaxiedForCircuits = taxiIntention == taxiCircuits;
            }
            // Clear of runway, taxi and departing calls end the post-landing phase.
            if (callType == VFR_SelfAnnounceRequest.CallType.ClearOfRunway ||
                callType == VFR_SelfAnnounceRequest.CallType.Taxi ||
                callType == VFR_SelfAnnounceRequest.CallType.Departing)
            {
                // Any of these three calls ends the post-landing state, which changes the default
                // wording of later taxi calls in BuildBody.
                flags.unicomPostLanding = false;
            }
            // The request carries only the call type; the chosen direction and intention survive
            // only in the transmission text.
            return new VFR_SelfAnnounceRequest(aircraft, callType);
        }
    }

    /// <summary>
    /// Expander that opens the sub-picker of departing announces (remaining in the
    /// pattern / leaving to the north, east, south or west).
    /// </summary>
    public class VFR_SelfAnnounceDepartExpanderAction : VFRPlayerAction
    {
        /// <summary>
        /// The expander has no call of its own; choosing it opens the departing picker.
        /// </summary>
        public VFR_SelfAnnounceDepartExpanderAction(Aircraft aircraft, CommonData commonData, int actionPriority)
            : base(aircraft, commonData)
        {
            actionName = "Announce Departing";
            priority = actionPriority;
            // Marked as an expander, so OnSubMenuExpand runs instead of a request being sent.
            isSubMenuExpander = true;
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // A placeholder phrase without a callsign or an airport name.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase("Announce departing.", "Announce departing.")
            };
            ParseEvaluator evaluator = new ParseEvaluator();
            // Shares the keyword "departing" with the Departing self-announce call.
            evaluator.keywords.Add(new ParseKeyword("departing", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(evaluator);
        }

        /// <summary>
        /// The flag raised here is lowered by VFR_SelfAnnounceAction.ReturnRequest once an entry
        /// from the picker is chosen.
        /// </summary>
        public override void OnSubMenuExpand()
        {
            aircraft.AircraftStateFlags.showUnicomDepartSubMenu = true;
        }
    }

    /// <summary>
    /// Expander that opens the taxi-intention picker (departure / circuits / parking).
    /// </summary>
    public class VFR_SelfAnnounceTaxiExpanderAction : VFRPlayerAction
    {
        /// <summary>
        /// Works like the departing expander, but opens the taxi-intention picker instead.
        /// </summary>
        public VFR_SelfAnnounceTaxiExpanderAction(Aircraft aircraft, CommonData commonData, int actionPriority)
            : base(aircraft, commonData)
        {
            actionName = "Announce Taxi";
            priority = actionPriority;
            isSubMenuExpander = true;
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase("Announce taxi.", "Announce taxi.")
            };
            ParseEvaluator evaluator = new ParseEvaluator();
            // Shares the keyword "taxiing" with the Taxi self-announce call.
            evaluator.keywords.Add(new ParseKeyword("taxiing", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(evaluator);
        }

        /// <summary>
        /// The flag raised here is lowered again by the self-announce action's ReturnRequest.
        /// </summary>
        public override void OnSubMenuExpand()
        {
            aircraft.AircraftStateFlags.showUnicomTaxiSubMenu = true;
        }
    }
}
