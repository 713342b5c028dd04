/*
 * Chooses a parking gate at one airport for the player or for AI traffic, links the aircraft and
 * the gate to each other, and can request a taxi path from that gate to a departure runway.
 * SyncAirport must run first, because every gate query reads the airport it stores. For the
 * player, LoadParkingDataPlayer posts the flight to a web service and keeps the returned nearby
 * coordinates. AssignGateByPositionPlayer ranks those coordinates once through the traffic
 * cascade, tries them at random and then falls back to the nearest gate by type and then to a
 * random gate. AssignGateByPositionTraffic tightens or loosens radius and distance windows phase
 * by phase, and each phase hands its window to TryAssignGateFromCandidates, which checks wing
 * overlap and same-number conflicts through IsGateAssignable.
 */
using Newtonsoft.Json;
using System.Linq;
using System.Collections.Generic;
using Pathing;
using System.Collections;
using TrafficAI;
using UnityEngine;
using UnityEngine.Networking;

public class AirportGateController : MonoBehaviour, IAirportController
{
    #region External Inputs

    /// <summary>
    /// Builds the outgoing path from the aircraft's gate position to its departure runway once a
    /// gate is set.
    /// </summary>
    [SerializeField] private AirportPathing airportPathing;
    /// <summary>
    /// Supplies the session id that opens the JSON body of the parking request.
    /// </summary>
    [SerializeField] private SessionInformationAsset sessionAsset;
    [SerializeField] private bool drawGates;
    [SerializeField] private bool drawPlayerOptions;

    #endregion

    #region Internal Variables

    /// <summary>
    /// Set only by SyncAirport. Every gate query and the parking log lines dereference it, so
    /// nothing else here works before that call.
    /// </summary>
    private Airport airport;
    
    /// <summary>
    /// Stays null until a parking load completes. Classification shrinks it to the best tier, and
    /// AssignGateByPositionPlayer removes each entry that yields no gate.
    /// </summary>
    private List<WorldCoordinate> playerDestinationParkingOptions;
    /// <summary>
    /// Reset to false on every successful load, so each freshly loaded list is classified once, on
    /// the first player assignment after the load.
    /// </summary>
    private bool playerDestinationParkingOptionsClassified = false;

    /// <summary>
    /// Lower bound for the last-resort GA window, as a fraction of the parking radius. For example,
    /// a radius of 20 gives a floor of 17.
    /// </summary>
    private const float GaMinimumGateRadiusFactor = 0.85f;

    #endregion
    
    #region External To Controller Calls

    /// <summary>
    /// Grab the airport object for this controller to use
    /// </summary>
    /// <param name="airport"></param>
    /// <param name="airportInstance"></param>
    public void SyncAirport(Airport airport, AirportInstance airportInstance)
    {
        // The airport instance argument is not used. Only the gate data of the airport is kept.
        this.airport = airport;
    }

    #endregion
    
    #region Gate Checker
    
    public List<GateDetails> ReturnAllGates()
    {
        // Docks and untyped entries are excluded. Occupied gates stay in, so callers see every
        // parkable spot.
        return airport.gates
            .Where(aGate => aGate.gateType != GateDetails.GateType.Dock && aGate.gateType != GateDetails.GateType.None)
            .ToList();
    }

    public List<GateDetails> ReturnAllGatesIncTrafficParked()
    {
        // Keeps a gate when it is empty, or when it holds non-player traffic whose AI is in the
        // Parked state. Gates held by the player, by moving traffic or by traffic without an AI
        // controller drop out, so traffic may later displace only parked traffic.
        return airport.gates
            .Where(aGate => aGate.gateType != GateDetails.GateType.Dock && aGate.gateType != GateDetails.GateType.None 
                            && (!aGate.ParkedAircraft || !aGate.ParkedAircraft.IsPlayer && (aGate.ParkedAircraft.AILogicController && aGate.ParkedAircraft.AILogicController.CurrentFlightState == FlightState.Parked)))
            .ToList();
    }
    
    public List<GateDetails> ReturnAllAvailableGates()
    {
        // Same type filter as ReturnAllGates, with occupied gates removed.
        return airport.gates
            .Where(aGate => aGate.gateType != GateDetails.GateType.Dock && aGate.gateType != GateDetails.GateType.None && !aGate.IsOccupied)
            .ToList();
    }
    
    /// <summary>
    /// Returns the gates of one type whose radius suits the aircraft, using a first window and then
    /// a wider fallback.
    /// </summary>
    public List<GateDetails> ReturnAllGatesByType(GateDetails.GateType queryGateType, Aircraft aircraft, bool incOccupied = true)
    {
        List<GateDetails> workingGateParkingOptions = new List<GateDetails>();
        var checkAircraftParkingRadius = aircraft.AircraftData.ParkingRadius;
        // The upper size limit is the parking radius plus 5 for GA or VFR aircraft, and a flat 100
        // for all others. For example, a GA aircraft with radius 12 accepts gates with radius
        // strictly between 2 and 17, while an airliner with radius 30 accepts between 20 and 100.
        var compareAircraftParkingRadius = aircraft.AircraftPerformanceData.isGA || aircraft.AircraftStateFlags.isVfr ? checkAircraftParkingRadius + 5 : 100;
        // The incOccupied flag only chooses which base list is scanned. Radius filtering is the
        // same for both lists.
        List<GateDetails> compareList = incOccupied ? ReturnAllGates() : ReturnAllAvailableGates();
        foreach (var aGate in compareList)
        {
            if (aGate.gateType == queryGateType)
            {
                if (aGate.radius > checkAircraftParkingRadius - 10 && aGate.radius < compareAircraftParkingRadius)
                {
                    workingGateParkingOptions.Add(aGate);
                }
            }
        }
        // Runs only when the first window found nothing. It drops the upper limit and accepts any
        // gate of the type with a radius strictly above the aircraft's, so big gates can take
        // small aircraft. The result can still be empty.
        if (workingGateParkingOptions.Count == 0)
        {
            foreach (var aGate in compareList)
            {
                if (aGate.gateType == queryGateType)
                {
                    if (aGate.radius > checkAircraftParkingRadius)
                    {
                        workingGateParkingOptions.Add(aGate);
                    }
                }
            }
        }

        return workingGateParkingOptions;
    }
    
