/*
 * Keeps the player aircraft's taxi reservation in the current airport's reservation system in step
 * with the aircraft's taxi readback path. Update throttles the work to one OnTick call per half
 * second. OnTick does nothing until a flight plan is downloaded, and it drops the reservation and
 * the cached airport once the aircraft is airborne. On the ground at the player airport it
 * registers, advances, releases or rebuilds the path. It then asks the reservation system for the
 * next hold point and sets the aircraft's waiting flags, trying one reservation swap per yield
 * target. A conflict resolver's yield target overrides those flags for as long as it is set.
 */
using System.Linq;
using Pathing;
using TrafficAI;
using UnityEngine;

public class PlayerTaxiReservationManager : MonoBehaviour
{
    [SerializeField] private PlayerAircraft aircraft;
    [SerializeField] private CommonData commonData;
    TaxiReservationSystem reservationSystem;
    private Airport currentAirport;
    /// <summary>
    /// Lazily set to the airport closest to the aircraft. OnTick clears the cache on leaving the
    /// ground, or when the departure runway is not found, so the next read looks it up again.
    /// </summary>
    public Airport CurrentAirport
    {
        get 
        {
            if (currentAirport == null)
            {
                currentAirport = aircraft.ReturnClosestAirport();
            }

            return currentAirport;
        }
    }
    
    /// <summary>
    /// True from RegisterNewReservation until the matching release; it stops the path from being
    /// registered twice or released when nothing is held.
    /// </summary>
    bool hasReservation = false;
    /// <summary>
    /// Together with lastReservationSwapAircraftTarget, this limits swap attempts to one per yield
    /// target. ClearSwapValues resets both when the target changes, a taxi point is passed, or no
    /// hold applies.
    /// </summary>
    bool triedSwapReservations = false;
    Aircraft lastReservationSwapAircraftTarget;

    /// <summary>
    /// Records that the waiting flags were set by the conflict resolver, so they are reset once
    /// when its yield target goes away.
    /// </summary>
    private bool resolverHoldApplied = false;

    /// <summary>
    /// Seconds between ticks, and also the amount added to waitingForTaxiAircraftTime on each
    /// waiting tick, so that counter tracks seconds spent waiting.
    /// </summary>
    const float dutyCycle = 0.5f;
    float updateTimeStart = 0f;
    
