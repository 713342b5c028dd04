/*
 * Decides, for one controller on an approach, departure or flight-service center frequency,
 * whether a player VFR aircraft it is serving should be handed off or released, and builds the
 * radio script for the first aircraft that qualifies. In the US and AU regions, flight following
 * is first offered to the destination's approach, then a destination tower or advisory release,
 * then a nearby approach or the center covering the aircraft's position. Any other case ends
 * service once the aircraft leaves coverage. Before a handoff script is returned, the target is
 * written into the aircraft's state flags, and later evaluations skip aircraft that already have
 * one. The static lookup helpers are shared with other listeners through the internal members.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Monitors player VFR flight-service aircraft and hands off or terminates service by ATC when they leave coverage.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Approach/Service Coverage Monitor Listener")]
    public class VFR_ServiceCoverageMonitorListener : AITaskBase
    {
        /// <summary>
        /// Seconds the service must have run before anything here acts, measured as Time.time minus
        /// flightServiceStartTime.
        /// </summary>
        private const float minServiceSecondsBeforeTerminate = 20f;
        /// <summary>
        /// Radius of the destination ring, compared against WorldCoordDistanceMilesFloat results;
        /// it is used both to arm the tower release and to limit where the release may happen.
        /// </summary>
        private const float destinationTowerReleaseNm = 12f;
        /// <summary>
        /// Feet above destination field elevation; an aircraft higher than this is not released to
        /// tower.
        /// </summary>
        private const float destinationReleaseCeilingAgl = 2500f;
        /// <summary>
        /// Inner ring: leaving the departure airport by more than this arms the release, and past
        /// this distance from the destination a release is refused while inside Class B or C.
        /// </summary>
        private const float destinationTowerReleaseFloorNm = 5f;

        /// <summary>
        /// Returns (fired, script, aircraft) for the first qualifying aircraft in list order, so at
        /// most one handoff or termination comes from each call.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // True for any Center frequency in the US or AU region; the frequency gate below
            // returns early for a Center that is not a flight-service frequency, so past that gate
            // this flag implies usTransitionSector.
            bool usEnRouteSector = atcAI.CommDetails.frequency == Frequency.Center
                && (atcAI.VFRAIRegion == ControllerAI.AIRegion.US
                    || atcAI.VFRAIRegion == ControllerAI.AIRegion.AU);
            // A Center frequency that VFR_FlightServiceListener also treats as a flight-service
            // frequency.
            bool usTransitionSector = atcAI.CommDetails.frequency == Frequency.Center
                && VFR_FlightServiceListener.IsFlightServiceFrequency(atcAI);
            if (atcAI.CommDetails.frequency != Frequency.Approach
                && atcAI.CommDetails.frequency != Frequency.ApproachDeparture
                && atcAI.CommDetails.frequency != Frequency.Departure
                && !usTransitionSector)
                return (false, null, null);

            // Nothing is started while this controller's comms are busy, so a new script never
            // overlaps one in progress.
            if (atcAI.AreCommsBusy())
                return (false, null, null);

            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                Aircraft candidate = atcAI.VFR_ControlledAircraft[i];
                if (candidate == null || !candidate.IsPlayer)
                    continue;

                AircraftStateFlags state = candidate.AircraftStateFlags;
                // Only VFR aircraft with an active flight service qualify; radar-control service
                // is left to other tasks.
                if (!state.isVfr || state.flightServiceType == AircraftStateFlags.FlightServiceType.None
                    || state.flightServiceType == AircraftStateFlags.FlightServiceType.RadarControl)
                    continue;

                // The service must belong to this exact controller, matched on its comm value.
                if (state.flightServiceCommValue != atcAI.CommDetails.commValue)
                    continue;

                // Example: service began at Time.time 100; at 115 the elapsed 15 s is below 20, so
                // the aircraft is skipped until 120.
                if (Time.time - state.flightServiceStartTime < minServiceSecondsBeforeTerminate)
                    continue;

                // Only flight following is routed here; other service types fall through to the
                // transition-center and coverage checks below.
                if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US
                    || atcAI.VFRAIRegion == ControllerAI.AIRegion.AU)
                {
                    if (state.flightServiceType == AircraftStateFlags.FlightServiceType.FlightFollowing)
                    {
                        // Already handed off; wait for the receiving facility.
                        if (!string.IsNullOrEmpty(state.vfrFfHandoffToCommValue))
                            continue;

                        // Setting the handoff fields before returning makes the check above skip
                        // this aircraft on later evaluations while the receiving facility takes
                        // over.
                        if (TryGetUsDestinationApproachHandoff(candidate, atcAI,
                            out string destApproachName,
                            out string destApproachFreq))
                        {
                            state.vfrFfHandoffToCommValue = destApproachFreq;
                            state.vfrFfHandoffToIcao = candidate.FlightPlan.planDestinationIcao;
                            state.vfrFfHandoffToName = destApproachName;
                            return (true,
                                new US_VFR_FFHandoffScript(candidate, atcAI, isProxy, destApproachName, destApproachFreq),
                                candidate);
                        }

                        // Destination without approach service — hand to that airport's tower, or
                        // release the aircraft when there is none.
                        if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US
                            && TryGetUsDestinationTowerRelease(candidate, atcAI,
                                out string towerName, out string towerFreq, out bool advisoryRelease))
                        {
                            // With no destination tower frequency (advisoryRelease), or when
                            // calling from an en-route center, service is ended instead of handing
                            // to tower; the tower name and frequency go to the termination script.
                            // This path leaves the handoff fields unset.
                            if (advisoryRelease || usEnRouteSector)
                            {
                                return (true,
                                    new VFR_ServiceTerminationByATCScript(candidate, atcAI, isProxy, towerName,
                                        towerFreq, advisoryRelease),
                                    candidate);
                            }

                            return (true,
                                new US_VFR_ArrivalTowerHandoffScript(candidate, atcAI, isProxy, towerFreq, towerName),
                                candidate);
                        }

                        // In an en-route center every path below returns or continues, so this
                        // aircraft never reaches the coverage termination at the end of the loop.
                        if (usEnRouteSector)
                        {
                            if (TryGetUsEnRouteApproachHandoff(candidate, atcAI,
                                out string enRouteName,
                                out string enRouteFreq,
                                out string enRouteIcao))
                            {
                                state.vfrFfHandoffToCommValue = enRouteFreq;
                                state.vfrFfHandoffToIcao = enRouteIcao;
                                state.vfrFfHandoffToName = enRouteName;
                                return (true,
                                    new US_VFR_FFHandoffScript(candidate, atcAI, isProxy, enRouteName, enRouteFreq),
                                    candidate);
                            }

                            // A missing center, or one on this same frequency, means there is
                            // nothing to hand to, so service continues.
                            ControllerAI usEnRouteReturn = atcAI.CommonData.OnReturnCenterByCoord.Invoke(candidate);
                            if (usEnRouteReturn == null || usEnRouteReturn.CommDetails == null
                                || usEnRouteReturn.CommDetails.commValue == atcAI.CommDetails.commValue)
                                continue;

                            state.vfrFfHandoffToCommValue = usEnRouteReturn.CommDetails.commValue;
                            state.vfrFfHandoffToIcao = string.Empty;
                            state.vfrFfHandoffToName = usEnRouteReturn.CommDetails.commName;
                            return (true,
                                new US_VFR_FFHandoffScript(candidate, atcAI, isProxy, usEnRouteReturn),
                                candidate);
                        }

                        // An approach or departure sector keeps the aircraft while it is within
                        // arrival contact range of the sector's own airport, when that airport has
                        // Class B, C or TRSA-primary airspace (Class C only for AU).
                        if (atcAI.Airport != null)
                        {
                            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US)
                            {
                                var classInfo = UsAirspaceClassification.Classify(atcAI.Airport);
                                bool insideClassCorD = classInfo.surfaceClass == UsSurfaceClass.Bravo
                                    || classInfo.surfaceClass == UsSurfaceClass.Charlie
                                    || classInfo.IsTrsaPrimary;
                                if (insideClassCorD
                                    && VFR_ApproachRequestJoinListener.IsWithinUsArrivalContactRange(
                                        candidate, atcAI.Airport, classInfo))
                                {
                                    continue;
                                }
                            }
                            else if (atcAI.VFRAIRegion == ControllerAI.AIRegion.AU)
                            {
                                var classInfo = AuAirspaceClassification.Classify(atcAI.Airport);
                                bool insideClassC = classInfo.surfaceClass == AuSurfaceClass.Charlie;
                                if (insideClassC
                                    && VFR_ApproachRequestJoinListener.IsWithinAuArrivalContactRange(
                                        candidate, atcAI.Airport, classInfo))
                                {
                                    continue;
                                }
                            }
                        }

                        // A nearer approach facility takes over once it is closer than this sector's airport
                        // or the aircraft has left this sector's coverage.
                        if (TryGetUsEnRouteApproachHandoff(candidate, atcAI,
                            out string nearbyName,
                            out string nearbyFreq,
                            out string nearbyIcao))
                        {
                            // A missing airport counts as infinitely far, so the comparison below
                            // then rests on coverage alone.
                            Airport nearbyAirport = atcAI.CommonData.AirportData.ReturnAirportByIcao(nearbyIcao);
                            float sectorMiles = atcAI.Airport != null
                                ? TransformUtilities.WorldCoordDistanceMilesFloat(
                                    atcAI.Airport.WorldCoord, candidate.WorldPosition.worldCoord)
                                : float.MaxValue;
                            float nearbyMiles = nearbyAirport != null
                                ? TransformUtilities.WorldCoordDistanceMilesFloat(
                                    nearbyAirport.WorldCoord, candidate.WorldPosition.worldCoord)
                                : float.MaxValue;
                            // Example: sector airport 18 mi away and nearby airport 25 mi away,
                            // aircraft still in coverage, so it stays; at 25 mi versus 18 mi but
                            // outside coverage it is handed off anyway.
                            if (!(nearbyMiles < sectorMiles)
                                && FlightServiceCoverage.IsWithinServiceCoverage(atcAI, candidate, 0f))
                                continue;

                            state.vfrFfHandoffToCommValue = nearbyFreq;
                            state.vfrFfHandoffToIcao = nearbyIcao;
                            state.vfrFfHandoffToName = nearbyName;
                            return (true,
                                new US_VFR_FFHandoffScript(candidate, atcAI, isProxy, nearbyName, nearbyFreq),
                                candidate);
                        }

                        // With no nearer facility, service continues while the aircraft is inside
                        // coverage (zero margin).
                        if (FlightServiceCoverage.IsWithinServiceCoverage(atcAI, candidate, 0f))
                            continue;

                        // Outside coverage with no different center, this falls through; on
                        // approach frequencies usTransitionSector is false, so the final coverage
                        // check ends the service.
                        ControllerAI fallbackCenter = atcAI.CommonData.OnReturnCenterByCoord.Invoke(candidate);
                        if (fallbackCenter != null && fallbackCenter.CommDetails != null
                            && fallbackCenter.CommDetails.commValue != atcAI.CommDetails.commValue)
                        {
                            state.vfrFfHandoffToCommValue = fallbackCenter.CommDetails.commValue;
                            state.vfrFfHandoffToIcao = string.Empty;
                            state.vfrFfHandoffToName = fallbackCenter.CommDetails.commName;
                            return (true,
                                new US_VFR_FFHandoffScript(candidate, atcAI, isProxy, fallbackCenter),
                                candidate);
                        }
                    }
                }

                // Transition-center handling covers every service type except flight following in
                // a US/AU en-route center, which the branch above already resolved.
                if (usTransitionSector
                    && (!usEnRouteSector
                        || state.flightServiceType != AircraftStateFlags.FlightServiceType.FlightFollowing))
                {
                    if (!string.IsNullOrEmpty(state.vfrFfHandoffToCommValue))
                        continue;

                    ControllerAI returnCenter = atcAI.CommonData.OnReturnCenterByCoord.Invoke(candidate);
                    if (returnCenter == null || returnCenter.CommDetails == null
                        || returnCenter.CommDetails.commValue == atcAI.CommDetails.commValue)
                        continue;

                    // If the center at the aircraft's position is not itself a flight-service
                    // frequency, the service cannot continue there and is terminated instead.
                    if (!VFR_FlightServiceListener.IsFlightServiceFrequency(returnCenter))
                    {
                        return (true, new VFR_ServiceTerminationByATCScript(candidate, atcAI, isProxy), candidate);
                    }

                    state.vfrFfHandoffToCommValue = returnCenter.CommDetails.commValue;
                    state.vfrFfHandoffToIcao = string.Empty;
                    state.vfrFfHandoffToName = returnCenter.CommDetails.commName;
                    return (true,
                        new US_VFR_FFHandoffScript(candidate, atcAI, isProxy, returnCenter),
                        candidate);
                }

                // Final rule for any remaining case: end the service once the aircraft is outside
                // this controller's coverage, with zero margin.
                if (!FlightServiceCoverage.IsWithinServiceCoverage(atcAI, candidate, 0f))
                {
                    ScriptGenerator termination = new VFR_ServiceTerminationByATCScript(candidate, atcAI, isProxy);
                    return (true, termination, candidate);
                }
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // This listener offers the player no request actions.
            return null;
        }

        // ─── US destination handoff ──────────────────────────────────────────────
        private static bool TryGetUsDestinationTowerRelease(Aircraft aircraft, ControllerAI atcAI,
            out string contactName, out string contactFreq, out bool advisoryRelease)
        {
            // Outputs stay null unless a tower is found; advisoryRelease is true only when the
            // destination has no tower frequency.
            contactName = null;
            contactFreq = null;
            advisoryRelease = false;

            string destIcao = aircraft.FlightPlan?.planDestinationIcao;
            if (string.IsNullOrEmpty(destIcao))
                return false;

            Airport destination = atcAI.CommonData?.AirportData?.ReturnAirportByIcao(destIcao);
            if (destination == null)
                return false;

            UsAirspaceInfo destInfo = UsAirspaceClassification.Classify(destination);
            // Destinations with Class B, C or TRSA-primary airspace are left to the approach
            // handoff instead.
            if (destInfo.surfaceClass == UsSurfaceClass.Bravo
                || destInfo.surfaceClass == UsSurfaceClass.Charlie
                || destInfo.IsTrsaPrimary)
                return false;

            float destinationMiles = TransformUtilities.WorldCoordDistanceMilesFloat(
                destination.WorldCoord, aircraft.WorldPosition.worldCoord);
            // The arming flag set below lives in the aircraft's state flags, and nothing here
            // clears it once set.
            var state = aircraft.AircraftStateFlags;

            // Arm one-shot after leaving the destination ring or the departure airport: outbound VFR often
            // sits inside 12nm but below 2500' AGL for many minutes while still on local departure frequency.
            if (!state.vfrFfDestReleaseArmed)
            {
                // Arms when farther than 12 from the destination or, failing that, farther than 5
                // from the departure airport.
                bool departedDestRing = destinationMiles > destinationTowerReleaseNm;
                bool leftDeparture = false;
                if (!departedDestRing)
                {
                    string depIcao = aircraft.FlightPlan?.planDepartureIcao;
                    // With no departure ICAO, or a local flight with the same departure and
                    // destination, the destination stands in as the departure; a local flight
                    // therefore arms once it is more than 5 from the field.
                    Airport departure = string.IsNullOrEmpty(depIcao) || depIcao == destIcao
                        ? destination
                        : atcAI.CommonData?.AirportData?.ReturnAirportByIcao(depIcao);
                    if (departure != null)
                    {
                        leftDeparture = TransformUtilities.WorldCoordDistanceMilesFloat(
                            departure.WorldCoord, aircraft.WorldPosition.worldCoord)
                            > destinationTowerReleaseFloorNm;
                    }
                }

                if (departedDestRing || leftDeparture)
                    state.vfrFfDestReleaseArmed = true;
            }

            // Releasing needs both conditions: back inside the ring and already armed. Example:
            // departing A toward B 10 away, the flag arms 6 out from A, and the release can then
            // occur anywhere within 10 of B.
            if (destinationMiles > destinationTowerReleaseNm)
                return false;
            if (!state.vfrFfDestReleaseArmed)
                return false;

            // Only release into tower service at or near the airport, not while still high overhead.
            if (aircraft.AircraftData.Altitude
                > destination.elevationFeet + destinationReleaseCeilingAgl)
                return false;

            // Past the inner ring, don't hand across Class B/C shelves overhead.
            if (destinationMiles > destinationTowerReleaseFloorNm && IsInsideBravoOrCharlie(aircraft))
                return false;

            // An empty result means no tower frequency, which gives an advisory release with null
            // contact name and frequency.
            string towerFreq = destination.ReturnFrequencyByType(Frequency.Tower, atcAI.CommonData, "");
            if (string.IsNullOrEmpty(towerFreq))
            {
                advisoryRelease = true;
                return true;
            }

            CommDetails towerComm = destination.ReturnCommDetailsByComm(towerFreq);
            // Uses the converted spoken form of the tower's comm name when it has one, otherwise
            // the airport name followed by " Tower".
            contactName = towerComm != null && !string.IsNullOrEmpty(towerComm.commName)
                ? WordConverter.ConvertFrequencyName(towerComm.commName, destination, towerComm, destination.region, false)
                : destination.name + " Tower";
            contactFreq = towerFreq;

            return true;
        }

        private static bool IsInsideBravoOrCharlie(Aircraft aircraft)
        {
            WorldCoordinate pos = aircraft.WorldPosition.worldCoord;
            double alt = aircraft.AircraftData.Altitude;
            // Gets every airspace volume at the aircraft's position and altitude, then looks only
            // at named Class B or C ones.
            List<AirspaceVolume> hits = AirspaceData.GetAirspacesAt(pos, alt);
            for (int i = 0; i < hits.Count; i++)
            {
                AirspaceVolume hit = hits[i];
                if (hit == null || string.IsNullOrEmpty(hit.Name))
                    continue;
                if (hit.Class != AirspaceClass.B && hit.Class != AirspaceClass.C)
                    continue;

                bool duplicate = false;
                // Skips a hit whose name and class match an earlier hit, so each complex is
                // expanded only once.
                for (int j = 0; j < i; j++)
                {
                    AirspaceVolume prev = hits[j];
                    if (prev != null && prev.Name == hit.Name && prev.Class == hit.Class)
                    {
                        duplicate = true;
                        break;
                    }
                }

                if (duplicate)
                    continue;

                // Each member volume of the complex is tested on its own; the result is true as
                // soon as one containment test succeeds and reports inside.
                List<AirspaceVolume> members = UsAirspaceClassification.GetComplexVolumes(hit.Name, hit.Class);
                for (int m = 0; m < members.Count; m++)
                {
                    AirspaceVolume member = members[m];
                    if (member == null)
                        continue;

                    bcContainmentProbe[0] = member;
                    if (AirspaceProximity.TryIsInsideVolumes(bcContainmentProbe, pos, alt, 0f, 0d,
                            out bool inside) && inside)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// One-slot array holding the current member volume passed to TryIsInsideVolumes.
        /// </summary>
        private static readonly AirspaceVolume[] bcContainmentProbe = new AirspaceVolume[1];

        /// <summary>
        /// Words that already mark a name as a facility, matched case-insensitively against each
        /// space-separated word.
        /// </summary>
        private static readonly string[] facilityTypeWords = {
            "approach", "departure", "center", "centre", "control", "tower", "radar", "tracon", "rapcon"
        };

        /// <summary>
        /// Returns an empty string for a null comm or empty name. Non-approach frequencies keep
        /// their capitalized name unless treatAsApproach is set. Example: "boston" on Approach
        /// becomes "Boston Approach", while a name containing "TRACON" is left unchanged.
        /// </summary>
        internal static string FacilityDisplayName(CommDetails comm, bool treatAsApproach = false)
        {
            if (comm == null || string.IsNullOrEmpty(comm.commName))
                return string.Empty;

            string displayName = StringUtilities.CapitalizeFirstLetterInAllWords(comm.commName);
            if (!treatAsApproach && comm.frequency != Frequency.Approach
                && comm.frequency != Frequency.ApproachDeparture)
                return displayName;

            string[] words = comm.commName.Split(' ');
            for (int i = 0; i < words.Length; i++)
            {
                foreach (string facilityType in facilityTypeWords)
                {
                    if (string.Equals(words[i], facilityType, System.StringComparison.OrdinalIgnoreCase))
                        return displayName;
                }
            }

            return displayName + " Approach";
        }

        private static string BuildApproachFacilityName(CommDetails comm, Airport airport)
        {
            // Falls back to the airport name plus " Approach" when the comm is null or unnamed.
            string displayName = FacilityDisplayName(comm, true);
            if (!string.IsNullOrEmpty(displayName))
                return displayName;

            return airport.name + " Approach";
        }

        /// <summary>
        /// US region only. Finds the nearest airport within 60 that has Class B, C or TRSA-primary
        /// airspace, has the aircraft within its arrival contact range, and has an approach
        /// frequency different from this controller's. The destination is excluded unless
        /// excludeDestination is false, and the controller's own airport is always excluded.
        /// </summary>
        internal static bool TryGetUsEnRouteApproachHandoff(
            Aircraft aircraft,
            ControllerAI atcAI,
            out string facilityName,
            out string facilityFreq,
            out string facilityIcao,
            bool excludeDestination = true)
        {
            facilityName = null;
            facilityFreq = null;
            facilityIcao = null;

            if (atcAI.VFRAIRegion != ControllerAI.AIRegion.US)
                return false;

            string destinationIcao = excludeDestination ? aircraft.FlightPlan?.planDestinationIcao : null;
            // This is the controller's own airport, not the flight plan's departure.
            string departureIcao = atcAI.Airport?.icaoId;
            WorldCoordinate pos = aircraft.WorldPosition.worldCoord;
            const float enRouteApproachMaxNmCap = 60f;

            Airport nearest = null;
            float nearestMiles = float.MaxValue;
            string nearestFreq = null;

            var airports = atcAI.CommonData?.AirportData?.Airports;
            if (airports == null)
                return false;

            foreach (Airport airport in airports)
            {
                if (airport == null || string.IsNullOrEmpty(airport.icaoId))
                    continue;
                if (airport.icaoId == destinationIcao || airport.icaoId == departureIcao)
                    continue;

                float miles = TransformUtilities.WorldCoordDistanceMilesFloat(airport.WorldCoord, pos);
                // The distance test runs before classification, and uses >=, so on equal distances
                // the airport met first in the list is kept.
                if (miles > enRouteApproachMaxNmCap || miles >= nearestMiles)
                    continue;

                var info = UsAirspaceClassification.Classify(airport);
                if (info.surfaceClass != UsSurfaceClass.Bravo
                    && info.surfaceClass != UsSurfaceClass.Charlie
                    && !info.IsTrsaPrimary)
                    continue;

                if (!VFR_ApproachRequestJoinListener.IsWithinUsArrivalContactRange(aircraft, airport, info))
                    continue;

                // Prefer the airport's approach frequency, falling back to the combined approach/departure one.
                string approachFreq = airport.ReturnFrequencyByType(Frequency.Approach, atcAI.CommonData);
                if (string.IsNullOrEmpty(approachFreq))
                    approachFreq = airport.ReturnFrequencyByType(Frequency.ApproachDeparture, atcAI.CommonData);
                if (string.IsNullOrEmpty(approachFreq))
                    continue;

                // A facility on this controller's own frequency would be a handoff to itself, so
                // it is skipped.
                if (approachFreq == atcAI.CommDetails?.commValue)
                    continue;

                nearest = airport;
                nearestMiles = miles;
                nearestFreq = approachFreq;
            }

            if (nearest == null)
                return false;

            facilityName = BuildApproachFacilityName(nearest.ReturnCommDetailsByComm(nearestFreq), nearest);
            facilityFreq = nearestFreq;
            facilityIcao = nearest.icaoId;
            return true;
        }

        /// <summary>
        /// Despite the name, the AU region is handled too: there the destination must have Class C
        /// airspace and the aircraft must be within AU arrival contact range. Otherwise it needs
        /// Class B, C or TRSA-primary airspace and US range.
        /// </summary>
        private static bool TryGetUsDestinationApproachHandoff(Aircraft aircraft, ControllerAI atcAI,
            out string facilityName,
            out string facilityFreq)
        {
            facilityName = null;
            facilityFreq = null;

            string destIcao = aircraft.FlightPlan?.planDestinationIcao;
            if (string.IsNullOrEmpty(destIcao))
                return false;

            Airport destination = atcAI.CommonData?.AirportData?.Airports?.Find(a => a != null && a.icaoId == destIcao);
            if (destination == null)
                return false;

            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.AU)
            {
                var auClassInfo = AuAirspaceClassification.Classify(destination);
                if (auClassInfo.surfaceClass != AuSurfaceClass.Charlie)
                    return false;
                if (!VFR_ApproachRequestJoinListener.IsWithinAuArrivalContactRange(aircraft, destination, auClassInfo))
                    return false;
            }
            else
            {
                var classInfo = UsAirspaceClassification.Classify(destination);
                if (classInfo.surfaceClass != UsSurfaceClass.Bravo
                    && classInfo.surfaceClass != UsSurfaceClass.Charlie
                    && !classInfo.IsTrsaPrimary)
                    return false;
                if (!VFR_ApproachRequestJoinListener.IsWithinUsArrivalContactRange(aircraft, destination, classInfo))
                    return false;
            }

            // Uses the approach frequency first, then the combined approach/departure one; no
            // frequency, or this controller's own, gives no handoff.
            string freq = destination.ReturnFrequencyByType(Frequency.Approach, atcAI.CommonData);
            if (string.IsNullOrEmpty(freq))
                freq = destination.ReturnFrequencyByType(Frequency.ApproachDeparture, atcAI.CommonData);
            if (string.IsNullOrEmpty(freq))
                return false;

            if (freq == atcAI.CommDetails?.commValue)
                return false;

            facilityName = BuildApproachFacilityName(destination.ReturnCommDetailsByComm(freq), destination);
            facilityFreq = freq;
            return true;
        }
    }
}