    /// <summary>
    /// Finds the nearest free, assignable gate of one type, measured from a search point. The
    /// search point starts as nearToPos and can be moved to a matching real-world stand.
    /// </summary>
    private GateDetails ReturnFirstAvailableGate(GateDetails.GateType useGateType, CommonData commonData, Vector3 nearToPos, Aircraft aircraft, bool useRealLifeParking = true, bool includeOccupied = true)
    {
        var parkingLocation = nearToPos;
        var minimumDistance = float.MaxValue;
        GateDetails aGateDetails = null;
        // Cleared on every call and set again only when a real-world stand moves the search point,
        // so the flag always reflects the latest lookup.
        aircraft.AircraftStateFlags.realWorldGate = false;
        if (useRealLifeParking)
        {
            // Stands must match both this airport's ICAO and the aircraft's ICAO type.
            var parkingStandsAvailable = commonData.AirportParking.AirportParkingList.FindAll(a => a.airportICAO == airport.icaoId && a.aircraftType == aircraft.AircraftData.IcaoType); 
            // The operator filter applies only when at least one stand matches the flight plan's
            // airline, so a missing operator match keeps the type-level list instead of emptying
            // it.
            if (!string.IsNullOrEmpty(aircraft.FlightPlan.planAirlineIcao) && parkingStandsAvailable.Exists(a => a.aircraftOpeartor == aircraft.FlightPlan.planAirlineIcao))
            {
                parkingStandsAvailable.RemoveAll(a => a.aircraftOpeartor != aircraft.FlightPlan.planAirlineIcao);
            }
            // The domestic and international split works the same way and only narrows a list that
            // still has a match.
            if (parkingStandsAvailable.Exists(a => a.isDomestic == aircraft.FlightPlan.isDomestic))
            {
                parkingStandsAvailable.RemoveAll(a => a.isDomestic != aircraft.FlightPlan.isDomestic);
            }
            if (parkingStandsAvailable != null && parkingStandsAvailable.Count > 0)
            {
                // The nearest stand to the aircraft's current world coordinate wins. Its scene
                // position replaces nearToPos as the point that gates are measured from.
                var match = parkingStandsAvailable.First();
                foreach (var a in parkingStandsAvailable)
                {
                    var thisDistance =
                        TransformUtilities.WorldCoordDistanceComparison(a.parkingPosition, aircraft.WorldPosition.worldCoord);
                    if (thisDistance < minimumDistance)
                    {
                        match = a;
                        minimumDistance = thisDistance;
                    }
                }

                parkingLocation = TransformUtilities.TransformCoord(match.parkingPosition, commonData.PlayerData);
                aircraft.AircraftStateFlags.realWorldGate = true;
            }
        }
        // Occupied gates in this list are still skipped below through ReturnGateOccupied, so
        // includeOccupied affects only which pool ReturnAllGatesByType sizes from.
        var gateCompareList = ReturnAllGatesByType(useGateType, aircraft, includeOccupied);
        minimumDistance = float.MaxValue;
        foreach (var aGate in gateCompareList)
        {
            var distanceFromPos = Vector3.Distance(aGate.Position, parkingLocation);
            // The strict comparison lets a later gate at an exactly equal distance replace the
            // current pick.
            if (distanceFromPos > minimumDistance || ReturnGateOccupied(aGate.GateNameNumberInternal))
            {
                continue;
            }
            // Eviction is not allowed here, so any wing overlap with a parked aircraft rules the
            // gate out.
            if (!IsGateAssignable(aGate, aircraft, false, out _))
            {
                continue;
            }

            minimumDistance = distanceFromPos;
            aGateDetails = aGate;
        }
        
        // Null when no gate of the type is free, fits and clears wing overlap.
        return aGateDetails;
    }

    /// <summary>
    /// Looks up the first gate with that internal name. An unknown name reports false, so callers
    /// treat it as free.
    /// </summary>
    public bool ReturnGateOccupied(string gateNameInternal)
    {
        foreach (var aGate in airport.gates)
        {
            if (aGate.GateNameNumberInternal == gateNameInternal)
            {
                return aGate.IsOccupied;
            }
        }
        return false;
    }
    
    /// <summary>
    /// Player teleport gateway - this assigns a gate to the player based on the traffic in the area
    /// </summary>
    /// <param name="aircraft"></param>
    /// <param name="commonData"></param>
    /// <param name="moveToGate"></param>
    /// <param name="generateOutgoingPath"></param>
    /// <returns></returns>
    public GateDetails AssignGateByPositionPlayer(Aircraft aircraft, CommonData commonData, bool moveToGate, bool generateOutgoingPath)
    {
        // Search order is the web-sourced destination spots first, then the nearest gate by type,
        // then a random gate of any listed type.
        GateDetails currentGate = null;
        // Is there a wider parking / place for the player to go?
        if (playerDestinationParkingOptions != null && playerDestinationParkingOptions.Count > 0
                                                    && !playerDestinationParkingOptionsClassified)
        {
            // Runs the traffic cascade over every candidate in look-ahead mode and keeps only
            // those in the best phase. The flag stops this from repeating on the recursive calls
            // below.
            ClassifyAndTrimPlayerParkingOptions(aircraft, commonData);
            playerDestinationParkingOptionsClassified = true;
        }

        if (playerDestinationParkingOptions != null && playerDestinationParkingOptions.Count > 0)
        {
            // UnityEngine.Random.Range with int arguments excludes the upper bound, so this is
            // always a valid index.
            var choice = UnityEngine.Random.Range(0, playerDestinationParkingOptions.Count);
            // Look-ahead mode with forced removal and accurate matching. The gate comes back
            // without being linked, and linking and eviction happen further down in this method.
            currentGate = AssignGateByPositionTraffic(aircraft, commonData, moveToGate, generateOutgoingPath,
                playerDestinationParkingOptions[choice], true, true, true);
            if (currentGate == null)
            {
                // A candidate that yields no gate is discarded, and the method starts again with
                // the rest. The recursion depth is bounded by the list length, and an emptied list
                // falls through to the type-based search.
                playerDestinationParkingOptions.RemoveAt(choice);
                if (playerDestinationParkingOptions.Count > 0)
                {
                    return AssignGateByPositionPlayer(aircraft, commonData, moveToGate, generateOutgoingPath);
                }
            }
        }
        if (currentGate == null)
        {
            // Aircraft that cannot use gates look only at ramps. The others try a passenger or
            // cargo gate first, then a ramp, then the matching military type.
            if (!aircraft.AircraftPerformanceData.canUseGates)
            {
                currentGate = ReturnFirstAvailableGate(GateDetails.GateType.Ramp, commonData,
                    aircraft.WorldPosition.Position, aircraft);
            }
            else
            {
                currentGate = ReturnFirstAvailableGate(aircraft.AircraftData.IsCargo ? GateDetails.GateType.Cargo : GateDetails.GateType.Gate, commonData,
                    aircraft.WorldPosition.Position, aircraft);
                if (currentGate == null)
                {
                    currentGate = ReturnFirstAvailableGate(GateDetails.GateType.Ramp, commonData,
                        aircraft.WorldPosition.Position, aircraft);
                }
                if (currentGate == null)
                {
                    currentGate = ReturnFirstAvailableGate(aircraft.AircraftData.IsCargo ? GateDetails.GateType.MilitaryCargo : GateDetails.GateType.MilitaryCombat, commonData,
                        aircraft.WorldPosition.Position, aircraft);
                }
            }
        }
        if (currentGate == null)
        {
            // Last resort. It samples random gates of these types that are free and at least
            // radius 2, and prefers one that passes the overlap check. If nothing of these types
            // qualifies, ReturnRandomGate may return any gate of the airport.
            currentGate = ReturnRandomGate(new HashSet<GateDetails.GateType>
            {
                GateDetails.GateType.Gate,
                GateDetails.GateType.Cargo,
                GateDetails.GateType.Ramp,
                GateDetails.GateType.MilitaryCargo,
                GateDetails.GateType.MilitaryCombat
            }, true, aircraft);
        }

        if (currentGate == null)
        {
            return null;
        }
        // Non-player traffic on the chosen gate is removed outright. A gate already held by the
        // player keeps that link and is overwritten below.
        if (currentGate.IsOccupied && !currentGate.ParkedAircraft.IsPlayer)
        {
            currentGate.ParkedAircraft.Remove(true);
        }
        // The link goes both ways, so the gate reports IsOccupied and the aircraft knows its gate.
        // Other callers rely on both sides.
        currentGate.SetParkedAircaft(aircraft);
        aircraft.AircraftData.SetGateOccupied(currentGate);
        if (moveToGate)
        {
            // Teleports the player by converting the gate's scene position back to latitude and
            // longitude. True and magnetic heading are both set to the gate heading.
            var playerWorldPos = TransformUtilities.InverseTransformCoord(currentGate.Position, commonData.PlayerData);
            commonData.PlayerData.playerLatitude = playerWorldPos.latitude;
            commonData.PlayerData.playerLongitude = playerWorldPos.longitude;
            commonData.PlayerData.playerAircraft.AircraftData.SetHeadingTrue(currentGate.heading);
            commonData.PlayerData.trueHeading = currentGate.heading;
            commonData.PlayerData.magneticHeading = currentGate.heading;
        }
        
        // Set Runway
        var newRunway = aircraft.FlightPlan.planDepartRunway;
        // A runway is computed only when the flight plan has none, and it is written back so later
        // calls reuse it.
        if (string.IsNullOrEmpty(newRunway))
            newRunway = aircraft.FlightPlan.planDepartRunway = airport.GetDepartureRunwayForAircraft(aircraft, commonData.PlayerData);
        // The outgoing path is built only when a runway exists and the caller asked for one.
        if (!string.IsNullOrEmpty(newRunway) & generateOutgoingPath)
        {
            airportPathing.GenerateOutgoingPathByGateRadius(aircraft.WorldPosition,
                newRunway, aircraft.AircraftStateFlags.assignedExtendedThreshold);
        }
        // Forces the aircraft's spline to rebuild after the gate change.
        aircraft.AircraftStateFlags.forceSplineRegeneration = true;
        return currentGate;
    }

