/*
 * Keeps the runway paths registered for one airport and marks outgoing taxi routes from gates
 * toward a runway. Runway paths are appended by AddRunwayPath and found by either end identifier.
 * The generators use that lookup to resolve the runway, ask the TaxiPathCalculator for a route
 * from each gate, and set a TaxiDirection on every taxi point of the returned path. They read
 * gates from the Airport stored by SyncAirport on the pathing reached through airportInstance, so
 * that call must come first. Per-gate outgoingPathGenerated flags and the gatesVisited set keep a
 * gate's route from being generated twice.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace Pathing
{
    [ExecuteInEditMode]
    public class AirportPathing : MonoBehaviour, IAirportController
    {
        [SerializeField]
        private bool drawFieldInSightCone = false;
        
        [SerializeField] private AirportInstance airportInstance;
        [SerializeField] private TaxiPathCalculator taxiPathCalculator;

        public TaxiPathCalculator PathCalculator => taxiPathCalculator;

        public AirportInstance AirportInstance => airportInstance;

        public Airport ConnectedAirportReference { get; private set; }
        public List<RunwayPath> RunwayPaths { get; private set; } = new List<RunwayPath>();

        [SerializeField] private bool drawRunways = true;

        [SerializeField] private CommonData commonData;

        /// <summary>
        /// Gate names already handled by GenerateOutgoingPathByGateRadius. The set is never cleared
        /// here, so that method processes each name at most once, even when two gates share a name.
        /// </summary>
        private HashSet<string> gatesVisited = new HashSet<string>();
        
        /// <summary>
        /// Stores only the airport; the serialized airportInstance field is left as it is.
        /// </summary>
        public void SyncAirport(Airport airport, AirportInstance airportInstance)
        {
            ConnectedAirportReference = airport;
        }

        public void AddRunwayPath(RunwayPath path)
        {
            RunwayPaths.Add(path);
        }

        /// <summary>
        /// Returns the first registered path, in insertion order, whose start or end identifier
        /// equals id, so either designator of a runway finds it. Returns null when nothing matches
        /// or the list is empty.
        /// </summary>
        public RunwayPath ReturnRunwayPathById(string id)
        {
            foreach (RunwayPath path in RunwayPaths)
            {
                if (path.IdentifierStart == id)
                {
                    return path;
                }
                
                if (path.IdentifierEnd == id)
                {
                    return path;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs in two passes. The first collects Gate and Ramp entries without an outgoing path
        /// that lie within 8.2021 units of queryPos; a distance of exactly 8.2021 is kept because
        /// only greater distances are skipped. The second generates a route for each collected gate
        /// not in gatesVisited.
        /// </summary>
        public void GenerateOutgoingPathByGateRadius(WorldPosition queryPos, string runwayId, bool extendedThreshold)
        {
            Airport airport = airportInstance.Pathing.ConnectedAirportReference;
            List<GateDetails> gatesNearby = new List<GateDetails>();
            
            foreach (GateDetails gate in airport.gates)
            {
                if (gate.outgoingPathGenerated)
                {
                    continue;
                }

                if (gate.gateType is GateDetails.GateType.Gate or GateDetails.GateType.Ramp)
                {
                    float distance = Vector3.Distance(gate.Position, queryPos.Position);
                    
                    if (distance > 8.2021f)
                    {
                        continue;
                    }

                    gatesNearby.Add(gate);
                }
            }

            foreach (GateDetails gate in gatesNearby)
            {
                if (gatesVisited.Contains(gate.GateNameNumberInternal))
                {
                    continue;
                }
                
                GenerateOutgoingPathByGate(gate, runwayId, extendedThreshold);
                // Recorded after the call, so a gate whose runway lookup failed is still counted
                // as visited and is not retried by this method.
                gatesVisited.Add(gate.GateNameNumberInternal);
            }
        }

        public void GenerateOutgoingPathByGate(GateDetails gate, string runwayId, bool extendedThreshold)
        {
            if (gate.outgoingPathGenerated) return;
            
            // Set before the runway check, so when runwayId matches no registered path the gate
            // stays flagged and later calls return early for it.
            gate.outgoingPathGenerated = true;
            TaxiDirection direction = TaxiDirection.Outgoing;

            Airport airport = airportInstance.Pathing.ConnectedAirportReference;
            AirportPathing pathing = airportInstance.Pathing;
            
            if (airport.airportInstance.Pathing.ReturnRunwayPathById(runwayId) == null)
            {
                return;
            }
            
            // The target is the closest taxi point within the extended runway, measured from this
            // component's transform position and not from the gate.
            Vector3 targetPos = airport.airportInstance.Pathing.ReturnRunwayPathById(runwayId).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, transform.position);
                
            // Routes from the gate to that point with an empty taxiway list and the
            // DirectionAndAngle search; every point of the resulting path is then tagged Outgoing.
            TaxiReadback readback = pathing.PathCalculator.ReturnTaxiReadback(
                gate.Position,
                targetPos,
                runwayId,
                new List<string>(), 
                direction, 
                Vector3.zero,
                false, 
                false,
                true, 
                true, 
                TaxiPathCalculator.PathingSearchType.DirectionAndAngle,
                false);

            foreach (TaxiPoint taxiPoint in readback.taxiPointPath)
            {
                taxiPoint.SetTaxiDirection(direction);
            }
        }

        /// <summary>
        /// Ignores outgoingPathGenerated and takes the target, airport, pathing and direction from
        /// the caller. Gates whose name was already seen in this call are skipped, so duplicate
        /// names yield one route. A point shared by several routes is set to the same direction
        /// again.
        /// </summary>
        public void GeneateOutgoingPathsForGateType(GateDetails.GateType gateType, Vector3 targetPos, Airport airport, AirportPathing pathing, TaxiDirection direction, string runwayId)
        {
            HashSet<string> visited = new HashSet<string>();
            List<TaxiPoint> points = new List<TaxiPoint>();
            
            foreach (GateDetails gate in airport.gates)
            {
                if (visited.Contains(gate.GateNameNumberInternal))
                {
                    continue;
                }
                
                if (gate.gateType != gateType)
                {
                    continue;
                }

                visited.Add(gate.GateNameNumberInternal);
                
                TaxiReadback readback = pathing.PathCalculator.ReturnTaxiReadback(
                    gate.Position,
                    targetPos,
                    runwayId,
                    new List<string>(), 
                    direction, 
                    Vector3.zero,
                    false, 
                    false,
                    true, 
                    true, 
                    TaxiPathCalculator.PathingSearchType.DirectionAndAngle,
                    false);

                foreach (TaxiPoint taxiPoint in readback.taxiPointPath)
                {
                    points.Add(taxiPoint);
                    taxiPoint.SetTaxiDirection(direction);
                }
            }
        }
    }
} 
