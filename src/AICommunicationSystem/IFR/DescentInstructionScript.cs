/*
 * Builds the radio exchange in which a controller clears an IFR aircraft to descend toward its
 * destination and tells it which runway to expect. GenerateScript first fills shared fields from
 * the destination airport: the altimeter phrase, the transition altitude and the validated runway.
 * It then hands the Script to exactly one builder, chosen by whether a STAR is planned, whether
 * that STAR has altitude restrictions, whether the aircraft has already left it, and FAA versus
 * other phraseology. Each builder sets the assigned altitude and the flight plan's arrival descent
 * regime, then adds an ATC transmission with info-box items, a pilot readback and evaluators that
 * grade a player's readback. The builders read those fields, so they only work after
 * GenerateScript has set them.
 */
using System.Linq;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using static AICommunicationSystem.ScriptCommon;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// This script instructs an aircraft to descend towards its destination, via its STAR where one
    /// is planned, and tells it which runway to expect.
    /// </summary>
    public class DescentInstructionScript : ScriptGenerator
    {
        /// <summary>
        /// ICAO code of the planned destination; it is the key for the AirportsByIcao lookups in
        /// GenerateScript.
        /// </summary>
        private string destIcao;
        private string destName;
        /// <summary>
        /// Info-box title for the altimeter setting, returned together with tsAltimeter by
        /// ReturnAltimeterParsed.
        /// </summary>
        private string altTitle;
        /// <summary>
        /// Transition altitude in feet at the destination. When the flight plan value is missing or
        /// not positive it falls back to the region default. ReturnAltitudeDynamic compares each
        /// assigned altitude against it to decide whether the altimeter setting must be spoken.
        /// </summary>
        private int transAlt;
        private Phraseology region;
        /// <summary>
        /// Set at the start of GenerateScript, because the runway check and every builder need it.
        /// </summary>
        private CommonData commonData;
        /// <summary>
        /// Runway phrase built from the runway stored on the state flags after validation. Every
        /// builder reads it.
        /// </summary>
        private TextSpeakPhrase tsRunway;

        /// <summary>
        /// Only stores its arguments. All lookups happen later in GenerateScript, so the aircraft's
        /// state is read when the script is generated, not when the object is built.
        /// </summary>
        public DescentInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool verifyCallsign) :
            base(targetAircraft, controllerAI, isProxy)
        {
            this.verifyCallsign = verifyCallsign;
        }

        /// <summary>
        /// Altimeter phrase parsed from the destination METAR. DescendStarICAO overwrites it with
        /// either a ", "-prefixed copy or an empty phrase. After that call it no longer holds the
        /// plain setting.
        /// </summary>
        private TextSpeakPhrase tsAltimeter;
        private Airport destAirport;
        /// <summary>
        /// When true and the aircraft is the player, GenerateScript puts a callsign-verification
        /// step ahead of the instruction and then clears this flag.
        /// </summary>
        private bool verifyCallsign;

        public override Script GenerateScript()
        {
            // Must come first, because the airport lookup, GetAndValidateDestRunway and every
            // builder use commonData.
            commonData = this.ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            AircraftStateFlags asf = TargetAircraft.AircraftStateFlags;
            destIcao = TargetAircraft.FlightPlan.planDestinationIcao;
            destName = WordConverter.FormatAirportName(commonData.AirportData.AirportsByIcao[destIcao].name);
            destAirport = this.ControllerAI.CommonData.AirportData.AirportsByIcao[destIcao];
            region = destAirport.region;
            (altTitle, tsAltimeter) = StringUtilities.ReturnAltimeterParsed(destAirport.metar, region);
            bool hasStar = TargetAircraft.FlightPlan.planHasStar;
            // The && short-circuits, so assignedStar is only dereferenced when a STAR is planned.
            // Without a STAR this is always false.
            bool hasStarRestrictions = hasStar && TargetAircraft.FlightPlan.assignedStar.HasAltitudeRestrictions;
            // TryParse fails on an empty or non-numeric string, and zero or negative values are
            // rejected as well. Example: "" in an FAA region gives 18000; elsewhere it gives
            // 10000. The fallback is logged with the callsign.
            if (!int.TryParse(TargetAircraft.FlightPlan.planDestinationTransitionAltitude, out transAlt) || transAlt <= 0)
            {
                transAlt = region == Phraseology.FAA ? 18000 : 10000;
                EventLogger.Log($"[Descent] {TargetAircraft.FlightPlan.planCallsign}: destination transition altitude missing/invalid ('{TargetAircraft.FlightPlan.planDestinationTransitionAltitude}') — using region default {transAlt}", TargetAircraft.IsPlayer);
            }
            // Validates the destination runway and stores it on the state flags before tsRunway is
            // built from it. isRunwayOutdated reports that the planned runway no longer holds.
            string runway = TargetAircraft.FlightPlan.GetAndValidateDestRunway(TargetAircraft, commonData, out bool isRunwayOutdated);
            TargetAircraft.AircraftStateFlags.assignedRunway = runway;
            if (isRunwayOutdated)
            {
                // Runs before any builder reads assignedApproach, so the altitudes taken from the
                // approach below come after the regeneration.
                Singleton<FlightPlanningUtilities>.main.RegenerateApproach(destAirport, TargetAircraft, commonData);
            }
            // Set while the script is being generated, before it plays. OnScriptComplete sets
            // hasDescentInstruction again once the exchange finishes.
            asf.hasDescentInstruction = true;
            asf.hasSpokenExpectStar = true;
            tsRunway = ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, region);

            // For the player, an evaluator communication is added first, and it pushes a
            // verify-callsign script when it starts. That script receives this instance. Clearing
            // verifyCallsign before it is created means any later GenerateScript on this instance
            // skips the check.
            if (TargetAircraft.IsPlayer && verifyCallsign)
            {
                EvaluatorCommunication evalCom = script.NewEvaluatorCommunication(true);
                verifyCallsign = false;
                evalCom.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, this.ControllerAI, IsProxy, this, new TextSpeakPhrase("Aircraft calling for descent instruction, say callsign."));
            }

            // The aircraft entered its STAR earlier but its current waypoint is no longer on it.
            // Restricted or unrestricted STAR phrasing would no longer fit, so it gets the stepped
            // no-STAR descent.
            if (hasStar && asf.hasEnteredStar && !(TargetAircraft.WaypointPath.CurrentWaypoint.isStar))
            {
                NoStar(ref script);
                return script;
            }

            // Dispatch: an unrestricted STAR gets the pilot's-discretion clearance in FAA regions
            // and a plain descent elsewhere. A restricted STAR below gets "descend via" phrasing.
            // Each branch returns, so only one builder adds communications.
            if (hasStar && !hasStarRestrictions)
            {
                if (region == Phraseology.FAA)
                {
                    DescendStarNoRestrictionsFAA(ref script);
                }
                else
                {
                    DescendStarICAO(ref script, false, region);
                }
                return script;
            }

            // Both operands are plain bools, so & gives the same result as && here.
            if (hasStar & hasStarRestrictions)
            {
                if (region == Phraseology.FAA)
                {
                    DescendStarWithRestrictionsFAA(ref script);
                }
                else
                {
                    DescendStarICAO(ref script, true, region);
                }
                return script;
            }

            // Reached only when no STAR is planned, because both STAR branches above return.
            if (!hasStar)
            {
                NoStar(ref script);
                return script;
            }
            return script;
        }

        public override void OnScriptComplete()
        {
            // Runs when the script completes, since it was passed to the Script constructor. It
            // marks the aircraft as waiting for its next descent call, confirms the instruction
            // and the cruise phase, then lets the controller recompute what to do next for this
            // aircraft.
            TargetAircraft.AircraftStateFlags.waitingCallReadyDescent = true;
            TargetAircraft.AircraftStateFlags.hasDescentInstruction = true;
            TargetAircraft.AircraftStateFlags.hasReachedCruise = true;
            this.ControllerAI.TryRefreshActions(TargetAircraft);
        }

        private void NoStar(ref Script script)
        {
            AircraftStateFlags asf = TargetAircraft.AircraftStateFlags;
            // Marks the arrival as a stepped descent without a STAR. The regime is set even when
            // the transmission ends up naming only the runway.
            TargetAircraft.FlightPlan.arrivalDescentRegime = ArrivalDescentRegime.SteppedNoStar;

            // No-STAR arrival: target a level between the current altitude and the approach floor.
            int lowerAnnounce = ComputeNoStarDescentAltitude();
            int currentAlt = Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude);
            // An altitude is announced only when a target exists and lies below the aircraft.
            // Example: at 24000 ft with a 3000 ft floor the target is 12000, so "descend to 12000"
            // is spoken. With no known floor the target is 0 and only the runway is given.
            bool shouldChangeAnnouncedAlt = lowerAnnounce > 0 && lowerAnnounce < currentAlt;

            // Hold the altitude back while the aircraft is already below the timed descent profile.
            if (shouldChangeAnnouncedAlt && AircraftDescentHandlerListener.UseProfileTimedStepdowns)
            {
                float profileAlt = AircraftDescentHandlerListener.ComputeProfileAltitude(TargetAircraft);
                // With profile-timed stepdowns on, an aircraft already lower than the profile
                // altitude minus its trigger lead is ahead of the profile. The new altitude is
                // held back, so the call names only the runway.
                if (profileAlt > 0f && currentAlt < profileAlt - AircraftDescentHandlerListener.ReturnProfileTriggerLeadFeet(TargetAircraft))
                {
                    shouldChangeAnnouncedAlt = false;
                }
            }

            // Empty defaults keep the runway-only phrasing and the info box valid when no altitude
            // is announced.
            TextSpeakPhrase tsAltitudeMsgOnly = new TextSpeakPhrase(string.Empty);
            TextSpeakPhrase tsAltimeterOnly = new TextSpeakPhrase(string.Empty);
            // Keeps the plain altimeter text for the info box, separate from the comma-prefixed
            // copy used inside sentences.
            string altimeterText = tsAltimeter.text;
            string altitudeMsgText = string.Empty;

            if (shouldChangeAnnouncedAlt)
            {
                // The spoken value is then read from asf.assignedAltitude rather than
                // lowerAnnounce, so the transmission matches whatever SetAssignedAltitude stored.
                // lastSpokenAltitude records it as said.
                asf.SetAssignedAltitude(lowerAnnounce, useMetricAltitude, TargetAircraft.ReturnRouteBearing());
                asf.lastSpokenAltitude = asf.assignedAltitude;
                tsAltitudeMsgOnly = StringUtilities.ReturnAltitudeDynamic(asf.assignedAltitude, transAlt, region, out bool didAltimeterSwitch, false, useMetricAltitude);
                altitudeMsgText = tsAltitudeMsgOnly.text;
                // The altimeter setting is appended only when ReturnAltitudeDynamic reports a
                // switch for this altitude against transAlt. Otherwise the suffix is empty.
                tsAltimeterOnly = didAltimeterSwitch ? new TextSpeakPhrase(", " + tsAltimeter.text, ", " + tsAltimeter.speak) : new TextSpeakPhrase(string.Empty);
            }

            // Only the verb differs by region: FAA says "descend and maintain", ICAO says "descend
            // to". The ATC sentences below are built the same way in both branches.
            string atcAlt = region == Phraseology.FAA ? "descend and maintain" : "descend to";

            string capitalizeFirstInSentenceAtc = StringUtilities.CapitalizeFirstInSentence(atcAlt);
            atcComm = script.NewAtcCommunication();
            if (region == Phraseology.FAA)
            {
                if (shouldChangeAnnouncedAlt)
                {
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, {atcAlt} {tsAltitudeMsgOnly.text}{tsAltimeterOnly.text}, expect runway {tsRunway.text}.",
                        $"{callsignSpoken}, {atcAlt} {tsAltitudeMsgOnly.speak}{tsAltimeterOnly.speak}, expect runway {tsRunway.speak}.");
                }
                else
                {
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, expect runway {tsRunway.text}.",
                        $"{callsignSpoken}, expect runway {tsRunway.speak}.");
                }
            }
            else
            {
                if (shouldChangeAnnouncedAlt)
                {
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, {atcAlt} {tsAltitudeMsgOnly.text}{tsAltimeterOnly.text}, expect runway {tsRunway.text}.",
                        $"{callsignSpoken}, {atcAlt} {tsAltitudeMsgOnly.speak}{tsAltimeterOnly.speak}, expect runway {tsRunway.speak}.");
                }
                else
                {
                    atcComm.transmission.NewPhrase(
                         $"{callsignText}, expect runway {tsRunway.text}.",
                         $"{callsignSpoken}, expect runway {tsRunway.speak}.");
                }
            }
            // The runway and altimeter always appear in the info box. The altitude appears only
            // when one was assigned.
            atcComm.infoBoxItemData.NewInfoBoxItem("Landing Runway", tsRunway.text);
            if (shouldChangeAnnouncedAlt)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem(capitalizeFirstInSentenceAtc, tsAltitudeMsgOnly.text);
            }
            atcComm.infoBoxItemData.NewInfoBoxItem(altTitle, altimeterText);

            pilotComm = script.NewPilotCommunication();
            // Uses acknowledgeInstruction here, whereas the STAR builders use readback.
            action = pilotComm.NewAction(TargetAircraft, commonData, acknowledgeInstruction, true, "");
            if (region == Phraseology.FAA)
            {
                // When the frequency is not busy, the FAA pilot may also get an "Alright, ..."
                // variant. Random.Range with ints excludes the upper bound, so 0..4 gives a 1-in-5
                // chance.
                if (!this.ControllerAI.AreCommsBusy())
                {
                    if (shouldChangeAnnouncedAlt)
                    {
                        action.transmission.NewPhrase(
                            $"{capitalizeFirstInSentenceAtc} {tsAltitudeMsgOnly.text}, {callsignText}.",
                            $"{capitalizeFirstInSentenceAtc} {tsAltitudeMsgOnly.speak}, {callsignSpoken}.");
                        if (UnityEngine.Random.Range(0, 5) == 0)
                        {
                            action.transmission.NewPhrase(
                            $"Alright, {atcAlt} {tsAltitudeMsgOnly.text}, {callsignText}.",
                            $"Alright, {atcAlt} {tsAltitudeMsgOnly.speak}, {callsignSpoken}.");
                        }
                    }
                    else
                    {
                        action.transmission.NewPhrase(
                            $"Runway {tsRunway.text}, {callsignText}.",
                            $"Runway {tsRunway.speak}, {callsignSpoken}.");
                        if (UnityEngine.Random.Range(0, 5) == 0)
                        {
                            action.transmission.NewPhrase(
                            $"Alright, runway {tsRunway.text}, {callsignText}.",
                            $"Alright, runway {tsRunway.speak}, {callsignSpoken}.");
                        }
                    }
                }
                else
                {
                    if (shouldChangeAnnouncedAlt)
                    {
                        action.transmission.NewPhrase(
                            $"{capitalizeFirstInSentenceAtc} {tsAltitudeMsgOnly.text}, {callsignText}.",
                            $"{capitalizeFirstInSentenceAtc} {tsAltitudeMsgOnly.speak}, {callsignSpoken}.");
                    }
                    else
                    {
                        action.transmission.NewPhrase(
                            $"Runway {tsRunway.text}, {callsignText}.",
                            $"Runway {tsRunway.speak}, {callsignSpoken}.");
                    }
                }
            }
            else
            {
                // Outside FAA regions the pilot also reads back the altimeter whenever it was
                // appended to the altitude.
                if (shouldChangeAnnouncedAlt)
                {
                    action.transmission.NewPhrase(
                        $"{capitalizeFirstInSentenceAtc} {tsAltitudeMsgOnly.text}{tsAltimeterOnly.text}, {callsignText}.",
                        $"{capitalizeFirstInSentenceAtc} {tsAltitudeMsgOnly.speak}{tsAltimeterOnly.speak}, {callsignSpoken}.");
                }
                else
                {
                    action.transmission.NewPhrase(
                        $"Expect runway {tsRunway.text}, {callsignText}.",
                        $"Expect runway {tsRunway.speak}, {callsignSpoken}.");
                }
            }

            // The readback check follows what was said. An announced altitude must appear as an
            // exact number. Otherwise the spoken runway is matched with the Join append rule. On a
            // mismatch the evaluator's ATC response repeats the item.
            if (shouldChangeAnnouncedAlt)
            {
                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword(altitudeMsgText ?? string.Empty, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase($"Negative, {atcAlt} {tsAltitudeMsgOnly.text}", $"Negative, {atcAlt} {tsAltitudeMsgOnly.speak}");
            }
            else
            {
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(tsRunway.speak ?? string.Empty, KeywordParseRule.RunwayExact);
                evaluator.atcResponse.NewPhrase($"runway {tsRunway.text}", $"runway {tsRunway.speak}");
            }
        }

        /// <summary>
        /// Target for no-STAR descents: half of the current altitude rounded to the nearest thousand,
        /// but never below the approach floor. Returns 0 when no floor is known.
        /// </summary>
        private int ComputeNoStarDescentAltitude()
        {
            // No positive floor means no approach or shelf altitude is known, so no altitude is
            // assigned.
            int floor = ComputeNoStarFloor();
            if (floor <= 0)
            {
                return 0; // cannot compute - no instruction
            }

            int currentAlt = Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude);
            // Preferred target: half of the current altitude, rounded to the nearest thousand.
            int halfCruise = currentAlt / 2;
            int snapped = ExtensionMethods.RoundToNearestThousand(halfCruise);

            // Keep at least the floor.
            int chosen = Mathf.Max(snapped, floor);
            if (chosen <= 0)
            {
                return 0;
            }
            // The floor may not be a whole thousand, for example a shelf of 4250. The final
            // rounding gives a hundred-foot value that can be spoken.
            return ExtensionMethods.RoundToNearestHundred(chosen);
        }

        /// <summary>
        /// Lowest altitude a no-STAR descent may be assigned: the highest of the approach's planned
        /// altitude and the shelf altitudes.
        /// </summary>
        private int ComputeNoStarFloor()
        {
            // Uses 0 when no approach is assigned, so only the shelf values count.
            int highestApproachAlt = TargetAircraft.FlightPlan.assignedApproach != null
                ? TargetAircraft.FlightPlan.assignedApproach.ReturnHighestPlannedAltInPath(0, false, true)
                : 0;
            int shelfFromApproach = TargetAircraft.FlightPlan.ReturnShelfAltFromApproach();
            int shelf = TargetAircraft.FlightPlan.shelfAltitide;
            // Takes the highest of the three values. When all are zero or negative, the result is
            // not positive and ComputeNoStarDescentAltitude returns 0.
            return Mathf.Max(highestApproachAlt, Mathf.Max(shelfFromApproach, shelf));
        }

        /// <summary>
        /// Descent instruction for STAR arrivals in ICAO regions, with or without STAR altitude restrictions.
        /// Clears the STAR by name the first time it is spoken.
        /// </summary>
        private void DescendStarICAO(ref Script script, bool useRestrictions, Phraseology region)
        {
            // 0 means no altitude has been picked yet. The fallback after the restriction logic
            // keys on that.
            int lowerAnnounce = 0;
            AircraftStateFlags asf = TargetAircraft.AircraftStateFlags;

            if (useRestrictions)
            {
                // The top STAR restriction decides whether the aircraft is still above the
                // restricted part of the arrival.
                int highestStarRestriction = TargetAircraft.FlightPlan.assignedStar.ReturnHighestPlannedAlt();

                int currAircraftAlt = Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude);
                // Aircraft has come down somewhat, but still has restrictions up top
                if (highestStarRestriction > 0 && currAircraftAlt > highestStarRestriction)
                {
                    // The search starts from the last waypoint passed, falling back to the current
                    // one. It runs on a complete path, not just the STAR, so restrictions beyond
                    // the STAR can be found too.
                    Waypoint last = TargetAircraft.WaypointPath.LastWaypoint;
                    // Fall back to the current waypoint if the last waypoint is invalid.
                    if (last.Equals(Waypoint.invalidWaypoint))
                    {
                        last = TargetAircraft.WaypointPath.CurrentWaypoint;
                    }
                    WaypointPath path = TargetAircraft.FlightPlan.ReturnCompletePath(false, true, false, false);
                    path.SetIndexFromSampleId(last.nameId);
                    // Check for additional descent waypoints after our current position.
                    int altFound = path.ReturnNextWaypointWithRestriction(currAircraftAlt, true, true, true).plannedAlt;

                    // Found altitude restriction further along the path
                    if (altFound > 0)
                    {
                        // A restriction found further on is assigned as a plain altitude. Clearing
                        // useRestrictions switches the phrasing from "descend via STAR" to the
                        // ordinary descend verb.
                        lowerAnnounce = altFound;
                        useRestrictions = false;
                    }
                    // Use the lowest restriction in the STAR
                    else
                    {
                        // ReturnLowestAltRestriction returns -1 when the STAR has no restriction.
                        // Clearing useRestrictions then drops the "via STAR" phrasing and leaves
                        // lowerAnnounce at 0, so the approach fallback below applies.
                        int lowAltitude = TargetAircraft.FlightPlan.assignedStar.ReturnLowestAltRestriction();
                        if (lowAltitude != -1)
                        {
                            lowerAnnounce = lowAltitude;
                        }
                        // No other restrictions found. Fall back to the approach.
                        else
                        {
                            useRestrictions = false;
                        }
                    }
                }
                else
                {
                    // Aircraft either hasn't reached 1st crossing or completed the star. Use the lowest restriction in the STAR
                    int lowAltitude = TargetAircraft.FlightPlan.assignedStar.ReturnLowestAltRestriction();
                    if (lowAltitude != -1)
                    {
                        lowerAnnounce = lowAltitude;
                    }
                    // No STAR restrictions found. Use the approach.
                    else
                    {
                        useRestrictions = false;
                    }
                }

            }
            // Runs when the STAR gave no usable altitude. A plain altitude found further along the
            // path has already set lowerAnnounce and skips this.
            if (!useRestrictions && lowerAnnounce <= 0)
            {
                // Use the highest restriction in the approach, with the shelf altitude as a floor.
                int highestApproachAlt = Mathf.Max(TargetAircraft.FlightPlan.assignedApproach != null
                    ? TargetAircraft.FlightPlan.assignedApproach.ReturnHighestPlannedAltInPath()
                    : 0,
                    TargetAircraft.FlightPlan.shelfAltitide);

                if (highestApproachAlt > 0)
                {
                    // Half the current altitude, rounded to a thousand, but not below the approach
                    // or shelf. Example: 30000 ft with a 4000 ft approach gives 15000. 7000 ft
                    // gives 4000, since half rounds to 4000 or 3000 and cannot go under the 4000
                    // floor.
                    lowerAnnounce = Mathf.Max(ExtensionMethods.RoundToNearestThousand(Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude) / 2), highestApproachAlt);
                }
                else
                {
                    // No approach restrictions: use the next procedure waypoint's planned altitude,
                    // or the shelf altitude.
                    Waypoint currWp = TargetAircraft.WaypointPath.CurrentWaypoint;
                    // Without approach or shelf altitudes, the planned altitude of the next
                    // procedure's first waypoint is used. That is the STAR's first fix while still
                    // on the route, or the approach's first fix once on the STAR.
                    if (currWp.isRoute)
                    {
                        lowerAnnounce = TargetAircraft.FlightPlan.planHasStar
                            ? TargetAircraft.FlightPlan.assignedStar.ReturnFirstWaypointInProcedure().plannedAlt
                            : TargetAircraft.FlightPlan.assignedApproach.ReturnFirstApproachWaypoint().plannedAlt;
                    }
                    else if (currWp.isStar)
                    {
                        lowerAnnounce = TargetAircraft.FlightPlan.assignedApproach != null
                            ? TargetAircraft.FlightPlan.assignedApproach.ReturnFirstApproachWaypoint().plannedAlt
                            : 0;
                    }
                    else
                    {
                        // Neither on the route nor on the STAR: falls back to the shelf values,
                        // rounded to a hundred.
                        int shelfFromApproach = TargetAircraft.FlightPlan.ReturnShelfAltFromApproach();
                        int shelf = TargetAircraft.FlightPlan.shelfAltitide;
                        lowerAnnounce = ExtensionMethods.RoundToNearestHundred(Mathf.Max(shelfFromApproach, shelf));
                    }
                }
            }

            // Assigned before phrasing, so the spoken and displayed altitude is whatever the state
            // flags hold.
            asf.SetAssignedAltitude(lowerAnnounce, useMetricAltitude, TargetAircraft.ReturnRouteBearing());
            asf.lastSpokenAltitude = asf.assignedAltitude;

            TextSpeakPhrase tsAltitudeMSLOnly = StringUtilities.ReturnAltitudeDynamic(asf.assignedAltitude, transAlt, region, out bool didAltimeterSwitch, false, useMetricAltitude);
            string altitudeMsgText = tsAltitudeMSLOnly.text;
            string altimeterText = tsAltimeter.text;
            // Overwrites the shared tsAltimeter with a ", "-prefixed copy or an empty phrase, so
            // the sentences below can append it directly. altimeterText keeps the plain value for
            // the info box.
            tsAltimeter = didAltimeterSwitch ? new TextSpeakPhrase(", " + tsAltimeter.text, ", " + tsAltimeter.speak) : new TextSpeakPhrase(string.Empty);

            string atcAlt = region == Phraseology.FAA ? "descend and maintain" : "descend to";

            string capitalizeFirstInSentenceAtc = StringUtilities.CapitalizeFirstInSentence(atcAlt);
            string atcStarMessage;
            // Restricted phrasing also records that "descend via STAR" was spoken and sets the
            // ViaStarRestricted regime. Plain phrasing uses the stepped-STAR regime.
            if (useRestrictions)
            {
                atcStarMessage = "descend via STAR to";
                asf.hasSpokenDescendViaStar = true;
                TargetAircraft.FlightPlan.arrivalDescentRegime = ArrivalDescentRegime.ViaStarRestricted;
            }
            else
            {
                atcStarMessage = atcAlt;
                TargetAircraft.FlightPlan.arrivalDescentRegime = ArrivalDescentRegime.SteppedStar;
            }
            string starClearanceExtraAtc = string.Empty;
            string starClearanceExtraAtcSpeak = string.Empty;
            string starClearanceNameInfo = string.Empty;
            bool didEmitStarClearance = false;
            // The STAR is cleared by name only once per flight, because hasSpokenClearedStar
            // blocks repeats. The runway is added when known, giving "cleared <STAR> arrival,
            // runway <rwy>, descend to 8000".
            if (TargetAircraft.FlightPlan.planHasStar && !asf.hasSpokenClearedStar)
            {
                TextSpeakPhrase tsStarPhrase = TargetAircraft.FlightPlan.assignedStar.ProcedureName;
                if (!string.IsNullOrEmpty(tsStarPhrase.text))
                {
                    string runwayTextSuffix = string.IsNullOrEmpty(tsRunway.text) ? string.Empty : ", runway " + tsRunway.text;
                    string runwaySpeakSuffix = string.IsNullOrEmpty(tsRunway.speak) ? string.Empty : ", runway " + tsRunway.speak;
                    didEmitStarClearance = true;
                    starClearanceNameInfo = tsStarPhrase.text;
                    starClearanceExtraAtc = "cleared " + tsStarPhrase.text + " arrival" + runwayTextSuffix + ", ";
                    starClearanceExtraAtcSpeak = "cleared " + tsStarPhrase.speak + " arrival" + runwaySpeakSuffix + ", ";
                    asf.hasSpokenClearedStar = true;
                }
            }

            // When the STAR clearance names a runway, the runway is also checked in the readback.
            bool possessesRunway = didEmitStarClearance
                && !string.IsNullOrEmpty(tsRunway.speak);

            // Capitalizes whichever part starts the pilot's sentence: the clearance when one was
            // emitted, otherwise the descend phrase.
            string atcPrefix = didEmitStarClearance ? StringUtilities.CapitalizeFirstInSentence(starClearanceExtraAtc) + atcStarMessage : StringUtilities.CapitalizeFirstInSentence(atcStarMessage);
            string atcPrefixSpeak = didEmitStarClearance ? StringUtilities.CapitalizeFirstInSentence(starClearanceExtraAtcSpeak) + atcStarMessage : StringUtilities.CapitalizeFirstInSentence(atcStarMessage);

            // First descent call: the info box is filled from ReturnInitialDescentInstruction. On
            // later calls, while the aircraft is waiting for a further descent, only the STAR name
            // and runway are shown, and only when the clearance was emitted now.
            if (!asf.waitingCallReadyDescent)
            {

                List<InfoBoxItemData.InfoBoxData> infoData = ReturnInitialDescentInstruction(TargetAircraft, destAirport, tsRunway, commonData).Item3;
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase($"{callsignText}, {starClearanceExtraAtc}{atcStarMessage} {tsAltitudeMSLOnly.text}{tsAltimeter.text}.",
                $"{callsignSpoken}, {starClearanceExtraAtcSpeak}{atcStarMessage} {tsAltitudeMSLOnly.speak}{tsAltimeter.speak}.");
                foreach (InfoBoxItemData.InfoBoxData data in infoData)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem(data.title, data.info);
                }
                atcComm.infoBoxItemData.NewInfoBoxItem(capitalizeFirstInSentenceAtc, tsAltitudeMSLOnly.text);
                if (didAltimeterSwitch)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem(altTitle, altimeterText);
                }

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, readback, true, "");

                action.transmission.NewPhrase(
                    $"{atcPrefix} {tsAltitudeMSLOnly.text}{tsAltimeter.text}, {callsignText}.",
                    $"{atcPrefixSpeak} {tsAltitudeMSLOnly.speak}{tsAltimeter.speak}, {callsignSpoken}.");
                // The readback must contain the exact altitude number. In restricted phrasing,
                // "descend via star" and "via star" are also checked.
                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword(altitudeMsgText ?? string.Empty, KeywordParseRule.NumericExact);
                if (useRestrictions)
                {
                    evaluator.NewKeyword("descend via star", KeywordParseRule.Exact);
                    evaluator.NewKeyword("via star", KeywordParseRule.Exact);
                }
                evaluator.atcResponse.NewPhrase($"Negative, {atcStarMessage} {tsAltitudeMSLOnly.text}", $"Negative, {atcStarMessage} {tsAltitudeMSLOnly.speak}");
                // A runway check is added only when this transmission actually named the runway as
                // part of the STAR clearance.
                if (possessesRunway)
                {
                    evaluator = action.parseEntry.NewEvaluator(
                        priority: 0, key: "",
                        appendRule: ElementAppendRule.Join);
                    evaluator.NewKeyword(tsRunway.speak ?? string.Empty, KeywordParseRule.RunwayExact);
                    evaluator.atcResponse.NewPhrase(
                        $"runway {tsRunway.text}",
                        $"runway {tsRunway.speak}");
                }
            }
            else
            {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase($"{callsignText}, {starClearanceExtraAtc}{atcStarMessage} {tsAltitudeMSLOnly.text}{tsAltimeter.text}.",
                $"{callsignSpoken}, {starClearanceExtraAtcSpeak}{atcStarMessage} {tsAltitudeMSLOnly.speak}{tsAltimeter.speak}.");
                if (didEmitStarClearance)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem("STAR", starClearanceNameInfo);
                    if (!string.IsNullOrEmpty(tsRunway.text))
                    {
                        atcComm.infoBoxItemData.NewInfoBoxItem("Arrival Runway", tsRunway.text);
                    }
                }
                atcComm.infoBoxItemData.NewInfoBoxItem(capitalizeFirstInSentenceAtc, tsAltitudeMSLOnly.text);
                if (didAltimeterSwitch)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem(altTitle, altimeterText);
                }

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, readback, true, "");

                action.transmission.NewPhrase(
                    $"{atcPrefix} {tsAltitudeMSLOnly.text}{tsAltimeter.text}, {callsignText}.",
                    $"{atcPrefixSpeak} {tsAltitudeMSLOnly.speak}{tsAltimeter.speak}, {callsignSpoken}.");
                // Same readback checks as on the first call: the exact altitude, the "via star"
                // wording under restrictions, and the runway when it was cleared.
                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword(altitudeMsgText ?? string.Empty, KeywordParseRule.NumericExact);
                if (useRestrictions)
                {
                    evaluator.NewKeyword("descend via star", KeywordParseRule.Exact);
                    evaluator.NewKeyword("via star", KeywordParseRule.Exact);
                }
                evaluator.atcResponse.NewPhrase($"Negative, {atcStarMessage} {tsAltitudeMSLOnly.text}", $"Negative, {atcStarMessage} {tsAltitudeMSLOnly.speak}");
                if (possessesRunway)
                {
                    evaluator = action.parseEntry.NewEvaluator(
                        priority: 0, key: "",
                        appendRule: ElementAppendRule.Join);
                    evaluator.NewKeyword(tsRunway.speak ?? string.Empty, KeywordParseRule.RunwayExact);
                    evaluator.atcResponse.NewPhrase(
                        $"runway {tsRunway.text}",
                        $"runway {tsRunway.speak}");
                }
            }
        }

        /// <summary>
        /// Descent via a STAR with altitude restrictions in FAA regions.
        /// </summary>
        private void DescendStarWithRestrictionsFAA(ref Script script)
        {
            StringBuilder atcPhrase = new StringBuilder();
            StringBuilder atcPhraseSpeak = new StringBuilder();
            List<InfoBoxItemData.InfoBoxData> infoBoxData = new List<InfoBoxItemData.InfoBoxData>();

            TextSpeakPhrase tsStarName = TargetAircraft.FlightPlan.assignedStar.ProcedureName;
            // The aircraft is given the STAR's lowest restriction as its assigned altitude. When
            // the STAR reports none (-1), the previous assignment stays. No altitude is spoken
            // either way.
            int lowestStarAlt = TargetAircraft.FlightPlan.assignedStar.ReturnLowestAltRestriction();
            if (lowestStarAlt != -1)
            {
                TargetAircraft.AircraftStateFlags.SetAssignedAltitude(lowestStarAlt, useMetricAltitude, TargetAircraft.ReturnRouteBearing());
            }
            TargetAircraft.AircraftStateFlags.hasSpokenDescendViaStar = true;
            TargetAircraft.FlightPlan.arrivalDescentRegime = ArrivalDescentRegime.ViaStarRestricted;

            // Phrase shape: "descend via <STAR> arrival", followed in the transmission by the
            // runway and the altimeter setting.
            atcPhrase.Append("descend via " + tsStarName.text + " arrival");
            atcPhraseSpeak.Append("descend via " + tsStarName.speak + " arrival");
            infoBoxData.Add(new InfoBoxItemData.InfoBoxData("Descend Via", tsStarName.text ?? string.Empty));

            TextSpeakPhrase atcStarInfo = new TextSpeakPhrase(atcPhrase.ToString(), atcPhraseSpeak.ToString());

            atcComm = script.NewAtcCommunication();
            // The plain altimeter text is spoken here. This builder runs instead of
            // DescendStarICAO, so tsAltimeter has not been prefixed.
            atcComm.transmission.NewPhrase($"{callsignText}, {atcStarInfo.text}, runway {tsRunway.text}, {tsAltimeter.text}.",
                $"{callsignSpoken}, {atcStarInfo.speak}, runway {tsRunway.speak}, {tsAltimeter.speak}.");
            foreach (InfoBoxItemData.InfoBoxData data in infoBoxData)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem(data.title, data.info);
            }
            atcComm.infoBoxItemData.NewInfoBoxItem("Landing Runway", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem(altTitle, tsAltimeter.text);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, readback, true, "");
            // The "Alright" variant (1 in 5) is offered only when the frequency is not busy.
            if (!this.ControllerAI.AreCommsBusy())
            {
                action.transmission.NewPhrase($"{StringUtilities.CapitalizeFirstInSentence(atcStarInfo.text)}, runway {tsRunway.text}, {tsAltimeter.text}, {callsignText}.",
                    $"{atcStarInfo.speak}, runway {tsRunway.speak}, {tsAltimeter.speak}, {callsignSpoken}.");
                if (UnityEngine.Random.Range(0, 5) == 0)
                {
                    action.transmission.NewPhrase($"Alright, {atcStarInfo.text}, runway {tsRunway.text}, {tsAltimeter.text}, {callsignText}.",
                   $"Alright, {atcStarInfo.speak}, runway {tsRunway.speak}, {tsAltimeter.speak}, {callsignSpoken}.");
                }
            }
            else
            {
                action.transmission.NewPhrase($"{StringUtilities.CapitalizeFirstInSentence(atcStarInfo.text)}, runway {tsRunway.text}, {tsAltimeter.text}, {callsignText}.",
                    $"{atcStarInfo.speak}, runway {tsRunway.speak}, {tsAltimeter.speak}, {callsignSpoken}.");
            }

            // Any of these descend/via words can satisfy the first check. On a miss, ATC repeats
            // the descend-via phrase. A second joined evaluator checks the exact runway.
            evaluator = action.parseEntry.NewEvaluator(
                priority: 0, key: "",
                appendRule: ElementAppendRule.Join);
            evaluator.NewKeyword("descend via", KeywordParseRule.Exact);
            evaluator.NewKeyword("descend", KeywordParseRule.Exact);
            evaluator.NewKeyword("descent", KeywordParseRule.Exact);
            evaluator.NewKeyword("descending", KeywordParseRule.Exact);
            evaluator.NewKeyword("via", KeywordParseRule.Exact);

            evaluator.atcResponse.NewPhrase(atcStarInfo.text ?? string.Empty, atcStarInfo.speak ?? string.Empty);

            evaluator = action.parseEntry.NewEvaluator(
                priority: 0, key: "",
                appendRule: ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak ?? string.Empty, KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase($"runway {tsRunway.text}", $"runway {tsRunway.speak}");
        }

        /// <summary>
        /// Descent via a STAR without altitude restrictions in FAA regions.
        /// </summary>
        private void DescendStarNoRestrictionsFAA(ref Script script)
        {
            AircraftStateFlags asf = TargetAircraft.AircraftStateFlags;
            // Unrestricted FAA STAR: the pilot may start down when they choose, so the regime is
            // StarPilotsDiscretion.
            TargetAircraft.FlightPlan.arrivalDescentRegime = ArrivalDescentRegime.StarPilotsDiscretion;

            int currentAlt = Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude);
            int highestApproachAlt = TargetAircraft.FlightPlan.assignedApproach != null
                ? TargetAircraft.FlightPlan.assignedApproach.ReturnHighestPlannedAltInPath(currentAlt)
                : 0;
            WaypointPath starPath = TargetAircraft.FlightPlan.assignedStar.Path;

            // Recomputes planned altitudes along the STAR between the approach altitude and the
            // current altitude. The complete path is then invalidated, so paths built from the
            // STAR's old altitudes are not reused.
            starPath.CalculateAltitudesOnPath(highestApproachAlt, currentAlt, highestApproachAlt, true);
            TargetAircraft.FlightPlan.InvalidateCompletePath();
            Waypoint currWaypoint = TargetAircraft.WaypointPath.CurrentWaypoint;
            string currWaypointNameId = currWaypoint.nameId;

            // Positions the STAR path at the aircraft's current waypoint, so the search below only
            // looks ahead.
            starPath.SetIndexFromSampleId(currWaypointNameId);
            TextSpeakPhrase tsStarName = TargetAircraft.FlightPlan.assignedStar.ProcedureName;
            Waypoint firstStarWp;
            // The "after <fix>" part names the current waypoint when already on the STAR,
            // otherwise the STAR's first fix.
            if (currWaypoint.isStar)
            {
                firstStarWp = currWaypoint;
            }
            else
            {
                firstStarWp = TargetAircraft.FlightPlan.assignedStar.ReturnFirstWaypointInProcedure();
            }

            // Takes the next waypoint ahead whose planned altitude is below the aircraft. Its id
            // is recorded as the point the descent is cleared to.
            Waypoint lowestAvailable = starPath.ReturnNextWaypointWithPlannedAlt(currentAlt, false, true);
            // Example: a planned 11400 rounds to 11000. If the approach needs 12000, the clamp
            // raises it to 12000.
            int roundedDown = ExtensionMethods.RoundToNearestThousand(lowestAvailable.plannedAlt);
            // Clamp: don't announce a descent level lower than the approach threshold.
            roundedDown = Mathf.Max(roundedDown, highestApproachAlt);
            asf.SetAssignedAltitude(roundedDown, useMetricAltitude, TargetAircraft.ReturnRouteBearing());
            asf.lastSpokenAltitude = asf.assignedAltitude;
            asf.clearedDescentWaypointId = lowestAvailable.nameId;
            TextSpeakPhrase tsAlt;
            bool didAltimeterSwitch;

            tsAlt = StringUtilities.ReturnAltitudeDynamic(asf.assignedAltitude, transAlt, region, out didAltimeterSwitch, false, useMetricAltitude);
            // Produces "after <fix>, cleared via <STAR>, descend at pilot's discretion, maintain
            // 11000", followed by the altimeter setting.
            string atcAlt = region == Phraseology.FAA ? "descend at pilot's discretion, maintain" : "descend to";
            TextSpeakPhrase atcInfo = new TextSpeakPhrase($"after {firstStarWp.nameId}, cleared via {tsStarName.text}, {atcAlt} {tsAlt.text}",
                $"after {firstStarWp.nameSpoken}, cleared via {tsStarName.speak}, {atcAlt} {tsAlt.speak}");
            string extraIcao = region == Phraseology.FAA ? "At and Maintain" : "At Altitude";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, {atcInfo.text}, {tsAltimeter.text}.",
                $"{callsignSpoken}, {atcInfo.speak}, {tsAltimeter.speak}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared Via", tsStarName.text);
            atcComm.infoBoxItemData.NewInfoBoxItem(extraIcao, tsAlt.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Landing Runway", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem(altTitle, tsAltimeter.text);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, readback, true, "");
            if (!this.ControllerAI.AreCommsBusy())
            {
                action.transmission.NewPhrase($"{StringUtilities.CapitalizeFirstInSentence(atcInfo.text)}, {tsAltimeter.text}, {callsignText}."
                    , $"{StringUtilities.CapitalizeFirstInSentence(atcInfo.speak)}, {tsAltimeter.speak}, {callsignSpoken}.");
                if (UnityEngine.Random.Range(0, 5) == 0)
                {
                    action.transmission.NewPhrase($"Alright, {atcInfo.text}, {tsAltimeter.text}, {callsignText}.",
                   $"Alright, {atcInfo.speak}, {tsAltimeter.speak}, {callsignSpoken}.");
                }
            }
            else
            {
                action.transmission.NewPhrase($"{StringUtilities.CapitalizeFirstInSentence(atcInfo.text)}, {tsAltimeter.text}, {callsignText}.",
                    $"{StringUtilities.CapitalizeFirstInSentence(atcInfo.speak)}, {tsAltimeter.speak}, {callsignSpoken}.");
            }

            // Only the exact altitude number is checked in the readback. On a mismatch ATC repeats
            // the whole clearance.
            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword(tsAlt.text ?? string.Empty, KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase(atcInfo.text ?? string.Empty, atcInfo.speak ?? string.Empty);
        }
    }
}