    /// <summary>
    /// Ranks the candidates by the cascade phase that would park the aircraft there, where a lower
    /// phase means a tighter, earlier rule. For example, phases 3, 1, 1 and 6 leave only the two
    /// phase-1 candidates.
    /// </summary>
    private void ClassifyAndTrimPlayerParkingOptions(Aircraft aircraft, CommonData commonData)
    {
        var classifiedOptions = new List<(WorldCoordinate pos, int phase)>();
        foreach (var candidate in playerDestinationParkingOptions)
        {
            // justReturnGate keeps this look-ahead from linking the gate or evicting its occupant.
            // The outgoing path and teleport flags are off, so nothing moves.
            var assigned = AssignGateByPositionTraffic(aircraft, commonData,
                moveToGate: false, generateOutgoingPath: false,
                comparePosition: candidate,
                out var phase,
                forceRemove: true, justReturnGate: true, compareIsAccurate: true);
            // Phase 0 means no phase matched, so that candidate cannot compete.
            if (assigned == null || phase <= 0) continue;
            classifiedOptions.Add((candidate, phase));
        }

        var originalCount = playerDestinationParkingOptions.Count;
        if (classifiedOptions.Count == 0)
        {
            // Clearing rather than keeping the list sends AssignGateByPositionPlayer straight to
            // its type-based fallback.
            playerDestinationParkingOptions.Clear();
            EventLogger.Log($"[Parking] {airport.icaoId}: classified {originalCount} candidates, none matched any cascade phase - falling back to first-available", isWarning: false);
            return;
        }

        // Ties at the best phase all survive, and the player picks among them at random.
        var bestPhase = classifiedOptions.Min(c => c.phase);
        playerDestinationParkingOptions = classifiedOptions
            .Where(c => c.phase == bestPhase)
            .Select(c => c.pos)
            .ToList();

        EventLogger.Log($"[Parking] {airport.icaoId}: classified {originalCount} candidates, kept {playerDestinationParkingOptions.Count} at best tier (phase {bestPhase})", isWarning: false);
    }
    
    /// <summary>
    /// Used by desktop teleport to occupy closest gate
    /// </summary>
    public void MarkPlayerClosetGateOccupied(CommonData commonData)
    {
        // Snaps the player to the gate closest to its current latitude and longitude, takes the
        // gate, and removes parked traffic whose wings would overlap.
        GateDetails currentGate = null;
        var allGates = ReturnAllGates();
        // An airport with no usable gates leaves the player's state unchanged.
        if (allGates.Count == 0)
        {
            return;
        }

        var playerPos = new WorldCoordinate(commonData.PlayerData.playerLatitude,
            commonData.PlayerData.playerLongitude);
        var minimumDistance = double.MaxValue;
        foreach (var aGate in allGates)
        {
            var distanceFromPos = TransformUtilities.WorldCoordDistanceComparison(playerPos, aGate.WorldCoord);
            // Equal distances let a later gate replace the earlier one, just as in
            // ReturnFirstAvailableGate.
            if (distanceFromPos > minimumDistance)
            {
                continue;
            }
            minimumDistance = distanceFromPos;
            currentGate = aGate;
        }

        if (currentGate == null)
        {
            return;
        }
        // Any occupant is removed here, with no player check, before the player is linked.
        if (currentGate.IsOccupied)
        {
            currentGate.ParkedAircraft.Remove(true);
        }
        
        currentGate.SetParkedAircaft(commonData.PlayerData.playerAircraft);
        commonData.PlayerData.playerAircraft.AircraftData.SetGateOccupied(currentGate);
        
        // Only parked non-player aircraft are removed. A moving aircraft or the player in the
        // overlap list is left alone.
        foreach (var overlap in CheckWingOverlap(commonData.PlayerData.playerAircraft, "Player(" + currentGate.GateNameNumberInternal + ")", currentGate))
        {
            if (!overlap.IsPlayer && overlap.AircraftData.IsParked)
            {
                overlap.Remove(true);
            }
        }
        // Runway selection and path generation follow the same rule as AssignGateByPositionPlayer,
        // except that the path is always generated when a runway exists.
        var newRunway = commonData.PlayerData.playerAircraft.FlightPlan.planDepartRunway;
        if (string.IsNullOrEmpty(newRunway))
            newRunway = commonData.PlayerData.playerAircraft.FlightPlan.planDepartRunway = airport.GetDepartureRunwayForAircraft(commonData.PlayerData.playerAircraft, commonData.PlayerData);
        if (!string.IsNullOrEmpty(newRunway))
        {
            airportPathing.GenerateOutgoingPathByGateRadius(commonData.PlayerData.playerAircraft.WorldPosition,
                newRunway, commonData.PlayerData.playerAircraft.AircraftStateFlags.assignedExtendedThreshold);
        }
    }

    /// <summary>
    /// Moves an aircraft onto a given gate. The gate is matched by internal name within the airport
    /// passed in, not the stored one.
    /// </summary>
    public void UpdateAssignedGate(Aircraft aircraft, Airport airport, GateDetails newGate)
    {
        aircraft.AircraftData.SetGateOccupied(newGate);
        var matchingGate =
            airport.gates.Find(aGate => aGate.GateNameNumberInternal == newGate.GateNameNumberInternal);
        // A non-player occupant is removed first so that the gate ends up linked to the new
        // aircraft.
        if (matchingGate.ParkedAircraft != null && !matchingGate.ParkedAircraft.IsPlayer)
        {
            matchingGate.ParkedAircraft.Remove(true);
        }

        matchingGate.SetParkedAircaft(aircraft);
    }

