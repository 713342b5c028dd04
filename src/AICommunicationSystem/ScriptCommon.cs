/*
 * Shared phrase building for the ATC scripts. It holds the action-name strings and the randomized
 * greetings, signoffs and acknowledgements, plus builders that put controller instructions into
 * parallel text and speak strings with info-box rows and readback evaluators. Several helpers read
 * and write AircraftStateFlags, such as the last spoken altitude, altimeter and speed, greeting
 * given, localizer spoken and gate assignment, so repeated calls for one aircraft depend on what
 * earlier calls recorded. The altimeter and QNH helpers take the METAR of the facility airport
 * first and fall back to the nearest airport that has one. The VFR helpers assign gates or ramp
 * parking, sequence circuit traffic and rank IFR traffic against a VFR aircraft by distance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// Literals / Random text statements etc., that are repeated throughout all the scripts.
    /// </summary>
    public class ScriptCommon
    {
        /// <summary>
        /// Action names kept in one place so every script uses the same label string for the same
        /// pilot action.
        /// </summary>
        public static readonly string acknowledgeInstruction = "Acknowledge Instruction";
        public static readonly string announceOnFreq = "Announce On Frequency";
        public static readonly string taxiReadback = "Readback Taxi Instruction";
        public static readonly string handoff = "Acknowledge Handoff";
        public static readonly string takeoff = "Acknowledge Takeoff Clearance";
        public static readonly string landing = "Acknowledge Landing Clearance";
        public static readonly string goAround = "Acknowledge Go Around Instruction";
        public static readonly string readback = "Readback Instruction";
        public static readonly string readbackIfr = "Readback IFR Clearance";
        public static readonly string submitTurbulencePirep = "Submit Turbulence Pirep";
        public static readonly string submitIcePirep = "Submit Icing Pirep";
        public static readonly string readyToCopy = "Ready to Copy";

        public const int AlrightRandom = 5;
        /// <summary>
        /// Search radius for ReturnNearestReportingStation, in the units
        /// WorldCoordDistanceMilesFloat returns. An airport farther than this is never picked as
        /// the altimeter source, even when it is the only one with a METAR.
        /// </summary>
        private const float reportingStationRangeNm = 100f;

        /// <returns>none action</returns>
        public static PlayerAction NoneAction(Aircraft aircraft, CommonData commonData)
        {
            // An action named "none" with showAction false, so it exists for the aircraft but is
            // not displayed.
            PlayerAction action = new(aircraft, commonData);
            action.actionName = "none";
            action.showAction = false;
            return action;
        }

        /// <returns>Greeting with a 33% chance, else string.Empty</returns>
        public static string Greeting(CommonData commonData)
        {
            // With int bounds, Random.Range excludes the upper bound and yields 0, 1 or 2. Only 0
            // goes on, so one call in three produces a greeting.
            if (Random.Range(0, 3) != 0)
                return string.Empty;

            // The result carries its own leading space and trailing comma, e.g. " good morning, "
            // when timeOfDay is Morning, so it can sit between other phrase parts unchanged.
            return " good " + commonData.PlayerData.timeOfDay.ToString().ToLower() + ", ";
        }

        /// <summary>
        /// altimeter clause taken from the airport's metar
        /// </summary>
        /// <returns>altimeter text and speak clause</returns>
        public static (string text, string speak, string header, string bodyText) ReturnAltimeterClause(Airport airport)
        {
            // Every failure path returns empty text and speak with a null header.
            // ReturnAltimeterClauseForFacility tests the header for null to tell failure from
            // success.
            string emptyValue = string.Empty;
            if (airport == null)
                return (emptyValue, emptyValue, null, null);

            //altimeter and QNH returned with header with region specific variable in american vs. international.  E.g. altimeter: 3012 or QNH: 1040
            (string header, TextSpeakPhrase parsed) = StringUtilities.ReturnAltimeterParsed(airport.metar, airport.region);

            // A METAR with no readable altimeter group gives empty parsed text and is treated like
            // having no airport.
            if (string.IsNullOrEmpty(parsed.text))
                return (emptyValue, emptyValue, null, null);

            // Only the American "Altimeter" header adds the word to the text. Example: parsed
            // "3012" under "Altimeter" gives text ", altimeter 3012", while a QNH header keeps the
            // bare parsed value. The speak string never gets the word, and bodyText keeps the
            // value without it.
            string alt = header == "Altimeter" ? "altimeter " + parsed.text : parsed.text;
            return (", " + alt, ", " + parsed.speak, header, parsed.text);
        }

        /// <summary>
        /// Facility-aware initial-contact altimeter: facility airport first (TowerAI / DepartureAI), nearest metar station fallback.
        /// </summary>
        public static (string text, string speak, string header, string bodyText) ReturnAltimeterClauseForFacility(ControllerAI controllerAI, Aircraft aircraft)
        {
            (string text, string speak, string header, string bodyText) facilityClause = ReturnAltimeterClause(controllerAI?.Airport);
            // A non-null header means the facility airport's METAR gave an altimeter, and only
            // then is the nearest-station search skipped. A null controller gives a null airport
            // and falls through to the search.
            if (facilityClause.header != null)
            {
                return facilityClause;
            }

            // Fallback is the closest airport with a METAR within reportingStationRangeNm. It may
            // be null, which ReturnAltimeterClause turns into an empty clause with a null header.
            Airport nearestIndexValue = ReturnNearestReportingStation(aircraft, controllerAI?.CommonData);
            (string text, string speak, string header, string bodyText) nearestClause = ReturnAltimeterClause(nearestIndexValue);
            if (nearestClause.header == null)
            {
                // Logged only when both the facility and the nearest station failed. The empty
                // clause is still returned, so callers get empty strings rather than null text.
                EventLogger.Log("[Comms] Initial-contact altimeter unresolved for " + (controllerAI?.CommDetails?.commName ?? "?") +
                                ": facilityAirport=" + (controllerAI?.Airport?.icaoId ?? "none") +
                                ", nearestStation=" + (nearestIndexValue?.icaoId ?? "none"), false);
            }

            return nearestClause;
        }

        private static Airport ReturnNearestReportingStation(Aircraft aircraft, CommonData commonData)
        {
            // Any missing input returns null instead of throwing, and the caller handles null as
            // no station found.
            if (aircraft == null || commonData == null || commonData.AirportData == null || commonData.AirportData.Airports == null)
                return null;

            Airport nearestAirport = null;
            float nearestMiles = float.MaxValue;
            WorldCoordinate aircraftCoord = aircraft.WorldPosition.worldCoord;

            List<Airport> airports = commonData.AirportData.Airports;
            for (int i = 0; i < airports.Count; i++)
            {
                Airport airport = airports[i];
                // Airports without a METAR cannot supply an altimeter, so they never become
                // candidates.
                if (airport == null || string.IsNullOrEmpty(airport.metar))
                    continue;

                float miles = TransformUtilities.WorldCoordDistanceMilesFloat(airport.WorldCoord, aircraftCoord);
                // Airports beyond the range are dropped, and because the comparison is >=, a tie
                // keeps the earlier airport in list order. Example: if the only METAR airport is
                // 120 away, it is rejected and null is returned.
                if (miles > reportingStationRangeNm || miles >= nearestMiles)
                    continue;

                nearestMiles = miles;
                nearestAirport = airport;
            }

            return nearestAirport;
        }

        /// <returns>greeting once text, else string.Empty</returns>
        public static string GreetingOnce(CommonData commonData, Aircraft aircraft)
        {
            // The flag limits the greeting to once per aircraft. It is set only when Greeting
            // actually returned text, so a call that lost the one-in-three roll leaves later calls
            // free to try again.
            if (aircraft.AircraftStateFlags.atcGreetingGiven) return string.Empty;

            var greeting = Greeting(commonData);
            if (!string.IsNullOrEmpty(greeting)) aircraft.AircraftStateFlags.atcGreetingGiven = true;
            return greeting;
        }

        /// <returns>Signoff with a 33% chance (always when alwaysSignoff), else string.Empty</returns>
        public static string Signoff(Phraseology region, CommonData commonData, bool includeGoodFlight = false, bool alwaysSignoff = false)
        {
            // alwaysSignoff skips the roll. Otherwise two calls in three return empty.
            if (!alwaysSignoff)
                if (Random.Range(0, 3) != 0)
                    return string.Empty;

            var signoffList = new List<string>();
            // The candidate list depends on region and options. FAA adds two phrases, other
            // regions one. Both then add good day and the time-of-day phrase, and
            // includeGoodFlight adds two more. Example: FAA with includeGoodFlight has six
            // candidates, each equally likely, while non-FAA without it has three.
            if (region == Phraseology.FAA)
            {
                signoffList.Add(", take care");
                signoffList.Add(", see you");
            }
            else
            {
                signoffList.Add(", bye bye");
            }

            signoffList.Add(", good day");
            // Uses the lowercased time-of-day enum name, the same as Greeting.
            signoffList.Add(", have a good " + commonData.PlayerData.timeOfDay.ToString().ToLower());

            if (includeGoodFlight)
            {
                signoffList.Add(", have a good flight");
                signoffList.Add(", safe flight");
            }

            var randomIndex = Random.Range(0, signoffList.Count);
            return signoffList[randomIndex];
        }

        /// <summary>
        /// UK service termination text for a given flight service type.
        /// </summary>
        public static string UkServiceTerminated(AircraftStateFlags.FlightServiceType priorService)
        {
            // Maps the service the aircraft had to its termination wording. Any type not listed
            // falls to the generic "service terminated".
            switch (priorService)
            {
                case AircraftStateFlags.FlightServiceType.Traffic:
                    return "Traffic Service terminated";
                case AircraftStateFlags.FlightServiceType.RadarControl:
                    return "radar service terminated";
                case AircraftStateFlags.FlightServiceType.Basic:
                    return "Basic Service terminated";
                default:
                    return "service terminated";
            }
        }

        /// <returns>Signoff SOON with a 50% chance, else string.Empty</returns>
        public static string SignoffSoon()
        {
            // A two-way roll: 0 goes on and 1 returns empty, so half the calls produce a phrase,
            // picked evenly from three.
            var randomChance = Random.Range(0, 2);
            if (randomChance != 0)
                return string.Empty;

            var signoffList = new List<string>();
            signoffList.Add(", talk to you in a bit");
            signoffList.Add(", talk to you in a minute");
            signoffList.Add(", speak soon");

            randomChance = Random.Range(0, signoffList.Count);
            return signoffList[randomChance];
        }

        /// <returns>return climb with you statement</returns>
        public static string ReturnClimbWithYou()
        {
            // A new list is built on every call and one of five verbs is picked evenly. The
            // descend variant below shares the last four entries, so only the first word differs
            // between them.
            var returnClimbWithYouVariation = new List<string>() { "climbing", "passing", "crossing", "leaving", "out of" };
            var randomIndex = Random.Range(0, returnClimbWithYouVariation.Count);
            return returnClimbWithYouVariation[randomIndex];
        }

        /// <returns>return descend with you statement</returns>
        public static string ReturnDescendWithYou()
        {
            var returnDescendWithYouVariation = new List<string>() { "descending", "passing", "crossing", "leaving", "out of" };
            var randomIndex = Random.Range(0, returnDescendWithYouVariation.Count);
            return returnDescendWithYouVariation[randomIndex];
        }

        /// <summary>
        /// Canonical aviation instruction-only acknowledgement. Always "wilco".
        /// Use for heading, speed, climb/descend, distance, descend-via, altitude-query restriction callouts.
        /// </summary>
        public static string ReturnGenericAcknowledgeInstruction()
        {
            return "wilco";
        }

        /// <summary>
        /// Acknowledgement for information / status / advisory responses (ETA, freq advice, weather readback,
        /// holding, follow-me, "standby", readback passthroughs).
        /// Draws from a diverse list so the simulator doesn't sound robotic when relaying status.
        /// </summary>
        public static string ReturnGenericAcknowledgeInformation()
        {
            // Range(0, 5) gives 0 to 4 and each value maps to one phrase, so all five
            // acknowledgements are equally likely. Value 4 takes the default branch.
            int rand = Random.Range(0, 5);
            switch (rand)
            {
                case 0: return "roger";
                case 1: return "copy";
                case 2: return "understood";
                case 3: return "affirm";
                default: return "roger that";
            }
        }

        /// <summary>
        /// Back-compat shim — historical callers used ReturnGenericAcknowledge().
        /// Aliases to Instruction since the prior default list was dominated by "wilco".
        /// Prefer ReturnGenericAcknowledgeInstruction / ReturnGenericAcknowledgeInformation explicitly.
        /// </summary>
        public static string ReturnGenericAcknowledge()
        {
            return ReturnGenericAcknowledgeInstruction();
        }

        /// <summary>
        /// Adds the generic acknowledge keywords to the evaluator.
        /// </summary>
        public static void GenericAcknowledge(ref ParseEvaluator evaluator)
        {
            // Order doesn't matter — these are parallel candidates for scoring.
            evaluator.NewKeyword("roger", KeywordParseRule.Exact, "", "");
            evaluator.NewKeyword("wilco", KeywordParseRule.Exact, "", "");
            evaluator.NewKeyword("afirm", KeywordParseRule.Exact, "", "");
        }

        /// <returns>instruction as text speak phrase - text / speak</returns>
        public static (StringBuilder text, StringBuilder speak, List<InfoBoxItemData.InfoBoxData> infoBox) ReturnInitialDescentInstruction(Aircraft aircraft, Airport airport, TextSpeakPhrase tsRunway, CommonData commonData)
        {
            // Starts as busy and is cleared only when a tuned controller exists and reports its
            // comms are not busy. Busy traffic gets the short "via" or "from" wording instead of
            // naming the transition in full.
            bool isTrafficBusy = true;
            if (aircraft.TunedControllerAI != null && !aircraft.TunedControllerAI.AreCommsBusy()) isTrafficBusy = false;
            var text = new StringBuilder();
            var speak = new StringBuilder();
            // Three branches build the body of the descent clearance: a STAR with an optional
            // transition and runway; radar vectors when the last route fix is not the first
            // approach fix; or the approach itself when the route leads straight into it.
            var starString = aircraft.FlightPlan.planHasStar;
            List<InfoBoxItemData.InfoBoxData> infoReturnData = new();

            if (starString)
            {
                TextSpeakPhrase starNames = aircraft.FlightPlan.assignedStar.ProcedureName;
                text.Append(starNames.text ?? "");
                speak.Append(starNames.speak ?? "");
                // Info rows are collected in order, so STAR comes before Transition and Arrival
                // Runway.
                infoReturnData.Add(new("STAR", starNames.text ?? ""));

                // The selected approach transition may sit between two initial legs. Route through
                // ResolveApproachTransitionSpeech so intercept transitions announce the intercept.
                TextSpeakPhrase starTransitionNames = aircraft.FlightPlan.assignedStar.TransitionName;
                // Name of the STAR's final fix. A STAR transition whose text equals this name is
                // not spoken.
                string starLastWaypoint = aircraft.FlightPlan.assignedStar.ReturnLastWaypointInProcedure().nameId;

                // True when any approach waypoint is flagged as a vector between legs.
                // assignedApproach is read without a null check, so this branch expects an
                // approach to be assigned whenever a STAR is.
                bool isApproachInterceptTransition =
                    aircraft.FlightPlan.assignedApproach.Waypoints.Any(w => w.isVectorBetweenLegs);
                // The approach transition replaces the STAR transition only when all three hold: a
                // planned approach transition is set, more than one transition is counted, and the
                // approach has an intercept leg.
                bool isPreferredApproachTransition =
                    !string.IsNullOrEmpty(aircraft.FlightPlan.plannedApproachX) &&
                    aircraft.FlightPlan.plannedApproachTransitionCount > 1 &&
                    isApproachInterceptTransition;
                // Approach transition speech is resolved only in the preferred case. With no
                // destination airport, a default WorldCoordinate is passed instead of the airport
                // position.
                TextSpeakPhrase approachTransitionNames = isPreferredApproachTransition
                    ? FlightPlanningUtilities.ResolveApproachTransitionSpeech(
                        aircraft.FlightPlan, commonData, airport == null ? new WorldCoordinate() : airport.WorldCoord)
                    : new TextSpeakPhrase();
                var effectiveTransition = isPreferredApproachTransition
                    ? approachTransitionNames
                    : starTransitionNames;

                // A transition clause is added for the preferred approach transition, or when the
                // STAR asks for its transition and it differs from the last STAR fix. Otherwise a
                // period closes the STAR name.
                if (isPreferredApproachTransition ||
                    (aircraft.FlightPlan.assignedStar.ShouldSpeakTransition && starTransitionNames.text != starLastWaypoint))
                {
                    // When traffic is not busy, name the transition; otherwise use "via" or "from" at random.
                    if (!isTrafficBusy)
                    {
                        text.Append(" with the " + effectiveTransition.text + " transition");
                        speak.Append(" with the " + effectiveTransition.speak + " transition");
                    }
                    else
                    {
                        // 0 or 1 picks "via" or "from" with equal chance, for both text and speak.
                        if (UnityEngine.Random.Range(0, 2) == 0)
                        {
                            text.Append(" via " + effectiveTransition.text);
                            speak.Append(" via " + effectiveTransition.speak);
                        }
                        else
                        {
                            text.Append(" from " + effectiveTransition.text);
                            speak.Append(" from " + effectiveTransition.speak);
                        }
                    }
                    infoReturnData.Add(new("Transition", effectiveTransition.text ?? ""));
                    if (isPreferredApproachTransition)
                    {
                        // Set only when an approach transition was named. A spoken STAR transition
                        // leaves this flag unchanged.
                        aircraft.AircraftStateFlags.hasDescentApproachTransition = true;
                    }
                }
                else
                {
                    text.Append(".");
                    speak.Append(".");
                }

                // Runway appended after transition.
                if (!string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
                {
                    // The runway clause follows whatever was appended above. Example: a spoken
                    // transition and runway 27 end with "... transition, runway 27.". With no
                    // planned destination runway, only a period is added.
                    text.Append(", runway " + tsRunway.text + ".");
                    speak.Append(", runway " + tsRunway.speak + ".");
                }
                else
                {
                    text.Append(".");
                    speak.Append(".");
                }
            }
            else if (!aircraft.FlightPlan.lastInRouteIsFirstInApproach)
            {
                // Procedure approaches use the filed approach name, and any other approach type is
                // cleared as visual to the runway. Both cases add the "Expect Radar Vectors" info
                // row.
                if (aircraft.ReturnApproachType(airport, aircraft.FlightPlan.planDestRunway) == Airport.ApproachType.Procedure)
                {
                    TextSpeakPhrase plannedApproach = aircraft.FlightPlan.approachName;
                    // With no approach name the clearance falls back to vectors to the runway
                    // number.
                    if (string.IsNullOrEmpty(plannedApproach.text))
                    {
                        text.Append(" radar vectors, runway " + tsRunway.text + ".");
                        speak.Append(" radar vectors, runway " + tsRunway.speak + ".");
                    }
                    else
                    {
                        // Insert "runway" after the first word and append "approach".
                        int rwyIdx = plannedApproach.text.IndexOf(' ');
                        // The text form puts "runway" after the first word and adds "approach".
                        // Example: "ILS 27L" has its space at index 3, giving "ILS" + " runway" +
                        // " 27L" + " approach" = "ILS runway 27L approach". A name with no space,
                        // or one starting with a space (index 0), just gets " approach". The speak
                        // form is only suffixed, never split.
                        string expandedText = rwyIdx > 0
                            ? plannedApproach.text[..rwyIdx] + " runway" + plannedApproach.text[rwyIdx..] + " approach"
                            : plannedApproach.text + " approach";
                        text.Append(" radar vectors, " + expandedText + ".");
                        speak.Append(" radar vectors, " + plannedApproach.speak + " approach.");
                    }
                }
                else
                {
                    text.Append(" radar vectors, visual approach runway " + tsRunway.text + ".");
                    speak.Append(" radar vectors, visual approach runway " + tsRunway.speak + ".");
                }
                infoReturnData.Add(new("Expect", "Radar Vectors"));

            }
            else
            {
                // The route flows straight into the approach, so no vectors are said and no Expect
                // row is added.
                if (aircraft.ReturnApproachType(airport, aircraft.FlightPlan.planDestRunway) == Airport.ApproachType.Procedure)
                {
                    TextSpeakPhrase plannedApproach = aircraft.FlightPlan.approachName;
                    text.Append(" " + plannedApproach.text + ".");
                    speak.Append(" " + plannedApproach.speak + ".");
                }
                else
                {
                    text.Append(" visual approach, runway " + tsRunway.text + ".");
                    speak.Append(" visual approach, runway " + tsRunway.speak + ".");
                }
            }
            // Always include arrival runway in the info-box data.
            infoReturnData.Add(new("Arrival Runway", tsRunway.text ?? ""));

            // The builders are returned open, so the caller can keep appending to the same
            // clearance.
            return (text, speak, infoReturnData);
        }

        /// <summary>
        /// Result of a vector instruction: the instruction text/speak, an optional "expect further clearance"
        /// addition, info box items and readback evaluators.
        /// </summary>
        public struct TsVectorInstruction
        {
            /// <summary>
            /// True when a localizer intercept, a real turn, an altitude or a speed was emitted. A
            /// lone "fly present heading" does not count.
            /// </summary>
            public bool hasInstruction;
            /// <summary>
            /// True when altitude is the only element emitted, with no lateral or speed clause.
            /// </summary>
            public bool onlyAltInstruction;
            /// <summary>
            /// Optional "expect further clearance" tail. It stays default unless a turn was issued
            /// with distance requested and no localizer intercept.
            /// </summary>
            public TextSpeakPhrase nextInstructionAddition;
            public TextSpeakPhrase instruction;
            public InfoBoxItemData infoBoxItems;
            /// <summary>
            /// One evaluator per emitted element (heading, turn, altitude, ICAO QNH), each matching
            /// part of the pilot's readback.
            /// </summary>
            public List<ParseEvaluator> evaluators;
        }

        /// <summary>
        /// Builds heading (or localizer intercept), altitude and speed instructions combined into one statement.
        /// </summary>
        /// <param name="crossingFix">Fix to specify a crossing restriction. E.g. 'cross ACK at 16000'.</param>
        public static TsVectorInstruction ReturnVectorInstruction(Aircraft aircraft, ControllerAI controllerAI, VectorInstructions.VectorInstruction instruction, bool forceAltQuery = true, bool forceSpeedQuery = true, bool forceSpeakInstruction = false, bool forceSpeakAltimeterIfBelowFl = false, bool sayContinueInstruction = false, bool forceSpeedOnly = false, Waypoint crossingFix = default, bool allowPostClearanceVector = false)
        {
            // Called from multiple locations — bypass pilot corrections so the instruction is generated fresh each readback.
            if (forceAltQuery) instruction.QueryAltInstruction();
            // The force flags both re-query the instruction and shape the suppression below. A
            // forced altitude query alone disables the post-approach suppression.
            if (forceSpeedQuery) instruction.QuerySpeedInstruction();
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            // Post-approach vector clearance (cleared ILS/IAF, field in sight): comm/freq-change must not repeat vectors.
            // Still read speed instructions, but suppress altitude and heading (and localizer unless post-clearance vectors are allowed).
            // ForceSpeedOnly also suppresses lateral vectors and altitude.
            bool isPostApproachVectorClearance = (flags.isClearedIf || flags.isClearedIaf || flags.calledFieldInSight) && !forceAltQuery && !forceSpeakInstruction && !flags.isGoingAround;
            // Worked case: cleared IF, not going around, no forced altitude query or forced speech
            // gives post-approach clearance true. Without allowPostClearanceVector, heading and
            // localizer are dropped. Altitude is dropped either way. Speed is still read, because
            // the speed block does not test suppressAltitudeAndSpeed.
            bool allowLocalizerInterceptAfterVisual = isPostApproachVectorClearance && allowPostClearanceVector;
            bool suppressLateralVector = forceSpeedOnly || (isPostApproachVectorClearance && !allowLocalizerInterceptAfterVisual);
            bool suppressAltitudeAndSpeed = forceSpeedOnly || isPostApproachVectorClearance;
            StringBuilder text = new StringBuilder();
            StringBuilder speak = new StringBuilder();
            InfoBoxItemData infoBoxItems = new InfoBoxItemData();
            var evaluators = new List<ParseEvaluator>();
            bool hadPrimaryLateral = false;
            bool primaryHeadingOnly = false;
            // A heading is emitted only if lateral vectors are not suppressed and the localizer
            // has not already been spoken. Then a pending vector or forced speech triggers it.
            // forceSpeakInstruction does not override the localizer flag.
            var hasVectorInstruction = suppressLateralVector || flags.hasSpokenClearedLocalizer ? false : instruction.HasVectorInstruction | forceSpeakInstruction;
            if (hasVectorInstruction)
            {
                // LeftRight.Front means keep the current heading. The phrase is "fly present
                // heading" with no number, no info row and no evaluators, and it does not make
                // hasInstruction true.
                primaryHeadingOnly = instruction.VectorLR == PositionUtilities.LeftRight.Front;
                string lr = primaryHeadingOnly ? "fly present heading" : instruction.VectorLR == PositionUtilities.LeftRight.Left ? "turn left" : "turn right";
                string value = primaryHeadingOnly ? string.Empty : ", heading " + instruction.VectorHeadingFormatted;
                text.Append(lr + value);
                speak.Append(lr + value);

                if (!primaryHeadingOnly)
                {
                    // The row label is the capitalized turn phrase, e.g. "Turn Left", with the
                    // formatted heading as the value.
                    infoBoxItems.NewInfoBoxItem(StringUtilities.CapitalizeFirstLetterInAllWords(lr), instruction.VectorHeadingFormatted);

                    ParseEvaluator headingEvaluator = new();
                    // Two numeric keywords accept the heading with or without leading zeros, e.g.
                    // "090" and "90".
                    headingEvaluator.NewKeyword(instruction.VectorHeadingFormatted ?? "", KeywordParseRule.NumericExact);
                    headingEvaluator.NewKeyword(instruction.VectorHeadingFormatted.TrimStart('0') ?? "", KeywordParseRule.NumericExact);
                    headingEvaluator.atcResponse.NewPhrase(lr + value);
                    evaluators.Add(headingEvaluator);

                    ParseEvaluator turnEvaluator = new();
                    // A separate evaluator matches only the direction word, so direction and
                    // heading are scored independently.
                    string turnText = instruction.VectorLR == PositionUtilities.LeftRight.Left ? "left" : "right";
                    turnEvaluator.NewKeyword(turnText, KeywordParseRule.Exact);
                    turnEvaluator.atcResponse.NewPhrase(lr + value);
                    evaluators.Add(turnEvaluator);
                }

                hadPrimaryLateral = true;
            }

            bool localizerCapInstruction = false;
            // Thanks to the short-circuit, the localizer method is not called at all while lateral
            // vectors are suppressed.
            if (!suppressLateralVector && instruction.ReturnAndConsumeLocalizerInstruction())
            {
                var runway = flags.assignedRunway;
                var region = controllerAI.Region;
                // Runway comes from assignedRunway. An empty value gives an empty phrase, which
                // ReturnTextSpeakRunway logs.
                TextSpeakPhrase localizerRunway = ReturnTextSpeakRunway(runway, region);
                // Placement depends on a preceding turn. After one it reads ", intercept the 27
                // localizer". Alone it leads with a trailing comma and space, so the altitude
                // clause can follow directly.
                if (hadPrimaryLateral)
                {
                    text.Append(", intercept the " + localizerRunway.text + " localizer");
                    speak.Append(", intercept the " + localizerRunway.speak + " localizer");
                }
                else
                {
                    text.Append("intercept the " + localizerRunway.text + " localizer, ");
                    speak.Append("intercept the " + localizerRunway.speak + " localizer, ");
                }
                // Once set, later calls skip the heading clause for this aircraft through the
                // hasVectorInstruction test.
                flags.hasSpokenClearedLocalizer = true;
                localizerCapInstruction = true;
            }
            // For the player, any heading or localizer clause forces the altitude to be repeated
            // when it changed since it was last spoken. Example: assigned 5000, last spoken 7000,
            // turn issued: the altitude clause is included even with no pending altitude
            // instruction.
            bool forceSpokenAltimeter = aircraft.IsPlayer && (hadPrimaryLateral || localizerCapInstruction) && flags.assignedAltitude > 0 && flags.assignedAltitude != flags.lastSpokenAltitude;
            bool altitudeInAuxiliary = false;
            if (!suppressAltitudeAndSpeed && flags.assignedAltitude > 0 && (instruction.HasAltInstruction | forceSpeakInstruction | forceSpokenAltimeter))
            {
                // Metric applies when the controller's airport uses metric altitude, or, with no
                // airport, when the area code starts with Z. In both cases the build must also
                // enable it.
                bool isMetricAltitude = (controllerAI.Airport?.usesMetricAltitude ?? controllerAI.AreaCode.StartsWith("Z"))
                                        && controllerAI.CommonData.VersionMaster.BuildVersion.EnableMetricAltitude;

                // Forced speech with no pending altitude takes the current waypoint's planned
                // altitude, when it has one, as the assigned altitude before phrasing.
                if (forceSpeakInstruction && !instruction.HasAltInstruction)
                {
                    // CPDLC uplink path: blank or unresolved restriction on strip — fall back to current waypoint altitude restriction.
                    Waypoint currentWaypointVectorInstructions = aircraft.WaypointPath.CurrentWaypoint;
                    if (!currentWaypointVectorInstructions.Equals(Waypoint.invalidWaypoint)
                        && currentWaypointVectorInstructions.plannedAlt > 0)
                    {
                        flags.SetAssignedAltitude(currentWaypointVectorInstructions.plannedAlt, isMetricAltitude, aircraft.ReturnRouteBearing());
                    }
                }

                Phraseology region = controllerAI.Region;
                int transitionAltitude = 0;
                // With a flight plan, the closest airport's transition level is used. Otherwise
                // FAA uses 18000 and other regions 5000. This level decides when the altitude
                // reads as a flight level and when the altimeter may be spoken.
                if (flags.hasFlightPlan) transitionAltitude = aircraft.ReturnClosestAirport().transitionLevel;
                else transitionAltitude = region == Phraseology.FAA ? 18000 : 5000;

                string climbDescendWith = ReturnClimbDescendFromAssignedAlt(aircraft, region, sayContinueInstruction);
                // isBelowFL comes from formatting the altitude itself, so the altitude wording and
                // the altimeter decision share one transition level.
                var assignedAltParsed = StringUtilities.ReturnAltitudeDynamic(flags.assignedAltitude, transitionAltitude, region, out bool isBelowFL, false, isMetricAltitude);
                string altForAreaCode = aircraft.ReturnClosestAirport().metar;
                // Only the first value is kept. It is compared with and stored in
                // lastSpokenAltimeter, while the displayed altimeter comes from
                // ReturnAltimeterParsed below.
                var (currentAltimeter, _) = StringUtilities.GetQNHOrAltimeterFromMetar(region, altForAreaCode);
                // The altimeter is read only below the transition level. Normally it is skipped if
                // unchanged since last spoken, and forceSpeakAltimeterIfBelowFl drops that repeat
                // check. Example: below FL, same altimeter as last time, not forced: no altimeter
                // clause.
                bool isSpeakingAltimeter = forceSpeakAltimeterIfBelowFl ? isBelowFL : isBelowFL && currentAltimeter != flags.lastSpokenAltimeter;
                if (isSpeakingAltimeter) flags.lastSpokenAltimeter = currentAltimeter;

                // Only speak altimeter when below transition level
                string currentAltimeterText = string.Empty;
                TextSpeakPhrase parsedAltimeter = new();
                TextSpeakPhrase currentAltimeterParsed = new();
                if (isSpeakingAltimeter)
                {
                    // Fresh readback — determine header based on region (altimeter/QNH/A = US, QNH/Q = intl)
                    (string altimeterHeader, TextSpeakPhrase parsed) = StringUtilities.ReturnAltimeterParsed(altForAreaCode, region);
                    currentAltimeterText = altimeterHeader;
                    parsedAltimeter = parsed;
                    // The ", " prefix lets the altimeter append directly after the altitude value.
                    currentAltimeterParsed = new TextSpeakPhrase(", " + parsedAltimeter.text, ", " + parsedAltimeter.speak);
                }

                // A separator is added only after a turn. A lone localizer clause already ends
                // with one.
                if (hadPrimaryLateral)
                {
                    text.Append(", ");
                    speak.Append(", ");
                }

                // Prepend crossing restriction for current fix if one exists
                if (!crossingFix.Equals(Waypoint.invalidWaypoint) && crossingFix.plannedAlt > 0
                    && (crossingFix.altitudeRestrictionType == Waypoint.AltitudeRestriction.AboveUpper
                        || crossingFix.altitudeRestrictionType == Waypoint.AltitudeRestriction.AboveLower
                        || crossingFix.altitudeRestrictionType == Waypoint.AltitudeRestriction.AtLower))
                {
                    // Only AtLower, AboveLower and AboveUpper produce a crossing clause. AtLower
                    // reads "at" and both Above types read "at or above"; AboveUpper uses the
                    // upper bound, the others the lower. Example: ACK AboveLower 16000 gives
                    // "cross ACK at or above 16000, then " ahead of the climb or descend clause.
                    string restrictionVerb = crossingFix.altitudeRestrictionType == Waypoint.AltitudeRestriction.AtLower
                        ? "at" : "at or above";
                    var parsedRestrictionAltitude = StringUtilities.ReturnAltitudeDynamic(
                        crossingFix.altitudeRestrictionType == Waypoint.AltitudeRestriction.AboveUpper
                            ? crossingFix.altRestrictionUpper : crossingFix.altRestrictionLower,
                        transitionAltitude, region, out _, false, isMetricAltitude);
                    text.Append("cross " + crossingFix.nameId + " " + restrictionVerb + " " + parsedRestrictionAltitude.text + ", then ");
                    speak.Append("cross " + crossingFix.nameSpoken + " " + restrictionVerb + " " + parsedRestrictionAltitude.speak + ", then ");

                    var crossingBoxVerb = StringUtilities.CapitalizeFirstInSentence(restrictionVerb);
                    infoBoxItems.NewInfoBoxItem("Cross " + crossingFix.nameId, crossingBoxVerb + " " + parsedRestrictionAltitude.text);
                }

                // Example without an altimeter: verb "descend and maintain" and altitude "5000"
                // give "descend and maintain 5000".
                text.Append(climbDescendWith + " " + assignedAltParsed.text + currentAltimeterParsed.text);
                speak.Append(climbDescendWith + " " + assignedAltParsed.speak + currentAltimeterParsed.speak);

                string altText = assignedAltParsed.text;
                // This evaluator checks the altitude value only. Its expected response leaves out
                // the altimeter, which gets its own evaluator in the ICAO case.
                ParseEvaluator altimeterEvaluator = new();
                altimeterEvaluator.NewKeyword(altText ?? "", KeywordParseRule.NumericExact);
                altimeterEvaluator.atcResponse.NewPhrase(climbDescendWith + " " + assignedAltParsed.text,
                    climbDescendWith + " " + assignedAltParsed.speak);
                evaluators.Add(altimeterEvaluator);

                infoBoxItems.NewInfoBoxItem(StringUtilities.CapitalizeFirstLetterInAllWords(climbDescendWith), assignedAltParsed.text);
                if (isSpeakingAltimeter)
                {
                    // The header returned by parsing, such as Altimeter or QNH, becomes the row
                    // label.
                    infoBoxItems.NewInfoBoxItem(currentAltimeterText, parsedAltimeter.text);
                    // ICAO readbacks end with "<QNH> QNH" — the trailing QNH must also be a
                    // recognizable keyword or pilots who readback the altimeter get flagged
                    // incorrect.
                    if (region == Phraseology.ICAO && parsedAltimeter.text.Contains("QNH"))
                    {
                        ParseEvaluator qnhEvaluator = new();
                        qnhEvaluator.NewKeyword(parsedAltimeter.text ?? "", KeywordParseRule.NumericExact);
                        qnhEvaluator.atcResponse.NewPhrase(parsedAltimeter.text ?? "", parsedAltimeter.speak ?? "");
                        evaluators.Add(qnhEvaluator);
                    }
                }
                altitudeInAuxiliary = true;
                // Recording the altitude stops forceSpokenAltimeter from repeating it on the next
                // call.
                flags.lastSpokenAltitude = flags.assignedAltitude;
            }

            bool speedInAuxiliary = false;
            // Speed is read whenever a positive speed is assigned and pending or forced. Unlike
            // altitude, it is not suppressed after approach clearance.
            if (flags.assignedSpeed > 0 && (instruction.HasSpeedInstruction | forceSpeakInstruction))
            {
                int currentPlayerSpeed = aircraft.AircraftData.AirSpeedKnots;
                if (hadPrimaryLateral | altitudeInAuxiliary)
                {
                    text.Append(", ");
                    speak.Append(", ");
                }
                // Phrase choice, worked through: an assigned speed of 160 or less always gives
                // minimum approach speed. With 210 assigned, a current speed of 200 to 220 gives
                // maintain, 250 gives reduce and 180 gives increase; the maintain window is ten
                // knots either side.
                bool areWeMinimum = flags.assignedSpeed <= 160 ? true : false;
                bool withinThirty = currentPlayerSpeed >= flags.assignedSpeed - 10 && currentPlayerSpeed <= flags.assignedSpeed + 10 ? true : false;
                if (areWeMinimum)
                {
                    text.Append("minimum approach speed");
                    speak.Append("minimum approach speed");

                    infoBoxItems.NewInfoBoxItem("Speed", "Minimum Approach Speed");
                }
                else if (withinThirty)
                {
                    text.Append(string.Format("maintain speed {0} kts", flags.assignedSpeed));
                    speak.Append(string.Format("maintain {0} knots", flags.assignedSpeed));

                    infoBoxItems.NewInfoBoxItem("Maintain Speed", string.Format("{0}", flags.assignedSpeed));
                }
                else if (currentPlayerSpeed > flags.assignedSpeed)
                {
                    text.Append(string.Format("reduce speed {0} kts", flags.assignedSpeed));
                    speak.Append(string.Format("reduce speed {0} knots", flags.assignedSpeed));

                    infoBoxItems.NewInfoBoxItem("Reduce Speed", string.Format("{0}", flags.assignedSpeed));
                }
                else
                {
                    text.Append(string.Format("increase speed {0} kts", flags.assignedSpeed));
                    speak.Append(string.Format("increase speed {0} knots", flags.assignedSpeed));

                    infoBoxItems.NewInfoBoxItem("Increase Speed", string.Format("{0}", flags.assignedSpeed));
                }

                speedInAuxiliary = true;
                // The spoken speed is recorded; the resume branch below requires a positive last
                // spoken speed.
                flags.lastSpokenSpeed = flags.assignedSpeed;
            }
            else if (flags.assignedSpeed == -1 && flags.lastSpokenSpeed > 0 && (instruction.HasSpeedInstruction | forceSpeakInstruction))
            {
                // Reached when the speed restriction is cancelled (assigned -1) after a speed was
                // spoken. Setting lastSpokenSpeed to -1 below means "resume normal speed" is said
                // once.
                if (hadPrimaryLateral | altitudeInAuxiliary)
                {
                    text.Append(", ");
                    speak.Append(", ");
                }
                text.Append("resume normal speed");
                speak.Append("resume normal speed");

                infoBoxItems.NewInfoBoxItem("Resume", "Normal Speed");

                speedInAuxiliary = true;
                flags.lastSpokenSpeed = -1;
                //Reset entering speed restriction to false
                flags.hasEnteredSpeedRestriction = false;
            }

            TsVectorInstruction returnInstruction = new();
            // Needs a turn clause and the instruction's own request to speak the distance. The
            // distance is printed as DistToNextVectorMiles formats itself.
            if (hadPrimaryLateral && instruction.SpeakDistanceToNextVector && !localizerCapInstruction)
            {
                //Not added for a localizer intercept, since that is almost always the final clearance.
                var distToNextVector = instruction.DistToNextVectorMiles;
                returnInstruction.nextInstructionAddition = new TextSpeakPhrase(". Expect further clearance in about " + distToNextVector.ToString() + " miles");
            }

            returnInstruction.instruction = new TextSpeakPhrase(text.ToString(), speak.ToString());
            returnInstruction.infoBoxItems = infoBoxItems;
            returnInstruction.evaluators = evaluators;
            // Example: only "fly present heading" with nothing else gives hasInstruction false,
            // even though the text is not empty.
            returnInstruction.hasInstruction = localizerCapInstruction || (hadPrimaryLateral && !primaryHeadingOnly) || altitudeInAuxiliary || speedInAuxiliary;
            returnInstruction.onlyAltInstruction = !hadPrimaryLateral && !speedInAuxiliary && altitudeInAuxiliary;
            return returnInstruction;
        }

        /// <returns>Text/Speak Text for climb or descend from assigned altitude</returns>
        public static string ReturnClimbDescendFromAssignedAlt(Aircraft aircraft, Phraseology region, bool sayContinueInstruction = false)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            // Within 200 ft of the assigned altitude the verb is "maintain", whatever the region
            // or continue flag. Example: at 4850 ft with 5000 assigned, the verb is maintain.
            if (Mathf.Abs(flags.assignedAltitude - aircraft.AircraftData.Altitude) <= 200f)
            {
                return "maintain";
            }

            bool isClimbing = flags.assignedAltitude > aircraft.AircraftData.Altitude;
            string verb;
            // The continue wording takes precedence over regional wording.
            if (sayContinueInstruction)
            {
                verb = isClimbing ? "continue climb to" : "continue descent to";
            }
            else if (region == Phraseology.FAA)
            {
                // FAA picks the full or the shortened "and maintain" form with equal chance.
                int vertToggle = Random.Range(0, 2);
                if (vertToggle == 0)
                {
                    verb = isClimbing ? "climb and maintain" : "descend and maintain";
                }
                else
                {
                    verb = isClimbing ? "climb maintain" : "descend maintain";
                }
            }
            else
            {
                // Outside FAA, climbs use the origin transition altitude and descents the
                // destination one, parsed from the plan strings. An unparsable or zero value falls
                // back to 6000. Above it the bare verb is used; at or below it, "to" is added.
                // Example: descending to 4000 with destination "5000" gives "descend to", and to
                // 8000 gives "descend".
                int transitionAltFeet = 0;
                if (isClimbing && int.TryParse(aircraft.FlightPlan.planOriginTransitionAltitude, out int originTransition))
                    transitionAltFeet = originTransition;
                else if (!isClimbing && int.TryParse(aircraft.FlightPlan.planDestinationTransitionAltitude, out int destTransition))
                    transitionAltFeet = destTransition;
                if (transitionAltFeet == 0) transitionAltFeet = 6000;

                if (flags.assignedAltitude > transitionAltFeet)
                {
                    verb = isClimbing ? "climb" : "descend";
                }
                else
                {
                    verb = isClimbing ? "climb to" : "descend to";
                }
            }
            return verb;
        }

        /// <returns>TextSpeakPhrase text clause of runway left/right</returns>
        public static TextSpeakPhrase ReturnTextSpeakRunway(string runwayId, Phraseology region)
        {
            // An empty ID is logged and returns an empty phrase rather than null, so callers can
            // concatenate it safely.
            if (string.IsNullOrEmpty(runwayId))
            {
                EventLogger.Log(string.Format("[TextToSpeech] ReturnTextSpeakRunway: empty runway ID received | region={0}", region), false);
                return new TextSpeakPhrase(string.Empty, string.Empty);
            }
            // Leading zeros are removed by region first, and the spoken form is derived from that
            // text, so speak matches what text shows.
            string runwayText = StringUtilities.RunwayRemoveLeadingZeroForRegion(runwayId, region);
            string runwaySpoken = StringUtilities.ParseSpokenRunway(runwayText);
            return new TextSpeakPhrase(runwayText, runwaySpoken);
        }

        /// <summary>
        /// returns formatted wind at airport in text, parsed from the first wind group (KT / MPS) in the airport metar.
        /// </summary>
        public static string ReturnWindAtAirport(Airport airport, CommonData commonData)
        {
            string windText = string.Empty;
            // airport.metar is read directly, so a non-null airport is required here.
            string metar = airport.metar;
            if (string.IsNullOrEmpty(metar))
            {
                return windText;
            }

            foreach (string word in StringUtilities.ReturnWordsInStringAsList(metar))
            {
                // The first word ending in KT or MPS is taken as the wind group, and a word equal
                // to the station ID is excluded. Only the first element of GetWindFromMetar's
                // result is used, with "surface wind" shortened to "wind".
                if ((word.EndsWith("KT") || word.EndsWith("MPS")) && airport.icaoId != word)
                {
                    windText = StringUtilities.GetWindFromMetar(word, airport.magneticDeclination, commonData, airport.region).Item1.Replace("surface wind", "wind");
                    break;
                }
            }

            // Every "000" in the phrase is rewritten as "360".
            if (windText.Contains("000"))
            {
                windText = windText.Replace("000", "360");
            }

            return windText;
        }

        /// <summary>
        /// Returns a suggestion to freecall the nearest different FIS unit when leaving a controller.
        /// Keeps "frequency change approved" when no such unit is found.
        /// </summary>
        public static void ReturnServiceReleaseClause(ControllerAI atcAI, Aircraft aircraft, out string text, out string speak)
        {
            // Defaults are set first, so every early return leaves the frequency change approval
            // in place.
            text = ", frequency change approved";
            speak = ", frequency change approved";

            FisUnitData fisData = atcAI?.CommonData?.FisUnitData;
            if (fisData == null || aircraft == null)
                return;

            // Normalized name of this controller, compared with FIS callsigns. Units whose names
            // normalize to empty are never matched, because of the IsNullOrEmpty test below.
            string currentStationName = NormalizeStationName(atcAI.CommDetails?.commName);
            string currentAssociatedIcao = atcAI.Airport?.icaoId;

            // Find the nearest FIS unit that is a DIFFERENT station — it is the natural "freecall" target.
            FisUnit nearest = null;
            float nearestMiles = float.MaxValue;
            WorldCoordinate aircraftCoord = aircraft.WorldPosition.worldCoord;
            // Three filters drop units that are the same station: same frequency, same associated
            // ICAO (ignoring case), or same normalized callsign. The nearest unit left wins, and a
            // tie keeps the first seen.
            foreach (FisUnit unit in fisData.InRangeUnits)
            {
                if (unit == null || string.IsNullOrEmpty(unit.frequency))
                    continue;
                // Skip any unit sharing the current comm frequency (same station, possibly another element).
                if (unit.frequency == atcAI.CommDetails?.commValue)
                    continue;
                // Skip any unit with matching associated ICAO.
                if (!string.IsNullOrEmpty(currentAssociatedIcao) &&
                    string.Equals(unit.associatedIcao, currentAssociatedIcao, System.StringComparison.OrdinalIgnoreCase))
                    continue;
                // Skip any unit whose normalized callsign matches the current station.
                string normalizedUnitName = NormalizeStationName(unit.radioCallsign);
                if (!string.IsNullOrEmpty(normalizedUnitName) &&
                    string.Equals(normalizedUnitName, currentStationName, System.StringComparison.Ordinal))
                    continue;

                float miles = TransformUtilities.WorldCoordDistanceMilesFloat(aircraftCoord, unit.Position);
                if (miles >= nearestMiles)
                    continue;
                nearestMiles = miles;
                nearest = unit;
            }

            if (nearest == null)
                return;

            // The text name falls back from radio callsign to display name, and the spoken name
            // falls back to that text name. With no name at all, the default approval stays.
            string nearestName = !string.IsNullOrEmpty(nearest.radioCallsign) ? nearest.radioCallsign : nearest.displayName;
            if (string.IsNullOrEmpty(nearestName))
                return;

            string nearestSpoken = !string.IsNullOrEmpty(nearest.radioCallsignSpoken) ? nearest.radioCallsignSpoken : nearestName;
            var freq = StringUtilities.ReturnTextSpeakFrequencyByComm(nearest.frequency, atcAI.Region);
            // Text says "freecall" and speak says "free call". The frequency is phrased for the
            // controller's region.
            text = ", suggest you freecall " + nearestName + " on " + freq.text;
            speak = ", suggest you free call " + nearestSpoken + " on " + freq.speak;
        }

        /// <summary>
        /// Normalizes a frequency display name to a bare callsign for comparison.
        /// E.g. "New York Approach" -> "new york", "New York Information" -> "new york".
        /// </summary>
        private static string NormalizeStationName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return string.Empty;

            // Example: "New York Approach" lowercases to "new york approach", loses " approach"
            // and trims to "new york". Replace removes every occurrence of each suffix, mid-string
            // ones included, in list order.
            string lower = name.ToLowerInvariant();
            // Strip common suffixes
            string[] suffixes = { " radar", " approach", " departure", " information", " control", " lars", " tower" };
            foreach (string suffix in suffixes)
                lower = lower.Replace(suffix, string.Empty);

            return lower.Trim();
        }

        /// <summary>
        /// Returns true when the zone-boundary report should be instructed: when there is no airport or aircraft,
        /// or when the zone family check for the aircraft's position does not succeed.
        /// </summary>
        /// <param name="atcAI">The controller; a null airport returns true.</param>
        /// <param name="aircraft">The aircraft under evaluation.</param>
        public static bool ShouldInstructZoneBoundaryReport(ControllerAI atcAI, Aircraft aircraft)
        {
            // With no airport or aircraft the report is always instructed.
            if (atcAI?.Airport == null || aircraft == null)
            {
                return true;
            }

            bool isInside;
            bool resolved = AICommunicationSystem.VFR.AirspaceProximity.TryIsInsideZoneFamily(
                atcAI.Airport,
                aircraft.WorldPosition.worldCoord,
                aircraft.AircraftData.Altitude,
                0f,
                0d,
                out isInside);

            return !resolved;
        }

        /// <summary>
        /// Returns the "Departure"-form of an approach facility name so the pilot can
        /// self-announce on the associated departure controller after takeoff/handoff.
        /// </summary>
        // Examples:
        //   "New York Approach"      → "New York Departure"
        //   "Feilongxia Approach"    → "Feilongxia Departure"
        //   "Holbrook Departure"     → unchanged (already departure/radar/director form)
        //   "Potsdam Radar"          → unchanged (already released form)
        public static string DepartureFacilityForm(string commName)
        {
            if (string.IsNullOrEmpty(commName))
                return commName;

            // The suffix check ignores case, but the kept prefix keeps its casing. " Approach" is
            // nine characters, so those nine are replaced with " Departure".
            if (commName.EndsWith(" Approach", System.StringComparison.OrdinalIgnoreCase))
                return commName[..^" Approach".Length] + " Departure";

            // Non-Approach facility forms unchanged.
            string lower = commName.ToLowerInvariant();
            // These are substring checks on the lowercased name, so a word anywhere in it counts.
            // Any other name gets " Departure" appended, e.g. "Kent" becomes "Kent Departure".
            if (lower.Contains("departure") || lower.Contains("radar") || lower.Contains("director") || lower.Contains("control"))
                return commName;

            // Unknown form — still append "Departure" as a default.
            return commName + " Departure";
        }

        /// <summary>
        /// QNH for the controller's airport; falls back to the nearest airport with a metar.
        /// </summary>
        public static TextSpeakPhrase ReturnEnRouteQnh(ControllerAI atcAI, Aircraft aircraft)
        {
            Airport airport = atcAI?.Airport;
            // Fallback search when the controller airport is missing or has no METAR. Unlike
            // ReturnNearestReportingStation it has no range limit, so any airport with a METAR can
            // be chosen.
            if (airport == null || string.IsNullOrEmpty(airport.metar))
            {
                // Prefer facility airport, fall back to nearest by distance.
                if (atcAI?.CommonData != null && aircraft != null)
                {
                    Airport nearest = null;
                    float nearestMiles = float.MaxValue;
                    WorldCoordinate aircraftCoord = aircraft.WorldPosition.worldCoord;
                    // AirportData and its list are used without checks, so both must be set
                    // whenever CommonData is.
                    List<Airport> airports = atcAI.CommonData.AirportData.Airports;
                    for (int i = 0; i < airports.Count; i++)
                    {
                        Airport airportInList = airports[i];
                        if (airportInList == null || string.IsNullOrEmpty(airportInList.metar)) continue;
                        float miles = TransformUtilities.WorldCoordDistanceMilesFloat(airportInList.WorldCoord, aircraftCoord);
                        if (miles >= nearestMiles) continue;
                        nearestMiles = miles;
                        nearest = airportInList;
                    }
                    airport = nearest;
                }
            }
            // If nothing is found the result is default(TextSpeakPhrase). On success the parsed
            // header is discarded and only the value is returned.
            if (airport == null || string.IsNullOrEmpty(airport.metar))
                return default;

            (string _, TextSpeakPhrase field2Qnh) = StringUtilities.ReturnAltimeterParsed(airport.metar, airport.region);
            return field2Qnh;
        }

        /// <summary>
        /// Adds keywords straight to the list: climb and descend verb forms, "with you", and
        /// altitude words or digit groups such as "thousand", "000" and "00".
        /// </summary>
        public static void AddCommonWithYou(ref ParseEvaluator evaluator)
        {
            evaluator.keywords.Add(new ParseKeyword("climbing", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("climb", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("descending", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("descend", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("with you", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("flight level", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("thousand", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("000", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("00", KeywordParseRule.Exact));
        }

        /// <summary>
        /// Assigns a gate for an aircraft at the player's airport. Called when ground contact ("with you") is given.
        /// </summary>
        /// <returns>true if a gate was successfully assigned</returns>
        public static bool TryAssignGate(Aircraft aircraft, ControllerAI atcAI)
        {
            // Gates are assigned only at the player's airport, and at most once per aircraft
            // through gateAssignmentComplete.
            if (!atcAI.Airport.isPlayerAirport)
                return false;

            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (flags.gateAssignmentComplete)
                return false;

            GateDetails gate = null;

            // Player and traffic use different assignment calls. Traffic passes its planned park
            // position, or its current position when the planned one is invalidCoord.
            if (aircraft.IsPlayer)
            {
                gate = atcAI.Airport.airportInstance.GateController.AssignGateByPositionPlayer(aircraft, atcAI.CommonData, false, false);
            }
            else
            {
                WorldCoordinate aircraftCoord = aircraft.WorldPosition.worldCoord;
                gate = atcAI.Airport.airportInstance.GateController.AssignGateByPositionTraffic(
                    aircraft,
                    atcAI.CommonData,
                    false,
                    false,
                    aircraft.FlightPlan.TrafficDestinationParkPosition.Equals(WorldCoordinate.invalidCoord) ? aircraftCoord : aircraft.FlightPlan.TrafficDestinationParkPosition,
                    true,
                    false,
                    aircraft.FlightPlan.TrafficDestinationParkPositionAccurate);
            }

            // A null result leaves the flags unchanged, so a later call can try again.
            if (gate != null)
            {
                flags.assignedGate = gate;
                flags.gateAssignmentComplete = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Assigns the nearest assignable ramp parking spot at the player's airport for VFR traffic that is already
        /// on the ground. No spline is created since the aircraft is already at the position.
        /// </summary>
        /// <returns>true if a roll-in parking spot was found and assigned</returns>
        public static bool TryAssignVFRParking(Aircraft aircraft, ControllerAI atcAI)
        {
            if (!atcAI.Airport.isPlayerAirport)
                return false;

            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (flags.gateAssignmentComplete)
                return false;

            AirportGateController airportGateController = atcAI.Airport.airportInstance.GateController;
            // Only ramp gates are considered; with none, the method returns false before any
            // search.
            List<GateDetails> allRampGates = airportGateController.ReturnAllGatesByType(GateDetails.GateType.Ramp, aircraft);
            if (allRampGates.Count == 0)
                return false;

            // Pick the closest assignable ramp gate to the aircraft's current position.
            Vector3 aircraftPosition = aircraft.WorldPosition.Position;
            float nearestDistance = float.MaxValue;
            GateDetails best = null;
            for (int i = 0; i < allRampGates.Count; i++)
            {
                float distance = Vector3.Distance(allRampGates[i].Position, aircraftPosition);
                // Distance is checked first, so IsGateAssignable runs only for a gate closer than
                // the best so far. The result is the nearest assignable gate, and a tie keeps the
                // earlier one.
                if (distance >= nearestDistance) continue;
                if (!airportGateController.IsGateAssignable(allRampGates[i], aircraft, false, out _)) continue;
                nearestDistance = distance;
                best = allRampGates[i];
            }

            if (best == null)
                return false;

            // Bind the aircraft to the gate without creating a spline — the aircraft is already at this position.
            best.SetParkedAircaft(aircraft);
            // The gate, the aircraft data and the flags are all bound to the same gate, and
            // forceSplineRegeneration is set as well.
            aircraft.AircraftData.SetGateOccupied(best);
            flags.assignedGate = best;
            flags.gateAssignmentComplete = true;
            flags.forceSplineRegeneration = true;
            return true;
        }

        /// <summary>
        /// Returns ", follow the {callsign}" (with the traffic's circuit leg when known) for the traffic
        /// ahead on the same runway. Returns empty string when the caller is at the front or no traffic is found.
        /// </summary>
        public static string ReturnTrafficSequencingText(Aircraft aircraft, ControllerAI atcAI, string runwayId, int queuePos)
        {
            // A queue position of 1 or less means the aircraft is first, so there is nothing to
            // follow.
            if (queuePos <= 1)
                return string.Empty;

            if (!atcAI.Airport.isPlayerAirport)
                return string.Empty;

            // Expects airportInstance and its CircuitManager to exist at the player's airport.
            CircuitManager circuit = atcAI.Airport.airportInstance.CircuitManager;
            Aircraft trafficAhead = circuit.GetTrafficAhead(aircraft, runwayId);
            if (trafficAhead == null)
                return string.Empty;

            CircuitLeg trafficLeg = circuit.GetTrackedLeg(trafficAhead, runwayId);
            // An untracked or other leg gives an empty leg text, and the clause then drops " on
            // ...". Example: N123 on downwind gives ", follow the N123 on downwind".
            string legText = trafficLeg == CircuitLeg.Upwind ? "upwind" :
                             trafficLeg == CircuitLeg.Crosswind ? "crosswind" :
                             trafficLeg == CircuitLeg.Downwind ? "downwind" :
                             trafficLeg == CircuitLeg.Base ? "base" :
                             trafficLeg == CircuitLeg.Final ? "final" : "";

            // An empty airframe name suppresses the whole clause, even though traffic ahead was
            // found.
            string trafficCallsign = trafficAhead.AircraftData.AirframeName;
            if (string.IsNullOrEmpty(trafficCallsign))
                return string.Empty;

            string locationClause = string.IsNullOrEmpty(legText) ? "" : " on " + legText;
            return ", follow the " + trafficCallsign + locationClause;
        }

        public static void RegisterAirborneLandingClearance(Aircraft aircraft, ControllerAI controllerAI)
        {
            // Registers only airborne aircraft at the player's airport. The runway is
            // assignedRunway, falling back to vfrCircuitRunway. A missing instance or runway
            // controller is skipped by the null-conditionals.
            if (aircraft == null || controllerAI?.Airport == null)
                return;

            if (!controllerAI.Airport.isPlayerAirport)
                return;

            if (aircraft.AircraftData.IsOnGround)
                return;

            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            string runwayId = !string.IsNullOrEmpty(flags.assignedRunway) ? flags.assignedRunway : flags.vfrCircuitRunway;
            if (string.IsNullOrEmpty(runwayId))
                return;

            controllerAI.Airport.airportInstance?.RunwayController?.TryAddAircraftToApproaching(runwayId, aircraft);
        }

        /// <summary>
        /// Evaluates whether IFR traffic poses a threat to a VFR aircraft on the active runway.
        /// VFR never holds short — this returns the reason IFR needs the runway for sequencing.
        /// </summary>
        /// <returns>True and a short reason string. Else false and empty string.</returns>
        public static (bool hasThreat, string reasonText) EvaluateIfrThreat(AirportRunwayController rc, string runwayId, Aircraft vfrAircraft)
        {
            // Checks run in order and the first match wins: aircraft on the runway, an aircraft
            // landing, any counted landing, the nearest incoming aircraft within 4 miles, then
            // departing traffic.
            Aircraft aircraftOnGroundLandingTakeoff = rc.ReturnHasAircraftTakingOffOrLanding(runwayId, vfrAircraft);

            if (aircraftOnGroundLandingTakeoff != null)
            {
                if (aircraftOnGroundLandingTakeoff.AircraftData.IsOnGround)
                    return (true, "traffic on the runway");

                if (aircraftOnGroundLandingTakeoff.AircraftStateFlags.isLandingPhase)
                {
                    float shortFinalDistance = rc.ReturnClosestAircraftLandingDistance(runwayId, vfrAircraft);
                    if (shortFinalDistance < float.MaxValue)
                    {
                        // Distance is rounded with a floor of 1. Example: 2.4 gives "2 mile" and
                        // 0.3 gives "1 mile". float.MaxValue means no distance is known, and the
                        // generic short final text is used instead.
                        int miles = Mathf.Max(1, Mathf.RoundToInt(shortFinalDistance));
                        string callsign = aircraftOnGroundLandingTakeoff.AircraftData?.AirframeName ?? "";
                        string milesText = miles == 1 ? "1 mile" : $"{miles} mile";
                        return (true, !string.IsNullOrEmpty(callsign) ? $"traffic {milesText} final, {callsign}" : $"traffic {milesText} final");
                    }
                    return (true, "traffic short final");
                }
            }

            // Counted landings with no identified aircraft still count as short final traffic.
            if (rc.ReturnAircraftLandingCount(runwayId) > 0)
                return (true, "traffic short final");

            (Aircraft closestIfr, float closestIfrDistance) = rc.ReturnClosestIncomingAircraft(runwayId, vfrAircraft);
            // Example: incoming at 4.4 rounds to 4 and is a threat, while 4.6 rounds to 5 and is
            // not. The value is rounded before the null test but used only when an aircraft was
            // found.
            int closestIfrDistanceRounded = Mathf.Max(1, Mathf.RoundToInt(closestIfrDistance));
            if (closestIfr != null && closestIfrDistanceRounded <= 4)
            {
                string callsign = closestIfr.AircraftData?.AirframeName ?? "";
                string distText = closestIfrDistanceRounded == 1 ? "1 mile" : $"{closestIfrDistanceRounded} mile";
                string threat = string.IsNullOrEmpty(callsign) ? $"traffic {distText} final" : $"traffic {distText} final, {callsign}";
                return (true, threat);
            }

            // Final check: traffic using the runway in the queried direction, reported as
            // departing.
            if (rc.ReturnRunwayHasAircraftTakeoffLandingsQueryDirection(runwayId, vfrAircraft))
                return (true, "traffic departing the runway");

            return (false, "");
        }

        /// <summary>
        /// Three-band IFR sequencing decision + reason text:
        /// gap > 5 mi → VFR priority; 3 ≤ gap ≤ 5 mi → hold; gap &lt; 3 mi → IFR priority;
        /// IFR on the runway or landing → IFR priority.
        /// </summary>
        public static (IfrSequencingDecision decision, Aircraft threat, float distanceMiles, string reason) EvaluateIfrThreatWithDistance(
            AirportRunwayController rc, string runwayId, Aircraft vfrAircraft)
        {
            // Same ordered checks as EvaluateIfrThreat, but it returns a decision, the aircraft
            // and its distance. Runway occupancy and landings always give IfrPriority. There is no
            // 4-mile cutoff: any positive distance enters the bands.
            Aircraft aircraftOnGroundLandingTakeoff = rc.ReturnHasAircraftTakingOffOrLanding(runwayId, vfrAircraft);

            if (aircraftOnGroundLandingTakeoff != null)
            {
                if (aircraftOnGroundLandingTakeoff.AircraftData.IsOnGround)
                    return (IfrSequencingDecision.IfrPriority, aircraftOnGroundLandingTakeoff, 0f, "traffic on the runway");

                if (aircraftOnGroundLandingTakeoff.AircraftStateFlags.isLandingPhase)
                {
                    float shortFinalDistance = rc.ReturnClosestAircraftLandingDistance(runwayId, vfrAircraft);
                    if (shortFinalDistance < float.MaxValue)
                    {
                        int miles = Mathf.Max(1, Mathf.RoundToInt(shortFinalDistance));
                        string callsign = aircraftOnGroundLandingTakeoff.AircraftData?.AirframeName ?? "";
                        string milesText = miles == 1 ? "1 mile" : $"{miles} mile";
                        string reason = !string.IsNullOrEmpty(callsign)
                            ? $"traffic {milesText} final, {callsign}"
                            : $"traffic {milesText} final";
                        return (IfrSequencingDecision.IfrPriority, aircraftOnGroundLandingTakeoff, shortFinalDistance, reason);
                    }
                    return (IfrSequencingDecision.IfrPriority, aircraftOnGroundLandingTakeoff, 0f, "traffic short final");
                }
            }

            if (rc.ReturnAircraftLandingCount(runwayId) > 0)
                return (IfrSequencingDecision.IfrPriority, null, 0f, "traffic short final");

            (Aircraft closestIfr, float closestIfrDistance) = rc.ReturnClosestIncomingAircraft(runwayId, vfrAircraft);
            // A zero or negative distance skips the bands and goes on to the departure check.
            if (closestIfr != null && closestIfrDistance > 0f)
            {
                string callsign = closestIfr.AircraftData?.AirframeName ?? "";
                int miles = Mathf.Max(1, Mathf.RoundToInt(closestIfrDistance));
                string milesText = miles == 1 ? "1 mile" : $"{miles} mile";
                string reason = string.IsNullOrEmpty(callsign)
                    ? $"traffic {milesText} final"
                    : $"traffic {milesText} final, {callsign}";

                // IFR already delayed for the VFR circuit with speed instructions blocked is no threat.
                AircraftStateFlags ifrFlags = closestIfr.AircraftStateFlags;
                // Checked before the bands, so an IFR aircraft already delayed this way gives
                // NoThreat even when it is close.
                if (ifrFlags.delayedForVfrCircuit && ifrFlags.blockSpeedInstructions)
                {
                    return (IfrSequencingDecision.NoThreat, null, closestIfrDistance, "");
                }

                // Bands use the unrounded distance: 5.2 gives VFR priority, 5.0 and 3.0 give Hold,
                // and 2.9 gives IFR priority.
                if (closestIfrDistance > 5f)
                {
                    return (IfrSequencingDecision.VfrPriority, closestIfr, closestIfrDistance, reason);
                }
                if (closestIfrDistance >= 3f)
                {
                    return (IfrSequencingDecision.Hold, closestIfr, closestIfrDistance, reason);
                }
                return (IfrSequencingDecision.IfrPriority, closestIfr, closestIfrDistance, reason);
            }

            if (rc.ReturnRunwayHasAircraftTakeoffLandingsQueryDirection(runwayId, vfrAircraft))
                return (IfrSequencingDecision.IfrPriority, null, 0f, "traffic departing the runway");

            return (IfrSequencingDecision.NoThreat, null, 0f, "");
        }

        /// <summary>
        /// Estimate approach speed for an aircraft based on its wake type.
        /// Light GA ~90kts, Medium ~135kts, Heavy ~150kts, Super ~160kts.
        /// </summary>
        public static float EstimateApproachSpeedKnots(Aircraft aircraft)
        {
            // Any wake type not listed gets the medium value, 135.
            switch (aircraft.AircraftData.AirframeWakeType)
            {
                case AircraftData.WakeDesignation.Light: return 90f;
                case AircraftData.WakeDesignation.Medium: return 135f;
                case AircraftData.WakeDesignation.Heavy: return 150f;
                case AircraftData.WakeDesignation.Super: return 160f;
                default: return 135f;
            }
        }

        /// <summary>
        /// Returns the tower clearance text for a given VFR landing intention.
        /// </summary>
        public static string GetVFRIntentionClearanceText(AircraftStateFlags.VFRLandingIntention intention)
        {
            // Unknown intentions fall back to the full-stop "cleared to land".
            switch (intention)
            {
                case AircraftStateFlags.VFRLandingIntention.TouchAndGo: return "cleared touch and go";
                case AircraftStateFlags.VFRLandingIntention.LowApproach: return "cleared low approach";
                case AircraftStateFlags.VFRLandingIntention.FullStopLanding: return "cleared to land";
                case AircraftStateFlags.VFRLandingIntention.StopAndGo: return "cleared stop and go";
                case AircraftStateFlags.VFRLandingIntention.TheOption: return "cleared for the option";
                default: return "cleared to land";
            }
        }

        /// <summary>
        /// Returns true if any aircraft on a runway's circuit manager is in Base or Final (or
        /// Downwind transitioning to Final). Used to decide whether an aircraft holding short should
        /// be released to continue the pattern or instructed to orbit/hold in downwind.
        /// </summary>
        public static bool IsAircraftOnFinalCircuitStage(Airport airport, string runwayId)
        {
            // A missing airport, instance or circuit manager gives false, not an exception.
            if (airport == null || airport.airportInstance == null)
                return false;

            CircuitManager circuit = airport.airportInstance.CircuitManager;
            if (circuit == null)
                return false;

            System.Collections.Generic.IReadOnlyList<CircuitManager.CircuitAircraftState> circuitAircraft = circuit.GetCircuitAircraft(runwayId);
            for (int i = 0; i < circuitAircraft.Count; i++)
            {
                var state = circuitAircraft[i];
                if (state.Aircraft == null) continue;
                // One qualifying aircraft is enough to return true, and null entries are skipped.
                // A downwind aircraft counts only if it reported intentions and is not holding,
                // extending or orbiting.
                if (state.CurrentLeg == CircuitLeg.Base || state.CurrentLeg == CircuitLeg.Final)
                    return true;
                // Downwind aircraft transitioning to final are also considered "on final stage"
                if (state.CurrentLeg == CircuitLeg.Downwind
                    && state.Aircraft.AircraftStateFlags.hasReportedCircuitIntentions
                    && !state.Aircraft.AircraftStateFlags.hasCircuitHoldInstruction
                    && !state.Aircraft.AircraftStateFlags.isExtendingDownwind
                    && !state.Aircraft.AircraftStateFlags.isOrbiting)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if the pilot's last readback transmission contains a "traffic in sight" type report.
        /// If detected, clears awaitingTrafficInSightReport so the aircraft is eligible for further instructions.
        /// </summary>
        public static void CheckTrafficInSightInReadback(Aircraft aircraft, CommonData commonData)
        {
            if (!aircraft.AircraftStateFlags.awaitingTrafficInSightReport)
                return;

            // Uses LastTranscription (the most recent pilot transmission), falling back to Transcription.
            string lastTranscription = commonData.SpeechTranscription.LastTranscription?.ToLower() ?? "";
            if (string.IsNullOrEmpty(lastTranscription))
                lastTranscription = commonData.SpeechTranscription.Transcription?.ToLower() ?? "";

            if (string.IsNullOrEmpty(lastTranscription))
                return;

            // These are substring matches, so "visual" or "tally" anywhere in the transmission
            // also clears the flag.
            if (lastTranscription.Contains("traffic in sight") || lastTranscription.Contains("traffic sighted")
                || lastTranscription.Contains("visual") || lastTranscription.Contains("tally"))
            {
                aircraft.AircraftStateFlags.awaitingTrafficInSightReport = false;
            }
        }
    }
}