    void OnTick()
    {
        if (!commonData.IsFlightplanDownloaded.Value)
        {
            return;
        }
        
        var flags = aircraft.AircraftStateFlags;
        var isOnGround = aircraft.AircraftData.IsOnGround;

        // Leaving the ground releases any reservation and forgets the airport, so the next ground
        // contact starts fresh.
        if (!isOnGround)
        {
            currentAirport = null;
            
            if (reservationSystem)
            {
                reservationSystem.ReleaseReservation(aircraft);
                reservationSystem = null;
            }
            hasReservation = false;
            return;
        }

        if (CurrentAirport == null)
        {
            return;
        }
        
        // Reservations are only managed at the player airport.
        if (!CurrentAirport.isPlayerAirport)
        {
            return;
        }

        if (flags.hasTaxiInstructions && isOnGround)
        {
            if (!reservationSystem)
            {
                reservationSystem = CurrentAirport.airportInstance.ReservationSystem;
            }
        }
        
        if (flags.hasTaxiInstructions && isOnGround && reservationSystem)
        {
            // Reaching parking ends the taxi: the taxi instructions flag is cleared and the
            // reservation is released.
            if (aircraft.AircraftData.IsParked && hasReservation)
            {
                EventLogger.Log($"[Player] Release Player Taxi Reservation - is parked");
                flags.hasTaxiInstructions = false;
                reservationSystem.ReleaseReservation(aircraft);
                hasReservation = false;
                return;
            }
            
            var taxiReadback = aircraft.TaxiReadback;
            if (taxiReadback == null && hasReservation)
            {
                EventLogger.Log($"[Player] Release Player Taxi Reservation - no readback");
                reservationSystem.ReleaseReservation(aircraft);
                hasReservation = false;
                return;
            }

            if (taxiReadback == null)
            {
                return;
            }

            var taxiPath = taxiReadback.taxiPointPath;
            // A missing or empty path releases a held reservation. When none is held, the branch
            // below returns before registering.
            if (taxiPath is null || taxiPath.Count == 0)
            {
                if (hasReservation)
                {
                    EventLogger.Log($"[Player] Release Player Taxi Reservation - no path");
                    reservationSystem.ReleaseReservation(aircraft);
                    hasReservation = false;
                    return;
                }
            }
            
            if (!hasReservation)
            {
                if (taxiPath is null || taxiPath.Count == 0)
                {
                    return;
                }
                
                // ToList registers a copy, so later RemoveAt calls on the readback list reach the
                // reservation system only through UpdateReservationPath.
                reservationSystem.RegisterNewReservation(aircraft, taxiReadback.taxiPointPath.ToList());
                hasReservation = true;
            }
            else
            {
                bool hasValidAircraftTravelVector = true;
                
                Vector3 taxiPointTarget = Vector3.zero;
                Vector3 closestInterpolatedVector = Vector3.zero;
                
                // With two or more points, the next point is the target and PointAlongPath gives a
                // point on the leg from the first point to it. With one point, that point serves
                // as both.
                if (taxiPath.Count > 1)
                {
                    var setVector =  taxiPath[0];
                    var nextVector = taxiPath[1];

                    var startP = setVector.Position;
                    taxiPointTarget = nextVector.Position;
                    closestInterpolatedVector = TransformUtilities.PointAlongPath(startP, taxiPointTarget, aircraft.WorldPosition.Position);
                }
                else if (taxiPath.Count == 1)
                {
                    taxiPointTarget = taxiPath[0].Position;
                    closestInterpolatedVector = taxiPointTarget;
                }
                else
                {
                    hasValidAircraftTravelVector = false;
                }

                // More than 10 m between that point and the aircraft counts as leaving the path;
                // for example, 12 m away triggers a rebuild. The reservation is released, a new
                // readback is computed from the current position, and hasReservation is cleared so
                // the next tick registers the new path.
                if (!hasValidAircraftTravelVector || Vector3.Distance(closestInterpolatedVector, aircraft.WorldPosition.Position) > 10f)
                {
                    // Rebuild entire path, missing node
                    reservationSystem.ReleaseReservation(aircraft);
                    var pathing = CurrentAirport.airportInstance.Pathing;
                    Vector3 positionToPathTowards;
                    var currentAircraftPos = aircraft.transform.position;
                    TaxiDirection taxiDirection;

                    string runwayId = string.Empty;
                    // Any arrival-phase flag means taxiing in to the assigned gate; the rebuild
                    // waits until gate assignment is complete.
                    if (flags.hasDescentInstruction || flags.hasReachedCruise || flags.hasLanded)
                    {
                       if (!flags.gateAssignmentComplete)
                       {
                           return;
                       }
                       
                       positionToPathTowards = flags.assignedGate.Position;
                       taxiDirection = TaxiDirection.Incoming;
                    }
                    else
                    {
                        runwayId = aircraft.FlightPlan.planDepartRunway;

                        // If the cached airport lacks the departure runway, the cache is cleared
                        // and the closest airport is looked up again. The rebuild is skipped if
                        // that airport also lacks the runway.
                        if (!CurrentAirport.runwaysById.ContainsKey(runwayId))
                        {
                            currentAirport = null;
                            
                            if (CurrentAirport == null || !CurrentAirport.runwaysById.ContainsKey(runwayId))
                            {
                                return;
                            }
                        }
                        
                        // A non-zero validated runway entry point is used when set. Otherwise the
                        // closest taxi point within the extended runway is looked up from the
                        // aircraft position.
                        positionToPathTowards = aircraft.ValidatedRunwayEntryPoint != Vector3.zero ? 
                            aircraft.ValidatedRunwayEntryPoint : CurrentAirport.airportInstance.Pathing.ReturnRunwayPathById(runwayId).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, currentAircraftPos);
                        taxiDirection = TaxiDirection.Outgoing;
                    }
                    
                    var taxiReadback2 = pathing.PathCalculator.ReturnTaxiReadback(currentAircraftPos, positionToPathTowards, runwayId, ignoreCrossingIds: aircraft.RunwayIdCrossingsIssued.ToList(), taxiDirection: taxiDirection, outgoingDir: aircraft.transform.forward, 
                        truncateToHoldShorts: false, searchType: TaxiPathCalculator.PathingSearchType.DirectionAndAngle);
                    hasReservation = false;
                    
                    // Replacing the readback gives the next tick a fresh path to register.
                    aircraft.SetTaxiReadback(taxiReadback2, true);
                    return;
                }
                
                // Within 5 m of the target, that point counts as passed and the first entry is
                // removed. For example, a three-point path with the aircraft 4 m from the second
                // point keeps two points. An emptied path ends the reservation and clears the
                // waiting flags. Otherwise the shortened path is sent to the reservation system.
                float distanceAlongPath = Vector3.Distance(aircraft.WorldPosition.Position, taxiPointTarget);

                if (hasValidAircraftTravelVector && distanceAlongPath < 5f)
                {
                    ClearSwapValues();
                    
                    taxiPath.RemoveAt(0);
                    if (taxiPath.Count == 0)
                    {
                        reservationSystem.ReleaseReservation(aircraft);
                        hasReservation = false;
                        flags.isWaitingForTaxiAircraft = false;
                        flags.holdingForTaxiAircraft = null;
                        flags.waitingForTaxiAircraftTime = 0f;
                        return;
                    }
                    reservationSystem.UpdateReservationPath(aircraft, taxiPath.ToList());
                    aircraft.SetTaxiReadback(taxiReadback, true);
                }

                // Item1 is the aircraft to yield to, Item2 the hold position and Item3 the hold
                // point; a hold needs both the aircraft and the hold point.
                var hasNextHoldPoint = reservationSystem.ReturnNextHoldPoint(aircraft);
                var aircraftWithReservationToYieldTo = hasNextHoldPoint.Item1;
                var holdPointPosition = hasNextHoldPoint.Item2;

                var holdPoint = hasNextHoldPoint.Item3;
                if (holdPoint != null && aircraftWithReservationToYieldTo != null)
                {
                    if (lastReservationSwapAircraftTarget != aircraftWithReservationToYieldTo)
                    {
                        ClearSwapValues();
                    }
                    
                    // The aircraft acts only within 5 m of the hold position. It makes one swap
                    // attempt per target, and later ticks skip the attempt, so successTrySwapped
                    // stays false and waiting continues while the merge check holds.
                    if (Vector3.Distance(aircraft.transform.position, holdPointPosition) < 5f)
                    {
                        bool successTrySwapped = false;

                        if (!triedSwapReservations)
                        {
                            successTrySwapped = reservationSystem.TrySwapReservationWithTargetAircraft(aircraft, aircraftWithReservationToYieldTo);
                            triedSwapReservations = true;
                            lastReservationSwapAircraftTarget = aircraftWithReservationToYieldTo;
                        }

                        // At a true merge point the aircraft is marked waiting, and its wait time
                        // grows by dutyCycle each tick.
                        if (!successTrySwapped && reservationSystem.IsTrueMergePoint(aircraft, aircraftWithReservationToYieldTo, holdPoint))
                        {
                            // Can't do anything else - will stay here
                            flags.isWaitingForTaxiAircraft = true;
                            flags.holdingForTaxiAircraft = aircraftWithReservationToYieldTo;
                            flags.waitingForTaxiAircraftTime += dutyCycle;
                        }
                    }
                }
                else
                {
                    // With no hold ahead, swap state and waiting flags are cleared.
                    ClearSwapValues();
                    flags.isWaitingForTaxiAircraft = false;
                    flags.holdingForTaxiAircraft = null;
                    flags.waitingForTaxiAircraftTime = 0f;
                }

                // The resolver's target takes precedence and returns early, so its hold stays in
                // force whatever the reservation-system check above set.
                var resolverYieldTarget = TaxiConflictResolver.PlayerYieldTarget;
                if (resolverYieldTarget != null)
                {
                    resolverHoldApplied = true;
                    flags.isWaitingForTaxiAircraft = true;
                    flags.holdingForTaxiAircraft = resolverYieldTarget;
                    flags.waitingForTaxiAircraftTime += dutyCycle;
                    return;
                }

                // Once the resolver stops naming a target, the waiting flags are cleared a single
                // time.
                if (resolverHoldApplied)
                {
                    resolverHoldApplied = false;
                    flags.isWaitingForTaxiAircraft = false;
                    flags.holdingForTaxiAircraft = null;
                    flags.waitingForTaxiAircraftTime = 0f;
                }
            }
        }
    }

    void ClearSwapValues()
    {
        lastReservationSwapAircraftTarget = null;
        triedSwapReservations = false;
    }
    
    void Update()
    {
        // OnTick runs at most once per dutyCycle; with the last tick at 1.0 s, a frame at 1.3 s is
        // skipped and one at 1.5 s ticks.
        if (Time.time - updateTimeStart < dutyCycle)
        {
            return;
        }

        updateTimeStart = Time.time;
        OnTick();
    }

    void Start()
    {
        // Starts the timer, so the first tick comes half a second after Start.
        updateTimeStart = Time.time;
    }
}