    /// <summary>
    /// Traffic controller call to assign a gate to traffic
    /// </summary>
    /// <param name="aircraft"></param>
    /// <param name="commonData"></param>
    /// <param name="moveToGate"></param>
    /// <param name="generateOutgoingPath"></param>
    /// <param name="comparePosition"></param>
    /// <param name="forceRemove"></param>
    /// <param name="justReturnGate"></param>
    /// <param name="compareIsAccurate"></param>
    /// <returns></returns>
    public GateDetails AssignGateByPositionTraffic(Aircraft aircraft, CommonData commonData, bool moveToGate, bool generateOutgoingPath, WorldCoordinate comparePosition, bool forceRemove = false, bool justReturnGate = false, bool compareIsAccurate = false)
    {
        // Convenience form that discards the matched phase.
        return AssignGateByPositionTraffic(aircraft, commonData, moveToGate, generateOutgoingPath, comparePosition, out _, forceRemove, justReturnGate, compareIsAccurate);
    }

    /// <summary>
    /// Overload that exposes which cascade phase matched (0 = no match).
    /// Used by the player parking options pre-classification to group
    /// destination candidates by parking-quality tier under the same
    /// cascade rules used by AssignGateByPositionPlayer.
    /// </summary>
    public GateDetails AssignGateByPositionTraffic(Aircraft aircraft, CommonData commonData, bool moveToGate, bool generateOutgoingPath, WorldCoordinate comparePosition, out int matchedPhase, bool forceRemove = false, bool justReturnGate = false, bool compareIsAccurate = false)
    {
        // Starts at 0 and is set to the number of the phase that produced the gate. The
        // classification pass in ClassifyAndTrimPlayerParkingOptions reads it to rank candidates.
        matchedPhase = 0;
        GateDetails aGateDetails = null;
        var aircraftAirlineCode = aircraft.AircraftData.CallsignIcao;
        // The pool starts with gates that are empty or hold parked traffic, so occupied gates can
        // still be sized against and, when forced, taken over.
        List<GateDetails> workingGateParkingOptions = ReturnAllGatesIncTrafficParked();
        // Cargo aircraft lose passenger gates and other aircraft lose cargo gates. Ramps and the
        // remaining types stay in for both.
        workingGateParkingOptions.RemoveAll(a => a.gateType == GateDetails.GateType.Gate && aircraft.AircraftData.IsCargo);
        workingGateParkingOptions.RemoveAll(a => a.gateType == GateDetails.GateType.Cargo && !aircraft.AircraftData.IsCargo);
        // If not the player, remove the military gates
        if (!aircraft.IsPlayer)
        {
            // Military stands stay available only to the player.
            workingGateParkingOptions.RemoveAll(a =>
                a.gateType == GateDetails.GateType.MilitaryCombat || a.gateType == GateDetails.GateType.MilitaryCargo);
        }
        

        // With ForceGates set, a gate-capable aircraft is kept off ramps entirely.
        if (airport.ForceGates && aircraft.AircraftPerformanceData.canUseGates)
            workingGateParkingOptions.RemoveAll(a => a.gateType == GateDetails.GateType.Ramp);
        
        // We want to preserve the occupied gates for checking against whether the plane needs a bigger radius,
        // but get rid of traffic gates unless it is force - this also prevents the player from being removed unless forced
        workingGateParkingOptions.RemoveAll(aGate => aGate.ParkedAircraft != null && aGate.ParkedAircraft.IsPlayer);
        
        
        // Used to compare against distances for multiple rankings
        var comparePos = TransformUtilities.TransformCoord(comparePosition, commonData.PlayerData);

        // Check parking radius, and lower it with different tiers
        var checkAircraftParkingRadius = aircraft.AircraftData.ParkingRadius;

        // If the aircraft has a designated parking radius
        float[] checkAircraftParkingRadiusTiers = new float[]{ 0.25f, 0.5f, 0.75f, 1f };
        // These lower factors stay small, so larger gates are accepted much more freely than
        // smaller ones.
        float[] checkAircraftParkingRadiusLowerTiers = new float[]{ 0.1f, 0.15f, 0.2f, 0.25f };
        // The extended windows have no distance limit. For r = 20 they run from 20 to 24 at the
        // first step up to 19 to 36 at the last.
        var extendMaxTolerance = new float[] { 0.2f, 0.25f, 0.3f, 0.4f, 0.5f, 0.6f, 0.8f};
        // Extend Max Tolerance has to be x2 to the compare value, as otherwise the lower tier will clash with the maximum tier
        float[] extendMinTolerance = new[] { 0f, 0.01f, 0.01f, 0.02f, 0.03f, 0.04f, 0.05f};
        // will be used as the minimum to allow for an error - this is much more strict, dealing with plane size instead. Essentially, if there are two spaces, one in the middle of a taxiway with a tiny wingspan, and one at the gate, these will be prioritised, rather than those near it
        float[] compareDistanceRadiusSuperAccurate = new float[]{16};
        // Squared distances. They are compared against sqrMagnitude, so these bands mean within 8,
        // 12, 15, 30, 50, 100 and 250 scene units.
        float[] compareDistanceRadiusAccurate = new float[] {64,  144, 225, 900, 2500, 10000, 62500};
        
        // Phase 1 works only on accurate requests. It keeps occupied gates, and the one distance
        // of 16 means within 4 units of the requested spot.
        if (compareIsAccurate)
        {
            for (int i1 = 0;
                 i1 < compareDistanceRadiusSuperAccurate.Count() && aGateDetails == null;
                 i1++)
            {
                // For each distance, the size tiers loosen from tightest to loosest, and the first
                // tier with any candidate is the only one tried.
                for (int i = 0; i < checkAircraftParkingRadiusTiers.Count(); i++)
                {
                    var upperAircraftTolerance = checkAircraftParkingRadius +
                                                 checkAircraftParkingRadius * checkAircraftParkingRadiusTiers[i];
                    var lowerAircraftTolerance = checkAircraftParkingRadius -
                                                 checkAircraftParkingRadius * checkAircraftParkingRadiusLowerTiers[i];
                    if (workingGateParkingOptions.Any(aGate =>
                            aGate.radius >= lowerAircraftTolerance 
                            && aGate.radius <= upperAircraftTolerance 
                            && (aGate.Position - comparePos).sqrMagnitude < compareDistanceRadiusSuperAccurate[i1]))
                    {
                        // includeOccupied is true here, so an occupied gate can still come back
                        // from this phase.
                        aGateDetails = TryAssignGateFromCandidates(workingGateParkingOptions, upperAircraftTolerance,
                            lowerAircraftTolerance, compareDistanceRadiusSuperAccurate[i1], false, aircraftAirlineCode,
                            aircraft, comparePos, true);
                        if (aGateDetails == null)
                        {
                            // If the first tier with candidates yields no assignable gate, the
                            // other tiers are not tried. There is only one distance, so phase 1
                            // ends.
                            break;
                        }
                        // A phase-1 hit is treated as forced, so its occupant is handled by the
                        // eviction block further down.
                        forceRemove = true;
                        matchedPhase = 1;
                        break;
                    }
                }
            }
        }

        // Get rid of occupied gates unless forced to accept
        if (aGateDetails == null)
        {
            // From here on, occupied gates drop out unless removal is forced.
            if (!forceRemove)
                workingGateParkingOptions.RemoveAll(aGate => aGate.IsOccupied);
            // Only passenger gates are removed for aircraft that cannot use gates. Ramps and other
            // types remain.
            workingGateParkingOptions.RemoveAll(a =>
                a.gateType == GateDetails.GateType.Gate && !aircraft.AircraftPerformanceData.canUseGates);
        }
        
        // Phase 2 runs only for airlines in existsAirlineGateMapping. It widens the distance band
        // step by step, and within each band it loosens size before moving farther out.
        if (aGateDetails == null && compareIsAccurate && existsAirlineGateMapping.Contains(aircraftAirlineCode))
        {
            for (int i1 = 0; i1 < compareDistanceRadiusAccurate.Count() && aGateDetails == null; i1++)
            {
                for (int i = 0; i < checkAircraftParkingRadiusTiers.Count(); i++)
                {
                    var upperAircraftTolerance = checkAircraftParkingRadius +
                                                 checkAircraftParkingRadius * checkAircraftParkingRadiusTiers[i];
                    var lowerAircraftTolerance = checkAircraftParkingRadius -
                                                 checkAircraftParkingRadius * checkAircraftParkingRadiusLowerTiers[i];
                    // This pre-check mirrors the TryAssignGateFromCandidates filter: the radius
                    // window, the distance band, and either no airline list or one that contains
                    // the callsign code.
                    if (workingGateParkingOptions.Any(aGate =>
                            aGate.radius >= lowerAircraftTolerance && aGate.radius <= upperAircraftTolerance && (
                                (aGate.Position - comparePos).sqrMagnitude < compareDistanceRadiusAccurate[i1] &&
                                (aGate.AllowedAirlineCodes.Count == 0 ||
                                 aGate.AllowedAirlineCodes.Contains(aircraftAirlineCode)))))
                    {
                        aGateDetails = TryAssignGateFromCandidates(workingGateParkingOptions, upperAircraftTolerance,
                            lowerAircraftTolerance, compareDistanceRadiusAccurate[i1], true, aircraftAirlineCode,
                            aircraft,
                            comparePos, forceRemove);
                        if (aGateDetails != null)
                        {
                            matchedPhase = 2;
                            // The break leaves only the tier loop. The outer loop ends because its
                            // condition checks aGateDetails.
                            break;
                        }
                    }
                }
            }
        }

        // Now, if no gates have matched, just return an open gate that will fit the plane in question
        if (aGateDetails == null && compareIsAccurate)
        {
            // Phase 3 repeats phase 2 without the airline restriction, so any nearby gate that
            // fits can win.
            for (int i1 = 0; i1 < compareDistanceRadiusAccurate.Count() && aGateDetails == null; i1++)
            {
                for (int i = 0; i < checkAircraftParkingRadiusTiers.Count(); i++)
                {
                    var upperAircraftTolerance = checkAircraftParkingRadius +
                                                 checkAircraftParkingRadius * checkAircraftParkingRadiusTiers[i];
                    var lowerAircraftTolerance = checkAircraftParkingRadius -
                                                 checkAircraftParkingRadius * checkAircraftParkingRadiusLowerTiers[i];
                    if (workingGateParkingOptions.Any(aGate =>
                            aGate.radius >= lowerAircraftTolerance 
                            && aGate.radius <= upperAircraftTolerance 
                            && (aGate.Position - comparePos).sqrMagnitude < compareDistanceRadiusAccurate[i1]))
                    {
                        aGateDetails = TryAssignGateFromCandidates(workingGateParkingOptions, upperAircraftTolerance,
                            lowerAircraftTolerance, compareDistanceRadiusAccurate[i1], false, aircraftAirlineCode,
                            aircraft, comparePos, forceRemove);
                        if (aGateDetails != null)
                        {
                            matchedPhase = 3;
                            break;
                        }
                    }
                }
            }
        }

        // Phase 4 drops the distance limit but requires a Gate or Cargo stand that matches the
        // aircraft, an airline match, and the extended size windows.
        if (aGateDetails == null && aircraft.AircraftPerformanceData.canUseGates && existsAirlineGateMapping.Contains(aircraftAirlineCode))
        {
            var parkingType = aircraft.AircraftData.IsCargo
                ? GateDetails.GateType.Cargo
                : GateDetails.GateType.Gate;
            for (var i = 0; i < extendMaxTolerance.Count(); i++)
            {
                var upperAircraftTolerance = checkAircraftParkingRadius +
                                             checkAircraftParkingRadius * extendMaxTolerance[i];
                var lowerAircraftTolerance = checkAircraftParkingRadius -
                                             checkAircraftParkingRadius * extendMinTolerance[i];
                if (!workingGateParkingOptions.Any(aGate =>
                        aGate.gateType == parkingType &&
                        aGate.radius >= lowerAircraftTolerance && aGate.radius <= upperAircraftTolerance &&
                        (aGate.AllowedAirlineCodes.Count == 0 ||
                         aGate.AllowedAirlineCodes.Contains(aircraftAirlineCode))))
                {
                    continue;
                }
                aGateDetails = TryAssignGateFromCandidates(workingGateParkingOptions, upperAircraftTolerance, lowerAircraftTolerance, float.MaxValue, true, aircraftAirlineCode, aircraft, comparePos, forceRemove, parkingType);
                if (aGateDetails != null)
                {
                    matchedPhase = 4;
                    break;
                }
            }
        }

        // Phase 5 is phase 4 without the airline requirement.
        if (aGateDetails == null && aircraft.AircraftPerformanceData.canUseGates)
        {
            // Nothing matched so far - just return something that's close
            var parkingType = aircraft.AircraftData.IsCargo
                ? GateDetails.GateType.Cargo
                : GateDetails.GateType.Gate;
            for (var i = 0; i < extendMaxTolerance.Count(); i++)
            {
                var upperAircraftTolerance = checkAircraftParkingRadius +
                                             checkAircraftParkingRadius * extendMaxTolerance[i];
                var lowerAircraftTolerance = checkAircraftParkingRadius -
                                             checkAircraftParkingRadius * extendMinTolerance[i];
                if (!workingGateParkingOptions.Any(aGate =>
                        aGate.gateType == parkingType &&
                        aGate.radius >= lowerAircraftTolerance && aGate.radius <= upperAircraftTolerance))
                {
                    continue;
                }
                aGateDetails = TryAssignGateFromCandidates(workingGateParkingOptions, upperAircraftTolerance, lowerAircraftTolerance, float.MaxValue, false, aircraftAirlineCode, aircraft, comparePos, forceRemove, parkingType);
                if (aGateDetails != null)
                {
                    matchedPhase = 5;
                    break;
                }
            }
        }

        // Phase 6 accepts any remaining gate type within the extended windows and at any distance.
        if (aGateDetails == null)
        {
            for (var i = 0; i < extendMaxTolerance.Count(); i++)
            {
                var upperAircraftTolerance = checkAircraftParkingRadius + checkAircraftParkingRadius * extendMaxTolerance[i];
                var lowerAircraftTolerance = checkAircraftParkingRadius - checkAircraftParkingRadius * extendMinTolerance[i];
                if (!workingGateParkingOptions.Any(aGate =>
                        aGate.radius >= lowerAircraftTolerance && aGate.radius <= upperAircraftTolerance))
                {
                    continue;
                }
                aGateDetails = TryAssignGateFromCandidates(workingGateParkingOptions, upperAircraftTolerance, lowerAircraftTolerance, float.MaxValue, false, aircraftAirlineCode, aircraft, comparePos, forceRemove);                    
                if (aGateDetails != null)
                {
                    matchedPhase = 6;
                    break;
                }
            }
        }

        // A forced, accurate request that fails everything retries once with accurate matching
        // off. That retry skips phases 1 to 3, and its result and phase are returned unchanged.
        if (aGateDetails == null && forceRemove && compareIsAccurate)
        {
            // Any failure - try with false for less accurate
            return AssignGateByPositionTraffic(aircraft, commonData, moveToGate, generateOutgoingPath,
                comparePosition, out matchedPhase, forceRemove, justReturnGate, false);
        }

        // Phase 7 applies to GA aircraft only. For r = 20 it accepts 17 to 36, so compared with
        // the last phase-6 window (19 to 36) it only adds gates with a radius from 17 up to just
        // under 19.
        if (aGateDetails == null && aircraft.AircraftPerformanceData.isGA)
        {
            // We should never get here, but the possibility still exists for a GA aircraft that has failed to find a gate, abandon the radius restrictions
            // Any fit is better than no fit at all
            var lowerAircraftTolerance = checkAircraftParkingRadius * GaMinimumGateRadiusFactor;
            var upperAircraftTolerance =
                checkAircraftParkingRadius + checkAircraftParkingRadius * extendMaxTolerance[extendMaxTolerance.Length - 1];

            if (workingGateParkingOptions.Any(aGate =>
                    aGate.radius >= lowerAircraftTolerance && aGate.radius <= upperAircraftTolerance))
            {
                aGateDetails = TryAssignGateFromCandidates(workingGateParkingOptions, upperAircraftTolerance,
                    lowerAircraftTolerance, float.MaxValue, false, aircraftAirlineCode, aircraft, comparePos,
                    forceRemove);
                if (aGateDetails != null)
                {
                    matchedPhase = 7;
                }
            }
        }

        if (aGateDetails == null)
        {
            EventLogger.Log("[Parking] " + aircraft.AircraftData.IcaoType + " " +
                            aircraft.FlightPlan.planCallsign + " - no parking spot found");
            return null;
        }
        // No point if they aren't forcing removal over an existing aircraft
        if (aGateDetails.IsOccupied)
        {
            if (!forceRemove)
            {
                return null;
            }
            // If the gate holds the player, the requesting aircraft is removed, and this happens
            // in look-ahead mode too.
            if (aGateDetails.ParkedAircraft.IsPlayer)
            {
                aircraft.Remove(true);
                return null;
            }

            if (aGateDetails.ParkedAircraft == aircraft)
            {
                return null;
            }
            // A call that only returns the gate (a look-ahead or a classification) leaves the
            // occupant parked.
            if (!justReturnGate)
                aGateDetails.ParkedAircraft.Remove(true);
        }

        // Look-ahead returns here, before any link, teleport or path, so classification leaves
        // gate state unchanged apart from the possible removal above.
        if (justReturnGate)
        {
            return aGateDetails;
        }
        aGateDetails.SetParkedAircaft(aircraft);
        aircraft.AircraftData.SetGateOccupied(aGateDetails);
        if (moveToGate)
        {
            aircraft.AircraftData.SetHeadingTrue(aGateDetails.heading);
            // The rest position depends on the aircraft's data. It is converted from scene space
            // to a world coordinate and back to place the aircraft.
            var compareRestPosition = TransformUtilities.InverseTransformCoord(aGateDetails.ReturnRestPosition(aircraft.AircraftData), commonData.PlayerData);
            aircraft.transform.position = aircraft.WorldPosition.SetPositionToWorldCoord(compareRestPosition);
        }

        if (generateOutgoingPath)
        {
            // Set Runway
            var newRunway = aircraft.FlightPlan.planDepartRunway;
            if (string.IsNullOrEmpty(newRunway))
                newRunway = aircraft.FlightPlan.planDepartRunway = airport.GetDepartureRunwayForAircraft(aircraft, commonData.PlayerData);
            // Same runway rule as the player path. The runway is computed once and stored on the
            // flight plan.
            if (!string.IsNullOrEmpty(newRunway) & generateOutgoingPath)
            {
                airportPathing.GenerateOutgoingPathByGateRadius(aircraft.WorldPosition,
                    newRunway, aircraft.AircraftStateFlags.assignedExtendedThreshold);
            }
        }

        // Forces the spline rebuild whenever a gate is actually assigned.
        aircraft.AircraftStateFlags.forceSplineRegeneration = true;
        return aGateDetails;
    }

