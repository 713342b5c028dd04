using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Handles VFR join requests on an approach frequency that has a distinct
    /// Tower channel: UK VRP joins, US Bravo/Charlie/TRSA arrivals and
    /// Australian Class C arrivals. Other regions defer completely.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Approach/Request Join Request Listener")]
    public class VFR_ApproachRequestJoinListener : AITaskBase
    {
        private const float minHoldSeconds = 120f;

        // US surface-complex arrival contact gates: Bravo at 10 NM, Charlie at
        // 15 NM; the fallback distances apply before airspace geometry loads.
        internal const float usArrivalBufferBravoNm = 10f;
        internal const float usArrivalBufferCharlieNm = 15f;
        private const float usArrivalFallbackBravoNm = 40f;
        private const float usArrivalFallbackCharlieNm = 25f;
        private const float minArrivalSlotNm = 3f;

        // Sequential-mode Tower handoff gate.
        private const float usArrivalTowerHandoffNm = 7f;
        // Satellite-route release gate.
        private const float usSatelliteReleaseNm = 6f;
        // AU plausibility gate for the destination-field inverse announcement:
        // a field in sight of an aircraft reporting far out is not credible.
        private const float auFieldInSightPlausibleNm = 20f;

        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(
            ControllerAI atcAI,
            bool isProxy)
        {
            if (!IsApproachContext(atcAI))
                return (false, null, null);

            // UK, US arrival and Australian Class C arrival contexts are
            // handled here; other regions defer.
            bool isUsArrival = IsUsArrivalContext(atcAI, out UsAirspaceInfo usInfo);
            bool isAuArrival = IsAuArrivalContext(atcAI, out AuAirspaceInfo auInfo);

            if (atcAI.VFRAIRegion != ControllerAI.AIRegion.UK
                && !isUsArrival
                && !isAuArrival)
            {
                return (false, null, null);
            }

            // Require a distinct Tower channel -- no Tower call to make otherwise.
            if (!HasDistinctTowerFreq(atcAI))
                return (false, null, null);

            // Pending requests: field-in-sight and return-to-field reports are
            // handled as they come; join requests run the join pipeline.

            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase? req = atcAI.PendingRequests[i];

                if (req is AU_VFR_FieldInSightRequest fieldInSightReq)
                {
                    Aircraft fisAircraft = fieldInSightReq.Aircraft;
                    AircraftStateFlags fisFlags = fisAircraft.AircraftStateFlags;

                    // Handled before any exit below, so the report is consumed even when no
                    // handoff script follows.
                    atcAI.HandleRequest(fieldInSightReq);

                    if (isAuArrival
                        && fisFlags.hasVfrZoneClearance
                        && string.IsNullOrEmpty(fisFlags.usArrivalTowerCommValue)
                        && fisFlags.flightServiceCommValue == atcAI.CommDetails.commValue)
                    {
                        float fisDistNm = TransformUtilities.WorldCoordDistanceMilesFloat(
                            atcAI.Airport.WorldCoord, fisAircraft.WorldPosition.worldCoord);

                        // Beyond 20 NM a field-in-sight report is not credible, so the reply is
                        // the good-eyes script and no Tower handoff is made.
                        if (fisDistNm > auFieldInSightPlausibleNm)
                        {
                            // Inverse announcement: the tower controls the
                            // field, so it sights the aircraft before the
                            // aircraft sights the field — good-eyes exit.
                            return (true, new AU_VFR_GoodEyesScript(fisAircraft, atcAI, isProxy), fisAircraft);
                        }

                        string fisTowerComm = atcAI.Airport.ReturnFrequencyByType(
                            Frequency.Tower,
                            atcAI.CommonData,
                            fisFlags.assignedRunway);
                        if (!string.IsNullOrEmpty(fisTowerComm))
                        {
                            // Writing the Tower comm here marks the handoff as done. The release
                            // checks in the callback loop require this to be empty, so they will
                            // not fire again.
                            fisFlags.usArrivalTowerCommValue = fisTowerComm;
                            return (true, new US_VFR_ArrivalTowerHandoffScript(
                                fisAircraft, atcAI, isProxy, fisTowerComm, null), fisAircraft);
                        }
                    }

                    // HandleRequest has taken this entry out of PendingRequests, so the index
                    // steps back to land on the item that moved into this slot.
                    i--;
                    continue;
                }

                // Return to Field (VFR) — routed ahead of the standard listener.
                if (req is VFR_ReturnToFieldRequest returnReq)
                {
                    Aircraft returnAircraft = returnReq.Aircraft;

                    atcAI.HandleRequest(returnReq);

                    string returnTowerComm = atcAI.Airport.ReturnFrequencyByType(
                        Frequency.Tower,
                        atcAI.CommonData,
                        returnAircraft.AircraftStateFlags.assignedRunway);

                    if (string.IsNullOrEmpty(returnTowerComm))
                    {
                        EventLogger.Log(
                            "[VFR - Debug] Return to Field at " + atcAI.Airport.icaoId +
                            ": no tower frequency to hand back to", true);
                        // The request was already handled and removed, so the index steps back to
                        // stay in step with the shorter list.
                        i--;
                        continue;
                    }

                    return (true, new VFR_ReturnToFieldHandoffScript(
                        returnAircraft, atcAI, isProxy, returnTowerComm), returnAircraft);
                }

                if (req is not VFR_RequestJoinRequest)
                    continue;

                Aircraft aircraft = req.Aircraft;

                // Clear stale hold flags when this controller does not own
                // the hold.
                if (aircraft.AircraftStateFlags.vfrJoinCallbackPending
                    || aircraft.AircraftStateFlags.vfrJoinHolding
                    || aircraft.AircraftStateFlags.usArrivalAwaitingSquawk)
                {
                    // Only the controller whose comm value started the hold may keep it. A hold
                    // left by another frequency is reset so that this join starts clean.
                    if (!IsHoldOwner(atcAI, aircraft.AircraftStateFlags))
                    {
                        aircraft.AircraftStateFlags.ResetJoinHoldState();
                    }
                }

                // Any stale departure or circuit state naming a different
                // airport is torn down before the destination field's pipeline
                // runs.
                bool staleDeparture = aircraft.AircraftStateFlags.lookingForVFRDeparture
                    && !string.IsNullOrEmpty(aircraft.AircraftStateFlags.vfrDepartureAirportIcao)
                    && atcAI.Airport != null
                    && aircraft.AircraftStateFlags.vfrDepartureAirportIcao != atcAI.Airport.icaoId;
                bool staleCircuit = aircraft.AircraftStateFlags.lookingForVFRCircuits
                    && !string.IsNullOrEmpty(aircraft.AircraftStateFlags.vfrCircuitAirportIcao)
                    && atcAI.Airport != null
                    && aircraft.AircraftStateFlags.vfrCircuitAirportIcao != atcAI.Airport.icaoId;
                if (staleDeparture || staleCircuit)
                {
                    EventLogger.Log(
                        "[VFR - Debug] Approach join at " + atcAI.Airport.icaoId +
                        " tearing down stale " + (staleDeparture ? "departure" : "circuit") +
                        " state from another airport", true);
                    // Departure or circuit state tied to another airport would otherwise steer
                    // this join's pipeline; it is only cleared when the stored ICAO differs from
                    // this airport's.
                    aircraft.AircraftStateFlags.ClearVFRForFrequencyChange();
                }

                // Runway and QNH are given afresh with the join.
                aircraft.AircraftStateFlags.hasReceivedRunwayInfo = false;
                aircraft.AircraftStateFlags.hasReceivedQNH = false;

                // US and AU use the airspace-footprint buffers, with a distance fallback before
                // geometry loads. The UK path uses a flat 50 NM radius from the airport.
                bool withinRange = isUsArrival
                    ? IsWithinUsArrivalContactRange(aircraft, atcAI.Airport, usInfo)
                    : isAuArrival
                        ? IsWithinAuArrivalContactRange(aircraft, atcAI.Airport, auInfo)
                        : TransformUtilities.WorldCoordDistanceMilesFloat(
                              atcAI.Airport.WorldCoord, aircraft.WorldPosition.worldCoord) <= 50f;

                if (!withinRange)
                {
                    atcAI.HandleRequest(req);
                    // Out of range: the request is consumed and rejected, and no hold or clearance
                    // state is set.
                    return (true, new VFR_RequestJoinRejectionScript(aircraft, atcAI, isProxy), aircraft);
                }

                // Load the airport instance when it is not yet present so
                // runway resolution has a real instance.
                if (atcAI.Airport.airportInstance == null && !atcAI.Airport.isPlayerAirport)
                {
                    // Runway resolution further down needs a live airport instance. The player's
                    // own airport is skipped.
                    AirportLoader.Main?.LoadAirport(atcAI.Airport.icaoId, false, "", false, true);
                }

                // ── US / AU arrival ──────────────────────────────────────
                // No VRP leg: standby while comms are busy, otherwise the
                // squawk gate and the arrival clearance.
                if (isUsArrival || isAuArrival)
                {
                    // The callback-pending check stops a second standby from being issued when the
                    // same aircraft asks again while the first standby is still running.
                    if (atcAI.AreCommsBusy() && !aircraft.AircraftStateFlags.vfrJoinCallbackPending)
                    {
                        aircraft.AircraftStateFlags.vfrJoinCallbackPending = true;
                        // Records this frequency as hold owner, so the callback loop and
                        // IsHoldOwner only resume the hold here.
                        aircraft.AircraftStateFlags.vfrJoinHoldCommValue = atcAI.CommDetails.commValue;
                        atcAI.AnnounceAircraft(aircraft);
                        atcAI.HandleRequest(req);
                        if (isUsArrival && usInfo.surfaceClass == UsSurfaceClass.Bravo)
                        {
                            return (true, new VFR_TransitStandbyScript(
                                aircraft, atcAI, isProxy, VFR_TransitStandbyScript.Mode.UsBravoStandby), aircraft);
                        }
                        return (true, new VFR_JoinStandbyScript(aircraft, atcAI, isProxy), aircraft);
                    }

                    // Clearing the pending flag before proceeding stops the callback loop from
                    // issuing a second arrival clearance for the same join.
                    aircraft.AircraftStateFlags.vfrJoinCallbackPending = false;
                    aircraft.AircraftStateFlags.vfrJoinHoldCommValue = atcAI.CommDetails.commValue;
                    atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(req);
                    if (!isUsArrival)
                    {
                        return ProceedToAuArrival(aircraft, atcAI, isProxy);
                    }
                    return ProceedToUsArrival(aircraft, atcAI, isProxy, usInfo);
                }

                // ── Hold running ─────────────────────────────────────────
                if (aircraft.AircraftStateFlags.vfrJoinHolding)
                {
                    // A hold already running is re-announced through the hold script with zero
                    // seconds; the hold timer itself is left untouched.
                    atcAI.HandleRequest(req);
                    return (true, new UK_VFR_JoinHoldScript(
                        aircraft, atcAI, isProxy, 0,
                        aircraft.AircraftStateFlags.vfrJoinHoldVrpName, false, true), aircraft);
                }

                if (atcAI.AreCommsBusy() && !aircraft.AircraftStateFlags.vfrJoinCallbackPending)
                {
                    aircraft.AircraftStateFlags.vfrJoinCallbackPending = true;
                    aircraft.AircraftStateFlags.vfrJoinHoldCommValue = atcAI.CommDetails.commValue;
                    atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(req);
                    return (true, new VFR_JoinStandbyScript(aircraft, atcAI, isProxy), aircraft);
                }

                // The runway is picked before the announce script is built, so the script reads
                // the assigned runway.
                string announceRunway = atcAI.Airport.GetArrivalRunwayForAircraft(aircraft, false);
                if (!string.IsNullOrEmpty(announceRunway))
                {
                    aircraft.AircraftStateFlags.assignedRunway = announceRunway;
                }

                aircraft.AircraftStateFlags.vfrJoinCallbackPending = false;

                UK_VFR_RequestJoinScript announceScript = new UK_VFR_RequestJoinScript(
                    aircraft, atcAI, isProxy, false, false);
                atcAI.AnnounceAircraft(aircraft);
                atcAI.HandleRequest(req);
                return (true, announceScript, aircraft);
            }

            // ── Callbacks and holds ──────────────────────────────────────
            if (atcAI.AreCommsBusy())
                return (false, null, null);

            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.VFR_ControlledAircraft[i];
                if (aircraft == null || !aircraft.IsPlayer)
                    continue;
                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                // Only player VFR aircraft whose hold or standby belongs to this frequency are
                // resumed here.
                if (!flags.isVfr || !IsHoldOwner(atcAI, flags))
                    continue;

                if (isUsArrival || isAuArrival)
                {
                    // Standby expiry → squawk gate and arrival clearance.
                    if (flags.vfrJoinCallbackPending)
                    {
                        // Cleared before proceeding so the same standby cannot fire twice.
                        flags.vfrJoinCallbackPending = false;
                        if (!isUsArrival)
                        {
                            return ProceedToAuArrival(aircraft, atcAI, isProxy);
                        }
                        return ProceedToUsArrival(aircraft, atcAI, isProxy, usInfo);
                    }

                    // The squawk gate is pending -- check the transponder again.
                    if (flags.usArrivalAwaitingSquawk)
                    {
                        // When an ident was requested, the transponder check also expects the
                        // ident. Otherwise the code alone satisfies the check.
                        bool squawkValid = flags.usIdentRequested
                            ? aircraft.CheckTransponderWithIdent(usArrivalBufferCharlieNm)
                            : aircraft.CheckTransponder();
                        // While the squawk is still wrong, the aircraft falls through; the release
                        // checks below exclude it, and the next evaluation tries again.
                        if (squawkValid)
                        {
                            return (true, isUsArrival
                                ? IssueUsArrivalClearance(aircraft, atcAI, isProxy, usInfo)
                                : IssueAuArrivalClearance(aircraft, atcAI, isProxy), aircraft);
                        }
                    }

                    // Tower release, sequential-frequency airports: hand to
                    // Tower once inside the handoff gate.
                    if (flags.hasVfrZoneClearance
                        && string.IsNullOrEmpty(flags.usArrivalTowerCommValue)
                        && string.IsNullOrEmpty(flags.usArrivalSatelliteIcao)
                        && !flags.usArrivalAwaitingSquawk
                        && !aircraft.AircraftData.IsOnGround
                        && flags.flightServiceCommValue == atcAI.CommDetails.commValue
                        && TransformUtilities.WorldCoordDistanceMilesFloat(
                            atcAI.Airport.WorldCoord, aircraft.WorldPosition.worldCoord) <= usArrivalTowerHandoffNm)
                    {
                        string surfTowerComm = atcAI.Airport.ReturnFrequencyByType(
                            Frequency.Tower,
                            atcAI.CommonData,
                            flags.assignedRunway);
                        if (!string.IsNullOrEmpty(surfTowerComm))
                        {
                            flags.usArrivalTowerCommValue = surfTowerComm;
                            return (true, new US_VFR_ArrivalTowerHandoffScript(
                                aircraft, atcAI, isProxy, surfTowerComm, null), aircraft);
                        }
                    }

                    // US – Tower release, satellite routes: the overhead
                    // satellite's Tower handoff, or a voice-only release if it
                    // has no Tower frequency.
                    if (isUsArrival
                        && flags.hasVfrZoneClearance
                        && !string.IsNullOrEmpty(flags.usArrivalSatelliteIcao)
                        && string.IsNullOrEmpty(flags.usArrivalTowerCommValue)
                        && !flags.usArrivalAwaitingSquawk
                        && !aircraft.AircraftData.IsOnGround
                        && flags.flightServiceCommValue == atcAI.CommDetails.commValue)
                    {
                        // The satellite is looked up by ICAO each evaluation. If it is missing
                        // from airport data, no release happens.
                        var satAirports = atcAI.CommonData?.AirportData?.Airports;
                        Airport? satOverflight = satAirports?.Find(a => a != null && a.icaoId == flags.usArrivalSatelliteIcao);
                        if (satOverflight != null
                            && TransformUtilities.WorldCoordDistanceMilesFloat(
                                satOverflight.WorldCoord, aircraft.WorldPosition.worldCoord) <= usSatelliteReleaseNm)
                        {
                            string satTowerComm = satOverflight.ReturnFrequencyByType(
                                Frequency.Tower,
                                atcAI.CommonData,
                                "");

                            if (!string.IsNullOrEmpty(satTowerComm))
                            {
                                flags.usArrivalTowerCommValue = satTowerComm;
                                return (true, new US_VFR_ArrivalTowerHandoffScript(
                                    aircraft, atcAI, isProxy, satTowerComm,
                                    satOverflight.name + " Tower"), aircraft);
                            }
                            // The satellite has no Tower frequency, so a voice-only release
                            // follows. usArrivalTowerCommValue stays empty, so this release can
                            // repeat while the aircraft stays within 6 NM.
                            return (true, new US_VFR_SatelliteReleaseScript(aircraft, atcAI, isProxy), aircraft);
                        }
                    }
                    // In US and AU contexts the UK hold logic below never runs.
                    continue;
                }

                if (flags.vfrJoinCallbackPending)
                {
                    flags.vfrJoinCallbackPending = false;

                    // Re-derive runway so left/right downwind is chosen from live
                    // surface wind at the moment clearance is actually read (after
                    // the comm-congestion wait).
                    string waitRunway = atcAI.Airport.GetArrivalRunwayForAircraft(aircraft, false);
                    if (!string.IsNullOrEmpty(waitRunway))
                    {
                        flags.assignedRunway = waitRunway;
                    }

                    UK_VFR_RequestJoinScript waitScript = new UK_VFR_RequestJoinScript(
                        aircraft, atcAI, isProxy, true, true);
                    return (true, waitScript, aircraft);
                }

                // No hold is released before minHoldSeconds (120 s), whatever the congestion or
                // ETA.
                if (flags.vfrJoinHolding &&
                    Time.time - flags.vfrJoinHoldStartTime >= minHoldSeconds)
                {
                    bool tierLow = AirspaceCongestion.CurrentTier(atcAI) < AirspaceCongestion.Tier.Moderate;
                    bool etaMatch = IsHoldEtaReached(atcAI, flags);
                    // While the frequency is busy the hold keeps going until its ETA, and low
                    // congestion releases it early.
                    if (!tierLow && !etaMatch)
                        continue;

                    // Busy frequency with the ETA reached: issue the one-time
                    // revised hold and keep the hold running.
                    if (!tierLow && etaMatch && !flags.vfrJoinHoldRevised)
                    {
                        flags.vfrJoinHoldRevised = true;
                        int revisedHoldSeconds = Mathf.Max(300,
                            AirspaceCongestion.EstimateJoinDelaySeconds(atcAI));
                        return (true, new UK_VFR_JoinHoldScript(
                            aircraft, atcAI, isProxy, revisedHoldSeconds,
                            flags.vfrJoinHoldVrpName, true, false), aircraft);
                    }

                    // Clear locally before building the script so UpdateProceeding
                    // runs immediately rather than sitting in HOLD state.
                    flags.vfrJoinHolding = false;
                    // Join type and VRP name are captured here because the reset on the next lines
                    // clears them.
                    VFRJoinType joinType = (VFRJoinType)flags.vfrJoinHoldJoinType;
                    AirportVRP? vrp = FindVrpByName(atcAI.Airport, flags.vfrJoinHoldVrpName);
                    flags.ResetJoinHoldState();

                    string runway = atcAI.Airport.GetArrivalRunwayForAircraft(aircraft, false);
                    if (!string.IsNullOrEmpty(runway))
                    {
                        flags.assignedRunway = runway;
                    }

                    // Propose alternatives with the join clearance.
                    return (true, new UK_VFR_JoinClearanceWithAlternativesScript(
                        aircraft, atcAI, isProxy, joinType, vrp), aircraft);
                }
            }

            return (false, null, null);
        }

        /// <summary>True when the running hold was started on this controller's frequency.</summary>
        private static bool IsHoldOwner(ControllerAI atcAI, AircraftStateFlags flags)
        {
            // A hold naming another comm value belongs to another controller.
            if (!string.IsNullOrEmpty(flags.vfrJoinHoldCommValue))
                return flags.vfrJoinHoldCommValue == atcAI.CommDetails?.commValue;
            return false;
        }

        /// <summary>
        /// True once the expected zulu time of the hold has passed, or -- when
        /// no expected time was given -- once the hold has run for 180 seconds.
        /// </summary>
        private static bool IsHoldEtaReached(ControllerAI atcAI, AircraftStateFlags flags)
        {
            if (flags.vfrJoinHoldExpectZuluSecs < 0)
            {
                // With no expected time given (a negative value), 180 s of holding stands in for
                // the ETA.
                return Time.time - flags.vfrJoinHoldStartTime >= 180f;
            }

            int zuluNow = atcAI.CommonData.PlayerData.simZuluSecondsOfDay;
            int secondsUntilEta = flags.vfrJoinHoldExpectZuluSecs - zuluNow;

            // Wraps the difference into plus or minus 12 h across midnight. Example: ETA 00:05
            // (300 s) at 23:55 (86100 s) gives -85800, which wraps to +600, so the ETA is not yet
            // reached.
            if (secondsUntilEta > 43200) secondsUntilEta -= 86400;
            if (secondsUntilEta < -43200) secondsUntilEta += 86400;

            return secondsUntilEta <= 0;
        }

        /// <summary>Finds the airport VRP whose display name matches, ignoring case.</summary>
        private static AirportVRP? FindVrpByName(Airport airport, string name)
        {
            // Returns null for no airport, no VRP list or an empty name; the clearance script then
            // receives a null VRP.
            if (airport == null || airport.VRPs == null || string.IsNullOrEmpty(name))
                return null;

            foreach (AirportVRP airportVrp in airport.VRPs)
            {
                // Entries without a VRP object are skipped, the same as in
                // SortVrpsByDistanceFromPlayer.
                if (airportVrp != null && airportVrp.VRP != null
                    && string.Equals(airportVrp.DisplayName, name, System.StringComparison.OrdinalIgnoreCase))
                {
                    return airportVrp;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the player's report menu. It mirrors OnEvaluate's context gates, so an action is
        /// only offered where a listener will handle it.
        /// </summary>
        public override List<PlayerAction>? ReturnRequestActions(
            Aircraft aircraft,
            ControllerAI atcAI,
            CommonData commonData)
        {
            if (!IsApproachContext(atcAI))
                return null;

            // UK, US arrival and AU arrival contexts get actions here; other
            // regions defer.
            bool isUsArrival = IsUsArrivalContext(atcAI, out UsAirspaceInfo usInfo);
            bool isAuArrival = IsAuArrivalContext(atcAI, out AuAirspaceInfo auInfo);

            if (atcAI.VFRAIRegion != ControllerAI.AIRegion.UK
                && !isUsArrival
                && !isAuArrival)
            {
                return null;
            }

            if (!HasDistinctTowerFreq(atcAI)) return null;

            // Aircraft on the ground should never see Request Join.
            if (aircraft.AircraftData.IsOnGround)
                return null;

            // Aircraft with a cleared departure from here are offered Return to Field.
            AircraftStateFlags depFlags = aircraft.AircraftStateFlags;
            // A departure still being flown from here, and not a circuit, gets only Return to
            // Field, which OnEvaluate routes ahead of the join pipeline.
            bool hasActiveDeparture =
                depFlags.hasVFRClearance &&
                depFlags.lookingForVFRDeparture &&
                !depFlags.lookingForVFRCircuits;

            if (hasActiveDeparture)
            {
                string currentApproachIcao = atcAI.Airport?.icaoId;
                // An empty departure ICAO is treated as this airport.
                if (!string.IsNullOrEmpty(currentApproachIcao) &&
                    (string.IsNullOrEmpty(depFlags.vfrDepartureAirportIcao) ||
                     depFlags.vfrDepartureAirportIcao == currentApproachIcao))
                {
                    return new List<PlayerAction>
                    {
                        new VFR_ReturnToFieldAction(aircraft, commonData)
                    };
                }
            }

            // Don't offer a fresh join to aircraft already serviced by this
            // controller -- except INFO/TRAF, which need a re-announcement.
            AircraftStateFlags.FlightServiceType fsType = aircraft.AircraftStateFlags.flightServiceType;
            // These service types already count as announced, yet they still need the join offered
            // again.
            bool isInfoOrTrafficPending =
                fsType == AircraftStateFlags.FlightServiceType.Basic ||
                fsType == AircraftStateFlags.FlightServiceType.Traffic ||
                fsType == AircraftStateFlags.FlightServiceType.FlightFollowing;

            if (atcAI.ReturnAircraftAnnounced(aircraft) && !isInfoOrTrafficPending)
            {
                return null;
            }

            // Suppress while THIS controller's announce-wait or hold is active.
            if (aircraft.AircraftStateFlags.vfrJoinCallbackPending ||
                aircraft.AircraftStateFlags.vfrJoinHolding)
            {
                // A hold or standby owned by another frequency does not hide the join here.
                if (IsHoldOwner(atcAI, aircraft.AircraftStateFlags))
                {
                    return null;
                }
            }

            // Already-cleared circuit aircraft should not see Request Join.
            AircraftStateFlags clearedJoinFlags = aircraft.AircraftStateFlags;
            string currentIcao = atcAI.Airport?.icaoId;
            if (clearedJoinFlags.hasVFRClearance)
            {
                // With no airport ICAO, or clearance with no airport recorded, the clearance is
                // assumed to be this airport's.
                bool hasCircuitStateHere = string.IsNullOrEmpty(currentIcao)
                    || ((!string.IsNullOrEmpty(clearedJoinFlags.vfrCircuitAirportIcao)
                            && clearedJoinFlags.vfrCircuitAirportIcao == currentIcao)
                        || (!string.IsNullOrEmpty(clearedJoinFlags.vfrDepartureAirportIcao)
                            && clearedJoinFlags.vfrDepartureAirportIcao == currentIcao)
                        || (string.IsNullOrEmpty(clearedJoinFlags.vfrCircuitAirportIcao)
                            && string.IsNullOrEmpty(clearedJoinFlags.vfrDepartureAirportIcao)));

                if (hasCircuitStateHere)
                {
                    return null;
                }
            }

            if (clearedJoinFlags.lookingForVFRCircuits)
            {
                // A circuit with no recorded airport, or no current ICAO, also hides the join.
                if (string.IsNullOrEmpty(currentIcao) ||
                    string.IsNullOrEmpty(clearedJoinFlags.vfrCircuitAirportIcao) ||
                    clearedJoinFlags.vfrCircuitAirportIcao == currentIcao)
                {
                    return null;
                }
            }

            // Once clearance into the zone is issued, suppress the pre-
            // clearance sub-menu. AU re-offers the field-in-sight report --
            // but ONLY while they are being serviced by THIS controller
            // (flightServiceCommValue), and not yet on the tower release
            // (usArrivalTowerCommValue empty = no tower handoff happened).
            if (aircraft.AircraftStateFlags.hasVfrZoneClearance)
            {
                AircraftStateFlags withinFlags = aircraft.AircraftStateFlags;
                // The field-in-sight report is offered only in AU, only before any Tower handoff,
                // and only while no squawk is pending.
                if (isAuArrival
                    && string.IsNullOrEmpty(withinFlags.usArrivalTowerCommValue)
                    && !withinFlags.usArrivalAwaitingSquawk)
                {
                    bool servicedHere = withinFlags.flightServiceCommValue == atcAI.CommDetails?.commValue;
                    if (servicedHere && !aircraft.AircraftData.IsOnGround)
                    {
                        return new List<PlayerAction>
                        {
                            new AU_VFR_ReportFieldInSightAction(aircraft, commonData)
                        };
                    }
                }
                return null;
            }

            // US / AU arrivals: no VRP leg -- the user reports inbound to
            // enter the arrival state machine.
            if (isUsArrival || isAuArrival)
            {
                // A squawk-gate aircraft in this controller's hold gets no
                // fresh inbound report.
                AircraftStateFlags usFlags = aircraft.AircraftStateFlags;
                if (usFlags.usArrivalAwaitingSquawk && IsHoldOwner(atcAI, usFlags))
                {
                    return null;
                }

                // Aircraft in a zone transit have no arrival menu here.
                if (usFlags.isTransitingZone || usFlags.hasZoneTransitClearance)
                    return null;

                // Only when the filed destination concerns this airport.
                if (isUsArrival && !IsArrivalDestinationRelevant(aircraft, atcAI))
                    return null;
                if (isAuArrival && !IsAuArrivalDestinationRelevant(aircraft, atcAI))
                    return null;

                // Once the report button is expanded, replace it with the two
                // intention choices.
                if (usFlags.showJoinIntentionSubMenu)
                {
                    return new List<PlayerAction>
                    {
                        new US_VFR_RequestJoinIntentionAction(
                            aircraft, commonData,
                            US_VFR_RequestJoinIntentionAction.JoinIntention.Landing,
                            "Inbound: Landing",
                            1),
                        new US_VFR_RequestJoinIntentionAction(
                            aircraft, commonData,
                            US_VFR_RequestJoinIntentionAction.JoinIntention.PatternWork,
                            "Inbound: Pattern Work",
                            2),
                        new VFR_CancelSubMenuAction(aircraft, commonData)
                    };
                }

                return new List<PlayerAction>
                {
                    new US_VFR_ReportInboundAction(aircraft, commonData)
                };
            }

            // With no usable VRPs a plain join with no VRP is offered, and the sub-menu is
            // skipped.
            List<AirportVRP> sortedVrps = SortVrpsByDistanceFromPlayer(aircraft, atcAI.Airport);
            if (sortedVrps.Count == 0)
            {
                return new List<PlayerAction>
                {
                    new VFR_RequestJoinAction(aircraft, commonData, null, null, null)
                };
            }

            if (aircraft.AircraftStateFlags.showRequestJoinSubMenu)
            {
                AirportVRP? routingVrp =
                    UK_VFR_JoinClearanceScript.GetJoinRoutingVrp(aircraft, atcAI.Airport);

                List<PlayerAction> subActions = new List<PlayerAction>();
                int joinIndex = 1;
                // The routing VRP comes first as choice 1 and is not repeated in the
                // distance-sorted list.
                if (routingVrp != null)
                {
                    subActions.Add(new VFR_RequestJoinVrpAction(
                        aircraft, commonData, routingVrp.DisplayName, joinIndex++));
                }
                foreach (AirportVRP joinVrp in sortedVrps)
                {
                    if (routingVrp != null && joinVrp == routingVrp)
                        continue;

                    subActions.Add(new VFR_RequestJoinVrpAction(
                        aircraft, commonData, joinVrp.DisplayName, joinIndex++));
                }
                subActions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                return subActions;
            }

            return new List<PlayerAction>
            {
                new VFR_RequestJoinExpanderAction(aircraft, commonData)
            };
        }

        // ---- US airspace helpers -------------------------------------

        /// <summary>
        /// US arrival context: the controller region is US and the airport
        /// classifies as Bravo, Charlie or TRSA-primary.
        /// </summary>
        private static bool IsUsArrivalContext(ControllerAI atcAI, out UsAirspaceInfo info)
        {
            // Set before each early return, so out parameters are always assigned and non-US
            // callers get the default.
            info = default;
            if (atcAI.VFRAIRegion != ControllerAI.AIRegion.US) return false;
            if (atcAI.Airport == null) return false;
            info = UsAirspaceClassification.Classify(atcAI.Airport);
            return info.surfaceClass == UsSurfaceClass.Bravo
                || info.surfaceClass == UsSurfaceClass.Charlie
                || info.IsTrsaPrimary;
        }

        /// <summary>
        /// Volumes whose union defines the destination's arrival footprint:
        /// the surface complex, or -- when the primary arrival volume is a
        /// TRSA -- the TRSA complex itself.
        /// </summary>
        private static List<AirspaceVolume> ArrivalFootprintVolumes(UsAirspaceInfo usInfo)
        {
            // A TRSA-primary airport uses the whole TRSA complex as its footprint. Other airports
            // use the surface complex.
            return usInfo.IsTrsaPrimary
                ? UsAirspaceClassification.GetComplexVolumes(usInfo.trsaName, AirspaceClass.None)
                : UsAirspaceClassification.GetSurfaceComplexVolumes(usInfo);
        }

        /// <summary>
        /// True when the aircraft is within the class buffer of the
        /// destination's arrival footprint, or -- before airspace geometry is
        /// loaded -- within the fallback distance of the airport.
        /// </summary>
        internal static bool IsWithinUsArrivalContactRange(
            Aircraft aircraft,
            Airport airport,
            UsAirspaceInfo usInfo)
        {
            WorldCoordinate aircraftCoord = aircraft.WorldPosition.worldCoord;
            bool isBravo = usInfo.surfaceClass == UsSurfaceClass.Bravo;

            // int.MaxValue is passed through as the volume limit argument. The method returns
            // false when geometry is not loaded, and the fallback below then applies.
            if (AirspaceProximity.TryGetDistanceToVolumesNm(
                    ArrivalFootprintVolumes(usInfo), aircraftCoord, int.MaxValue, out float distanceNm))
            {
                // Bravo uses 10 NM from the footprint edge; Charlie and TRSA use 15 NM. Example: a
                // Charlie 12 NM outside its volumes is in range.
                return distanceNm <= (isBravo ? usArrivalBufferBravoNm : usArrivalBufferCharlieNm);
            }

            float deltaNm = TransformUtilities.WorldCoordDistanceMilesFloat(
                airport.WorldCoord, aircraftCoord);
            // The fallback measures from the airport centre, so it is wider: 40 NM for Bravo, 25
            // NM for others.
            return deltaNm <= (isBravo ? usArrivalFallbackBravoNm : usArrivalFallbackCharlieNm);
        }

        /// <summary>
        /// Gate a US arrival on the transponder. If it already shows the
        /// assigned code the arrival clearance is issued immediately;
        /// otherwise usArrivalAwaitingSquawk is set, the hold-owner marker
        /// takes the current comm, and VFR_ServiceSquawkScript is returned.
        /// </summary>
        private static (bool, ScriptGenerator?, Aircraft?) ProceedToUsArrival(
            Aircraft aircraft,
            ControllerAI atcAI,
            bool isProxy,
            UsAirspaceInfo usInfo)
        {
            // US arrivals identify on the service code, never a conspicuity code.
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            // Keeps a valid non-conspicuity assigned code and replaces only a missing or
            // conspicuity code.
            if (!flags.HasAssignedSquawk ||
                FrequencyManagement.FlightServiceSquawkPool.IsConspicuityCode(flags.assignedSquawk))
            {
                flags.assignedSquawk = FrequencyManagement.FlightServiceSquawkPool
                    .GetServiceSquawk(atcAI.VFRAIRegion);
            }

            if (aircraft.CheckTransponder())
            {
                return (true, IssueUsArrivalClearance(aircraft, atcAI, isProxy, usInfo), aircraft);
            }

            flags.usArrivalAwaitingSquawk = true;
            flags.usIdentRequested = VFR_FlightServiceListener.RollIdentRequest(atcAI);
            // Marks this frequency as owner of the squawk gate, so only this controller rechecks
            // the transponder.
            flags.vfrJoinHoldCommValue = atcAI.CommDetails.commValue;
            return (true, new VFR_ServiceSquawkScript(aircraft, atcAI, isProxy), aircraft);
        }

        private static ScriptGenerator IssueUsArrivalClearance(
            Aircraft aircraft,
            ControllerAI atcAI,
            bool isProxy,
            UsAirspaceInfo usInfo)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            // Cleared first, so a clearance reached from the squawk loop ends that gate.
            flags.usArrivalAwaitingSquawk = false;

            string surfUsRunway = atcAI.Airport.GetArrivalRunwayForAircraft(aircraft, false);
            if (!string.IsNullOrEmpty(surfUsRunway))
            {
                flags.assignedRunway = surfUsRunway;
            }

            flags.hasReceivedRunwayInfo = true;

            // Read before the service type is overwritten below, since it relies on the old type.
            bool shouldIdent = flags.flightServiceType == AircraftStateFlags.FlightServiceType.FlightFollowing
                               && flags.flightServiceCommValue == atcAI.CommDetails.commValue;

            EventLogger.Log(
                "[VFR - Debug] Zone clearance: " +
                aircraft.AircraftData.CallsignText +
                " US arrival cleared at " + atcAI.Airport?.icaoId +
                " (service → RadarControl)", true);

            flags.hasVfrZoneClearance = true;
            // Keeps the earlier service type before the switch to RadarControl.
            flags.preZoneFlightServiceType = flags.flightServiceType;
            flags.flightServiceType = AircraftStateFlags.FlightServiceType.RadarControl;
            flags.flightServiceCommValue = atcAI.CommDetails.commValue;
            flags.flightServiceStartTime = Time.time;

            // Surface → satellite handoff chain: when the filed destination
            // names a satellite airport the clearance becomes a transfer of
            // service, chained to that airport's Tower handoff.
            Airport? satelliteDestination = ResolveSatelliteDestination(aircraft, atcAI, usInfo);
            if (satelliteDestination != null)
            {
                // Setting the satellite ICAO diverts later releases from the 7 NM own-Tower gate
                // to the 6 NM satellite gate.
                flags.usArrivalSatelliteIcao = satelliteDestination.icaoId;
                if (satelliteDestination.airportInstance == null && !satelliteDestination.isPlayerAirport)
                {
                    AirportLoader.Main?.LoadAirport(satelliteDestination.icaoId, false, "", false, true);
                }

                return new US_VFR_SatelliteArrivalClearanceScript(
                    aircraft, atcAI, isProxy, usInfo.surfaceClass, satelliteDestination, shouldIdent);
            }

            ResolveArrivalSequence(
                aircraft, atcAI, flags.assignedRunway,
                out string usSeqText, out string usSeqSpeak);

            return new US_VFR_ArrivalClearanceScript(
                aircraft, atcAI, isProxy, usInfo.surfaceClass, usSeqText, usSeqSpeak, shouldIdent);
        }

        /// <summary>
        /// False when the aircraft has declared a different filed destination
        /// outside this airport's arrival footprint. No filed destination, an
        /// unknown one, or this controller's own airport stays in scope.
        /// </summary>
        private static bool IsArrivalDestinationRelevant(Aircraft aircraft, ControllerAI atcAI)
        {
            string? destIcao = aircraft.FlightPlan?.planDestinationIcao;
            if (string.IsNullOrEmpty(destIcao) || destIcao == atcAI.Airport.icaoId)
                return true;

            var destAirports = atcAI.CommonData?.AirportData?.Airports;
            Airport? destAirport = destAirports?.Find(a => a != null && a.icaoId == destIcao);

            if (destAirport == null) return true;

            UsAirspaceInfo usInfo;
            // Returns false when this is not a US arrival context, even for a known destination.
            if (!IsUsArrivalContext(atcAI, out usInfo)) return false;

            if (AirspaceProximity.TryGetDistanceToVolumesNm(
                    ArrivalFootprintVolumes(usInfo), destAirport.WorldCoord, int.MaxValue, out float distanceNm))
            {
                // Zero or less means the destination lies inside or on the footprint.
                return distanceNm <= 0f;
            }
            // A known destination with no loaded geometry counts as not relevant.
            return false;
        }

        /// <summary>
        /// For a satellite-routed join: the filed destination resolved to an
        /// airport that falls inside this surface complex; null when the
        /// arrival resolves at the lead airport (normal path).
        /// </summary>
        private static Airport? ResolveSatelliteDestination(
            Aircraft aircraft,
            ControllerAI atcAI,
            UsAirspaceInfo usInfo)
        {
            string? destIcao = aircraft.FlightPlan?.planDestinationIcao;
            if (string.IsNullOrEmpty(destIcao) || destIcao == atcAI.Airport.icaoId)
                return null;

            var destAirports = atcAI.CommonData?.AirportData?.Airports;
            Airport? destAirport = destAirports?.Find(a => a != null && a.icaoId == destIcao);

            if (destAirport == null)
                return null;

            if (AirspaceProximity.TryGetDistanceToVolumesNm(
                    ArrivalFootprintVolumes(usInfo), destAirport.WorldCoord, int.MaxValue, out float distanceNm))
            {
                // Only a destination inside the footprint becomes a satellite. Otherwise the
                // arrival resolves at the lead airport.
                return distanceNm <= 0f ? destAirport : null;
            }
            return null;
        }

        // ---- AU airspace helpers ---------------------------------

        /// <summary>
        /// Australian arrival context: the controller region is AU and the
        /// airport classifies as Class C.
        /// </summary>
        private static bool IsAuArrivalContext(ControllerAI atcAI, out AuAirspaceInfo info)
        {
            info = default;
            if (atcAI.VFRAIRegion != ControllerAI.AIRegion.AU) return false;
            if (atcAI.Airport == null) return false;
            info = AuAirspaceClassification.Classify(atcAI.Airport);
            return info.surfaceClass == AuSurfaceClass.Charlie;
        }

        /// <summary>
        /// True when the aircraft is within the Class C buffer
        /// (usArrivalBufferCharlieNm) of the AU surface complex. Before the
        /// airspace geometry loads the Class C fallback distance applies.
        /// </summary>
        internal static bool IsWithinAuArrivalContactRange(
            Aircraft aircraft,
            Airport airport,
            AuAirspaceInfo auInfo)
        {
            WorldCoordinate aircraftCoord = aircraft.WorldPosition.worldCoord;

            if (AirspaceProximity.TryGetDistanceToVolumesNm(
                    AuAirspaceClassification.GetSurfaceComplexVolumes(auInfo), aircraftCoord, int.MaxValue, out float distanceNm))
            {
                // AU reuses the US Charlie buffer of 15 NM and the fallback of 25 NM.
                return distanceNm <= usArrivalBufferCharlieNm;
            }

            float deltaNm = TransformUtilities.WorldCoordDistanceMilesFloat(
                airport.WorldCoord, aircraftCoord);
            return deltaNm <= usArrivalFallbackCharlieNm;
        }

        /// <summary>
        /// Gate an AU arrival join on the transponder. Returns
        /// VFR_ServiceSquawkScript when the code is not yet shown;
        /// otherwise issues the arrival clearance immediately.
        /// </summary>
        private static (bool, ScriptGenerator?, Aircraft?) ProceedToAuArrival(
            Aircraft aircraft,
            ControllerAI atcAI,
            bool isProxy)
        {
            // AU zone contacts identify on the service code, never a
            // conspicuity code.
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (!flags.HasAssignedSquawk ||
                FrequencyManagement.FlightServiceSquawkPool.IsConspicuityCode(flags.assignedSquawk))
            {
                flags.assignedSquawk = FrequencyManagement.FlightServiceSquawkPool
                    .GetServiceSquawk(atcAI.VFRAIRegion);
            }

            if (aircraft.CheckTransponder())
            {
                return (true, IssueAuArrivalClearance(aircraft, atcAI, isProxy), aircraft);
            }

            flags.usArrivalAwaitingSquawk = true;
            flags.usIdentRequested = VFR_FlightServiceListener.RollIdentRequest(atcAI);
            flags.vfrJoinHoldCommValue = atcAI.CommDetails.commValue;
            return (true, new VFR_ServiceSquawkScript(aircraft, atcAI, isProxy), aircraft);
        }

        /// <summary>
        /// Australian arrival clearance: the service moves to radar control
        /// and the clearance carries the arrival sequence.
        /// </summary>
        private static ScriptGenerator IssueAuArrivalClearance(
            Aircraft aircraft,
            ControllerAI atcAI,
            bool isProxy)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            // Cleared first, which ends the squawk gate when this is reached from the recheck
            // loop.
            flags.usArrivalAwaitingSquawk = false;

            string auRunway = atcAI.Airport.GetArrivalRunwayForAircraft(aircraft, false);
            if (!string.IsNullOrEmpty(auRunway))
            {
                flags.assignedRunway = auRunway;
            }

            flags.hasReceivedRunwayInfo = true;

            // Evaluated before flightServiceType switches to RadarControl below.
            bool shouldIdent = flags.flightServiceType == AircraftStateFlags.FlightServiceType.FlightFollowing
                               && flags.flightServiceCommValue == atcAI.CommDetails.commValue;

            EventLogger.Log(
                "[VFR - Debug] Zone clearance: " +
                aircraft.AircraftData.CallsignText +
                " AU airways clearance at " + atcAI.Airport?.icaoId +
                " (service → RadarControl)", true);

            flags.hasVfrZoneClearance = true;
            flags.preZoneFlightServiceType = flags.flightServiceType;
            flags.flightServiceType = AircraftStateFlags.FlightServiceType.RadarControl;
            flags.flightServiceCommValue = atcAI.CommDetails.commValue;
            flags.flightServiceStartTime = Time.time;

            ResolveArrivalSequence(
                aircraft, atcAI, flags.assignedRunway,
                out string auSeqText, out string auSeqSpeak);

            return new AU_VFR_ArrivalClearanceScript(
                aircraft, atcAI, isProxy, auSeqText, auSeqSpeak, shouldIdent);
        }

        /// <summary>
        /// False when the aircraft has declared a different filed destination
        /// that resolves to a known airport. No filed destination, an unknown
        /// one, or this controller's own airport stays in scope.
        /// </summary>
        private static bool IsAuArrivalDestinationRelevant(Aircraft aircraft, ControllerAI atcAI)
        {
            string? destIcao = aircraft.FlightPlan?.planDestinationIcao;
            if (string.IsNullOrEmpty(destIcao) || destIcao == atcAI.Airport.icaoId)
                return true;

            var destAirports = atcAI.CommonData?.AirportData?.Airports;
            Airport? destAirport = destAirports?.Find(a => a != null && a.icaoId == destIcao);

            // Any known airport other than this one counts as not relevant; AU has no footprint
            // test.
            return destAirport == null;
        }

        /// <summary>
        /// Spoken sequencing tail of the arrival clearance. When the nearest
        /// aircraft approaching the same runway ahead of this one is at least
        /// minArrivalSlotNm away, the tail names the sequence number, that
        /// airframe and the separation in whole miles; otherwise only the
        /// sequence number. Empty strings when nobody is ahead or no runway
        /// controller is available.
        /// </summary>
        private static void ResolveArrivalSequence(
            Aircraft aircraft,
            ControllerAI atcAI,
            string runwayId,
            out string seqText,
            out string seqSpeak)
        {
            seqText = string.Empty;
            seqSpeak = string.Empty;

            AirportRunwayController? runway = atcAI.Airport?.airportInstance?.RunwayController;
            // Without a runway controller (the instance is not loaded) or an assigned runway, the
            // clearance carries no sequence text.
            if (runway == null || string.IsNullOrEmpty(runwayId)) return;

            // Shared static buffer, cleared before each scan so that aircraft from an earlier call
            // never leak into this sequence.
            arrivalScanBuffer.Clear();
            runway.CollectAircraftApproaching(runwayId, arrivalScanBuffer);

            float ownNm = TransformUtilities.WorldCoordDistanceMilesFloat(
                atcAI.Airport.WorldCoord, aircraft.WorldPosition.worldCoord);

            int arrivedAhead = 0;
            int inTrail = 0;
            Aircraft nearestTrail = null;
            float nearestTrailNm = -1f;

            foreach (Aircraft other in arrivalScanBuffer)
            {
                if (other == null || other == aircraft) continue;
                // Counts every other aircraft approaching the runway, including those farther out
                // than this one; the sequence number uses inTrail instead.
                arrivedAhead++;

                float otherNm = TransformUtilities.WorldCoordDistanceMilesFloat(
                    atcAI.Airport.WorldCoord, other.WorldPosition.worldCoord);
                // Only aircraft strictly closer to the field than this one count as ahead; equal
                // or greater distance is behind or level and is skipped.
                if (otherNm >= ownNm) continue;

                inTrail++;
                // Among the aircraft ahead, the one with the largest distance is the nearest in
                // front, so it is the one to follow. Example: own 9 NM, others at 2 and 5 NM gives
                // a lead at 5 NM and 4 NM separation.
                if (otherNm > nearestTrailNm)
                {
                    nearestTrailNm = otherNm;
                    nearestTrail = other;
                }
            }

            // Nobody ahead: the empty strings leave the clearance without a sequence tail.
            if (inTrail == 0) return;

            // Always positive here, because each aircraft counted in inTrail is strictly nearer
            // the field than this one.
            float sepNm = ownNm - nearestTrailNm;

            if (sepNm >= minArrivalSlotNm && nearestTrail != null)
            {
                int seqn = inTrail + 1;
                string lead = nearestTrail.AircraftData.AirframeName;
                if (string.IsNullOrEmpty(lead)) lead = "traffic";
                // Rounded to whole miles with a floor of one. Example: 3.4 NM gives "three miles";
                // this branch needs at least 3 NM, so the floor is not reached for values in
                // range.
                int miles = Mathf.Max(1, Mathf.RoundToInt(sepNm));
                string plural = miles == 1 ? "" : "s";

                seqText = string.Format(
                    ", number {0}, follow the {1}, {2} mile{3} ahead",
                    seqn, lead, miles, plural);
                seqSpeak = ", number " + StringUtilities.NumberToWords(seqn) +
                           ", follow the " + lead + ", " +
                           StringUtilities.NumberToWords(miles) + " mile" + plural + " ahead";
            }
            else
            {
                // Fallback when the lead is under minArrivalSlotNm away: the same number as above,
                // counting only the aircraft ahead.
                int seqn = inTrail + 1;
                seqText = string.Format(", number {0}", seqn);
                seqSpeak = ", number " + StringUtilities.NumberToWords(seqn);
            }
        }

        private static bool IsApproachContext(ControllerAI atcAI)
        {
            if (atcAI?.CommDetails == null) return false;
            // Both the plain Approach position and the combined Approach/Departure position count.
            return atcAI.CommDetails.frequency == Frequency.Approach
                || atcAI.CommDetails.frequency == Frequency.ApproachDeparture;
        }

        /// <summary>
        /// Reused across calls to avoid allocating a list per clearance. Being static, it is shared
        /// by every instance of this asset.
        /// </summary>
        private static readonly List<Aircraft> arrivalScanBuffer = new List<Aircraft>();

        /// <summary>
        /// True when this airport has a Tower frequency on a different channel
        /// than this controller's comm value.
        /// </summary>
        private static bool HasDistinctTowerFreq(ControllerAI atcAI)
        {
            if (atcAI?.Airport == null || atcAI.CommonData == null)
                return false;
            string towerComm = atcAI.Airport.ReturnFrequencyByType(
                Frequency.Tower,
                atcAI.CommonData,
                "");
            if (string.IsNullOrEmpty(towerComm))
                return false;
            // A Tower sharing this controller's channel means there is no separate Tower to hand
            // to.
            return towerComm != atcAI.CommDetails?.commValue;
        }

        private static List<AirportVRP> SortVrpsByDistanceFromPlayer(Aircraft aircraft, Airport airport)
        {
            if (airport == null || airport.VRPs == null || airport.VRPs.Count == 0)
            {
                return new List<AirportVRP>();
            }

            WorldCoordinate aircraftCoord = aircraft.WorldPosition.worldCoord;
            List<AirportVRP> sortedVrps = new List<AirportVRP>(airport.VRPs.Count);

            foreach (AirportVRP airportVrp in airport.VRPs)
            {
                if (airportVrp == null || airportVrp.VRP == null)
                    continue;

                sortedVrps.Add(airportVrp);
            }

            // Distances are recomputed on every comparison. The closest VRP comes first, and this
            // order sets the numbering of the sub-menu.
            sortedVrps.Sort(delegate (AirportVRP a, AirportVRP b)
            {
                float distA = TransformUtilities.WorldCoordDistanceMilesFloat(
                    aircraftCoord, a.VRP.Position);
                float distB = TransformUtilities.WorldCoordDistanceMilesFloat(
                    aircraftCoord, b.VRP.Position);
                return distA.CompareTo(distB);
            });

            return sortedVrps;
        }
    }
}
