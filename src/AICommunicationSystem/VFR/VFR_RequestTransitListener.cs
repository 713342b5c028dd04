/*
 * Decides, on each evaluation of a controller AI, whether to answer a VFR aircraft's request to
 * transit controlled airspace, and returns the script to play and the aircraft it concerns.
 * OnEvaluate first works through the controller's pending requests (cancellation, US request,
 * UK/AU request, pass-message). If the frequency is free, it then scans controlled player VFR
 * aircraft to resume held clearances, confirm squawks and run the US Class B incursion guard. A
 * transit's progress lives in AircraftStateFlags: vfrTransitCommValue ties it to the frequency
 * that accepted it, and the awaiting/pending flags carry it across evaluations.
 * ReturnRequestActions builds the player's menu from the same flags, including the entry/exit VRP
 * submenu whose picks are applied on the pass-message path. The VRP helpers pick an entry by
 * compass sector and an exit on the far side of the field by a score.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Instances are created as assets from the Unity Create menu under this path.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Approach/Request Transit Listener")]
    public class VFR_RequestTransitListener : AITaskBase
    {
        /// <summary>
        /// Flat range from the airport, used only when no zone-family distance can be computed; it
        /// is compared against TransformUtilities.WorldCoordDistanceMilesFloat.
        /// </summary>
        private const float maxTransitRequestDistanceNm = 50f;
        /// <summary>
        /// VRPs whose distanceNm is under this value are skipped by every helper here that filters
        /// on distanceNm: sector search, exit scoring, name lookup and the submenu list.
        /// </summary>
        private const float minTransitVrpNm = 2f;
        /// <summary>
        /// A descent below the shelf is offered only if the shelf floor is at least this many feet
        /// above field elevation.
        /// </summary>
        private const int violationDescendMinShelfAglFt = 1000;
        /// <summary>
        /// The aircraft may be at most this many feet above the shelf floor for the descent option
        /// to be offered.
        /// </summary>
        private const int violationDescendMaxAboveFloorFt = 1500;
        /// <summary>
        /// Lateral margin passed to the inside test when deciding whether the aircraft is clear of
        /// the complex; the violation entry test uses zero margins.
        /// </summary>
        private const float violationClearLateralNm = 1f;
        /// <summary>
        /// Vertical margin that pairs with violationClearLateralNm in the clear-of test.
        /// </summary>
        private const double violationClearVerticalFt = 300d;
        /// <summary>
        /// Random.value is compared with "less than", so about one clearance in three asks for
        /// transit reports.
        /// </summary>
        private const float transitReportInstructionChance = 0.34f;
        /// <summary>
        /// US Class C requests are range-checked only as a flat distance from the airport against
        /// this value.
        /// </summary>
        private const float usCharlieOuterAreaNm = 20f;
        /// <summary>
        /// Flat fallback ranges for US surfaces when the distance to the complex volumes cannot be
        /// computed: Bravo uses 35, every other surface 15.
        /// </summary>
        private const float usBravoFallbackRangeNm = 35f;
        private const float usDeltaFallbackRangeNm = 15f;
        /// <summary>
        /// Added to the aircraft's own distance from the field to cap entry VRP distance; for
        /// example, an aircraft 8 miles out may be given entry VRPs up to 10 miles from the field.
        /// </summary>
        private const float entryAheadSlackMiles = 2f;

        /// <summary>
        /// Returns (handled, script, aircraft). The first branch that matches returns at once, so
        /// at most one transmission is produced per evaluation. US controllers qualify through
        /// IsUsTransitController, which also fills usAssoc; other controllers must be zone
        /// controllers in the UK or AU region.
        /// </summary>
        override public (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            bool isUS = atcAI.VFRAIRegion == ControllerAI.AIRegion.US;

            // Stays default outside the US; every read of it further down sits behind an isUS
            // check or inside the US request branch.
            UsAirspaceInfo usAssoc = default;
            if (isUS)
            {
                if (!IsUsTransitController(atcAI, out usAssoc))
                    return (false, null, null);
            }
            else
            {
                if (!IsZoneController(atcAI)) return (false, null, null);
                if (!IsTransitRegion(atcAI)) return (false, null, null);
            }

            // Requests from null or non-VFR aircraft are skipped. A request of any type not
            // handled below falls through to the next one, and the first handled request ends the
            // evaluation.
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];
                Aircraft aircraft = request.Aircraft;
                if (aircraft == null || !aircraft.AircraftStateFlags.isVfr) continue;

                AircraftStateFlags flags = aircraft.AircraftStateFlags;

                //Cancellation of the transit request
                if (request is VFR_CancelTransitRequest)
                {
                    // Every branch that answers a request passes it to HandleRequest before
                    // returning its script.
                    atcAI.HandleRequest(request);
                    return (true, new VFR_TransitCancelAckScript(aircraft, atcAI, isProxy), aircraft);
                }

                //US transit request - goes straight to clearance, no separate message stage
                if (request is VFR_RequestTransitRequest && isUS)
                {
                    // A US request out of range is refused with its rounded distance. The surface
                    // class given to the rejection is Uncontrolled rather than usAssoc's class.
                    if (!IsWithinUsTransitRequestRange(aircraft, atcAI, usAssoc, out int fmDist))
                    {
                        atcAI.HandleRequest(request);
                        return (true, new VFR_TransitRejectionScript(aircraft, atcAI, isProxy, VFR_TransitRejectionScript.Reason.OutOfRange, fmDist, UsSurfaceClass.Uncontrolled), aircraft);
                    }
                    // If another frequency still owns this aircraft's transit, its stale state is
                    // reset so this controller can take the request over.
                    if (!string.IsNullOrEmpty(flags.vfrTransitCommValue) && !IsTransitOwner(atcAI, flags))
                        flags.ResetZoneTransitState();

                    // Sets requestedFlightServiceType if the same transmission asked for a flight
                    // service. It must run before the clearance is built, because IssueClearance
                    // reads that field on the UK/AU path.
                    DetectCoRequestedService(aircraft, atcAI);
                    // Claims ownership: IsTransitOwner compares later frequencies with this value,
                    // and only the owner may resume or cancel the transit.
                    flags.vfrTransitCommValue = atcAI.CommDetails.commValue;
                    atcAI.HandleRequest(request);

                    //Congestion state - refuse before any number is given
                    if (AirspaceCongestion.IsSustainedBusy(atcAI))
                        return (true, new VFR_TransitRejectionScript(aircraft, atcAI, isProxy, VFR_TransitRejectionScript.Reason.Congestion, 0, usAssoc.surfaceClass), aircraft);

                    // When the frequency is busy, the transit is parked as pending and resumed by
                    // the second pass. Bravo always gets UsBravoStandby. Otherwise a congestion
                    // tier of Busy or higher gives a standby without callsign, and a lower tier
                    // gives one with callsign. The aircraft is announced only when a callsign is
                    // used.
                    if (atcAI.AreCommsBusy())
                    {
                        flags.vfrTransitPendingClearance = true;
                        VFR_TransitStandbyScript.Mode standbyMode = usAssoc.surfaceClass == UsSurfaceClass.Bravo
                            ? VFR_TransitStandbyScript.Mode.UsBravoStandby
                            : (AirspaceCongestion.CurrentTier(atcAI) >= AirspaceCongestion.Tier.Busy
                                ? VFR_TransitStandbyScript.Mode.UsNoCallsignStandby
                                : VFR_TransitStandbyScript.Mode.UsCallsignStandby);
                        if (standbyMode != VFR_TransitStandbyScript.Mode.UsNoCallsignStandby)
                            atcAI.AnnounceAircraft(aircraft);
                        return (true, new VFR_TransitStandbyScript(aircraft, atcAI, isProxy, standbyMode), aircraft);
                    }

                    // No standby is needed, so the pending flag is cleared and clearance
                    // processing starts at once; ProceedToClearance announces the aircraft again.
                    atcAI.AnnounceAircraft(aircraft);
                    flags.vfrTransitPendingClearance = false;
                    return ProceedToClearance(aircraft, atcAI, isProxy);
                }

                //Transit request - the pilot is asked to pass his message
                if (request is VFR_RequestTransitRequest)
                {
                    // The UK/AU range test accepts 5 or less from the zone family boundary, or
                    // falls back to a flat distance from the airport.
                    if (!IsWithinTransitRequestRange(aircraft, atcAI, out int distToZoneNm))
                    {
                        atcAI.HandleRequest(request);
                        return (true, new VFR_TransitRejectionScript(aircraft, atcAI, isProxy, VFR_TransitRejectionScript.Reason.OutOfRange, distToZoneNm, UsSurfaceClass.Uncontrolled), aircraft);
                    }

                    //The previous owner is no longer speaking - allow replacement
                    if (!string.IsNullOrEmpty(flags.vfrTransitCommValue) && !IsTransitOwner(atcAI, flags))
                        flags.ResetZoneTransitState();

                    DetectCoRequestedService(aircraft, atcAI);

                    // The awaiting-message flag makes ReturnRequestActions offer the pass-message
                    // and cancel actions, and later the VRP submenu, to the owning frequency.
                    flags.vfrTransitAwaitingMessage = true;
                    flags.vfrTransitCommValue        = atcAI.CommDetails.commValue;
                    atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(request);
                    return (true, new VFR_TransitPassMessageScript(aircraft, atcAI, isProxy, false), aircraft);
                }

                //Pass-message
                if (request is VFR_PassTransitMessageRequest)
                {
                    // Leaving the message stage also hides the VRP submenu, so the menu falls back
                    // to the plain cancel option while the request is pending.
                    flags.vfrTransitAwaitingMessage = false;
                    flags.showTransitVrpSubMenu = false;

                    // The routing is built in layers, each overriding the one before: automatic
                    // VRPs from the aircraft's position, then VRPs spoken after "via", then
                    // submenu choices. ApplyChosenVrps leaves either a full distinct pair or none,
                    // and that result is stamped on the flags.
                    AirportVRP rEntry, rExit;
                    ResolveTransitVrps(aircraft, atcAI.Airport, out rEntry, out rExit);
                    TryParseRequestedVrps(atcAI, ref rEntry, ref rExit);
                    ApplyChosenVrps(atcAI.Airport, flags, ref rEntry, ref rExit);
                    StampTransitRouting(flags, rEntry, rExit);

                    atcAI.HandleRequest(request);

                    //Congestion state - refuse before any number is given
                    if (AirspaceCongestion.IsSustainedBusy(atcAI))
                        return (true, new VFR_TransitRejectionScript(aircraft, atcAI, isProxy, VFR_TransitRejectionScript.Reason.Congestion, 0, UsSurfaceClass.Uncontrolled), aircraft);

                    // A busy frequency on the UK/AU path always gets the remain-outside standby.
                    // The second pass resumes the request through vfrTransitPendingClearance.
                    if (atcAI.AreCommsBusy())
                    {
                        flags.vfrTransitPendingClearance = true;
                        return (true, new VFR_TransitStandbyScript(aircraft, atcAI, isProxy, VFR_TransitStandbyScript.Mode.UkRemainOutside), aircraft);
                    }

                    flags.vfrTransitPendingClearance = false;
                    return ProceedToClearance(aircraft, atcAI, isProxy);
                }
            }

            // Resumption only happens when the frequency is free, so a held request waits as long
            // as comms stay busy.
            if (atcAI.AreCommsBusy()) return (false, null, null);

            //Second pass: resume a transit request held during a busy period, by scanning all player
            //VFR aircraft already controlled by this controller
            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                // The second pass covers only player aircraft; AI aircraft in the controlled list
                // are skipped.
                Aircraft aircraft = atcAI.VFR_ControlledAircraft[i];
                if (aircraft == null || !aircraft.IsPlayer) continue;
                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                if (!flags.isVfr) continue;

                // The ownership gate applies only to held transits. An aircraft with neither flag
                // set still reaches the violation guard, whoever owns it.
                if (flags.vfrTransitPendingClearance || flags.vfrTransitAwaitingSquawk)
                {
                    //Only the original requester may resume
                    if (IsTransitOwner(atcAI, flags) == false) continue;
                }

                //Pending clearance resume
                if (flags.vfrTransitPendingClearance)
                {
                    flags.vfrTransitPendingClearance = false;
                    return ProceedToClearance(aircraft, atcAI, isProxy);
                }

                //Transponder settled
                if (flags.vfrTransitAwaitingSquawk)
                {
                    // If an ident was rolled in ProceedToClearance, the check also expects the
                    // ident. If the transponder is not yet set, control falls through to the
                    // violation guard and the squawk is checked again on a later evaluation.
                    if (flags.usIdentRequested ? aircraft.CheckTransponderWithIdent(usDeltaFallbackRangeNm) : aircraft.CheckTransponder())
                    {
                        flags.vfrTransitAwaitingSquawk = false;
                        return (true, IssueClearance(aircraft, atcAI, isProxy), aircraft);
                    }
                }

                //US violation guard - an airborne VFR aircraft without any clearance inside the
                //associated Class B complex
                if (isUS
                    && !aircraft.AircraftData.IsOnGround
                    && !flags.hasZoneTransitClearance
                    && !flags.usVfrDepartureClearanceIssued
                    && !flags.hasVFRClearance
                    && !flags.hasVfrZoneClearance
                    && flags.flightServiceType != AircraftStateFlags.FlightServiceType.FlightFollowing)
                {
                    // The complex to guard is the airport's Bravo surface area or, failing that,
                    // its Bravo shelf; with neither, no guard runs.
                    string cArea = usAssoc.surfaceClass == UsSurfaceClass.Bravo ? usAssoc.surfaceAreaName
                        : (usAssoc.shelfClass == AirspaceClass.B ? usAssoc.shelfName : null);
                    if (!string.IsNullOrEmpty(cArea))
                    {
                        // Only a result that produced a script ends the scan; otherwise the loop
                        // moves on to the next aircraft.
                        var cr = EvaluateBravoViolation(aircraft, atcAI, isProxy,
                            UsAirspaceClassification.GetComplexVolumes(cArea, AirspaceClass.B),
                            UsAirspaceClassification.SpokenComplexName(cArea), cArea);
                        if (cr.Item1) return cr;
                    }
                }
            }

            // No request was answered and no controlled aircraft needed a call.
            return (false, null, null);
        }

        //US Class B incursion guard: reports the violation once with an exit heading, then reports
        //the aircraft clear of the complex once it has left it
        internal static (bool, ScriptGenerator, Aircraft) EvaluateBravoViolation(
            Aircraft aircraft, ControllerAI atcAI, bool isProxy,
            IReadOnlyList<AirspaceVolume> volumes, string spokenName, string complexDbName = null)
        {
            // Works as a two-state machine on usAirspaceViolationCalled. While it is false, an
            // aircraft inside the volumes gets a violation call with an exit heading, and the flag
            // is set. While it is true, the only call is a clear-of once the aircraft is outside
            // the volumes plus margins; that clears the flag and re-arms the guard. Once
            // usFfBravoCleared is set for a named complex, that complex is never called up again.
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            // With no volumes to test, nothing can be inside, so no call is made.
            if (volumes == null || volumes.Count == 0) return (false, null, null);

            //Already cleared of exactly this complex - do not call it up again
            if (flags.usFfBravoCleared &&
                !string.IsNullOrEmpty(complexDbName) && flags.usFfBravoComplexName == complexDbName)
                return (false, null, null);

            WorldCoordinate pos = aircraft.WorldPosition.worldCoord;
            double acAlt = aircraft.AircraftData.Altitude;

            // Violation stage. Any failure below returns without setting the flag, so the check
            // simply runs again on the next evaluation.
            if (!flags.usAirspaceViolationCalled)
            {
                bool overComplex;
                // The inside test uses zero lateral and vertical margins, so only a real incursion
                // triggers the call.
                if (!AirspaceProximity.TryIsInsideVolumes(volumes, pos, acAlt, 0f, 0d, out overComplex) || !overComplex)
                    return (false, null, null);

                float exitBearing, clearanceDistNm;
                int shelfFloorFt;
                // Gives the true bearing of the way out, the distance to clear and the floor of
                // the shelf above the aircraft's position.
                if (!AirspaceProximity.TryGetExitVectorFromVolumes(volumes, pos, acAlt,
                        out exitBearing, out clearanceDistNm, out shelfFloorFt))
                    return (false, null, null);

                //A descent below the shelf is only offered when the floor is at least 1000 feet above
                //the field and within 1500 feet below the aircraft
                int fieldElev = atcAI.Airport != null ? atcAI.Airport.elevationFeet : 0;
                // Rounds the floor minus 100 down to a multiple of 500 by integer division; for
                // example, a 3000 ft floor gives 2900 / 500 = 5, so 2500, and a 4100 ft floor
                // gives 4000.
                int shelfAglFt = ((shelfFloorFt - 100) / 500) * 500;
                // Example: field at 500 ft, floor 3000 ft, aircraft at 4000 ft: 3000 ≥ 1500, 4000
                // − 3000 = 1000 ≤ 1500, and the rounded 2500 ≥ 500, so the flag is true. An
                // aircraft below the floor also passes the middle test, because the difference is
                // negative.
                bool climbApplicable = shelfFloorFt >= fieldElev + violationDescendMinShelfAglFt
                    && acAlt - shelfFloorFt <= violationDescendMaxAboveFloorFt
                    && shelfAglFt >= 500;

                // The true exit bearing is converted to magnetic with the aircraft's declination,
                // rounded to an integer and then to a multiple of ten. A result of zero or less is
                // spoken as 360.
                int magExitHdg = ExtensionMethods.RoundToNearestTen(Mathf.RoundToInt(
                    PositionUtilities.AdjustHeadingWithDeclination(exitBearing, aircraft.ReturnMagneticDeclination())));
                if (magExitHdg <= 0) magExitHdg = 360;
                // A negative signed difference from the current magnetic heading means turning
                // left; for example, heading 090 to exit 040 gives −50, so left.
                bool turnLeft = Mathf.DeltaAngle(aircraft.AircraftData.HeadingMagnetic, magExitHdg) < 0f;

                flags.usAirspaceViolationCalled = true; //set before announcing - never overlapping reports
                return (true, new US_VFR_BravoViolationScript(aircraft, atcAI, isProxy,
                    US_VFR_BravoViolationScript.Mode.Violation, spokenName,
                    climbApplicable, shelfAglFt, magExitHdg, turnLeft), aircraft);
            }

            //Clear-of notification
            string clearName  = spokenName;
            bool insideNow;
            // The clear-of test pads the volumes by 1 nm laterally and 300 ft vertically, so an
            // aircraft just at the edge is not reported clear. If the test itself fails, the flag
            // stays set and no call is made.
            if (AirspaceProximity.TryIsInsideVolumes(volumes, pos, acAlt, violationClearLateralNm, violationClearVerticalFt, out insideNow) && !insideNow)
            {
                flags.usAirspaceViolationCalled = false;
                return (true, new US_VFR_BravoViolationScript(aircraft, atcAI, isProxy, US_VFR_BravoViolationScript.Mode.ClearOf, clearName, false, 0, 0, false), aircraft);
            }
            return (false, null, null);
        }

        //Successful clearance processing shared by the direct, released and resumed paths
        private static (bool, ScriptGenerator, Aircraft) ProceedToClearance(Aircraft aircraft, ControllerAI atcAI, bool isProxy)
        {
            // US Delta surfaces are cleared without a squawk. Bravo surfaces with no Bravo on the
            // aircraft's track get the below-Bravo script. Every other case, including all UK/AU
            // requests, allocates a squawk and clears only once the transponder matches.
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            atcAI.AnnounceAircraft(aircraft);

            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US)
            {
                // The classification is recomputed from the airport here, because the resume path
                // calls this method without usAssoc.
                UsSurfaceClass surfaceClass = UsAirspaceClassification.Classify(atcAI.Airport).surfaceClass;
                if (surfaceClass == UsSurfaceClass.Delta)
                    return (true, IssueClearance(aircraft, atcAI, isProxy), aircraft);

                if (surfaceClass == UsSurfaceClass.Bravo)
                {
                    //No Bravo on the aircraft's track - the transit is flown below the Bravo
                    if (string.IsNullOrEmpty(VFR_FlightServiceListener.FindBravoOnTrack(aircraft, aircraft.AircraftData.Altitude, out int skipActive)))
                    {
                        bool ffUnderTwoWay = flags.flightServiceType != AircraftStateFlags.FlightServiceType.None
                            && flags.flightServiceCommValue == atcAI.CommDetails.commValue;
                        return (true, new US_VFR_TransitBelowBravoScript(aircraft, atcAI, isProxy, ffUnderTwoWay), aircraft);
                    }
                }
            }

            //No squawk yet - allocate a service code
            if (!flags.HasAssignedSquawk || FrequencyManagement.FlightServiceSquawkPool.IsConspicuityCode(flags.assignedSquawk))
                flags.assignedSquawk = FrequencyManagement.FlightServiceSquawkPool.GetServiceSquawk(atcAI.VFRAIRegion);

            // An aircraft already on the code is cleared at once. Otherwise
            // vfrTransitAwaitingSquawk lets the second pass clear it once the transponder settles.
            if (aircraft.CheckTransponder())
                return (true, IssueClearance(aircraft, atcAI, isProxy), aircraft);

            flags.vfrTransitAwaitingSquawk = true;
            // The ident roll is stored on the flags so the second pass knows whether to require an
            // ident when checking the transponder.
            flags.usIdentRequested = VFR_FlightServiceListener.RollIdentRequest(atcAI);
            return (true, new VFR_TransitSquawkScript(aircraft, atcAI, isProxy), aircraft);
        }

        private static ScriptGenerator IssueClearance(Aircraft aircraft, ControllerAI atcAI, bool isProxy)
        {
            // Setting these two flags makes ReturnRequestActions return null for this aircraft, so
            // the player gets no further transit request or cancel option.
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            flags.hasZoneTransitClearance = true;
            flags.isTransitingZone        = true;

            //US: no reporting points
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US)
            {
                // Stamping a null pair empties the VRP names and marks the entry as already
                // reported, so no report is expected.
                flags.transitReportsRequired = false;
                StampTransitRouting(flags, null, null);
                atcAI.AnnounceAircraft(aircraft);
                return new US_VFR_TransitClearanceScript(aircraft, atcAI, isProxy,
                    UsAirspaceClassification.Classify(atcAI.Airport).surfaceClass);
            }

            //Reporting instruction - rolled once on clearance, never re-rolled
            flags.transitReportsRequired = UnityEngine.Random.value < transitReportInstructionChance;

            // True when DetectCoRequestedService found a Traffic or Basic request, or a
            // flight-following request outside the UK, in the transit call.
            bool flightsMode = flags.requestedFlightServiceType != AircraftStateFlags.FlightServiceType.None;

            return new VFR_TransitClearanceScript(aircraft, atcAI, isProxy, flightsMode);
        }

        //Stores the transit routing on the aircraft; without a full entry/exit pair nothing is to be reported
        private static void StampTransitRouting(AircraftStateFlags flags, AirportVRP entry, AirportVRP exit)
        {
            // Submenu choices are cleared on every stamp, so they cannot leak into a later
            // request, and the exit report always starts unreported.
            flags.transitChosenEntryVrpName = string.Empty;
            flags.transitChosenExitVrpName = string.Empty;
            flags.hasReportedTransitExit = false;
            // Coordinates are stored only for a full pair; the entry report is then expected.
            if (entry != null && exit != null)
            {
                flags.transitVrpEntryName = entry.DisplayName;
                flags.transitVrpEntryLat = entry.VRP.latitude;
                flags.transitVrpEntryLon = entry.VRP.longitude;
                flags.transitVrpExitName = exit.DisplayName;
                flags.transitVrpExitLat = exit.VRP.latitude;
                flags.transitVrpExitLon = exit.VRP.longitude;
                flags.hasReportedTransitEntry = false;
            }
            else
            {
                flags.transitVrpEntryName = string.Empty;
                flags.transitVrpExitName = string.Empty;
                flags.hasReportedTransitEntry = true; //nothing to report
            }
        }

        //Applies choices from the "Select Via" submenu to the re-derived entry/exit VRPs
        private static void ApplyChosenVrps(Airport airport, AircraftStateFlags flags, ref AirportVRP entry, ref AirportVRP exit)
        {
            // A chosen entry replaces whatever was derived or spoken, and its exit is recomputed
            // automatically, discarding any spoken exit. A name that FindVrpByName cannot match,
            // including VRPs under 2 from the field, leaves the earlier routing untouched.
            if (!string.IsNullOrEmpty(flags.transitChosenEntryVrpName))
            {
                AirportVRP chosen = FindVrpByName(airport, flags.transitChosenEntryVrpName);
                if (chosen != null)
                {
                    entry = chosen;
                    exit = ResolveExitForEntry(airport, entry);
                }
            }

            //If the pilot chose a specific exit, override automatic exit resolution.
            if (!string.IsNullOrEmpty(flags.transitChosenExitVrpName))
            {
                // A chosen exit wins over the automatic one unless it is the entry itself.
                AirportVRP chosenExit = FindVrpByName(airport, flags.transitChosenExitVrpName);
                if (chosenExit != null && chosenExit != entry) exit = chosenExit;
            }

            //Safety net for manual menu selections - never issue a same-fix or partial transit.
            if (entry != null && exit != null && entry == exit) exit = null;
            // A half route is dropped entirely, so StampTransitRouting never receives only an
            // entry or only an exit.
            if (entry == null || exit == null)
            {
                entry = null;
                exit = null;
            }
        }

        //Reveals the transit controller's menu only when the player can actually make the request
        override public List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // The US menu offers a transit only to airborne VFR aircraft, on a controller that
            // IsUsTransitController accepts, with no transit or other VFR service open. There is
            // no message or VRP stage.
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US)
            {
                if (!aircraft.AircraftStateFlags.isVfr) return null;
                if (aircraft.AircraftData.IsOnGround) return null;
                if (!IsUsTransitController(atcAI, out UsAirspaceInfo usInfo)) return null;

                AircraftStateFlags usFlags = aircraft.AircraftStateFlags;
                if (usFlags.isTransitingZone || usFlags.hasZoneTransitClearance) return null;
                // The owner of a held transit can only cancel it. Another frequency falls through
                // and may offer a fresh request; OnEvaluate then resets the stale state when it
                // takes the request over.
                if (usFlags.vfrTransitPendingClearance || usFlags.vfrTransitAwaitingSquawk)
                {
                    if (IsTransitOwner(atcAI, usFlags))
                        return new List<PlayerAction> { new VFR_CancelTransitRequestAction(aircraft, commonData, false) };
                }
                if (usFlags.vfrServiceAwaitingSquawk) return null;
                //One service at a time - no transit while one is open or already issued
                if (usFlags.lookingForVFRCircuits || usFlags.hasVFRClearance || usFlags.hasVfrZoneClearance) return null;
                if (usFlags.usVfrDepartureClearanceIssued) return null;

                // The action carries the surface class from the classification made in
                // IsUsTransitController.
                return new List<PlayerAction> { new US_VFR_RequestTransitAction(aircraft, commonData, usInfo.surfaceClass) };
            }

            // UK/AU menus require a zone controller, an airborne VFR aircraft and a known airport.
            if (!IsZoneController(atcAI)) return null;
            if (!IsTransitRegion(atcAI)) return null;
            if (!aircraft.AircraftStateFlags.isVfr) return null;
            if (aircraft.AircraftData.IsOnGround) return null;
            if (atcAI.Airport == null) return null;

            // In the UK, this listener offers a transit only at fields whose authority is
            // classified as NoTower.
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.UK)
            {
                var ukOwner = UkTowerFieldClassification.GetFieldAuthority(atcAI.Airport, atcAI.CommonData);
                if (ukOwner != UkTowerFieldClassification.FieldAuthority.NoTower) return null;
            }

            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            //VRP submenu stage - the listener owns the choices, not the actions component
            if (flags.vfrTransitAwaitingMessage && IsTransitOwner(atcAI, flags))
            {
                if (!flags.showTransitVrpSubMenu)
                {
                    return new List<PlayerAction>
                    {
                        new VFR_PassTransitMessageAction(aircraft, commonData),
                        new VFR_CancelTransitRequestAction(aircraft, commonData, true)
                    };
                }

                // Candidate VRPs are sorted nearest to the aircraft first, and menu items are
                // numbered from 1 in the order they are added.
                List<AirportVRP> usables = UsableVrpsByAircraftDistance(aircraft, atcAI.Airport);
                List<PlayerAction> sub = new List<PlayerAction>();
                int num = 1;
                // Entry stage: the first item leaves the routing to ATC, and each usable VRP
                // follows as an entry choice.
                if (string.IsNullOrEmpty(flags.transitChosenEntryVrpName))
                {
                    sub.Add(new VFR_TransitAtcRoutingAction(aircraft, commonData, num++));
                    foreach (AirportVRP v in usables)
                        sub.Add(new VFR_TransitEntryVrpAction(aircraft, commonData, v.DisplayName, num++));
                }
                else
                {
                    // Exit stage: the automatic exit for the chosen entry comes first, then every
                    // other VRP except the entry and that exit. For example, entry A with auto
                    // exit C over the sorted list B, A, C, D gives 1 C, 2 B, 3 D.
                    AirportVRP chosen = FindVrpByName(atcAI.Airport, flags.transitChosenEntryVrpName);
                    AirportVRP autoExit = chosen != null ? ResolveExitForEntry(atcAI.Airport, chosen) : null;
                    if (autoExit != null)
                        sub.Add(new VFR_TransitExitVrpAction(aircraft, commonData, flags.transitChosenEntryVrpName, autoExit.DisplayName, num++));
                    foreach (AirportVRP v in usables)
                    {
                        if (string.Equals(v.DisplayName, flags.transitChosenEntryVrpName, StringComparison.OrdinalIgnoreCase)) continue;
                        if (autoExit != null && v == autoExit) continue;
                        sub.Add(new VFR_TransitExitVrpAction(aircraft, commonData, flags.transitChosenEntryVrpName, v.DisplayName, num++));
                    }
                }

                // The submenu always ends with an item that leaves the submenu.
                sub.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                return sub;
            }

            //Already cleared into the transit route
            if (flags.isTransitingZone || flags.hasZoneTransitClearance) return null;
            //A transit request already in flight or awaiting a squawk - offer a cancellation
            if (flags.vfrTransitAwaitingMessage || flags.vfrTransitPendingClearance || flags.vfrTransitAwaitingSquawk)
            {
                // Only the owning frequency may cancel; others fall through to the service checks
                // below.
                if (IsTransitOwner(atcAI, flags))
                    return new List<PlayerAction> { new VFR_CancelTransitRequestAction(aircraft, commonData, false) };
            }
            if (flags.vfrServiceAwaitingSquawk) return null;
            //One service at a time - no transit while any VFR service is open or already issued
            if (flags.lookingForVFRCircuits || flags.hasVFRClearance || flags.hasVfrZoneClearance) return null;

            // Reached only when no transit or VFR service is open for this aircraft.
            return new List<PlayerAction> { new VFR_RequestTransitAction(aircraft, commonData) };
        }

        //Range check: within 5nm of the zone family boundary, otherwise a flat distance from the airport
        private static bool IsWithinTransitRequestRange(Aircraft aircraft, ControllerAI atcAI, out int distToZoneNm)
        {
            // The reported distance is rounded, and 0 is reported for 500 or more or when the
            // fallback path is used. For example, 7.6 is reported as 8 and refused, because it is
            // over 5.
            if (AirspaceProximity.TryGetDistanceToZoneFamilyNm(atcAI.Airport, aircraft.WorldPosition.worldCoord, int.MaxValue, out float distNm))
            {
                distToZoneNm = distNm < 500f ? Mathf.RoundToInt(distNm) : 0;
                return distNm <= 5f;
            }

            distToZoneNm = 0;
            return TransformUtilities.WorldCoordDistanceMilesFloat(
                atcAI.Airport.WorldCoord, aircraft.WorldPosition.worldCoord) <= maxTransitRequestDistanceNm;
        }

        //Approach/departure controllers, or the tower where no separate approach frequency exists
        private static bool IsZoneController(ControllerAI atcAI)
        {
            // Approach, approach/departure and departure frequencies always qualify. A tower
            // qualifies only when the airport lists no approach or approach/departure frequency,
            // or when that frequency equals this controller's own comm value.
            if (atcAI?.CommDetails == null || atcAI.Airport == null) return false;

            Frequency frequency = atcAI.CommDetails.frequency;
            if (frequency == Frequency.Approach || frequency == Frequency.ApproachDeparture || frequency == Frequency.Departure)
                return true;
            if (frequency != Frequency.Tower) return false;

            string approachFreq = atcAI.Airport.ReturnFrequencyByType(Frequency.Approach, atcAI.CommonData, "");
            if (string.IsNullOrEmpty(approachFreq))
                approachFreq = atcAI.Airport.ReturnFrequencyByType(Frequency.ApproachDeparture, atcAI.CommonData, "");
            return string.IsNullOrEmpty(approachFreq) || approachFreq == atcAI.CommDetails.commValue;
        }

        private static bool IsTransitRegion(ControllerAI atcAI)
        {
            // Only the UK and AU regions take this path; US controllers are screened by
            // IsUsTransitController instead.
            return atcAI.VFRAIRegion == ControllerAI.AIRegion.UK || atcAI.VFRAIRegion == ControllerAI.AIRegion.AU;
        }

        //US: a Delta surface is served by its tower, every other controlled surface by the zone controller
        private static bool IsUsTransitController(ControllerAI atcAI, out UsAirspaceInfo info)
        {
            // Info is reset first so that an early false return never leaves a stale
            // classification.
            info = default(UsAirspaceInfo);
            if (atcAI?.CommDetails == null || atcAI.Airport == null) return false;

            info = UsAirspaceClassification.Classify(atcAI.Airport);
            // Uncontrolled US surfaces never offer a transit.
            if (info.surfaceClass == UsSurfaceClass.Uncontrolled) return false;

            // A Delta surface is served by its tower frequency. Where the airport lists no tower
            // frequency, or its tower value matches this controller, the controller qualifies even
            // on another frequency type.
            if (info.surfaceClass == UsSurfaceClass.Delta)
            {
                if (atcAI.CommDetails.frequency == Frequency.Tower) return true;
                string towerFreq = atcAI.Airport.ReturnFrequencyByType(Frequency.Tower, atcAI.CommonData, "");
                return string.IsNullOrEmpty(towerFreq) || towerFreq == atcAI.CommDetails.commValue;
            }
            // Bravo and Charlie surfaces are served by whichever controller IsZoneController
            // accepts.
            return IsZoneController(atcAI);
        }

        //US range check: Charlie uses its outer area, other surfaces the distance to their complex
        //volumes, falling back to a flat distance from the airport
        private static bool IsWithinUsTransitRequestRange(Aircraft aircraft, ControllerAI atcAI,
            UsAirspaceInfo usInfo, out int distToZoneNm)
        {
            // Class C reports 0 as its distance and only tests the flat 20 outer-area radius.
            distToZoneNm = 0;
            WorldCoordinate pos = aircraft.WorldPosition.worldCoord;
            if (usInfo.surfaceClass == UsSurfaceClass.Charlie)
                return TransformUtilities.WorldCoordDistanceMilesFloat(atcAI.Airport.WorldCoord, pos) <= usCharlieOuterAreaNm;

            // Other surfaces measure to their complex volumes and accept 5 or less. When that
            // distance is unavailable, a flat range is used: 35 for Bravo, 15 otherwise.
            if (AirspaceProximity.TryGetDistanceToVolumesNm(UsAirspaceClassification.GetSurfaceComplexVolumes(usInfo), pos, int.MaxValue, out float bDistNm))
            {
                distToZoneNm = bDistNm < 500f ? Mathf.RoundToInt(bDistNm) : 0;
                return bDistNm <= 5f;
            }
            return TransformUtilities.WorldCoordDistanceMilesFloat(atcAI.Airport.WorldCoord, pos)
                <= (usInfo.surfaceClass == UsSurfaceClass.Bravo ? usBravoFallbackRangeNm : usDeltaFallbackRangeNm);
        }

        internal static bool IsTransitOwner(ControllerAI atcAI, AircraftStateFlags flags)
        {
            // An empty stored value means no owner. A controller without CommDetails compares null
            // against a non-empty string, so it is never the owner.
            return !string.IsNullOrEmpty(flags.vfrTransitCommValue) && flags.vfrTransitCommValue == atcAI.CommDetails?.commValue;
        }

        //Automatically allocated transit routing (pass-message path)
        internal static void ResolveTransitVrps(Aircraft aircraft, Airport airport, out AirportVRP entry, out AirportVRP exit)
        {
            // Both outputs start null, and the method returns either a full pair or two nulls.
            entry = null;
            exit = null;

            if (airport?.VRPs == null || airport.VRPs.Count == 0) return;

            // The aircraft's bearing from the field picks its compass sector, and its distance
            // plus the slack caps how far out the entry may be.
            float bearingFromAirport = TransformUtilities.WorldCoordBearingBetween(airport.WorldCoord, aircraft.WorldPosition.worldCoord);
            string cardinal = StringUtilities.GetCompassDirectionCardinal(bearingFromAirport);
            float maxVrpDistMiles = TransformUtilities.WorldCoordDistanceMilesFloat(airport.WorldCoord, aircraft.WorldPosition.worldCoord) + entryAheadSlackMiles;

            // The aircraft's own sector is tried first. Only if that yields nothing are the two
            // neighbouring sectors searched, and there only VRPs outside CAS are taken.
            entry = NearestUsableVrp(airport, cardinal, maxVrpDistMiles);
            if (entry == null) entry = NearestAdjacentBoundaryVrp(airport, bearingFromAirport, cardinal, maxVrpDistMiles);
            if (entry == null) return;

            // With no exit, the entry is dropped too, so callers never receive a half route.
            exit = ResolveExitForEntry(airport, entry);
            if (exit == null) { entry = null; return; }
        }

        //In the two adjacent compass sectors, the outside-CAS VRP angularly nearest the aircraft's
        //own bearing from the field
        private static AirportVRP NearestAdjacentBoundaryVrp(Airport airport, float aircraftBearing, string cardinal, float maxVrpDistMiles)
        {
            // A cardinal string not found in compassOrder gives no boundary VRP.
            int idx = Array.IndexOf(compassOrder, cardinal);
            if (idx < 0) return null;

            AirportVRP best = null;
            float bestAngularDelta = float.MaxValue;

            // side is −1 and then +1. The index wraps through (idx + 8 + side) % 8; for example,
            // north at 0 with side −1 gives 7, northwest.
            for (int side = -1; side <= 1; side += 2)
            {
                string adjacent = compassOrder[(idx + 8 + side) % 8];
                foreach (AirportVRP candidate in VRPRouting.VrpsInDirection(airport, adjacent))
                {
                    // Candidates must be at least 2 from the field, within the distance cap and
                    // outside CAS.
                    if (candidate == null || candidate.distanceNm < minTransitVrpNm) continue;
                    if (candidate.distanceNm > maxVrpDistMiles) continue;
                    if (!IsVrpOutsideCas(airport, candidate)) continue;

                    float vrpBearing = TransformUtilities.WorldCoordBearingBetween(airport.WorldCoord, candidate.VRP.Position);
                    // The candidate whose bearing from the field lies closest to the aircraft's
                    // bearing wins. With strict "less than", a tie keeps the candidate found
                    // first, on the −1 side.
                    float delta = Mathf.Abs(Mathf.DeltaAngle(aircraftBearing, vrpBearing));
                    if (delta < bestAngularDelta)
                    {
                        bestAngularDelta = delta;
                        best = candidate;
                    }
                }
            }
            return best;
        }

        //A VRP within this many degrees of the entry's bearing from the field is rejected as an exit
        private const float minCrossingSeparationDeg = 60f;

        /// <summary>
        /// Indices must follow the compass clockwise for the adjacent-sector wrap to work, and the
        /// strings must match what GetCompassDirectionCardinal returns.
        /// </summary>
        private static readonly string[] compassOrder =
        {
            "north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest"
        };

        //The exit is the VRP on the far side of the field from the entry, with runway-axis proximity
        //and the distance to the zone boundary as secondary terms
        internal static AirportVRP ResolveExitForEntry(Airport airport, AirportVRP entry)
        {
            // Without VRPs or an entry there is no exit.
            if (airport?.VRPs == null || entry == null) return null;

            // A value of −1 means no runway was found, and the runway term is then skipped.
            float runwayHeading = ResolveRunwayAxis(airport);

            // Every candidate's separation is measured against this bearing of the entry from the
            // field.
            float bearingToVRP = TransformUtilities.WorldCoordBearingBetween(airport.WorldCoord, entry.VRP.Position);

            float bestScore = float.MaxValue;
            AirportVRP best = null;
            //Fallback when no candidate passes the separation gate - the most widely separated VRP
            float bestFallbackSeparation = -1f;
            AirportVRP fallbackBest = null;

            // Lower scores win. The base term is 180 minus the angular separation from the entry,
            // so a VRP directly opposite scores 0.
            foreach (AirportVRP v in airport.VRPs)
            {
                // The entry itself and VRPs under 2 from the field are never exits.
                if (v == null || v.distanceNm < minTransitVrpNm || v == entry) continue;

                float bearingAirportToVRP = TransformUtilities.WorldCoordBearingBetween(airport.WorldCoord, v.VRP.Position);
                float angularDelta = Mathf.Abs(Mathf.DeltaAngle(bearingToVRP, bearingAirportToVRP));

                // The widest-separated candidate is recorded before the 60° gate, so a fallback
                // exists even when every candidate fails the gate.
                if (angularDelta > bestFallbackSeparation)
                {
                    bestFallbackSeparation = angularDelta;
                    fallbackBest = v;
                }

                // Candidates under 60° from the entry are excluded from scoring.
                if (angularDelta < minCrossingSeparationDeg) continue;

                //Exit must be on the other side of the field - score the deviation from crossing
                //bearing, with runway-axis proximity as a secondary term
                float score = 180f - angularDelta;

                // The entry-to-candidate track is folded onto 0–90° from the runway axis in either
                // direction, and 0.75 × (90 − delta) is added. A track along the runway adds up to
                // 67.5, while one across it adds nothing. Example: separation 170 gives 10, and a
                // track 85° off the axis adds 3.75, for 13.75.
                if (runwayHeading >= 0)
                {
                    float runwayAxisDelta = Mathf.Abs(Mathf.DeltaAngle(
                        TransformUtilities.WorldCoordBearingBetween(entry.VRP.Position, v.VRP.Position), runwayHeading));
                    if (runwayAxisDelta > 90f) runwayAxisDelta = 180f - runwayAxisDelta;
                    score += (90f - runwayAxisDelta) * 0.75f;
                }

                //A VRP inside CAS is penalised by its distance to the boundary, heavily when it lies
                //more than 3nm from it or the distance is unknown
                if (!IsVrpOutsideCas(airport, v))
                {
                    if (AirspaceProximity.TryGetDistanceToZoneBoundaryNm(airport, v.VRP.Position, out float boundaryNm)
                        && boundaryNm <= 3f) score += boundaryNm * 25f;
                    else score += 1000f;
                }

                // With strict "less than", a tie keeps the VRP listed first.
                if (score < bestScore)
                {
                    bestScore = score;
                    best = v;
                }
            }

            // fallbackBest is null only when no VRP besides the entry passed the distance filter.
            if (best != null) return best;
            return fallbackBest;
        }

        private static float ResolveRunwayAxis(Airport airport)
        {
            // Uses the magnetic bearing of the first non-null runway in the dictionary's
            // enumeration order.
            if (airport?.runwaysById == null) return -1f;
            foreach (RunwayDetails runway in airport.runwaysById.Values)
            {
                if (runway != null) return (float)runway.magneticBearingDegrees;
            }
            return -1f;
        }

        //True when the VRP sits outside its airport's control zone
        private static bool IsVrpOutsideCas(Airport airport, AirportVRP v)
        {
            // A VRP with no position counts as inside. A VRP counts as outside when the
            // zone-family distance is unknown or positive, so a distance of 0 means inside.
            if (v?.VRP == null) return false;
            return !AirspaceProximity.TryGetDistanceToZoneFamilyNm(airport, v.VRP.Position, int.MaxValue, out float vrpDist) || vrpDist > 0f;
        }

        //Nearest usable VRP in a sector - prefers one outside CAS, otherwise the one closest
        //to the boundary
        private static AirportVRP NearestUsableVrp(Airport airport, string cardinal, float maxVrpDistMiles)
        {
            // Returns the first outside-CAS candidate in the order VrpsInDirection yields them.
            // Otherwise it returns the inside candidate with the smallest known boundary distance;
            // if the first one's distance is unknown, any later known distance replaces it.
            AirportVRP fallback = null;
            float fallbackBoundaryDist = float.MaxValue;

            foreach (AirportVRP v in VRPRouting.VrpsInDirection(airport, cardinal))
            {
                if (v == null || v.distanceNm < minTransitVrpNm) continue;
                if (v.distanceNm > maxVrpDistMiles) continue;

                if (IsVrpOutsideCas(airport, v)) return v;

                if (fallback == null)
                {
                    fallback = v;
                    if (AirspaceProximity.TryGetDistanceToZoneBoundaryNm(airport, v.VRP.Position, out float fb))
                        fallbackBoundaryDist = fb;
                }
                else if (AirspaceProximity.TryGetDistanceToZoneBoundaryNm(airport, v.VRP.Position, out float closer) && closer < fallbackBoundaryDist)
                {
                    fallbackBoundaryDist = closer;
                    fallback = v;
                }
            }
            return fallback;
        }

        internal static List<AirportVRP> UsableVrpsByAircraftDistance(Aircraft aircraft, Airport airport)
        {
            // Keeps every VRP at least 2 from the field and sorts by distance from the aircraft's
            // current position, nearest first.
            var list = new List<AirportVRP>();
            if (airport?.VRPs == null) return list;

            foreach (AirportVRP v in airport.VRPs)
            {
                if (v == null || v.distanceNm < minTransitVrpNm) continue;
                list.Add(v);
            }

            WorldCoordinate aircraftCoord = aircraft.WorldPosition.worldCoord;
            list.Sort((a, b) =>
            {
                float da = TransformUtilities.WorldCoordDistanceMilesFloat(aircraftCoord, a.VRP.Position);
                float db = TransformUtilities.WorldCoordDistanceMilesFloat(aircraftCoord, b.VRP.Position);
                return da.CompareTo(db);
            });
            return list;
        }

        internal static AirportVRP FindVrpByName(Airport airport, string name)
        {
            // Returns the first VRP whose display name matches ignoring case, among those at least
            // 2 from the field.
            if (airport?.VRPs == null || string.IsNullOrEmpty(name)) return null;
            foreach (AirportVRP v in airport.VRPs)
            {
                if (v != null && v.distanceNm >= minTransitVrpNm
                    && string.Equals(v.DisplayName, name, StringComparison.OrdinalIgnoreCase))
                    return v;
            }
            return null;
        }

        //VRPs named in the spoken request - the first two after "via" are entry and exit
        private static void TryParseRequestedVrps(ControllerAI atcAI, ref AirportVRP entry, ref AirportVRP exit)
        {
            Airport airport = atcAI.Airport;

            // Leaves entry and exit untouched whenever no VRP is found, so the automatic routing
            // stands.
            if (airport?.VRPs == null || airport.VRPs.Count == 0) return;

            // Falls back to LastWords when the current word list is empty.
            List<string> words = atcAI.CommonData.SpeechTranscription.Words;
            if (words.Count == 0) words = atcAI.CommonData.SpeechTranscription.LastWords;
            if (words.Count == 0) return;

            string transcript = string.Join(" ", words).ToLower();
            // Only text from the first "via" onward is searched, or the whole transcript if "via"
            // does not appear.
            int viaIndex = transcript.IndexOf("via");
            string requestTail = viaIndex >= 0 ? transcript.Substring(viaIndex) : transcript;

            const float viaMinDist = 2f;
            List<AirportVRP> found = VRPRouting.FindVrpsInTextOrdered(airport, requestTail, viaMinDist);
            if (found.Count == 0) return;

            // The first VRP found is the entry. A second, distinct one becomes the exit; otherwise
            // the exit is derived automatically, and ApplyChosenVrps drops the pair if that
            // returns null.
            entry = found[0];
            if (found.Count > 1 && found[1] != entry) exit = found[1];
            else exit = ResolveExitForEntry(airport, entry);
        }

        //Picks up a flight service requested in the same transmission as the transit.
        //Returns true whenever a service word is found
        private static bool DetectCoRequestedService(Aircraft aircraft, ControllerAI atcAI)
        {
            // Reads the same transcript source as TryParseRequestedVrps. With no words, or no
            // matching phrase, requestedFlightServiceType is left unchanged.
            List<string> words = atcAI.CommonData.SpeechTranscription.Words;
            if (words.Count == 0) words = atcAI.CommonData.SpeechTranscription.LastWords;
            if (words.Count == 0) return false;

            string transcript = string.Join(" ", words).ToLower();
            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.UK)
            {
                // In the UK, "traffic" is tested before "basic", so a call containing both
                // requests a Traffic service.
                if (transcript.Contains("traffic")) { flags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.Traffic; return true; }
                if (transcript.Contains("basic")) { flags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.Basic; return true; }
            }
            else if (transcript.Contains("flight following") || transcript.Contains("following"))
            {
                // Every non-UK region, AU included, maps any "following" to flight following.
                flags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.FlightFollowing;
                return true;
            }
            return false;
        }
    }
}