    /// <summary>
    /// Returns the nearest gate in the radius window that can be assigned without clashing. It
    /// prefers free gates and falls back to occupied ones only when includeOccupied is set.
    /// </summary>
    private GateDetails TryAssignGateFromCandidates(
        List<GateDetails> allGates,
        float upperRange,
        float lowerRange,
        float compareDistanceMax,
        bool airlineCodeMatch,
        string aircraftAirlineCode,
        Aircraft aircraft,
        Vector3 comparePos,
        bool includeOccupied,
        GateDetails.GateType? requiredGateType = null)
    {
        // The distance test here is inclusive, and float.MaxValue turns it off for the unlimited
        // phases.
        var candidates = allGates
            .Where(aGate => aGate.radius >= lowerRange && aGate.radius <= upperRange
                            && (aGate.Position - comparePos).sqrMagnitude <= compareDistanceMax
                            && (!requiredGateType.HasValue || aGate.gateType == requiredGateType.Value))
            .ToList();

        if (airlineCodeMatch)
        {
            // A gate with an empty airline list accepts every airline. Only gates with a list that
            // lacks the code are dropped.
            candidates.RemoveAll(aGate =>
                aGate.AllowedAirlineCodes.Count > 0 && !aGate.AllowedAirlineCodes.Contains(aircraftAirlineCode));
        }

        if (candidates.Count == 0)
            return null;

        if (candidates.Count >= 2)
        {
            // Sorting by squared distance puts the nearest candidate first, so the first
            // assignable gate in each loop is also the closest.
            candidates.Sort((g1, g2) =>
                (g1.Position - comparePos).sqrMagnitude.CompareTo((g2.Position - comparePos).sqrMagnitude));
        }

        // Unoccupied candidates are free to take, no eviction needed.
        foreach (var aGate in candidates.Where(aGate => !aGate.IsOccupied))
        {
            // Overlap eviction is allowed, but IsGateAssignable grants it only to a player
            // requester, so traffic never displaces its neighbours here.
            if (IsGateAssignable(aGate, aircraft, true, out var evictable))
            {
                if (evictable != null)
                    foreach (var toEvict in evictable)
                        toEvict.Remove(true);
                return aGate;
            }
        }

        // Occupied gates are considered only when the caller forces removal.
        if (!includeOccupied)
            return null;

        // Occupied candidates: skip if the occupying aircraft is itself a closer-fit airline match
        // (e.g. an Airline Y arriving now should not bump Airline X who is incoming with a scheduled arrival),
        // otherwise evict non-player tenants to make room. Player tenants remain non-evictable.
        foreach (var aGate in candidates.Where(aGate => aGate.IsOccupied))
        {
            // Skips an occupied gate when its occupant's own recorded parking spot is nearer the
            // gate than this requester's spot. For example, an occupant 3 units away (9 squared)
            // keeps the gate against a challenger 5 units away (25 squared).
            if (OccupantIsCloserMatch(aGate, (aGate.Position - comparePos).sqrMagnitude))
                continue;

            // The gate comes back still occupied. AssignGateByPositionTraffic handles its occupant
            // afterwards.
            if (IsGateAssignable(aGate, aircraft, true, out var evictable))
            {
                if (evictable != null)
                    foreach (var toEvict in evictable)
                        toEvict.Remove(true);
                return aGate;
            }
        }

        return null;
    }

