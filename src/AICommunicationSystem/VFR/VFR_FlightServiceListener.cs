/*
 * Decides how a controller on an approach, departure, FIS or (outside areas whose code starts with
 * "EG") center frequency answers VFR aircraft asking for information services, and builds the
 * player's menu for those calls. OnEvaluate scans pending requests in order and answers the first
 * one it can: it marks the request handled and returns a script. If none is answered, it resumes
 * assignment for players who were waiting to squawk. On US units it then runs the Class B layer
 * for each aircraft receiving flight following. All per-aircraft state lives in AircraftStateFlags
 * and carries over between evaluations, so the Class B fields advance a little on each call.
 * ReturnRequestActions reads the same flags to choose which options the player sees, and helpers
 * mine the speech transcription for service type, altitude and position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// CreateAssetMenu makes this task creatable as a Unity asset from the editor's Create menu;
    /// Unity applies that attribute only to ScriptableObject-derived classes.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Approach/Flight Service Listener")]
    public class VFR_FlightServiceListener : AITaskBase
    {
        /// <summary>
        /// Passed to CheckTransponderWithIdent when an ident was asked for together with the code.
        /// It is internal so other code in the assembly can use the same figure.
        /// </summary>
        internal const float usIdentFallbackSeconds = 15f;

        /// <summary>
        /// Radius passed to CollectNextStations when the UK menu lists stations to change to.
        /// </summary>
        private const float nearbyRadarPickerNm = 30f;

        /// <summary>
        /// Lookahead for Class B detection is expressed as time at the current ground speed. At 120
        /// kt (2 nm a minute) this gives 8 nm.
        /// </summary>
        private const float ffBravoLookaheadMinutes = 4f;

        /// <summary>
        /// Cap on the Class B lookahead distance. The same figure is also passed as a distance to
        /// CollectNextStations for the UK station list.
        /// </summary>
        private const float ffBravoLookaheadMaxNm = 25f;

        /// <summary>
        /// An aircraft at or below floor plus this margin is treated as skimming the floor, not as
        /// being inside the complex.
        /// </summary>
        private const float ffBravoFloorSkimMarginFt = 200f;

        /// <summary>
        /// Below floor minus this band no remain-below advice is given. With a 3,000 ft floor,
        /// advice falls between 2,900 ft (exclusive) and 3,200 ft.
        /// </summary>
        private const float ffBravoFloorSkimAdviseBandFt = 100f;
        /// <summary>
        /// Margins an entered aircraft must clear before the leaving call, so a track along the
        /// boundary does not call leaving repeatedly.
        /// </summary>
        private const float ffBravoClearHysteresisNm = 1f;
        private const double ffBravoClearHysteresisFt = 300f;
        /// <summary>
        /// How long a tracked but not-yet-entered complex may stay off the track before tracking is
        /// dropped.
        /// </summary>
        private const float ffBravoLapseSeconds = 90f;
        /// <summary>
        /// The cleared and leaving-called markers for a complex are kept until the aircraft is
        /// outside it by this distance or height, which stops an immediate re-clearance.
        /// </summary>
        private const float ffBravoReclearanceBufferNm = 10f;
        private const double ffBravoReclearanceBufferFt = 20000f;

        /// <summary>
        /// Decides whether a code assignment also asks for an ident. The result is stored in
        /// usIdentRequested and later chooses which transponder check OnEvaluate uses.
        /// </summary>
        internal static bool RollIdentRequest(ControllerAI atcAI)
        {
            if (atcAI.VFRAIRegion != ControllerAI.AIRegion.US)
                return false;
            // Uses the enum's ordering, so Busy and every tier ordered after it always force the
            // ident.
            if (AirspaceCongestion.CurrentTier(atcAI) >= AirspaceCongestion.Tier.Busy)
                return true;
            // The integer Range excludes its maximum, so 0, 1 or 2 are drawn and an ident is asked
            // one time in three.
            return UnityEngine.Random.Range(0, 3) == 0;
        }

        /// <summary>
        /// Returns (answered, script to speak, aircraft concerned). A true first item always
        /// carries a script, and the first request or check that produces one ends the evaluation.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // On any other frequency this task neither answers requests nor offers actions.
            if (!IsFlightServiceFrequency(atcAI))
                return (false, null, null);

            // Requests are taken in list order. A request that matches no branch is never passed
            // to HandleRequest, so it stays pending for a later evaluation.
            for (int index = 0; index < atcAI.PendingRequests.Count; index++)
            {
                AtcRequestBase request = atcAI.PendingRequests[index];
                Aircraft aircraft = request.Aircraft;
                // Non-VFR aircraft, and requests with no aircraft, are skipped and left pending.
                if (aircraft == null || !aircraft.AircraftStateFlags.isVfr)
                    continue;

                // While comms are busy every request is skipped but stays pending. After the loop,
                // the same condition stops the later phases too.
                if (atcAI.AreCommsBusy())
                    continue;

                AircraftStateFlags flags = aircraft.AircraftStateFlags;

                // The caller is being handed to another unit: any of these calls is answered with the handoff.
                if (!string.IsNullOrEmpty(flags.vfrFfHandoffToCommValue) &&
                    flags.vfrFfHandoffToCommValue != atcAI.CommDetails.commValue &&
                    flags.flightServiceCommValue == atcAI.CommDetails.commValue &&
                    (request is VFR_FFHandoffSayAgainRequest
                        || request is VFR_ReportAltitudeChangeRequest
                        || request is VFR_RequestServiceRequest
                        || request is US_VFR_FFCheckInRequest))
                {
                    // The handoff reply wins over the request's own meaning: a say-again, altitude
                    // report, service request or check-in heard by the handing unit all get the
                    // next controller's name and frequency again.
                    atcAI.HandleRequest(request);
                    // An empty name falls back to a generic phrase; the frequency is always
                    // spoken.
                    string nextName = string.IsNullOrEmpty(flags.vfrFfHandoffToName)
                        ? "the next controller"
                        : flags.vfrFfHandoffToName;
                    return (true, new US_VFR_FFHandoffScript(aircraft, atcAI, isProxy, nextName,
                        flags.vfrFfHandoffToCommValue), aircraft);
                }

                // An unspecified request gets the offer message and sets vfrAwaitingRequestChoice.
                // That flag makes the menu show the yes/disregard pair and makes a following
                // service request count as an answered offer.
                if (request is VFR_MakeRequestRequest)
                {
                    if (!atcAI.ReturnAircraftAnnounced(aircraft))
                        atcAI.AnnounceAircraft(aircraft);
                    aircraft.AircraftStateFlags.vfrAwaitingRequestChoice = true;
                    atcAI.HandleRequest(request);
                    return (true, new VFR_PassMessageScript(aircraft, atcAI, isProxy, false), aircraft);
                }

                // Disregard clears both the offer flag and any requested service type, so the menu
                // returns to its initial options.
                if (request is VFR_DisregardRequestRequest)
                {
                    aircraft.AircraftStateFlags.vfrAwaitingRequestChoice = false;
                    aircraft.AircraftStateFlags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.None;
                    atcAI.HandleRequest(request);
                    return (true, new VFR_DisregardAckScript(aircraft, atcAI, isProxy), aircraft);
                }

                if (request is VFR_RequestServiceRequest)
                {
                    // Whether an offer was outstanding is captured before the flag is cleared,
                    // because the non-UK assign-at-once test below needs it.
                    bool choiceWasAwaited = aircraft.AircraftStateFlags.vfrAwaitingRequestChoice;
                    aircraft.AircraftStateFlags.vfrAwaitingRequestChoice = false;

                    // Outside the unit's service coverage the request is declined.
                    if (!FlightServiceCoverage.IsWithinServiceCoverage(atcAI, aircraft))
                    {
                        atcAI.HandleRequest(request);
                        return (true, new VFR_ServiceOutOfCoverageScript(aircraft, atcAI, isProxy), aircraft);
                    }

                    if (!atcAI.ReturnAircraftAnnounced(aircraft))
                        atcAI.AnnounceAircraft(aircraft);

                    // This only fills the requested type when none was chosen from the menu; a
                    // menu choice is never overwritten by the transcription.
                    ResolveRequestedServiceFromVoiceIfNeeded(aircraft, atcAI);

                    // With nothing chosen or heard, UK units default to Basic and every other
                    // region to FlightFollowing. BuildAssignScript only has a script for these
                    // pairs.
                    if (aircraft.AircraftStateFlags.requestedFlightServiceType == AircraftStateFlags.FlightServiceType.None)
                    {
                        aircraft.AircraftStateFlags.requestedFlightServiceType = atcAI.VFRAIRegion == ControllerAI.AIRegion.UK
                            ? AircraftStateFlags.FlightServiceType.Basic
                            : AircraftStateFlags.FlightServiceType.FlightFollowing;
                    }

                    // Already receiving service from this unit: assign straight away.
                    if (aircraft.AircraftStateFlags.flightServiceType != AircraftStateFlags.FlightServiceType.None &&
                        aircraft.AircraftStateFlags.flightServiceCommValue == atcAI.CommDetails.commValue)
                    {
                        // A caller already served here gets the assignment restated. If the
                        // builder returns null, the request falls through to the checks below and
                        // is still consumed there.
                        ScriptGenerator restatementAssign = BuildGatedAssignScript(aircraft, atcAI, isProxy);
                        if (restatementAssign != null)
                        {
                            atcAI.HandleRequest(request);
                            return (true, restatementAssign, aircraft);
                        }
                    }

                    // Outside the UK, an answered offer or a call that already carried position and
                    // altitude is assigned at once.
                    if (atcAI.VFRAIRegion != ControllerAI.AIRegion.UK
                        && (choiceWasAwaited || SpokenCallCarriesDetail(atcAI)))
                    {
                        ScriptGenerator detailAssign = BuildGatedAssignScript(aircraft, atcAI, isProxy);
                        if (detailAssign != null)
                        {
                            atcAI.HandleRequest(request);
                            return (true, detailAssign, aircraft);
                        }
                    }

                    // Outside the UK the offer is marked outstanding, so the next service request
                    // is assigned at once. UK callers instead keep requestedFlightServiceType set,
                    // which gives them the pass-message option in the menu.
                    if (atcAI.VFRAIRegion != ControllerAI.AIRegion.UK)
                        aircraft.AircraftStateFlags.vfrAwaitingRequestChoice = true;
                    ScriptGenerator offerScript = new VFR_PassMessageScript(aircraft, atcAI, isProxy, false);
                    atcAI.HandleRequest(request);
                    return (true, offerScript, aircraft);
                }

                // After the UK pass-message, the assignment is gated by congestion. A null script
                // still consumes the request, and the scan moves on to the next pending request.
                if (request is VFR_PassMessageServiceRequest)
                {
                    ScriptGenerator assignScript = BuildGatedAssignScript(aircraft, atcAI, isProxy);
                    if (assignScript == null)
                    {
                        atcAI.HandleRequest(request);
                        continue;
                    }
                    atcAI.HandleRequest(request);
                    return (true, assignScript, aircraft);
                }

                if (request is VFR_TerminateServiceRequest)
                {
                    // Ending the service needs no checks here; the script is returned for any VFR
                    // caller on this frequency.
                    ScriptGenerator terminateScript = new VFR_TerminateServiceScript(aircraft, atcAI, isProxy);
                    atcAI.HandleRequest(request);
                    return (true, terminateScript, aircraft);
                }

                if (request is US_VFR_FFCheckInRequest)
                {
                    // The check-in is consumed before the test. A check-in for a unit other than
                    // the handoff target matches no later branch, so it is dropped without a reply
                    // and the scan continues.
                    atcAI.HandleRequest(request);
                    // Checked in with the unit the caller was handed to: this unit takes over the service.
                    if (aircraft.AircraftStateFlags.vfrFfHandoffToCommValue == atcAI.CommDetails.commValue)
                    {
                        AircraftStateFlags handoffFlags = aircraft.AircraftStateFlags;
                        // Clearing the handoff fields ends the handoff state that
                        // ReturnRequestActions and the handoff branch above key on. Setting
                        // flightServiceCommValue makes this unit the serving one.
                        handoffFlags.vfrFfHandoffToCommValue = string.Empty;
                        handoffFlags.vfrFfHandoffToIcao = string.Empty;
                        handoffFlags.vfrFfHandoffToName = string.Empty;
                        handoffFlags.flightServiceCommValue = atcAI.CommDetails.commValue;
                        // The service start time is reset to the moment of check-in with the new
                        // unit.
                        handoffFlags.flightServiceStartTime = Time.time;
                        atcAI.AnnounceAircraft(aircraft);
                        return (true, new US_VFR_FFCheckInAckScript(aircraft, atcAI, isProxy), aircraft);
                    }
                }

                if (request is VFR_ReportAltitudeChangeRequest altitudeChangeRequest)
                {
                    // The report is always consumed. Every path below ends with a script, at least
                    // the plain acknowledgement.
                    atcAI.HandleRequest(altitudeChangeRequest);
                    AircraftStateFlags flags2 = aircraft.AircraftStateFlags;
                    // Class B handling here applies only to US flight following or traffic service
                    // provided by this same unit.
                    if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US
                        && flags2.flightServiceCommValue == atcAI.CommDetails.commValue
                        && (flags2.flightServiceType == AircraftStateFlags.FlightServiceType.FlightFollowing ||
                            flags2.flightServiceType == AircraftStateFlags.FlightServiceType.Traffic))
                    {
                        // The menu's chosen target takes precedence. A plain report (target 0)
                        // falls back to an altitude heard in the transcription, and yields 0 when
                        // none was heard.
                        int targetAltitude = altitudeChangeRequest.TargetAltitudeFt > 0
                            ? altitudeChangeRequest.TargetAltitudeFt
                            : TryExtractSpokenTargetAltitude(aircraft, atcAI);

                        // With no known target there is nothing to check against Class B, so the
                        // report is just acknowledged.
                        if (targetAltitude <= 0)
                            return (true, new VFR_AltitudeChangeAckScript(aircraft, atcAI, isProxy), aircraft);

                        // A new altitude that puts the track into a Class B complex needs clearance
                        // through it, or an instruction to remain outside when the sector is saturated.
                        string bravoName = FindBravoOnTrack(aircraft, targetAltitude, out int minFloorFt);
                        if (!string.IsNullOrEmpty(bravoName))
                        {
                            // A complex that is already being tracked is not cleared a second
                            // time.
                            if (flags2.usFfBravoComplexName == bravoName)
                                return (true, new VFR_AltitudeChangeAckScript(aircraft, atcAI, isProxy), aircraft);

                            string spokenBravo = UsAirspaceClassification.SpokenComplexName(bravoName);
                            // When the sector is saturated the complex is tracked as not cleared,
                            // so later evaluations go through EvaluateBravoViolation instead of
                            // staying silent.
                            if (AirspaceCongestion.CurrentTier(atcAI) == AirspaceCongestion.Tier.Saturated)
                            {
                                flags2.usFfBravoComplexName = bravoName;
                                flags2.usFfBravoCleared = false;
                                flags2.usFfBravoEntered = false;
                                flags2.usFfBravoTrackLostAt = -1f;
                                return (true, new US_VFR_FFBravoScript(aircraft, atcAI, isProxy,
                                    US_VFR_FFBravoScript.Mode.RemainOutside, spokenBravo, 0), aircraft);
                            }

                            // Clearing the complex also sets the re-clearance marker and resets
                            // the skim marker, so EvaluateFfBravoLayer tracks this complex
                            // silently instead of issuing a fresh clearance.
                            flags2.usFfBravoComplexName = bravoName;
                            flags2.usFfBravoCleared = true;
                            flags2.usFfBravoEntered = false;
                            flags2.usFfBravoTrackLostAt = -1f;
                            flags2.usFfBravoClearedComplex = bravoName;
                            flags2.usFfBravoSkimAdvisedComplex = string.Empty;
                            // The cleared level is the target rounded up to a 500 ft step. A
                            // target of 4,200 gives 4,200/500 = 8.4, ceiling 9, so 4,500.
                            int clearedLevel = Mathf.CeilToInt(targetAltitude / 500f) * 500;
                            return (true, new US_VFR_FFBravoScript(aircraft, atcAI, isProxy,
                                US_VFR_FFBravoScript.Mode.ClearedThrough, spokenBravo, clearedLevel), aircraft);
                        }
                    }

                    return (true, new VFR_AltitudeChangeAckScript(aircraft, atcAI, isProxy), aircraft);
                }

                // Only UK units have a changing-frequency script. Elsewhere the request is
                // consumed with no reply and the scan moves to the next request.
                if (request is VFR_ChangingFrequencyRequest)
                {
                    ScriptGenerator changingScript = BuildChangingFrequencyScript(aircraft, atcAI, isProxy);
                    if (changingScript == null)
                    {
                        atcAI.HandleRequest(request);
                        continue;
                    }
                    atcAI.HandleRequest(request);
                    return (true, changingScript, aircraft);
                }
            }

            // The later phases speak on their own initiative, so they wait while comms are busy.
            if (atcAI.AreCommsBusy())
                return (false, null, null);

            // Resumes a service assignment that was held until a player squawked the issued code.
            // Only player aircraft are checked.
            for (int index = 0; index < atcAI.VFR_ControlledAircraft.Count; index++)
            {
                Aircraft aircraft = atcAI.VFR_ControlledAircraft[index];
                if (aircraft == null || !aircraft.IsPlayer)
                    continue;

                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                if (!flags.isVfr || !flags.vfrServiceAwaitingSquawk)
                    continue;

                // When an ident was asked for, the ident-aware check with the fallback time is
                // used; otherwise a plain code check.
                bool heardBack = flags.usIdentRequested
                    ? aircraft.CheckTransponderWithIdent(usIdentFallbackSeconds)
                    : aircraft.CheckTransponder();
                if (!heardBack)
                    continue;
                // The wait is cleared before the script is built, so the same aircraft is not
                // resumed on the next evaluation even if no script is returned.
                flags.vfrServiceAwaitingSquawk = false;

                // The ungated builder is used. When the wait was set by BuildGatedAssignScript,
                // its congestion checks have already run.
                ScriptGenerator assignScript = BuildAssignScript(aircraft, atcAI, isProxy);
                if (assignScript != null)
                    return (true, assignScript, aircraft);
            }

            // Class B and transit-note handling runs only for US units, and only for airborne
            // player aircraft receiving flight following from this unit.
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US)
            {
                for (int index = 0; index < atcAI.VFR_ControlledAircraft.Count; index++)
                {
                    Aircraft aircraft = atcAI.VFR_ControlledAircraft[index];
                    if (aircraft == null || !aircraft.IsPlayer)
                        continue;

                    AircraftStateFlags flags = aircraft.AircraftStateFlags;
                    if (!flags.isVfr || aircraft.AircraftData.IsOnGround)
                        continue;
                    if (flags.flightServiceType != AircraftStateFlags.FlightServiceType.FlightFollowing
                        || flags.flightServiceCommValue != atcAI.CommDetails.commValue)
                        continue;
                    // A departure clearance is pending its boundary call.
                    if (flags.usVfrDepartureClearanceIssued && !flags.usVfrDepartureBoundaryCalled)
                        continue;
                    // A caller being handed onward is left to the next controller.
                    if (!string.IsNullOrEmpty(flags.vfrFfHandoffToCommValue))
                        continue;

                    (bool, ScriptGenerator, Aircraft) bravoResult = EvaluateFfBravoLayer(aircraft, atcAI, isProxy);
                    // The first aircraft whose Class B layer produces a script ends the
                    // evaluation. Aircraft later in the list get their turn on later evaluations.
                    if (bravoResult.Item1)
                        return bravoResult;

                    // Reached only when the Class B layer stayed silent; the note is shown without
                    // a spoken message.
                    UpdateCoordinatedTransitNote(aircraft, atcAI);
                }
            }

            return (false, null, null);
        }

        /// <summary>
        /// Class B handling for an aircraft receiving flight following: tracks a complex the aircraft
        /// is cleared through and calls it leaving, advises a caller skimming just below the floor,
        /// and otherwise clears the aircraft through a complex on its track, or tells it to remain
        /// outside when the sector is saturated.
        /// </summary>
        private static (bool, ScriptGenerator, Aircraft) EvaluateFfBravoLayer(Aircraft aircraft,
            ControllerAI atcAI, bool isProxy)
        {
            // The aircraft's position and altitude are read once and reused by the marker checks
            // below.
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            WorldCoordinate watchedCoord = aircraft.WorldPosition.worldCoord;
            double watchedAltitudeFt = aircraft.AircraftData.Altitude;
            // Each marker is dropped once the aircraft is clear of its complex by the re-clearance
            // buffer. An empty marker gives false and is left as it is.
            if (IsClearOfComplex(flags.usFfBravoClearedComplex, watchedCoord, watchedAltitudeFt))
                flags.usFfBravoClearedComplex = string.Empty;
            if (IsClearOfComplex(flags.usFfBravoLeavingCalledComplex, watchedCoord, watchedAltitudeFt))
                flags.usFfBravoLeavingCalledComplex = string.Empty;

            // A complex is being tracked.
            if (!string.IsNullOrEmpty(aircraft.AircraftStateFlags.usFfBravoComplexName))
            {
                // A tracked name that no longer resolves to any Class B volume drops all tracking
                // silently.
                List<AirspaceVolume> complexVolumes = UsAirspaceClassification.GetComplexVolumes(
                    aircraft.AircraftStateFlags.usFfBravoComplexName, AirspaceClass.B);
                if (complexVolumes.Count == 0)
                {
                    ResetFfBravoTracking(aircraft.AircraftStateFlags);
                    return (false, null, null);
                }

                string spokenName = UsAirspaceClassification.SpokenComplexName(
                    aircraft.AircraftStateFlags.usFfBravoComplexName);
                if (aircraft.AircraftStateFlags.usFfBravoCleared)
                {
                    // Entry is recorded only when strictly inside with zero margins. A failed test
                    // leaves the entered flag unchanged.
                    if (AirspaceProximity.TryIsInsideVolumes(complexVolumes, watchedCoord, watchedAltitudeFt, 0f, 0d, out bool strictInside)
                        && strictInside)
                        aircraft.AircraftStateFlags.usFfBravoEntered = true;

                    // Once entered, the aircraft stays tracked until it is clear of the hysteresis
                    // margin, and only then is leaving called.
                    if (aircraft.AircraftStateFlags.usFfBravoEntered)
                    {
                        // Leaving is called only once clear of the hysteresis margin.
                        if (AirspaceProximity.TryIsInsideVolumes(complexVolumes, watchedCoord, watchedAltitudeFt,
                                ffBravoClearHysteresisNm, ffBravoClearHysteresisFt, out bool hysteresisInside)
                            && !hysteresisInside)
                        {
                            // Recording the leaving call before the reset stops FindBravoOnTrack's
                            // next find of this complex from clearing it again until the aircraft
                            // is beyond the buffer.
                            aircraft.AircraftStateFlags.usFfBravoLeavingCalledComplex = aircraft.AircraftStateFlags.usFfBravoComplexName;
                            ResetFfBravoTracking(aircraft.AircraftStateFlags);
                            return (true, new US_VFR_FFBravoScript(aircraft, atcAI, isProxy,
                                US_VFR_FFBravoScript.Mode.Leaving, spokenName, 0), aircraft);
                        }

                        // Still inside, or within the hysteresis margin: no call.
                        return (false, null, null);
                    }

                    // Cleared but never entered: the clearance is dropped quietly once the complex
                    // has stayed off the track for the lapse time.
                    if (TrackStillLost(aircraft.AircraftStateFlags, aircraft, ffBravoLapseSeconds))
                        ResetFfBravoTracking(aircraft.AircraftStateFlags);
                    return (false, null, null);
                }

                // Not cleared: the shared violation check decides.
                (bool, ScriptGenerator, Aircraft) violationResult = VFR_RequestTransitListener.EvaluateBravoViolation(
                    aircraft, atcAI, isProxy, complexVolumes, spokenName, null);
                // An uncleared tracked complex is handed to the shared violation check, with no
                // extra argument.
                if (violationResult.Item1)
                    return violationResult;
                // After a violation call, tracking is kept regardless of the track, so the lapse
                // reset is skipped.
                if (!flags.usAirspaceViolationCalled
                    && TrackStillLost(flags, aircraft, ffBravoLapseSeconds))
                    ResetFfBravoTracking(flags);
                return (false, null, null);
            }

            // Nothing tracked: find a Class B complex on the aircraft's track.
            string nearBravo = FindBravoOnTrack(aircraft, aircraft.AircraftData.Altitude, out int minFloorFt);
            // Nothing on the track: no action, and no markers change.
            if (string.IsNullOrEmpty(nearBravo))
                return (false, null, null);

            // Leaving was already called for this complex.
            if (aircraft.AircraftStateFlags.usFfBravoLeavingCalledComplex == nearBravo)
                return (false, null, null);
            // Already cleared through this complex: track it silently.
            if (aircraft.AircraftStateFlags.usFfBravoClearedComplex == nearBravo)
            {
                // Tracking is set up as cleared and not entered, so the entry and leaving logic
                // above takes over on the next evaluation without a new clearance call.
                aircraft.AircraftStateFlags.usFfBravoComplexName = nearBravo;
                aircraft.AircraftStateFlags.usFfBravoCleared = true;
                aircraft.AircraftStateFlags.usFfBravoEntered = false;
                aircraft.AircraftStateFlags.usFfBravoTrackLostAt = -1f;
                return (false, null, null);
            }
            string nearBravoSpoken = UsAirspaceClassification.SpokenComplexName(nearBravo);

            // Near or below the floor: advise once to remain below when within the skim band.
            if (aircraft.AircraftData.Altitude <= minFloorFt + ffBravoFloorSkimMarginFt)
            {
                // Example with a 3,000 ft floor: 2,850 ft is at or below 2,900 and stays silent;
                // 2,950 or 3,150 ft gets the advice; above 3,200 ft falls to the clearance below.
                if (aircraft.AircraftData.Altitude <= minFloorFt - ffBravoFloorSkimAdviseBandFt)
                    return (false, null, null);
                // The skim advice is given at most once per complex, until IsClearOfComplex clears
                // the marker.
                if (aircraft.AircraftStateFlags.usFfBravoSkimAdvisedComplex == nearBravo)
                    return (false, null, null);
                aircraft.AircraftStateFlags.usFfBravoSkimAdvisedComplex = nearBravo;
                // Integer division truncates. A 3,000 or 3,200 ft floor gives 2,500 ft, and a
                // floor of 700 ft or less (including the 0 returned when no floor was found) gives
                // the 500 ft minimum.
                int skimBelowLevel = Mathf.Max(500, ((minFloorFt - 500) / 500) * 500);
                return (true, new US_VFR_FFBravoScript(aircraft, atcAI, isProxy,
                    US_VFR_FFBravoScript.Mode.RemainBelow, nearBravoSpoken, skimBelowLevel), aircraft);
            }

            // Above the floor: clear through, or remain outside when the sector is saturated.
            aircraft.AircraftStateFlags.usFfBravoComplexName = nearBravo;
            // The complex is tracked from here on whichever reply follows.
            aircraft.AircraftStateFlags.usFfBravoEntered = false;
            aircraft.AircraftStateFlags.usFfBravoTrackLostAt = -1f;
            // When saturated the aircraft is told to remain outside. It stays tracked as not
            // cleared, so the violation check watches it.
            if (AirspaceCongestion.CurrentTier(atcAI) == AirspaceCongestion.Tier.Saturated)
            {
                aircraft.AircraftStateFlags.usFfBravoCleared = false;
                return (true, new US_VFR_FFBravoScript(aircraft, atcAI, isProxy,
                    US_VFR_FFBravoScript.Mode.RemainOutside, nearBravoSpoken, 0), aircraft);
            }

            // The re-clearance marker is set too, so after a lapse and re-detection the complex is
            // tracked silently without a new call.
            aircraft.AircraftStateFlags.usFfBravoCleared = true;
            aircraft.AircraftStateFlags.usFfBravoClearedComplex = nearBravo;
            // The cleared level is the current altitude rounded up to 500 ft. At 6,120 ft: 12.24,
            // ceiling 13, so 6,500.
            int clearedThroughLevel = Mathf.CeilToInt(aircraft.AircraftData.Altitude / 500f) * 500;
            return (true, new US_VFR_FFBravoScript(aircraft, atcAI, isProxy,
                US_VFR_FFBravoScript.Mode.ClearedThrough, nearBravoSpoken, clearedThroughLevel), aircraft);
        }

        /// <summary>
        /// The Class B complex an aircraft at this altitude is on track to enter within the lookahead,
        /// or an empty string when there is none. minFloorFt receives the lowest MSL floor found
        /// among the complex's volumes at the sampled point, or 0.
        /// </summary>
        internal static string FindBravoOnTrack(Aircraft aircraft, double sampleAltitude, out int minFloorFt)
        {
            // int.MaxValue is a sentinel: the first floor found is always lower and replaces it.
            minFloorFt = int.MaxValue;
            WorldCoordinate watchedCoord = aircraft.WorldPosition.worldCoord;
            double watchedAltitudeFt = sampleAltitude;
            // Ground speed is floored at 60 kt, so a slow aircraft still looks 4 nm ahead. At 450
            // kt the 30 nm result is capped to 25 nm.
            float groundSpeedKnots = Mathf.Max(60f, aircraft.AircraftData.GroundSpeedKnots);
            float lookaheadNm = Mathf.Min(ffBravoLookaheadMaxNm,
                (groundSpeedKnots / 60f) * ffBravoLookaheadMinutes);
            float headingDegrees = aircraft.AircraftData.HeadingTrue;
            string nearBravo = string.Empty;
            // Three samples are taken: the current position, half the lookahead, and the full
            // lookahead along true heading. With 8 nm these are 0, 4 and 8 nm.
            for (int step = 0; step <= 2; step++)
            {
                WorldCoordinate sampleCoord = (step == 0)
                    ? watchedCoord
                    : AirspaceProximity.ProjectCoordinateNm(watchedCoord, headingDegrees, lookaheadNm * step / 2f);
                // Every sample uses the same altitude, the one passed in by the caller. That lets
                // OnEvaluate test a requested altitude before the aircraft climbs to it.
                List<AirspaceVolume> atPoint = AirspaceData.GetAirspacesAt(sampleCoord, watchedAltitudeFt);
                // Skips gathering the same complex again when consecutive volumes at one point
                // share a name. The value is reset for each sample point.
                string lastComplexTested = null;
                for (int i = 0; i < atPoint.Count; i++)
                {
                    AirspaceVolume volume = atPoint[i];
                    if (volume == null || volume.Class != AirspaceClass.B || string.IsNullOrEmpty(volume.Name))
                        continue;
                    // Once a complex is found, only that complex is considered.
                    if (!string.IsNullOrEmpty(nearBravo) && volume.Name != nearBravo)
                        continue;
                    if (volume.Name == lastComplexTested)
                        continue;
                    lastComplexTested = volume.Name;
                    // A volume at the point only names the complex. The whole complex is then
                    // searched for the volumes that actually contain the sample.
                    List<AirspaceVolume> complexVolumes = UsAirspaceClassification.GetComplexVolumes(volume.Name, volume.Class);
                    bool beneath = false;
                    int actualFloor = int.MaxValue;
                    for (int v = 0; v < complexVolumes.Count; v++)
                    {
                        AirspaceVolume complexVolume = complexVolumes[v];
                        if (complexVolume == null)
                            continue;
                        // The shared one-element array lets each volume be tested on its own by
                        // the list-based TryIsInsideVolumes without allocating a new list.
                        floorProbe[0] = complexVolume;
                        if (!AirspaceProximity.TryIsInsideVolumes(floorProbe, sampleCoord, watchedAltitudeFt,
                                0f, 0d, out bool beneathHere))
                            continue;
                        if (!beneathHere)
                            continue;
                        beneath = true;
                        // The floor at this point is truncated to whole feet, and the lowest floor
                        // among the containing volumes is kept.
                        int floorHere = (int)complexVolume.FloorFeetMsl(sampleCoord);
                        if (floorHere < actualFloor)
                            actualFloor = floorHere;
                    }
                    if (!beneath)
                        continue;
                    // The first complex found fixes the result. Later samples only refine its
                    // floor.
                    if (string.IsNullOrEmpty(nearBravo))
                        nearBravo = volume.Name;
                    // Either way this sample point is finished. Only a lower floor replaces
                    // minFloorFt, so across the three samples the smallest floor wins.
                    if (actualFloor >= minFloorFt)
                        break;
                    minFloorFt = actualFloor;
                    break;
                }
            }
            if (string.IsNullOrEmpty(nearBravo))
            {
                minFloorFt = 0;
                return string.Empty;
            }
            // Guards against the sentinel leaking out: callers receive 0 rather than int.MaxValue.
            if (minFloorFt == int.MaxValue)
                minFloorFt = 0;
            return nearBravo;
        }

        /// <summary>
        /// True when the aircraft is outside the named complex including the re-clearance buffer,
        /// or when the complex has no volumes.
        /// </summary>
        private static bool IsClearOfComplex(string complexName, WorldCoordinate coord, double altitude)
        {
            // An empty name returns false, so callers leave their empty marker as it is.
            if (string.IsNullOrEmpty(complexName))
                return false;
            // With no airspace volumes available at all, nothing is reported clear and the markers
            // are kept.
            if (AirspaceData.VolumeCount == 0)
                return false;
            List<AirspaceVolume> complexVolumes = UsAirspaceClassification.GetComplexVolumes(complexName, AirspaceClass.B);
            // A name with no Class B volumes counts as clear, so its marker is dropped.
            if (complexVolumes.Count == 0)
                return true;
            // A failed inside test also returns false, keeping the marker.
            return AirspaceProximity.TryIsInsideVolumes(complexVolumes, coord, altitude,
                       ffBravoReclearanceBufferNm, ffBravoReclearanceBufferFt, out bool bufferedInside)
                   && !bufferedInside;
        }

        /// <summary>
        /// True once the tracked complex has been off the aircraft's track for
        /// <paramref name="lapseSeconds"/> without interruption.
        /// </summary>
        private static bool TrackStillLost(AircraftStateFlags flags, Aircraft aircraft, float lapseSeconds)
        {
            // Re-runs detection at the current altitude; an empty result never equals a tracked
            // name, so it counts as lost. The floor output is discarded.
            bool still = FindBravoOnTrack(aircraft, aircraft.AircraftData.Altitude, out int _) == flags.usFfBravoComplexName;
            if (still)
            {
                // Finding the complex again restarts the lapse, so only an uninterrupted loss
                // counts.
                flags.usFfBravoTrackLostAt = -1f;
                return false;
            }
            if (flags.usFfBravoTrackLostAt < 0f)
            {
                // The first evaluation without the complex stamps the time and never reports lost.
                flags.usFfBravoTrackLostAt = Time.time;
                return false;
            }
            // Example: first lost at 100 s; with 90 s of lapse this returns true from 190 s on.
            return Time.time - flags.usFfBravoTrackLostAt >= lapseSeconds;
        }

        /// <summary>
        /// Clears only the live tracking fields. The cleared, leaving-called and skim markers are
        /// left for IsClearOfComplex to expire.
        /// </summary>
        private static void ResetFfBravoTracking(AircraftStateFlags flags)
        {
            flags.usFfBravoComplexName = string.Empty;
            flags.usFfBravoCleared = false;
            flags.usFfBravoEntered = false;
            flags.usFfBravoTrackLostAt = -1f;
        }

        /// <summary>
        /// Shows a note when an aircraft under flight following is inside a Class C or D complex other
        /// than the unit's own surface area. The note is shown again whenever the complex changes.
        /// </summary>
        private static void UpdateCoordinatedTransitNote(Aircraft aircraft, ControllerAI atcAI)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            WorldCoordinate aircraftCoord = aircraft.WorldPosition.worldCoord;
            double altitude = aircraft.AircraftData.Altitude;
            // The unit's own surface area is excluded from the note; with no airport nothing is
            // excluded.
            string hostName = atcAI.Airport != null
                ? UsAirspaceClassification.Classify(atcAI.Airport).surfaceAreaName
                : string.Empty;

            string currentKey = string.Empty;
            string spokenName = string.Empty;
            AirspaceClass entryClass = AirspaceClass.None;

            // The first Class C or D volume whose whole complex truly contains the aircraft
            // chooses the note.
            List<AirspaceVolume> atPoint = AirspaceData.GetAirspacesAt(aircraftCoord, altitude);
            for (int i = 0; i < atPoint.Count; i++)
            {
                AirspaceVolume volume = atPoint[i];
                if (volume == null || string.IsNullOrEmpty(volume.Name))
                    continue;
                if (volume.Class != AirspaceClass.C && volume.Class != AirspaceClass.D)
                    continue;
                if (volume.Name == hostName)
                    continue; // own surface area is not transit airspace

                List<AirspaceVolume> complexVolumes = UsAirspaceClassification.GetComplexVolumes(volume.Name, volume.Class);
                if (!AirspaceProximity.TryIsInsideVolumes(complexVolumes, aircraftCoord, altitude, 0f, 0d, out bool insideComplex)
                    || !insideComplex)
                    continue;

                // The key joins class and name, so the same name under a different class counts as
                // a new airspace.
                currentKey = volume.Class + "|" + volume.Name;
                spokenName = UsAirspaceClassification.SpokenComplexName(volume.Name);
                entryClass = volume.Class;
                break;
            }

            if (currentKey == flags.usFfCoordinatedAirspaceName)
                return; // same Class + complex as last pass: don't repeat the note

            // Storing an empty key on leaving means re-entering the same airspace later shows the
            // note again.
            flags.usFfCoordinatedAirspaceName = currentKey;
            if (string.IsNullOrEmpty(currentKey))
                return;

            // The note is added to the info box and published through the controller's update
            // event.
            InfoBoxItemData data = new InfoBoxItemData { additive = true };
            data.NewInfoBoxItem("Airspace",
                spokenName + " " + (entryClass == AirspaceClass.C ? "Charlie" : "Delta")
                + "<br>" + "transit coordinated");
            atcAI.OnUpdateInfoBoxItems.Invoke(data);
        }

        /// <summary>
        /// Returns null when this task offers nothing for the aircraft. An empty list is different
        /// and is returned while a non-UK request awaits its answer. The checks run in priority
        /// order, and the first match decides.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (!IsFlightServiceFrequency(atcAI))
                return null;
            if (aircraft.AircraftData.IsOnGround)
                return null;

            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (!flags.isVfr)
                return null;

            // Handed to this unit: check in, or cancel the service.
            if (!string.IsNullOrEmpty(flags.vfrFfHandoffToCommValue)
                && flags.vfrFfHandoffToCommValue == atcAI.CommDetails.commValue)
            {
                // The receiving unit offers only check-in or cancel.
                return new List<PlayerAction>
                {
                    new US_VFR_FFCheckInAction(aircraft, commonData) { priority = 1 },
                    new VFR_TerminateServiceAction(aircraft, commonData) { isExclusiveSubMenu = true, priority = 2 }
                };
            }

            // Being handed to another unit from this one.
            if (!string.IsNullOrEmpty(flags.vfrFfHandoffToCommValue))
            {
                // Only the handing unit answers during a handoff; any other unit offers nothing.
                if (flags.flightServiceCommValue != atcAI.CommDetails.commValue)
                    return null;
                // The altitude reports are listed with showAction false. They are not shown, but a
                // spoken altitude report can still land and is answered with the handoff repeat.
                return new List<PlayerAction>
                {
                    new US_VFR_FFHandoffSayAgainAction(aircraft, commonData) { priority = 1 },
                    new VFR_TerminateServiceAction(aircraft, commonData),
                    new VFR_ReportAltitudeChangeAction(aircraft, commonData, true, 0, 0) { showAction = false },
                    new VFR_ReportAltitudeChangeAction(aircraft, commonData, false, 0, 0) { showAction = false }
                };
            }

            // Mid-exchange and mid-transit states stand the offer menu down.
            bool transitOwnsVolume = (flags.vfrTransitAwaitingMessage
                                      || flags.vfrTransitPendingClearance
                                      || flags.vfrTransitAwaitingSquawk)
                                     && VFR_RequestTransitListener.IsTransitOwner(atcAI, flags);
            // While a zone clearance, routing, zone transit, or a transit owned by this unit is
            // active, the service menu is withdrawn.
            if (flags.hasVfrZoneClearance || flags.hasVrpJoinRouting || flags.isTransitingZone || flags.hasZoneTransitClearance || transitOwnsVolume)
                return null;
            // While a code is awaited, the resume loop in OnEvaluate owns the exchange.
            if (flags.vfrServiceAwaitingSquawk)
                return null;
            // This stays closed until a departure handed to approach has checked in (on its own
            // airport's units: elsewhere the departure is stale, as the joins treat it), and for radar
            // control.
            if ((flags.vfrDepartureHandedToApproach && !flags.vfrDepartureCheckedInWithApproach
                    && (string.IsNullOrEmpty(flags.vfrDepartureAirportIcao) || flags.vfrDepartureAirportIcao == atcAI.Airport?.icaoId))
                || flags.flightServiceType == AircraftStateFlags.FlightServiceType.RadarControl)
                return null;

            // The list may be returned empty, which differs from null.
            List<PlayerAction> playerActions = new List<PlayerAction>();

            // Receiving service from this unit.
            if (flags.flightServiceType != AircraftStateFlags.FlightServiceType.None
                && flags.flightServiceCommValue == atcAI.CommDetails.commValue)
            {
                // UK changing-frequency submenu: one option per nearby station, then a plain change and cancel.
                if (flags.showChangingFrequencySubMenu && atcAI.VFRAIRegion == ControllerAI.AIRegion.UK)
                {
                    // Stations are numbered from 1 in the order CollectNextStations returns them,
                    // followed by the plain change and cancel options.
                    List<PlayerAction> stationActions = new List<PlayerAction>();
                    int stationIndex = 1;
                    foreach ((string stationName, string stationFrequency, string stationIdent) in
                             VFR_NextStationDirectory.CollectNextStations(atcAI, commonData, ffBravoLookaheadMaxNm, false, nearbyRadarPickerNm))
                    {
                        stationActions.Add(new UK_VFR_ChangingToStationAction(aircraft, commonData, stationName,
                            stationIndex++, stationFrequency, stationIdent));
                    }
                    stationActions.Add(new UK_VFR_ChangingFrequencyAction(aircraft, commonData, false, stationIndex + 1));
                    stationActions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                    return stationActions;
                }

                // Cancelling is always offered while a service is provided here.
                playerActions.Add(new VFR_TerminateServiceAction(aircraft, commonData));

                if (atcAI.VFRAIRegion == ControllerAI.AIRegion.UK)
                {
                    // The boolean tells the action whether any nearby station exists; the
                    // directory is queried for that count.
                    playerActions.Add(new UK_VFR_ChangingFrequencyAction(aircraft, commonData,
                        VFR_NextStationDirectory.CollectNextStations(atcAI, commonData, ffBravoLookaheadMaxNm, false, nearbyRadarPickerNm).Count > 0,
                        1) { priority = 6 });
                    // A Basic Service can be upgraded to Traffic except at a FISO unit.
                    if (flags.flightServiceType == AircraftStateFlags.FlightServiceType.Basic && !atcAI.IsFisoUnit)
                    {
                        UK_VFR_RequestTrafficServiceAction upgradeTraffic = new UK_VFR_RequestTrafficServiceAction(aircraft, commonData, false);
                        upgradeTraffic.priority = 2;
                        playerActions.Add(upgradeTraffic);
                    }
                }

                if (flags.flightServiceType == AircraftStateFlags.FlightServiceType.Traffic
                    || flags.flightServiceType == AircraftStateFlags.FlightServiceType.FlightFollowing)
                {
                    // Altitude-change submenu: the plain request, then each target altitude.
                    if (flags.showAltitudeChangeSubMenu)
                    {
                        // Submenu options are numbered from 1: the plain report with target 0
                        // first, then each target in the order BuildAltitudeChangeTargets gives.
                        bool isClimb = flags.altitudeChangeSubMenuIsClimb;
                        List<PlayerAction> altitudeActions = new List<PlayerAction>();
                        int optionIndex = 1;
                        altitudeActions.Add(new VFR_ReportAltitudeChangeAction(aircraft, commonData, isClimb, 0, optionIndex++));
                        foreach (int target in BuildAltitudeChangeTargets(aircraft, atcAI, isClimb))
                            altitudeActions.Add(new VFR_ReportAltitudeChangeAction(aircraft, commonData, isClimb, target, optionIndex++));
                        altitudeActions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                        return altitudeActions;
                    }

                    // The two expanders open the climb and descent submenus.
                    playerActions.Add(new VFR_ReportAltitudeChangeAction(aircraft, commonData, true, 0, 0) { priority = 4, isSubMenuExpander = true });
                    playerActions.Add(new VFR_ReportAltitudeChangeAction(aircraft, commonData, false, 0, 0) { priority = 5, isSubMenuExpander = true });
                }

                return playerActions;
            }

            // A US/AU offer is outstanding: answer it or dismiss it.
            if (flags.vfrAwaitingRequestChoice && atcAI.VFRAIRegion != ControllerAI.AIRegion.UK)
            {
                // The yes option takes the region's flight-following action, with disregard beside
                // it.
                VFRPlayerAction yesAction = atcAI.VFRAIRegion == ControllerAI.AIRegion.AU
                    ? new AU_VFR_RequestFlightFollowingAction(aircraft, commonData)
                    : new US_VFR_RequestFlightFollowingAction(aircraft, commonData);
                yesAction.isExclusiveSubMenu = true;
                yesAction.priority = 1;
                playerActions.Add(yesAction);
                playerActions.Add(new VFR_DisregardRequestAction(aircraft, commonData) { priority = 2 });
                return playerActions;
            }

            // A request is awaiting a response: in the UK only the pass-message option is offered.
            if (flags.requestedFlightServiceType != AircraftStateFlags.FlightServiceType.None)
            {
                // Outside the UK an empty list is returned, so no options are shown while the
                // request is handled.
                if (atcAI.VFRAIRegion != ControllerAI.AIRegion.UK)
                    return playerActions;

                playerActions.Add(new VFR_PassMessageForServiceAction(aircraft, commonData));
                return playerActions;
            }

            switch (atcAI.VFRAIRegion)
            {
                case ControllerAI.AIRegion.UK:
                    // A FISO unit offers only Basic Service directly. Other UK units show an
                    // expander, then Basic, Traffic and cancel once the submenu is open.
                    if (atcAI.IsFisoUnit)
                    {
                        playerActions.Add(new UK_VFR_RequestBasicServiceAction(aircraft, commonData, false));
                    }
                    else if (flags.showFlightServiceSubMenu)
                    {
                        playerActions.Add(new UK_VFR_RequestBasicServiceAction(aircraft, commonData, true));
                        playerActions.Add(new UK_VFR_RequestTrafficServiceAction(aircraft, commonData, true));
                        playerActions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                    }
                    else
                    {
                        playerActions.Add(new UK_VFR_RequestServiceExpanderAction(aircraft, commonData));
                    }
                    break;

                case ControllerAI.AIRegion.US:
                    // In the US and AU the visible option is the unspecified request. The direct
                    // flight-following action is present but hidden.
                    playerActions.Add(new VFR_MakeRequestAction(aircraft, commonData));
                    playerActions.Add(new US_VFR_RequestFlightFollowingAction(aircraft, commonData) { showAction = false });
                    break;

                case ControllerAI.AIRegion.AU:
                    playerActions.Add(new VFR_MakeRequestAction(aircraft, commonData));
                    playerActions.Add(new AU_VFR_RequestFlightFollowingAction(aircraft, commonData) { showAction = false });
                    break;
            }

            return playerActions;
        }

        /// <summary>
        /// Target altitudes for the altitude-change submenu; for a descent the terrain sampled
        /// ahead on the track is taken into account.
        /// </summary>
        private static List<int> BuildAltitudeChangeTargets(Aircraft aircraft, ControllerAI atcAI, bool isClimb)
        {
            // Altitudes are rounded to whole feet before the targets are built.
            int currentInt = Mathf.RoundToInt(aircraft.AircraftData.Altitude);
            int groundInt = Mathf.RoundToInt(aircraft.AircraftData.GroundAltitude);

            if (!isClimb)
            {
                // For a descent the ground reference becomes the highest of the ground below and
                // terrain 3, 6 and 10 nm ahead. Example: at 5,000 ft over 1,000 ft with 2,500 ft
                // terrain ahead, the reference becomes 2,500 ft.
                int aglFt = currentInt - groundInt;
                WorldCoordinate descendCoord = aircraft.WorldPosition.worldCoord;
                float descendHeading = aircraft.AircraftData.HeadingTrue;
                foreach (float aheadNm in aheadTerrainSampleNm)
                {
                    int aheadElevationFt = TerrainWrapper.GetElevation(
                        AirspaceProximity.ProjectCoordinateNm(descendCoord, descendHeading, aheadNm));
                    // Terrain readings below zero are skipped.
                    if (aheadElevationFt >= 0 && currentInt - aheadElevationFt < aglFt)
                        aglFt = currentInt - aheadElevationFt;
                }
                groundInt = currentInt - aglFt;
            }
            return BuildAltitudeChangeTargets(currentInt, groundInt, atcAI.VFRAIRegion, isClimb);
        }

        internal static List<int> BuildAltitudeChangeTargets(int current, int aglFeet,
            ControllerAI.AIRegion region, bool isClimb)
        {
            // The list is returned empty when no level qualifies.
            List<int> targets = new List<int>();
            int agl = current - aglFeet;

            // Far-off levels are kept only on this remainder of 1,000 ft.
            int modulo = region switch
            {
                ControllerAI.AIRegion.US => 500,
                ControllerAI.AIRegion.AU => 500,
                _ => 0,
            };

            if (isClimb)
            {
                // Climb example, US at 4,200 ft: the first level is 4,500. Every 500 ft step up to
                // 9,000 is within 5,000 ft; beyond that only levels ending in 500 remain (9,500,
                // 10,500, … 17,500). A UK unit keeps 10,000, 11,000 and so on instead.
                int aboveFirst = Mathf.CeilToInt((current + 1) / 500f) * 500;
                for (int alt = aboveFirst; alt <= 17500; alt += 500)
                {
                    if (alt < 500 || alt <= current) continue;
                    if (alt - current <= 5000 || alt % 1000 == modulo)
                    {
                        targets.Add(alt);
                    }
                }
            }
            else
            {
                // Descent candidates run down in 500 ft steps from the step below the current
                // altitude to downFloor. Each is kept when within 5,000 ft of current, at or below
                // ceilingCap, or on the modulo remainder.
                int downFloor = Mathf.Max(500, Mathf.CeilToInt((agl + 1000) / 500f) * 500);
                int ceilingCap = agl + 3000;
                int belowFirst = Mathf.FloorToInt((current - 1) / 500f) * 500;
                for (int alt = belowFirst; alt >= downFloor; alt -= 500)
                {
                    if (alt >= current) continue;
                    bool withinNearRange = current - alt <= 5000;
                    bool nearCeiling = alt <= ceilingCap;
                    if (withinNearRange || nearCeiling || alt % 1000 == modulo)
                    {
                        targets.Add(alt);
                    }
                }
            }
            return targets;
        }

        /// <summary>
        /// Center frequencies count as flight-service frequencies except where the area code starts
        /// with "EG".
        /// </summary>
        public static bool IsFlightServiceFrequency(ControllerAI atcAI)
        {
            Frequency frequency = atcAI.CommDetails.frequency;
            return frequency == Frequency.Approach
                || frequency == Frequency.ApproachDeparture
                || frequency == Frequency.Departure
                || frequency == Frequency.FIS
                || (frequency == Frequency.Center && !IsUkArea(atcAI));
        }

        private static bool IsUkArea(ControllerAI atcAI)
        {
            // A null area code is not treated as this area.
            return atcAI.AreaCode != null && atcAI.AreaCode.StartsWith("EG");
        }

        /// <summary>
        /// One-element buffer reused by FindBravoOnTrack for single-volume tests.
        /// </summary>
        private static readonly AirspaceVolume[] floorProbe = new AirspaceVolume[1];

        // Distances ahead on the track at which terrain is sampled for descent targets.
        private static readonly float[] aheadTerrainSampleNm = { 3f, 6f, 10f };

        /// <summary>
        /// The altitude named in the last speech transcription, or 0 when the call carried none.
        /// </summary>
        private static int TryExtractSpokenTargetAltitude(Aircraft aircraft, ControllerAI atcAI)
        {
            // The current transcription is preferred, and the previous one is used when the
            // current is empty.
            List<string> words = atcAI.CommonData.SpeechTranscription.Words;
            if (words.Count == 0)
            {
                words = atcAI.CommonData.SpeechTranscription.LastWords;
            }
            if (words.Count == 0)
                return 0;

            int currentAlt = Mathf.RoundToInt(aircraft.AircraftData.Altitude);
            int spoken = 0;
            foreach (string word in words)
            {
                // Commas and trailing periods are stripped, so "4,500." parses as 4500. Altitudes
                // spoken as words, such as "four thousand", are not recognised here.
                string clean = word.Replace(",", string.Empty).TrimEnd('.');
                if (!int.TryParse(clean, out int alt))
                    continue;
                // 500 to 17,500 ft in hundreds, more than 300 ft from the current altitude; the last one wins.
                if (alt < 500 || alt > 17500 || alt % 100 != 0 || Mathf.Abs(alt - currentAlt) <= 300)
                    continue;
                // Example at 3,000 ft: "descending 2500 then 4500" returns 4500, the last
                // qualifying number; "3200" alone is within 300 ft and returns 0.
                spoken = alt;
            }
            return spoken;
        }

        /// <summary>
        /// True when the spoken call names both a position and an altitude.
        /// </summary>
        private static bool SpokenCallCarriesDetail(ControllerAI atcAI)
        {
            List<string> words = atcAI.CommonData.SpeechTranscription.Words;
            if (words.Count == 0)
                words = atcAI.CommonData.SpeechTranscription.LastWords;
            if (words.Count == 0)
                return false;

            // Matching is plain substring matching on the joined, lowercased text. The leading
            // space in " mile" and " over " rules out matches at the very start of the call.
            string wordsText = string.Join(" ", words).ToLower();
            bool namesPosition = wordsText.Contains(" mile") || wordsText.Contains(" over ")
                || wordsText.Contains("overhead") || wordsText.Contains("abeam")
                || wordsText.Contains("north of") || wordsText.Contains("south of")
                || wordsText.Contains("east of") || wordsText.Contains("west of");
            if (!namesPosition)
                return false;

            // Either the word "thousand" or a number from 500 to 17,500 in hundreds counts as an
            // altitude.
            foreach (string word in words)
            {
                string clean = word.Replace(",", string.Empty).TrimEnd('.');
                if (clean.Equals("thousand", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (int.TryParse(clean, out int alt) && alt >= 500 && alt <= 17500 && alt % 100 == 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sets the requested service from the spoken call when none has been chosen yet.
        /// </summary>
        private static void ResolveRequestedServiceFromVoiceIfNeeded(Aircraft aircraft, ControllerAI atcAI)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (flags.requestedFlightServiceType != AircraftStateFlags.FlightServiceType.None)
                return;
            List<string> words = atcAI.CommonData.SpeechTranscription.Words;
            if (words.Count == 0)
                words = atcAI.CommonData.SpeechTranscription.LastWords;
            if (words.Count == 0)
                return;
            string wordsText = string.Join(" ", words).ToLower();

            // Matching is on substrings of the joined text, so a keyword inside a longer word also
            // matches.
            switch (atcAI.VFRAIRegion)
            {
                case ControllerAI.AIRegion.UK:
                    // At a FISO unit a traffic request is downgraded to Basic, since only Basic is
                    // offered there.
                    if (wordsText.Contains("traffic") && !atcAI.IsFisoUnit)
                        flags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.Traffic;
                    else if (wordsText.Contains("basic") || wordsText.Contains("traffic"))
                        flags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.Basic;
                    break;

                case ControllerAI.AIRegion.US:
                case ControllerAI.AIRegion.AU:
                    // Any one of the keywords selects flight following; with none, the caller's
                    // default is applied later in OnEvaluate.
                    if (wordsText.Contains("flight following") || wordsText.Contains("advisor")
                        || wordsText.Contains("surveillance") || wordsText.Contains("sis"))
                        flags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.FlightFollowing;
                    break;
            }
        }

        /// <summary>
        /// The assignment script, gated by congestion: a UK Traffic Service or US flight following
        /// request is declined when the sector is saturated, and gets reduced traffic information
        /// when it is busy. Services that need a code assign one and wait for it when not yet set.
        /// </summary>
        private static ScriptGenerator BuildGatedAssignScript(Aircraft aircraft, ControllerAI atcAI, bool isProxy)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.UK
                && flags.requestedFlightServiceType == AircraftStateFlags.FlightServiceType.Traffic
                && !atcAI.IsFisoUnit)
            {
                // A saturated UK sector downgrades the request to Basic and sends a decline
                // script. A busy sector marks reduced traffic information, and a quieter one
                // clears it.
                AirspaceCongestion.Tier trafficTier = AirspaceCongestion.CurrentTier(atcAI);
                if (trafficTier == AirspaceCongestion.Tier.Saturated)
                {
                    flags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.Basic;
                    flags.reducedTrafficInfo = false;
                    return new UK_VFR_DeclineTrafficServiceScript(aircraft, atcAI, isProxy);
                }
                flags.reducedTrafficInfo = trafficTier == AirspaceCongestion.Tier.Busy;
            }

            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US
                && flags.requestedFlightServiceType == AircraftStateFlags.FlightServiceType.FlightFollowing)
            {
                // A saturated US sector clears the request entirely and sends an unable script. AU
                // requests are not gated by congestion here.
                AirspaceCongestion.Tier ffTier = AirspaceCongestion.CurrentTier(atcAI);
                if (ffTier == AirspaceCongestion.Tier.Saturated)
                {
                    flags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.None;
                    return new US_VFR_UnableFlightFollowingScript(aircraft, atcAI, isProxy);
                }
                flags.reducedTrafficInfo = ffTier == AirspaceCongestion.Tier.Busy;
            }

            // A region and service pair with no assignment script yields null, which callers treat
            // as nothing to say.
            ScriptGenerator assignScript = BuildAssignScript(aircraft, atcAI, isProxy);
            if (assignScript == null)
                return null;

            AircraftStateFlags candidate = aircraft.AircraftStateFlags;
            // Basic Service needs no code and is assigned at once.
            if (candidate.requestedFlightServiceType != AircraftStateFlags.FlightServiceType.Traffic
                && candidate.requestedFlightServiceType != AircraftStateFlags.FlightServiceType.FlightFollowing)
                return assignScript;

            // An existing code is kept unless it is a conspicuity code, which is replaced by one
            // from the service pool for the region.
            if (!candidate.HasAssignedSquawk
                || FrequencyManagement.FlightServiceSquawkPool.IsConspicuityCode(candidate.assignedSquawk))
                candidate.assignedSquawk = FrequencyManagement.FlightServiceSquawkPool.GetServiceSquawk(atcAI.VFRAIRegion);
            // If the transponder already matches, the assignment is spoken at once.
            if (aircraft.CheckTransponder())
                return assignScript;

            // Otherwise the squawk script is returned and the wait is set. OnEvaluate's resume
            // loop assigns the service once the code, and the ident if one was asked for, is seen.
            candidate.vfrServiceAwaitingSquawk = true;
            candidate.usIdentRequested = RollIdentRequest(atcAI);
            return new VFR_ServiceSquawkScript(aircraft, atcAI, isProxy);
        }

        private static ScriptGenerator BuildAssignScript(Aircraft aircraft, ControllerAI atcAI, bool isProxy)
        {
            AircraftStateFlags.FlightServiceType requested = aircraft.AircraftStateFlags.requestedFlightServiceType;

            // Only four region and service pairs have scripts. Any other pair, such as a US Basic
            // request, yields null.
            return atcAI.VFRAIRegion switch
            {
                ControllerAI.AIRegion.UK when requested == AircraftStateFlags.FlightServiceType.Basic => new UK_VFR_AssignBasicServiceScript(aircraft, atcAI, isProxy),
                ControllerAI.AIRegion.UK when requested == AircraftStateFlags.FlightServiceType.Traffic => new UK_VFR_AssignTrafficServiceScript(aircraft, atcAI, isProxy),
                ControllerAI.AIRegion.US when requested == AircraftStateFlags.FlightServiceType.FlightFollowing => new US_VFR_AssignFlightFollowingScript(aircraft, atcAI, isProxy),
                ControllerAI.AIRegion.AU when requested == AircraftStateFlags.FlightServiceType.FlightFollowing => new AU_VFR_AssignFlightFollowingScript(aircraft, atcAI, isProxy),
                _ => null
            };
        }

        private static ScriptGenerator BuildChangingFrequencyScript(Aircraft aircraft, ControllerAI atcAI, bool isProxy)
        {
            // Only UK units announce a frequency change; every other region yields null.
            return atcAI.VFRAIRegion switch
            {
                ControllerAI.AIRegion.UK => new UK_VFR_ChangingFrequencyScript(aircraft, atcAI, isProxy),
                _ => null
            };
        }
    }
}
