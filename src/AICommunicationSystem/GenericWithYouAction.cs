/*
 * Builds the pilot's first call to a newly tuned station. RegenerateAction rounds the current
 * altitude and works out the transition level, the altitude format and the tuned station's
 * phraseology. It then picks one of five wordings from the aircraft's flags and flight plan:
 * departing on a SID, descending on a STAR, descending or with assignedAltitude -1, before radar
 * contact, and after it. An ATIS clause may be added, and the method ends by adding an evaluator
 * keyed on the flight number plus the shared with-you keywords. ReturnRequest always returns a
 * GenericWithYou request for the aircraft.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    public class GenericWithYouAction : IFRPlayerAction
    {
        /// <summary>
        /// Set once by the constructor. The ATIS clause is built only when includeAtisCycle is true
        /// and atisLetter is non-empty.
        /// </summary>
        private bool includeAtisCycle;
        private string atisLetter;

        public GenericWithYouAction(Aircraft aircraft, CommonData commonData, bool includeAtisCycle, string atisLetter) : base (aircraft, commonData)
        {
            actionLlmHint = "The pilot is calling into this station for the first time. This command is highly varied in phraseology and often simply contains the pilot's callsign and altitude. Common phrases: 'With you...', '[station name], [callsign], [altitude].', '[callsign], [altitude].'.";
            this.includeAtisCycle = includeAtisCycle;
            this.atisLetter = atisLetter;
            autoRespondAnnounceAction = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The altitude is rounded to a whole number and then passed through
            // RoundToNearestHundred. The last branch uses currentAlt to choose climbing or
            // descending wording, while tolerance checks everywhere use the raw altitude.
            float currentAlt = ExtensionMethods.RoundToNearestHundred(Mathf.RoundToInt(aircraft.AircraftData.Altitude));
            Airport closestAirport = aircraft.ReturnClosestAirport();
            // Falls back when there is no nearest airport or its level is zero or negative: 18000
            // for an FAA-region aircraft, 10000 otherwise. Example: an FAA aircraft near an
            // airport with transitionLevel 0 uses 18000.
            int transitionLevel = closestAirport == null || closestAirport.transitionLevel <= 0
                ? ((aircraft.AircraftData.Region == Phraseology.FAA) ? 18000 : 10000)
                : closestAirport.transitionLevel;

            AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;
            Phraseology region = (aircraft.AircraftData.Region);

            // Metric altitudes need both the airport flag and the build's EnableMetricAltitude
            // switch.
            bool usesMetricAltitude = closestAirport != null && closestAirport.usesMetricAltitude && commonData.VersionMaster.BuildVersion.EnableMetricAltitude;
            TextSpeakPhrase alt = StringUtilities.ReturnAltitudeDynamic((int)currentAlt, transitionLevel, region, out bool _, false, usesMetricAltitude);

            string greeting = ScriptCommon.Greeting(commonData);
            // Wording choices follow the tuned controller's region, falling back to the aircraft's
            // own when none is tuned. Altitude formatting always uses the aircraft's region.
            Phraseology frequencyRegion = aircraft.TunedControllerAI?.Region ?? region;

            string atisDetails = string.Empty;
            string atisText = string.Empty;

            if (includeAtisCycle && !string.IsNullOrEmpty(atisLetter))
            {
                atisText = commonData.PhoneticAlphabet.Alphabet[atisLetter];

                string atisPhoneticRelaxed = atisText.ToLower();

                if (frequencyRegion == Phraseology.FAA)
                {
                    // Random.Range with ints excludes the upper bound, giving 0 to 3. The default
                    // case covers 3, so the four FAA variants are equally likely.
                    int random = UnityEngine.Random.Range(0, 4);

                    string atisInfo;
                    switch (random)
                    {
                        case 0:
                            atisInfo = " with the numbers";
                            break;
                        case 1:
                            atisInfo = " we have " + atisPhoneticRelaxed;
                            break;
                        case 2:
                            atisInfo = " we have " + atisPhoneticRelaxed + " on board";
                            break;
                        default:
                            atisInfo = " with information " + atisPhoneticRelaxed;
                            break;
                    }
                    atisDetails = atisInfo;
                }
                else
                {
                    // Outside FAA phraseology the letter keeps its dictionary case, and a single
                    // fixed wording is used.
                    atisDetails = " with Information " + atisText;
                }
            }

            // Empty when no controller is tuned. Otherwise it is the station name with each word
            // capitalized, followed by a comma and space, and it leads every phrase.
            string flightPlanAnnouncement = aircraft.TunedControllerAI == null ? string.Empty : StringUtilities.CapitalizeFirstLetterInAllWords(aircraft.TunedControllerAI.CommDetails.commName) + ", ";
            string firstDescentInstruction = string.Empty;

            actionName = ScriptCommon.announceOnFreq;

            // SID branch: no descent instruction yet, the plan has a SID, the current waypoint is
            // on it and planDepartureClimbsHigher is false. No ATIS clause is added here.
            if (!stateFlags.hasDescentInstruction && aircraft.FlightPlan.planHasSid && aircraft.WaypointPath.CurrentWaypoint.isSid && !aircraft.FlightPlan.planDepartureClimbsHigher)
            {
                TextSpeakPhrase sidText = aircraft.FlightPlan.assignedSid.ProcedureName;

                int assignedAltitude = aircraft.AircraftStateFlags.assignedAltitude;
                // Within means passing 500 as the tolerance to ReturnWithinAltitude. An assigned
                // altitude of zero or less counts as none assigned.
                bool aircraftWithinAssignedAlt = assignedAltitude > 0 && AltitudeUtilities.ReturnWithinAltitude((int)aircraft.AircraftData.Altitude, assignedAltitude, 500);

                // Example: assigned 7000 at 3000 feet, outside the tolerance, gives the climbing
                // form. FAA wording is "leaving 3000 for 7000, climbing via the <SID> departure"
                // and ICAO wording is "passing 3000 climbing to 7000", with the altitudes
                // formatted by ReturnAltitudeDynamic.
                bool aircraftIsBelowClimbAssigned = assignedAltitude > 0 && !aircraftWithinAssignedAlt && (int)aircraft.AircraftData.Altitude < assignedAltitude;

                // Left as default when not climbing, since it is only read in the climbing cases.
                TextSpeakPhrase assignedAltText = aircraftIsBelowClimbAssigned
                    ? StringUtilities.ReturnAltitudeDynamic(assignedAltitude, transitionLevel, region, out bool _, false, usesMetricAltitude)
                    : default;

                string compiledAltText;
                string compiledAltSpeak;

                if (!aircraftIsBelowClimbAssigned)
                {
                    compiledAltText = alt.text;
                    compiledAltSpeak = alt.speak;
                }
                else if (frequencyRegion == Phraseology.ICAO)
                {
                    compiledAltText = ("passing " + alt.text + " climbing to " + assignedAltText.text);
                    compiledAltSpeak = ("passing " + alt.speak + " climbing to " + assignedAltText.speak);
                }
                else
                {
                    compiledAltText = ("leaving " + alt.text + " for " + assignedAltText.text + ", climbing via the " + sidText.text + " departure");
                    compiledAltSpeak = ("leaving " + alt.speak + " for " + assignedAltText.speak + ", climbing via the " + sidText.speak + " departure");
                }

                // Two variants are offered: callsign first with the greeting after it, and
                // greeting first. The separator after the greeting is dropped when the greeting is
                // empty, and only the text form is capitalized.
                transmission = new Transmission()
                {
                    textSpeakPhrases = new List<TextSpeakPhrase>()
                    {
                        new TextSpeakPhrase(flightPlanAnnouncement + aircraft.AircraftData.CallsignText + "," + greeting + " " + compiledAltText + ".",
                        flightPlanAnnouncement + aircraft.AircraftData.CallsignSpoken + "," + greeting + " " + compiledAltSpeak + "."),

                        new TextSpeakPhrase(StringUtilities.CapitalizeFirstInSentence(greeting) + (string.IsNullOrEmpty(greeting) ? string.Empty : ", ") + flightPlanAnnouncement + aircraft.AircraftData.CallsignText + ", " + compiledAltText + ".",
                        greeting + (string.IsNullOrEmpty(greeting) ? string.Empty : ", ") + flightPlanAnnouncement + aircraft.AircraftData.CallsignSpoken + ", " + compiledAltSpeak + ".")
                    }
                };
            }

            else if (stateFlags.hasDescentInstruction && !stateFlags.isOnApproach && aircraft.FlightPlan.planHasStar
                && (frequencyRegion == Phraseology.ICAO || aircraft.FlightPlan.arrivalDescentRegime == ArrivalDescentRegime.ViaStarRestricted))
            {
                // STAR branch: a descent instruction is held, the aircraft is not on approach, the
                // plan has a STAR, and either the frequency uses ICAO wording or the regime is
                // ViaStarRestricted. Other FAA arrivals fall through to the next branch.
                TextSpeakPhrase starText = aircraft.FlightPlan.assignedStar.ProcedureName;
                transmission = new Transmission();

                if (frequencyRegion == Phraseology.FAA)
                {
                    // FAA wording names the STAR and the planned destination runway. It appends
                    // the ATIS letter in its original case after a comma, not the randomized
                    // clause.
                    TextSpeakPhrase rwy = ScriptCommon.ReturnTextSpeakRunway(aircraft.FlightPlan.planDestRunway, aircraft.AircraftData.Region);

                    string atisDetailsInLine = string.Empty;
                    if (includeAtisCycle && !string.IsNullOrEmpty(atisLetter))
                    {
                        string atisPhoneticRelaxed = atisText;
                        atisDetailsInLine = ", with Information " + atisPhoneticRelaxed;
                    }

                    transmission.textSpeakPhrases = new List<TextSpeakPhrase>{
                            new TextSpeakPhrase(flightPlanAnnouncement + aircraft.AircraftData.CallsignText + "," + greeting + " leaving " + alt.text + ", descending via " + starText.text + " arrival, runway " + rwy.text + atisDetailsInLine + ".",
                            flightPlanAnnouncement + aircraft.AircraftData.CallsignSpoken + "," + greeting + " leaving " + alt.speak + ", descending via " + starText.speak + " arrival, runway " + rwy.speak + atisDetailsInLine + "."),
                    };
                }
                else
                {
                    int assignedAltitude = aircraft.AircraftStateFlags.assignedAltitude;
                    bool aircraftWithinAssignedAlt = assignedAltitude > 0 && AltitudeUtilities.ReturnWithinAltitude((int)aircraft.AircraftData.Altitude, assignedAltitude, 500);

                    string compiledAltText;
                    string compiledAltSpeak;

                    // ICAO wording gives only the current altitude when at the assigned altitude
                    // or when none is assigned. Otherwise it says "passing X, descending to Y",
                    // followed by the ATIS clause built above.
                    if (assignedAltitude > 0 && aircraftWithinAssignedAlt)
                    {
                        compiledAltText = alt.text;
                        compiledAltSpeak = alt.speak;
                    }
                    else if (assignedAltitude > 0)
                    {
                        TextSpeakPhrase assignedAltText = StringUtilities.ReturnAltitudeDynamic(assignedAltitude, transitionLevel, region, out bool _, false, usesMetricAltitude);

                        compiledAltText = ("passing " + alt.text + ", descending to " + assignedAltText.text);
                        compiledAltSpeak = ("passing " + alt.speak + ", descending to " + assignedAltText.speak);
                    }
                    else
                    {
                        compiledAltText = alt.text;
                        compiledAltSpeak = alt.speak;
                    }

                    transmission.textSpeakPhrases = new List<TextSpeakPhrase>{
                            new TextSpeakPhrase(flightPlanAnnouncement + aircraft.AircraftData.CallsignText + "," + greeting + " " + compiledAltText + atisDetails + ".",
                            flightPlanAnnouncement + aircraft.AircraftData.CallsignSpoken + "," + greeting + " " + compiledAltSpeak + atisDetails + "."),

                            new TextSpeakPhrase(StringUtilities.CapitalizeFirstInSentence(greeting) + (string.IsNullOrEmpty(greeting) ? string.Empty : ", ") + flightPlanAnnouncement + aircraft.AircraftData.CallsignText + ", " + compiledAltText + atisDetails + ".",
                            greeting + (string.IsNullOrEmpty(greeting) ? string.Empty : ", ") + flightPlanAnnouncement + aircraft.AircraftData.CallsignSpoken + ", " + compiledAltSpeak + atisDetails + ".")
                        };
                }
            }

            else if (stateFlags.hasDescentInstruction || aircraft.AircraftStateFlags.assignedAltitude == -1)
            {
                // Descent branch: reached with a descent instruction not handled above, or when
                // assignedAltitude is -1. The descending wording is used only when an altitude is
                // assigned and the aircraft is above it beyond tolerance.
                transmission = new Transmission();

                int assignedAltitude = aircraft.AircraftStateFlags.assignedAltitude;
                bool aircraftWithinAssignedAlt = assignedAltitude > 0 && AltitudeUtilities.ReturnWithinAltitude((int)aircraft.AircraftData.Altitude, assignedAltitude, 500);

                bool aircraftIsAboveDescendAssigned = assignedAltitude > 0 && !aircraftWithinAssignedAlt && (int)aircraft.AircraftData.Altitude > assignedAltitude;

                bool faaAircraftIsAboveDescendAssigned = aircraftIsAboveDescendAssigned && frequencyRegion == Phraseology.FAA;
                bool icaoAircraftIsAboveDescendAssigned = aircraftIsAboveDescendAssigned && frequencyRegion == Phraseology.ICAO;

                if (faaAircraftIsAboveDescendAssigned)
                {
                    TextSpeakPhrase assignedAltText = StringUtilities.ReturnAltitudeDynamic(assignedAltitude, transitionLevel, region, out bool _, false, usesMetricAltitude);

                    // The FAA descending form builds its own ATIS clause with the letter's
                    // original case instead of the randomized one.
                    string atisDetailsInLine = string.Empty;
                    if (includeAtisCycle && !string.IsNullOrEmpty(atisLetter))
                    {
                        string atisPhoneticRelaxed = atisText;
                        atisDetailsInLine = " with Information " + atisPhoneticRelaxed;
                    }

                    transmission.textSpeakPhrases = new List<TextSpeakPhrase>{
                        new TextSpeakPhrase(flightPlanAnnouncement + aircraft.AircraftData.CallsignText + "," + greeting + " leaving " + alt.text + " descending to " + assignedAltText.text + atisDetailsInLine + ".",
                        flightPlanAnnouncement + aircraft.AircraftData.CallsignSpoken + "," + greeting + " leaving " + alt.speak + " descending to " + assignedAltText.speak + atisDetailsInLine + ".")
                    };
                }
                else if (icaoAircraftIsAboveDescendAssigned)
                {
                    TextSpeakPhrase assignedAltText = StringUtilities.ReturnAltitudeDynamic(assignedAltitude, transitionLevel, region, out bool _, false, usesMetricAltitude);

                    transmission.textSpeakPhrases = new List<TextSpeakPhrase>{
                        new TextSpeakPhrase(flightPlanAnnouncement + aircraft.AircraftData.CallsignText + "," + greeting + " passing " + alt.text + ", descending to " + assignedAltText.text + atisDetails + ".",
                        flightPlanAnnouncement + aircraft.AircraftData.CallsignSpoken + "," + greeting + " passing " + alt.speak + ", descending to " + assignedAltText.speak + atisDetails + ".")
                    };
                }
                else
                {
                    // Otherwise only the current altitude is reported, which includes the case
                    // where assignedAltitude is -1.
                    transmission.textSpeakPhrases = new List<TextSpeakPhrase>{
                        new TextSpeakPhrase(flightPlanAnnouncement + aircraft.AircraftData.CallsignText + "," + greeting + " " + firstDescentInstruction + alt.text + atisDetails + ".",
                        flightPlanAnnouncement + aircraft.AircraftData.CallsignSpoken + "," + greeting + " " + firstDescentInstruction + alt.speak + atisDetails + "."),
                    };
                }
            }
            else if (!stateFlags.givenRadarContact)
            {
                // Before radar contact, the climbing wording is used only when below an assigned
                // altitude beyond tolerance; otherwise the current altitude is given. No ATIS
                // clause is added.
                int assignedAltitude = aircraft.AircraftStateFlags.assignedAltitude;
                bool aircraftWithinAssignedAlt = assignedAltitude > 0 && AltitudeUtilities.ReturnWithinAltitude((int)aircraft.AircraftData.Altitude, assignedAltitude, 500);

                bool aircraftIsBelowClimbAssigned = assignedAltitude > 0 && !aircraftWithinAssignedAlt && (int)aircraft.AircraftData.Altitude < assignedAltitude;

                string compiledAltText;
                string compiledAltSpeak;

                if (assignedAltitude > 0 && aircraftIsBelowClimbAssigned)
                {
                    TextSpeakPhrase assignedAltText = StringUtilities.ReturnAltitudeDynamic(assignedAltitude, transitionLevel, region, out bool _, false, usesMetricAltitude);

                    if (frequencyRegion == Phraseology.ICAO)
                    {
                        compiledAltText = ("passing " + alt.text + " climbing to " + assignedAltText.text);
                        compiledAltSpeak = ("passing " + alt.speak + " climbing to " + assignedAltText.speak);
                    }
                    else
                    {
                        compiledAltText = ("leaving " + alt.text + " for " + assignedAltText.text);
                        compiledAltSpeak = ("leaving " + alt.speak + " for " + assignedAltText.speak);
                    }
                }
                else
                {
                    compiledAltText = (firstDescentInstruction + alt.text);
                    compiledAltSpeak = (firstDescentInstruction + alt.speak);
                }

                transmission = new Transmission()
                {
                    textSpeakPhrases = new List<TextSpeakPhrase>()
                    {
                        new TextSpeakPhrase(flightPlanAnnouncement + aircraft.AircraftData.CallsignText + "," + greeting + " " + compiledAltText + ".",
                        flightPlanAnnouncement + aircraft.AircraftData.CallsignSpoken + "," + greeting + " " + compiledAltSpeak + "."),
                    }
                };
            }
            else
            {
                // Final branch, with radar contact given: the assigned altitude is formatted and
                // compared as it stands.
                int assignedAltitude = aircraft.AircraftStateFlags.assignedAltitude;
                TextSpeakPhrase assignedAlt = StringUtilities.ReturnAltitudeDynamic(assignedAltitude, transitionLevel, region, out bool _, false, usesMetricAltitude);
                bool aircraftWithinAssignedAlt = AltitudeUtilities.ReturnWithinAltitude((int)aircraft.AircraftData.Altitude, assignedAltitude, 500);

                string climbingWithYou = ScriptCommon.ReturnClimbWithYou() + " ";
                string descendingWithYou = ScriptCommon.ReturnDescendWithYou() + " ";

                // Example: currentAlt 8000 with 12000 assigned and outside tolerance picks the
                // climbing phrase. At 15000 the descending phrase is picked, and within tolerance
                // there is no modifier.
                string modifier = aircraftWithinAssignedAlt
                    ? string.Empty
                    : currentAlt < assignedAltitude ? climbingWithYou : descendingWithYou;

                TextSpeakPhrase passedClause;
                Waypoint currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;

                // The clause is built only when off the assigned altitude and the current waypoint
                // is not a traffic-tracking one. Otherwise just the current altitude is reported.
                if (!aircraftWithinAssignedAlt && !currentWaypoint.isTrafficTrackingWaypoint)
                {
                    int directToOrAltClause = UnityEngine.Random.Range(0, 2);
                    TextSpeakPhrase directToClause = new TextSpeakPhrase();

                    // A 50% draw adds "direct <waypoint>" to the clause, and only for a waypoint
                    // in the flight plan.
                    if (directToOrAltClause == 0 && currentWaypoint.isInFlightPlan)
                    {
                        directToClause = new TextSpeakPhrase(" direct " + currentWaypoint.nameId, " direct " + currentWaypoint.nameSpoken);
                    }

                    // ICAO uses "passing X climbing to/descending to Y". FAA makes another 50%
                    // draw between the climb/descend modifier form and "through X for Y".
                    if (frequencyRegion == Phraseology.ICAO)
                    {
                        string passingDescription = currentAlt < assignedAltitude ? "climbing to" : "descending to";

                        passedClause = new TextSpeakPhrase("passing " + alt.text + " " + passingDescription + " " + assignedAlt.text + directToClause.text,
                            "passing " + alt.speak + " " + passingDescription + " " + assignedAlt.speak + directToClause.speak);
                    }
                    else
                        passedClause = UnityEngine.Random.Range(0, 2) == 0 ? new TextSpeakPhrase(modifier + alt.text + " for " + assignedAlt.text + directToClause.text,
                            modifier + " " + alt.speak + " for " + assignedAlt.speak + directToClause.speak) :
                            new TextSpeakPhrase("through " + alt.text + " for " + assignedAlt.text + directToClause.text,
                            "through " + alt.speak + " for " + assignedAlt.speak + directToClause.speak);
                }
                else
                {
                    passedClause = new TextSpeakPhrase(firstDescentInstruction + alt.text,
                        firstDescentInstruction + alt.speak);
                }


                transmission = new Transmission()
                {
                    textSpeakPhrases = new List<TextSpeakPhrase>()
                    {
                        new TextSpeakPhrase(flightPlanAnnouncement + aircraft.AircraftData.CallsignText + "," + greeting + " " + passedClause.text + atisDetails + ".",
                        flightPlanAnnouncement + aircraft.AircraftData.CallsignSpoken + "," + greeting + " " + passedClause.speak + atisDetails + "."),
                    }
                };
            }

            // Runs on every regeneration after the transmission is chosen. A new evaluator holds
            // the flight number with the NumericExact rule, with a null number becoming an empty
            // string, and ScriptCommon.AddCommonWithYou adds the shared check-in keywords to it by
            // reference.
            ParseEvaluator tcl350Evaluator = parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            tcl350Evaluator.NewKeyword((aircraft.AircraftData.FlightNumber ?? ""), KeywordParseRule.NumericExact, "", "");
            ScriptCommon.AddCommonWithYou(ref tcl350Evaluator);
        }

        /// <summary>
        /// The request does not depend on the transcript or on which wording was chosen.
        /// </summary>
        public override AtcRequestBase ReturnRequest()
        {
            return new GenericWithYou(aircraft);
        }
    }
}