    /// <summary>
    /// Tells whether the current occupant's own planned parking spot is nearer this gate than the
    /// challenger's squared distance.
    /// </summary>
    private bool OccupantIsCloserMatch(GateDetails gate, float challengerDistanceSqr)
    {
        var occupant = gate.ParkedAircraft;
        if (occupant == null || occupant.IsPlayer)
            return false;

        // Traffic at its destination is compared by its arrival spot, and other traffic by its
        // departure spot.
        var occIsDestAtAirport = occupant.AircraftData.TrafficAtDestination;
        var hasOccParkPos = occIsDestAtAirport
            ? occupant.FlightPlan.TrafficDestinationParkPositionAccurate
            : occupant.FlightPlan.TrafficDepartureParkPositionAccurate;
        // Without an accurate recorded spot, the occupant has no claim and can be displaced.
        if (!hasOccParkPos)
            return false;

        var occCoord = occIsDestAtAirport
            ? occupant.FlightPlan.TrafficDestinationParkPosition
            : occupant.FlightPlan.TrafficDepartureParkPosition;
        // A 0,0 coordinate is treated as unset.
        if (occCoord.latitude == 0 && occCoord.longitude == 0)
            return false;

        // Both distances are squared scene distances, so they compare directly.
        var occRest = TransformUtilities.TransformCoord(occCoord, occupant.CommonData.PlayerData);
        var occDistSqr = (gate.Position - occRest).sqrMagnitude;

        return occDistSqr < challengerDistanceSqr;
    }

