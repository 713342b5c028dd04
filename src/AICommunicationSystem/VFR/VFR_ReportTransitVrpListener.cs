using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Approach/Report Transit VRP Listener")]
    public class VFR_ReportTransitVrpListener : AITaskBase
    {
        // Fallback distance beyond which the zone counts as left
        private const float zoneExitNm = 12f;
        // Earlier "VRP reached" exit ack - lets the transit chain resume before the
        // zone boundary (and release) is actually reached
        private const float exitVrpReachedNm = 2.5f;
        /// <summary>
        /// Entry in the distance fallback is a strict "&lt; 8nm". The same figure is used by
        /// IsInsideZone.
        /// </summary>
        private const float transitEnterNm = 8f;
        /// <summary>
        /// The handoff to Tower triggers within ATZ radius + 2.5nm. For example, with a 2nm ATZ it
        /// triggers inside 4.5nm of the ATZ centre.
        /// </summary>
        private const float atzHandoffMarginNm = 2.5f;

        // Crossing phase tuning (fractions of the ATZ radius):
        // ENTERED  - within half the radius;
        // COMPLETE - back out past 0.9 of the radius after entering;
        // ABORT    - never entered and more than 2.5nm beyond the ATZ edge, so a
        //            straggler cannot strand a Tower crossing a runway.
        private const float crossingEnteredFraction = 0.5f;
        /// <summary>
        /// The release gate needs the aircraft to come within 0.5R, then to get back out to 0.9R.
        /// For R = 2nm that means within 1nm, then out to 1.8nm.
        /// </summary>
        private const float crossingCompleteFraction = 0.9f;

        // Zone "left" test only: 1nm / 300ft of outward hysteresis so a boundary
        // jitter cannot latch hasReportedTransitExit before the zone is really left.
        private const float zoneLeftHysteresisNm = 1f;
        private const double zoneLeftVerticalHysteresisFt = 300d;

        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // 1) Confirmed pilot requests first (queued and available while transiting)
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase req = atcAI.PendingRequests[i];

                if (req is VFR_TransitChangeVrpRequest vr)
                {
                    var aircraft = vr.Aircraft;
                    if (aircraft == null) continue;
                    if (!VFR_RequestTransitListener.IsTransitOwner(atcAI, aircraft.AircraftStateFlags))
                        continue;

                    // The request is consumed even when the VRP name does not resolve. The pilot
                    // then gets a say-again rather than a stuck request.
                    AirportVRP point = VFR_RequestTransitListener.FindVrpByName(atcAI.Airport, vr.VrpName);
                    atcAI.HandleRequest(req);

                    if (point == null)
                        return (true, new GenericFailRepeatScript(aircraft, atcAI, isProxy), aircraft);

                    return (true, new VFR_TransitChangeVrpScript(
                                      aircraft, atcAI, isProxy, point, vr.IsEntry), aircraft);
                }

                if (req is VFR_FFHandoffSayAgainRequest sa)
                {
                    var aircraft = sa.Aircraft;
                    if (aircraft == null) continue;
                    AircraftStateFlags flags = aircraft.AircraftStateFlags;
                    // A say-again is only valid while the Tower check-in is outstanding. After
                    // that it is left in the queue for another listener or for removal.
                    if (!flags.vfrTransitAwaitingTowerCheckIn) continue;
                    if (!VFR_RequestTransitListener.IsTransitOwner(atcAI, flags)) continue;

                    TextSpeakPhrase towerCallsignSpeak = StringUtilities.ReturnTextSpeakFrequencyByAirport(
                        atcAI.Airport.icaoId, Frequency.Tower, atcAI.Region,
                        atcAI.CommonData, flags.vfrTransitRunwayId);
                    atcAI.HandleRequest(req);
                    return (true, new VFR_TransitAtzHandoffScript(aircraft, atcAI, isProxy,
                                                                  flags.vfrTransitTowerCommValue,
                                                                  towerCallsignSpeak), aircraft);
                }

                if (req is VFR_TransitTowerCheckInRequest tc)
                {
                    var aircraft = tc.Aircraft;
                    if (aircraft == null) continue;
                    AircraftStateFlags flags = aircraft.AircraftStateFlags;
                    // Wrong-channel guard: a check-in dialed at the wrong frequency is
                    // stale and must not drive Tower's ack... the pilot must redial.
                    if (atcAI.CommDetails?.commValue != flags.vfrTransitTowerCommValue) continue;

                    // Clearing this before the crossing decision stops the automatic Tower-side
                    // check-in below from firing a second time.
                    flags.vfrTransitAwaitingTowerCheckIn = false;

                    // Tower now has the flight: refresh its strip board so it can track it
                    // for the runway-crossing calculation (same as a normal check-in)
                    atcAI.AnnounceAircraft(aircraft);

                    atcAI.HandleRequest(req);

                    // The crossing decision at check-in mirrors the automatic paths: orbit if
                    // there is a conflict, otherwise cross. The chosen flag drives the release
                    // gate later.
                    if (VFR_TransitCrossingSupport.HasCrossingConflict(
                            atcAI, flags.vfrTransitRunwayId, aircraft))
                    {
                        // Hold short: Tower holds this aircraft in the ATZ until the
                        // crossing traffic clears, then continues it.
                        flags.vfrTransitOrbiting = true;
                        return (true, new VFR_TransitTowerCrossingScript(
                                          aircraft, atcAI, isProxy,
                                          VFR_TransitTowerCrossingScript.CrossingMode.Orbit,
                                          isFirstContact: true), aircraft);
                    }

                    flags.vfrTransitCrossingApproved = true;
                    return (true, new VFR_TransitTowerCrossingScript(
                                      aircraft, atcAI, isProxy,
                                      VFR_TransitTowerCrossingScript.CrossingMode.Cross,
                                      isFirstContact: true), aircraft);
                }

                if (req is VFR_TransitRadarCheckInRequest rc)
                {
                    var aircraft = rc.Aircraft;
                    if (aircraft == null) continue;
                    AircraftStateFlags flags = aircraft.AircraftStateFlags;
                    if (!VFR_RequestTransitListener.IsTransitOwner(atcAI, flags)) continue;

                    // All handoff phase flags are cleared together, so the handedOff test in the
                    // zone watch is false again and the normal VRP exit watch resumes.
                    flags.vfrTransitRecontactRadar = false;
                    flags.vfrTransitHandedToTower = false;
                    flags.vfrTransitCrossingApproved = false;
                    flags.vfrTransitOrbiting = false;
                    // Re-activate the transit brief: the VRP exit watch resumes
                    flags.transitReportsRequired = true;

                    // Radar has the flight back: refresh its strip board
                    atcAI.AnnounceAircraft(aircraft);

                    atcAI.HandleRequest(req);
                    return (true, new VFR_TransitRadarResumeScript(aircraft, atcAI, isProxy, isRecontact: true), aircraft);
                }

                if (req is VFR_ReportTransitVrpRequest rvr)
                {
                    Aircraft aircraft = rvr.Aircraft;
                    if (aircraft == null) continue;
                    AircraftStateFlags flags = aircraft.AircraftStateFlags;
                    // The first report counts as entry and the second as exit. Any further report
                    // is consumed silently.
                    if (!flags.hasReportedTransitEntry)
                    {
                        flags.hasReportedTransitEntry = true;
                        // The pilot now reports to the airport voice: remember the prior
                        // service and put the flight under this frequency's radar control
                        flags.preZoneFlightServiceType = flags.flightServiceType;
                        // The prior service is saved before the overwrite so that the US
                        // completion and later release can tell whether flight following resumes.
                        flags.flightServiceType = AircraftStateFlags.FlightServiceType.RadarControl;
                        flags.flightServiceCommValue = atcAI.CommDetails.commValue;

                        atcAI.HandleRequest(req);
                        return (true, new VFR_TransitReportAckScript(aircraft, atcAI, isProxy,
                                                                     isFinal: false, isPilotReport: true), aircraft);
                    }
                    if (!flags.hasReportedTransitExit)
                    {
                        // flag is set here, BEFORE HandleRequest
                        flags.hasReportedTransitExit = true;

                        atcAI.HandleRequest(req);
                        return (true, new VFR_TransitReportAckScript(aircraft, atcAI, isProxy,
                                                                     isFinal: true, isPilotReport: true), aircraft);
                    }
                    // Redundant report - just dismiss, no script
                    atcAI.HandleRequest(req);
                    return (false, null, null);
                }
            }

            // 2) Auto-owner zone watch
            if (atcAI.AreCommsBusy()) return (false, null, null);
            // Every path below reads atcAI.Airport without a null check.
            if (atcAI.Airport == null) return (false, null, null);

            var controlled = atcAI.VFR_ControlledAircraft;
            for (int i = 0; i < controlled.Count; i++)
            {
                Aircraft aircraft = controlled[i];
                if (aircraft == null || !aircraft.IsPlayer) continue;

                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                if (!flags.isTransitingZone) continue;
                // Once the exit is latched, this aircraft drops out of every automatic transit
                // step.
                if (flags.hasReportedTransitExit) continue;

                if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US)
                {
                    // US: the D-zone boundary task owns the boundary; this listener runs
                    // the transit lifecycle - squawk release at the surface complex
                    if (!VFR_RequestTransitListener.IsTransitOwner(atcAI, flags)) continue;

                    UsAirspaceInfo usInfo = UsAirspaceClassification.Classify(atcAI.Airport);
                    var surfaceVolumes = UsAirspaceClassification.GetSurfaceComplexVolumes(usInfo);

                    // 3D containment against the surface complex volumes
                    if (AirspaceProximity.TryIsInsideVolumes(surfaceVolumes,
                                                             aircraft.WorldPosition.worldCoord,
                                                             aircraft.AircraftData.Altitude,
                                                             0f, 0d, out bool insideSurface))
                    {
                        // Entry is seen inside, exit = actually left the complex
                        // (1nm / 300ft outward hysteresis)
                        if (insideSurface) flags.transitZoneEntered = true;
                        // Containment is latched, so an aircraft that is never seen inside the
                        // surface complex is never released.
                        if (!flags.transitZoneEntered) continue;
                        // The release needs a positive "outside" answer with 1nm / 300ft of slack.
                        // A failed lookup, or still being inside, skips it.
                        if (!AirspaceProximity.TryIsInsideVolumes(surfaceVolumes,
                                                                  aircraft.WorldPosition.worldCoord,
                                                                  aircraft.AircraftData.Altitude,
                                                                  zoneLeftHysteresisNm,
                                                                  zoneLeftVerticalHysteresisFt, out bool stillInsideSurface)
                            || stillInsideSurface)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Volumes unavailable - plain distance
                        float distM = TransformUtilities.WorldCoordDistanceMilesFloat(
                                          atcAI.Airport.WorldCoord, aircraft.WorldPosition.worldCoord);
                        if (distM < transitEnterNm) flags.transitZoneEntered = true;
                        // In the distance fallback, release needs a latched entry and then more
                        // than 12nm from the field.
                        if (!flags.transitZoneEntered || distM <= zoneExitNm) continue;
                    }

                    flags.hasReportedTransitExit = true;

                    // Flight following counts as resuming if the pilot asked for it or was on it
                    // before the zone.
                    bool ffResumingAfter = flags.requestedFlightServiceType
                                               == AircraftStateFlags.FlightServiceType.FlightFollowing
                                           || flags.preZoneFlightServiceType
                                               == AircraftStateFlags.FlightServiceType.FlightFollowing;
                    return (true, new US_VFR_TransitCompleteScript(
                                      aircraft, atcAI, isProxy,
                                      usInfo.surfaceClass, ffResumingAfter), aircraft);
                }

                // UK: fire once the zone has been seen entered (latched), for the owner
                // of a flight not yet under this frequency's radar control.
                if (!flags.transitZoneEntered
                    && VFR_RequestTransitListener.IsTransitOwner(atcAI, flags)
                    && flags.flightServiceType != AircraftStateFlags.FlightServiceType.RadarControl
                    && IsInsideZone(aircraft, atcAI))
                {
                    flags.transitZoneEntered = true;
                    // The flight is INSIDE the zone as a zone transit: take it as
                    // airport voice traffic NOW on this frequency
                    flags.hasReportedTransitEntry = true;
                    flags.preZoneFlightServiceType = flags.flightServiceType;
                    flags.flightServiceType = AircraftStateFlags.FlightServiceType.RadarControl;
                    flags.flightServiceCommValue = atcAI.CommDetails.commValue;
                    return (true, new VFR_TransitReportAckScript(aircraft, atcAI, isProxy,
                                                                 isFinal: false,
                                                                 isPilotReport: false), aircraft);
                }

                // END-OF-TRANSIT HANDOFF: an aircraft transiting on a Radar/App
                // frequency is handed to Tower at the ATZ edge and must complete the
                // runway crossing with Tower before being handed back... nothing else
                // fires for it.
                if (!string.IsNullOrEmpty(flags.vfrTransitRunwayId))
                {
                    // Any one of these phase flags means the flight is in the Tower handoff chain.
                    // Such an aircraft never reaches the VRP exit logic below.
                    bool handedOff = flags.vfrTransitHandedToTower
                                     || flags.vfrTransitAwaitingTowerCheckIn
                                     || flags.vfrTransitOrbiting
                                     || flags.vfrTransitCrossingApproved
                                     || flags.vfrTransitRecontactRadar;
                    // Handoff happens once per transit, only after the zone entry is latched and
                    // before vfrTransitEnteredAtz is set.
                    if (!handedOff && !flags.vfrTransitEnteredAtz
                        && flags.transitZoneEntered
                        && VFR_RequestTransitListener.IsTransitOwner(atcAI, flags)
                        && AtzGeometry.TryGet(atcAI.Airport, out WorldCoordinate atzC, out float atzR, out _))
                    {
                        float atzDistNm = TransformUtilities.WorldCoordDistanceMilesFloat(
                                              atzC, aircraft.WorldPosition.worldCoord);
                        if (atzDistNm <= atzR + atzHandoffMarginNm)
                        {
                            string towerComm = atcAI.Airport.ReturnFrequencyByType(
                                Frequency.Tower, atcAI.CommonData, flags.vfrTransitRunwayId);

                            // No Tower at this field (or owner already ON the Tower
                            // frequency): the owner works the runway crossing itself
                            if (string.IsNullOrEmpty(towerComm) || towerComm == atcAI.CommDetails.commValue)
                            {
                                flags.vfrTransitTowerCommValue = atcAI.CommDetails.commValue;
                                if (VFR_TransitCrossingSupport.HasCrossingConflict(
                                        atcAI, flags.vfrTransitRunwayId, aircraft))
                                {
                                    flags.vfrTransitOrbiting = true;
                                    return (true, new VFR_TransitTowerCrossingScript(
                                                      aircraft, atcAI, isProxy,
                                                      VFR_TransitTowerCrossingScript.CrossingMode.Orbit,
                                                      isFirstContact: false), aircraft);
                                }
                                flags.vfrTransitCrossingApproved = true;
                                return (true, new VFR_TransitTowerCrossingScript(
                                                  aircraft, atcAI, isProxy,
                                                  VFR_TransitTowerCrossingScript.CrossingMode.Cross,
                                                  isFirstContact: false), aircraft);
                            }

                            TextSpeakPhrase towerCallsignSpeak = StringUtilities.ReturnTextSpeakFrequencyByAirport(
                                atcAI.Airport.icaoId, Frequency.Tower, atcAI.Region,
                                atcAI.CommonData, flags.vfrTransitRunwayId);
                            // Both handoff flags are set together. HandedToTower later decides
                            // whether the release goes back to Radar by recontact or resumes here.
                            flags.vfrTransitHandedToTower = true;
                            flags.vfrTransitAwaitingTowerCheckIn = true;
                            flags.vfrTransitTowerCommValue = towerComm;
                            // Remember the leaving Radar channel so the aircraft can be
                            // handed back to it
                            flags.vfrTransitRadarCommName = atcAI.CommDetails.commName;
                            return (true, new VFR_TransitAtzHandoffScript(
                                              aircraft, atcAI, isProxy, towerComm, towerCallsignSpeak),
                                    aircraft);
                        }
                    }

                    // Tower side: an aircraft awaiting check-in that is already on
                    // Tower's frequency and announced there gets the check-in handled
                    // directly, so it never sits unverified on the local frequency
                    if (flags.vfrTransitAwaitingTowerCheckIn)
                    {
                        // A check-in that was already announced on the Tower frequency is accepted
                        // without a pilot call. The flag is cleared first so that this happens
                        // once.
                        if (atcAI.CommDetails?.commValue == flags.vfrTransitTowerCommValue
                            && atcAI.ReturnAircraftAnnounced(aircraft))
                        {
                            flags.vfrTransitAwaitingTowerCheckIn = false;
                            if (VFR_TransitCrossingSupport.HasCrossingConflict(
                                    atcAI, flags.vfrTransitRunwayId, aircraft))
                            {
                                flags.vfrTransitOrbiting = true;
                                return (true, new VFR_TransitTowerCrossingScript(
                                                  aircraft, atcAI, isProxy,
                                                  VFR_TransitTowerCrossingScript.CrossingMode.Orbit,
                                                  isFirstContact: true), aircraft);
                            }
                            flags.vfrTransitCrossingApproved = true;
                            return (true, new VFR_TransitTowerCrossingScript(
                                              aircraft, atcAI, isProxy,
                                              VFR_TransitTowerCrossingScript.CrossingMode.Cross,
                                              isFirstContact: true), aircraft);
                        }
                    }

                    if (atcAI.CommDetails?.commValue == flags.vfrTransitTowerCommValue)
                    {
                        if (flags.vfrTransitOrbiting || flags.vfrTransitCrossingApproved)
                        {
                            // An orbiting aircraft is cleared to continue as soon as the conflict
                            // clears, and it moves into the approved state that the release gate
                            // watches.
                            if (flags.vfrTransitOrbiting
                                && !VFR_TransitCrossingSupport.HasCrossingConflict(
                                       atcAI, flags.vfrTransitRunwayId, aircraft))
                            {
                                flags.vfrTransitOrbiting = false;
                                flags.vfrTransitCrossingApproved = true;
                                return (true, new VFR_TransitTowerCrossingScript(
                                                  aircraft, atcAI, isProxy,
                                                  VFR_TransitTowerCrossingScript.CrossingMode.Continue, isFirstContact: false), aircraft);
                            }

                            // Release gate: entered once within half the ATZ radius,
                            // complete once back out past the far side, abort when
                            // never entered and well beyond the ATZ
                            if (flags.vfrTransitCrossingApproved
                                && AtzGeometry.TryGet(atcAI.Airport,
                                                      out WorldCoordinate relC, out float relR, out _))
                            {
                                float relDistNm = TransformUtilities.WorldCoordDistanceMilesFloat(
                                                      relC, aircraft.WorldPosition.worldCoord);
                                // The entry is latched, so moving out past 0.9R later completes
                                // the crossing even though 0.5R has been passed.
                                if (relDistNm <= relR * crossingEnteredFraction)
                                    flags.vfrTransitEnteredAtz = true;

                                bool complete = flags.vfrTransitEnteredAtz
                                                && relDistNm >= relR * crossingCompleteFraction;
                                // The 2.5f here has the same value as atzHandoffMarginNm. An
                                // approved flight that never gets within 0.5R is released beyond R
                                // + 2.5nm.
                                bool abort = !flags.vfrTransitEnteredAtz
                                             && relDistNm > relR + 2.5f;

                                if (complete || abort)
                                {
                                    // Clearing the approval before the release script stops the
                                    // release from firing again on later ticks.
                                    flags.vfrTransitCrossingApproved = false;
                                    if (flags.vfrTransitHandedToTower)
                                    {
                                        flags.vfrTransitRecontactRadar = true;
                                        return (true, new VFR_TransitRecontactRadarScript(
                                                          aircraft, atcAI, isProxy), aircraft);
                                    }
                                    // Tower was not handed the flight: re-arm the transit
                                    // brief and resume the aircraft on this frequency
                                    flags.transitReportsRequired = true;
                                    return (true, new VFR_TransitRadarResumeScript(
                                                      aircraft, atcAI, isProxy, isRecontact: false),
                                            aircraft);
                                }
                            }
                        }
                    }
                    if (handedOff) continue;
                }

                // Zone entry is latched here too, so the zone-left test below needs a prior inside
                // sighting.
                if (IsInsideZone(aircraft, atcAI)) flags.transitZoneEntered = true;

                bool leftZone = flags.transitZoneEntered && HasLeftZone(aircraft, atcAI);

                // The VRP the pilot was exiting at counts as ZONE EXIT too
                if (!string.IsNullOrEmpty(flags.transitVrpExitName))
                {
                    var vrpCoord = new WorldCoordinate(flags.transitVrpExitLat, flags.transitVrpExitLon);
                    // Being within 2.5nm of the chosen exit VRP releases the flight even before it
                    // has left the zone, and it does so without the entry latch.
                    leftZone = TransformUtilities.WorldCoordDistanceMilesFloat(
                                   aircraft.WorldPosition.worldCoord, vrpCoord) < exitVrpReachedNm
                               || leftZone;
                }

                if (leftZone)
                {
                    // Entry is also marked, so that a flight released without a pilot entry report
                    // cannot be acknowledged as entering later.
                    flags.hasReportedTransitEntry = true;
                    flags.hasReportedTransitExit = true;
                    // Latched release moment
                    return (true, new VFR_TransitReportAckScript(aircraft, atcAI, isProxy,
                                                                 isFinal: true,
                                                                 isPilotReport: false), aircraft);
                }
            }

            return (false, null, null);
        }
        private static bool IsInsideZone(Aircraft aircraft, ControllerAI atcAI)
        {
            WorldCoordinate pos = aircraft.WorldPosition.worldCoord;
            if (AirspaceProximity.TryIsInsideZoneFamily(atcAI.Airport, pos,
                                                        aircraft.AircraftData.Altitude, 0f, 0d,
                                                        out bool inside))
            {
                return inside;
            }
            // Identity not resolved - plain distance
            if (atcAI.Airport == null) return false;
            // The distance fallback for entry is a strict "< 8nm". A null airport counts as never
            // inside.
            return TransformUtilities.WorldCoordDistanceMilesFloat(
                       atcAI.Airport.WorldCoord, pos) < transitEnterNm;
        }
        private static bool HasLeftZone(Aircraft aircraft, ControllerAI atcAI)
        {
            WorldCoordinate pos = aircraft.WorldPosition.worldCoord;
            if (AirspaceProximity.TryIsInsideZoneFamily(atcAI.Airport, pos,
                                                        aircraft.AircraftData.Altitude,
                                                        zoneLeftHysteresisNm,
                                                        zoneLeftVerticalHysteresisFt, out bool reallyInside))
            {
                return !reallyInside;
            }
            // A null airport never counts as having left, so the release can only come from the
            // VRP distance test.
            if (atcAI.Airport == null) return false;
            return TransformUtilities.WorldCoordDistanceMilesFloat(
                       atcAI.Airport.WorldCoord, pos) > zoneExitNm;
        }
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (flags.isVfr == false) return null;
            if (!flags.isTransitingZone) return null;
            if (aircraft.AircraftData.IsOnGround) return null;
            if (flags.hasReportedTransitExit) return null;

            // US flights ride Radar services, not airport-voice transit - the zone
            // lifecycle is the FF chain, not a frequency handoff
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US) return null;

            // The Tower check-in row is offered only on the Tower frequency. That matches the
            // wrong-channel guard in OnEvaluate.
            if (flags.vfrTransitAwaitingTowerCheckIn
                && atcAI.CommDetails?.commValue == flags.vfrTransitTowerCommValue)
            {
                var towerActions = new List<PlayerAction>();
                towerActions.Add(new VFR_TransitTowerCheckInAction(aircraft, commonData));
                return towerActions;
            }

            // Re-contact request lives on RADAR - only the transit owner can clear it
            if (flags.vfrTransitRecontactRadar
                && VFR_RequestTransitListener.IsTransitOwner(atcAI, flags))
            {
                var radarActions = new List<PlayerAction>();
                radarActions.Add(new VFR_TransitRadarCheckInAction(aircraft, commonData));
                return radarActions;
            }

            // While awaiting the Tower check-in, the owner on another frequency only
            // offers a say-again of the handoff; any other gated holder gets nothing
            bool vrpOwnerNow = VFR_RequestTransitListener.IsTransitOwner(atcAI, flags);
            if (flags.vfrTransitAwaitingTowerCheckIn && vrpOwnerNow
                && atcAI.CommDetails?.commValue != flags.vfrTransitTowerCommValue)
            {
                var towerArb = new List<PlayerAction>();
                towerArb.Add(new US_VFR_FFHandoffSayAgainAction(aircraft, commonData) { priority = 1 });
                return towerArb;
            }
            // During the crossing phases, holders that reach this point get no rows, so the pilot
            // cannot report the VRP in the middle of the handoff.
            if (flags.vfrTransitAwaitingTowerCheckIn || flags.vfrTransitOrbiting
                                                    || flags.vfrTransitCrossingApproved
                                                    || flags.vfrTransitRecontactRadar)
                return null;

            // VRP arbitration: only the transit owner gets the CHANGE VRP rows,
            // candidates sorted by distance with the current VRP removed
            bool vrpUkOwner = VFR_RequestTransitListener.IsTransitOwner(atcAI, flags);
            // Before the zone entry is latched, the CHANGE rows edit the entry VRP. After it they
            // edit the exit VRP.
            bool phaseEntry = !flags.transitZoneEntered;
            List<PlayerAction> changeActions = null;

            // Candidate boards for the CHANGE row - entry or exit list by phase
            if (vrpUkOwner && atcAI.Airport != null
                && atcAI.Airport.VRPs != null && atcAI.Airport.VRPs.Count > 0)
            {
                string currentVrp = phaseEntry ? flags.transitVrpEntryName : flags.transitVrpExitName;
                List<AirportVRP> candidates = VFR_RequestTransitListener.UsableVrpsByAircraftDistance(
                                                  aircraft, atcAI.Airport);
                // The current VRP is removed by display name, ignoring case. If none is left, no
                // CHANGE rows are shown.
                candidates.RemoveAll(v => string.Equals(v.DisplayName, currentVrp,
                                                        System.StringComparison.OrdinalIgnoreCase));
                if (candidates.Count > 0)
                {
                    if (flags.showTransitChangeVrpSubMenu)
                    {
                        var subMenu = new List<PlayerAction>();
                        int subIndex = 1;
                        for (int c = 0; c < candidates.Count; c++)
                        {
                            subMenu.Add(new VFR_TransitChangeVrpChoiceAction(
                                            aircraft, commonData, candidates[c].DisplayName,
                                            phaseEntry, subIndex++));
                        }
                        subMenu.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                        return subMenu;
                    }

                    changeActions = new List<PlayerAction>();
                    changeActions.Add(new VFR_TransitChangeVrpExpanderAction(aircraft, commonData, phaseEntry));
                    for (int c = 0; c < candidates.Count; c++)
                    {
                        changeActions.Add(new VFR_TransitChangeVrpChoiceAction(
                                              aircraft, commonData, candidates[c].DisplayName,
                                              phaseEntry, actionPriority: 90, voiceOnly: true));
                    }
                }
            }

            var actions = new List<PlayerAction>();
            actions.Add(new VFR_ReportTransitVrpAction(aircraft, commonData));
            if (changeActions != null)
                actions.AddRange(changeActions);

            return actions;
        }
    }
}