    /// <summary>
    /// Decides whether an aircraft may take a gate. Same-number conflicts are checked first, then
    /// wing overlap with parked neighbours.
    /// </summary>
    public bool IsGateAssignable(GateDetails gate, Aircraft aircraft, bool allowPlayerEviction, out List<Aircraft> evictable)
    {
        evictable = null;
        if (CheckGateNamingConflict(gate)) return false;

        var overlaps = CheckWingOverlap(aircraft, aircraft.FlightPlan.planCallsign + "(" + gate.GateNameNumberInternal + ")", gate);
        // No overlapping neighbour means the gate is assignable and evictable stays null.
        if (overlaps.Count == 0) return true;
        // An overlapping player refuses the gate regardless of who is asking.
        if (overlaps.Any(a => a.IsPlayer)) return false;

        // Only a player requester with eviction allowed can clear overlapping traffic, and only if
        // every overlapping aircraft is parked. The list goes back to the caller, which removes
        // those aircraft.
        if (allowPlayerEviction && aircraft.IsPlayer
            && overlaps.All(a => a.AircraftData.IsParked))
        {
            evictable = overlaps;
            return true;
        }

        return false;
    }
    /// <summary>
    /// Reports a conflict when any gate listed as sharing this gate's number and overlapping it is
    /// occupied. A null gate or a missing list reports none.
    /// </summary>
    private bool CheckGateNamingConflict(GateDetails candidateGate)
    {
        if (candidateGate?.SameNumberOverlappingGates == null) return false;
        foreach (var aGate in candidateGate.SameNumberOverlappingGates)
        {
            if (aGate.IsOccupied) return true;
        }
        return false;
    }
    
    private List<Aircraft> CheckWingOverlap(Aircraft requestingAircraft, string logValue, GateDetails candidateGate)
    {
        // Called for both player spawn and traffic parking. Returns the set of currently-parked aircraft
        // whose parking footprint would overlap with the requesting aircraft if it took the candidate
        // gate. Caller decides whether to evict (player spawn) or skip (traffic).
        var overlaps = new List<Aircraft>();
        // Both conflict radii are scaled by 0.1 before summing. For radii of 30 and 40, the
        // aircraft conflict when their rest positions are within 7 units.
        var widthReduction = 0.1f;
        var overlapAircraftNames = new List<string>();

        // Rest positions depend on each aircraft's data, so the same gate can give different
        // points for different aircraft.
        var candidateRestPos = candidateGate.ReturnRestPosition(requestingAircraft.AircraftData);
        var requestingRadius = requestingAircraft.AircraftData.ReturnParkingConflictRadiusMeters() * widthReduction;

        foreach (var aGate in airport.gates)
        {
            // The candidate gate is skipped because its own occupant is judged by the eviction
            // logic, not by overlap.
            if (!aGate.IsOccupied || aGate == candidateGate) continue;

            var occupant = aGate.ParkedAircraft;
            if (occupant == null || occupant == requestingAircraft) continue;

            var occupantRadius = occupant.AircraftData.ReturnParkingConflictRadiusMeters() * widthReduction;
            var tolerance = occupantRadius + requestingRadius;
            var compareRestPosition = aGate.ReturnRestPosition(occupant.AircraftData);

            // Squared distance is compared against the squared tolerance, which gives the same
            // result as the plain distances without a square root.
            var sqrDistance = (compareRestPosition - candidateRestPos).sqrMagnitude;
            var toleranceSqr = tolerance * tolerance;
            if (sqrDistance <= toleranceSqr)
            {
                overlaps.Add(occupant);
                overlapAircraftNames.Add(occupant.FlightPlan.planCallsign + " (" + aGate.GateNameNumberInternal + ")");
            }
        }

        if (overlapAircraftNames.Count > 0)
        {
            EventLogger.Log("[WingOverlap] " + logValue + " conflicts with: " + string.Join(", ", overlapAircraftNames));
        }

        return overlaps;
    }

    #endregion

    #region Helpers
    
    /// <summary>
    /// Picks a random gate of the requested types with a radius of at least 2. With checkIfEmpty
    /// set, occupied gates are left out.
    /// </summary>
    public GateDetails ReturnRandomGate(HashSet<GateDetails.GateType> queryGateTypes, bool checkIfEmpty, Aircraft aircraft = null)
    {
        List<GateDetails> workingGateParkingOptions = new List<GateDetails>();
        foreach (var aGate in airport.gates)
        {
            if (queryGateTypes.Contains(aGate.gateType))
            {
                if (aGate.radius < 2f)
                    continue;
                if (!checkIfEmpty || !ReturnGateOccupied(aGate.GateNameNumberInternal))
                {
                    workingGateParkingOptions.Add(aGate);
                }
            }
        }

        // When no gate qualifies, any gate of the airport is returned at random, regardless of
        // type, size or occupancy. The result is null only for an airport without gates.
        if (workingGateParkingOptions.Count == 0)
        {
            if (airport.gates.Count == 0)
            {
                return null;
            }
            return airport.gates[UnityEngine.Random.Range(0, airport.gates.Count)];
        }

        // With an aircraft given, up to 10 random draws without replacement look for a gate that
        // passes the overlap check without eviction.
        if (aircraft != null)
        {
            var sparseGateParkingOptions = new List<GateDetails>(workingGateParkingOptions);
            for (var attempt = 0; attempt < 10 && sparseGateParkingOptions.Count > 0; attempt++)
            {
                var sparseChoice = UnityEngine.Random.Range(0, sparseGateParkingOptions.Count);
                if (IsGateAssignable(sparseGateParkingOptions[sparseChoice], aircraft, false, out _))
                    return sparseGateParkingOptions[sparseChoice];
                sparseGateParkingOptions.RemoveAt(sparseChoice);
            }
        }

        // If every draw fails or no aircraft is given, an unchecked random gate from the filtered
        // list is returned.
        var choice = UnityEngine.Random.Range(0, workingGateParkingOptions.Count);
        return workingGateParkingOptions[choice];
    }

    #endregion

    #region Misc
    
    /// <summary>
    /// Starts the load without waiting for it, so playerDestinationParkingOptions fills in a later
    /// frame.
    /// </summary>
    public void LoadParkingDataPlayer(PlayerData playerData, bool forDestination = true)
    {
        StartCoroutine(LoadParkingDataPlayerAsync(playerData, forDestination));
    }
    
    /// <summary>
    /// Lets a calling coroutine yield until the load finishes.
    /// </summary>
    public IEnumerator AwaitLoadParkingDataPlayer(PlayerData playerData, bool forDestination = true)
    {
        yield return StartCoroutine(LoadParkingDataPlayerAsync(playerData, forDestination));
    }

    /// <summary>
    /// Posts the player's flight details as JSON and replaces the player parking options with
    /// valid, unique coordinates that lie near this airport.
    /// </summary>
    private IEnumerator LoadParkingDataPlayerAsync(PlayerData playerData, bool forDestination = true)
    {
        var sessionId = sessionAsset.SessionId;
        // forDestination chooses the order in which the two airports fill orig_icao and dest_icao.
        var compareICAOIcao = forDestination ? playerData.playerAircraft.FlightPlan.planDepartureIcao : playerData.playerAircraft.FlightPlan.planDestinationIcao;
        var compareICAODest = forDestination ? playerData.playerAircraft.FlightPlan.planDestinationIcao : playerData.playerAircraft.FlightPlan.planDepartureIcao;
        // The body is built by string concatenation, so each value is inserted as it stands, with
        // no JSON escaping.
        System.Text.StringBuilder data = new System.Text.StringBuilder("{\"session_id\":\"");
        data.Append(sessionId + "\",\"operator\":\"" + playerData.playerAircraft.FlightPlan.planAirlineIcao + "\"");
        data.Append(",\"registration\":\"" + playerData.playerAircraft.AircraftData.TailNumber + "\"");
        data.Append(",\"type\":\"" + playerData.playerAircraft.AircraftData.IcaoType + "\"");
        data.Append(",\"orig_icao\":\"" + compareICAOIcao + "\"");
        data.Append(",\"dest_icao\":\"" + compareICAODest + "\"");
        // Adds the simulated day of the week from the player data.
        data.Append(",\"day_num\":" + playerData.simDayOfWeekNum.ToString());
        data.Append("}");
        const string url = "https://ds.torrilio.net/ds/api/v4/parking";
        var www = UnityWebRequest.Post(url,data.ToString(),"application/json");
        www.SendWebRequest();
        // Polls once per frame until the request completes.
        while(!www.isDone)
        {
            yield return null;
        }
        // On failure the method exits before the list is touched, so any options from an earlier
        // load stay in place.
        if(www.result != UnityWebRequest.Result.Success)
        {
            EventLogger.Log("[Parking] Could not load parking data");
            yield break;
        }

        // Json.NET matches property names without regard to case by default, and only the two
        // coordinate fields are read.
        var tempPositions = JsonConvert.DeserializeObject< List<TempParkingPosition>>(www.downloadHandler.text);
        var airportCenter = airport.WorldCoord;
        var seenDestPositions = new HashSet<(double lat, double lon)>();
        // A fresh list with the flag reset means the next player assignment classifies these
        // candidates again.
        playerDestinationParkingOptions = new List<WorldCoordinate>();
        playerDestinationParkingOptionsClassified = false;
        var droppedAsWrongAirport = 0;
        var droppedAsDuplicate = 0;
        var droppedAsInvalid = 0;

        foreach (var aPosition in tempPositions)
        {
            var destLat = aPosition.DestLat;
            var destLon = aPosition.DestLon;

            // Rejects 0,0 as unset, along with any latitude or longitude outside its valid range.
            if ((destLat == 0 && destLon == 0) || destLat < -90 || destLat > 90 || destLon < -180 || destLon > 180)
            {
                droppedAsInvalid++;
                continue;
            }

            var candidate = new WorldCoordinate(destLat, destLon);

            // Spots more than 11 km from the airport's reference coordinate are treated as
            // belonging to another airport.
            if (TransformUtilities.WorldCoordDistanceKilometers(candidate, airportCenter) > 11)
            {
                droppedAsWrongAirport++;
                continue;
            }

            // HashSet.Add returns false for a pair already seen, so an exact duplicate coordinate
            // is kept once.
            if (!seenDestPositions.Add((destLat, destLon)))
            {
                droppedAsDuplicate++;
                continue;
            }

            playerDestinationParkingOptions.Add(candidate);
        }

        EventLogger.Log($"[Parking] {airport.icaoId}: {tempPositions.Count} raw, {playerDestinationParkingOptions.Count} kept (dropped {droppedAsWrongAirport} wrong-airport, {droppedAsDuplicate} duplicate, {droppedAsInvalid} invalid)");


        // An empty list leads AssignGateByPositionPlayer straight to its type-based fallback.
        if (playerDestinationParkingOptions.Count == 0)
        {
            EventLogger.Log("[Parking] No real world parking could be found for player at : " + airport.icaoId);
        }

        yield return null;
    }
    
    /// <summary>
    /// Callsign ICAO codes in this list enable the airline-restricted phases 2 and 4 of the traffic
    /// cascade. With the list empty, those phases never run.
    /// </summary>
    public List<string> existsAirlineGateMapping = new List<string>();

    /// <summary>
    /// Receives one element of the parking response array. Only the destination coordinates are
    /// used.
    /// </summary>
    private struct TempParkingPosition
    {
        public double DestLat;
        public double DestLon;
    }
    
    #endregion
}
