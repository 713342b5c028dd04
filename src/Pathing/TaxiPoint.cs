using System;
using System.Collections.Generic;
using UnityEngine;


namespace Pathing
{
    /// <summary>
    /// A location within the taximap of the airport, usually representing a point on a runway, taxiway, or parking spot.
    /// Contains bias and parameters describing how it is linked to the world, and the connections to its neighbors.
    /// </summary>
    public class TaxiPoint {
        /// <summary>
        /// Connections are stored one-way from this point, so a neighbour reaching back here needs
        /// its own entry in its own list.
        /// </summary>
        public List<TaxiConnection> Connections { get; private set; } = new List<TaxiConnection>();
        private WorldCoordinate worldCoord;
        public bool HasConnections => Connections.Count > 0;
        public Guid InstanceId { get; }
        public bool IsValidPushbackPoint { get; set; } = true;
        public int TypeIndex { get; private set; }

        /// <summary>
        /// Offset from the airport reference point in the airport's local plane, with Y always
        /// zero; connection distances and directions are measured between these.
        /// </summary>
        public Vector3 LocalPosition { get { return new Vector3(BiasX, 0, BiasZ); } }
        public int debugNodeIndex;
        public int debugRunwayIndex;
        /// <summary>
        /// Converted from the stored latitude/longitude on every read, so each access pays for a
        /// fresh transform.
        /// </summary>
        public Vector3 Position { get {
                return TransformUtilities.TransformCoord(worldCoord, AirportInstance.CommonData.PlayerData);
            } } // the actual world location

        public TaxiDirection FixedPathDirection { get; private set; }
        public bool IsPointWithinRunway => PointWithinRunways.Count > 0;
        public bool IsPointWithinRunwayExtended { get; private set; }
        
        public float BiasX { get; private set; }
        public float BiasZ { get; private set; }
        public bool IsGate { get; private set; }
        public bool IsTerminus { get; private set; }
        public bool IsRunwayHoldShort { get; private set; }
        public bool IsILSRunwayHoldShort { get; private set; }
        public bool IsHoldShortReversed { get; private set; }
        public bool IsSandwichedHoldShort { get; private set; }
        public bool IsSandwichedBetweenRunways { get; private set; }
        public HashSet<RunwayPath> PointWithinRunways { get; private set; } = new HashSet<RunwayPath>();
        public HashSet<RunwayPath> SandwichedRunwayPaths { get; private set; } = new HashSet<RunwayPath>();
        public int HoldShortType { get; private set; }
        public bool IsDeclassifiedHoldShort { get; private set; }
        public RunwayPath RunwayHoldShortTarget { get; private set; }
        public AirportInstance AirportInstance { get; private set; }


        public WorldCoordinate WorldCoord => worldCoord;

        public bool PointWithinRunwaysContainId(string runwayId)
        {
            if (PointWithinRunways.Count == 0) { return false; }
            foreach(var runway in PointWithinRunways)
            {
                if (runway.IdentifierStart == runwayId) { return true; }
                if (runway.IdentifierEnd == runwayId) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Only the local bias moves; worldCoord keeps the position computed in the constructor, so
        /// Position and LocalPosition drift apart after this call.
        /// </summary>
        public void AddBiasOffset(float x, float z)
        {
            BiasX += x;
            BiasZ += z;
        }

        /// <summary>
        /// Returns the first non-empty icao in connection order, or an empty string when there are
        /// no connections or none has a name.
        /// </summary>
        public string ReturnFirstConnectionWithIcao()
        {
            if (HasConnections) { 
                foreach (var conn in Connections)
                {
                    if (!string.IsNullOrEmpty(conn.icao))
                    {
                        return conn.icao;
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Every hold-short flag is derived from pointType, and any orientation other than 0 marks
        /// the hold short as reversed.
        /// </summary>
        public TaxiPoint(bool isTerminus, int pointType, int orientation, float biasX, float biasZ, AirportInstance airportInstance) {
            InstanceId = ObjectUtilities.GenerateUniqueID();
            IsTerminus = isTerminus;
            // Gate status comes from matching the raw biases against the airport's gate list, so
            // it uses the values before any later AddBiasOffset.
            IsGate = QueryIsPointGate(airportInstance, biasX, biasZ);
            IsRunwayHoldShort = IsHoldShort(pointType);
            IsILSRunwayHoldShort = IsILSHoldShort(pointType);
            IsHoldShortReversed = IsReversed(orientation);
            BiasX = biasX;
            BiasZ = biasZ;
            AirportInstance = airportInstance;
            HoldShortType = pointType;
            // The world coordinate is the airport reference position projected BiasZ along and
            // BiasX across, so the airport lat/long must already be set here.
            WorldCoordinate localCoord = new WorldCoordinate(airportInstance.Airport.latitude, airportInstance.Airport.longitude);
            worldCoord = SphericalUtilities.CalculateNewPositionLatLongVincenty(localCoord, BiasZ, BiasX);
        }

        
        /// <summary>
        /// Types 0, 1 and 6 are not hold shorts; 2 to 5 and anything above 6 are.
        /// </summary>
        private bool IsHoldShort(int pt)
        {
            if (pt > 1 && pt != 6) 
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Type 6 is an ILS hold short but not a runway hold short; type 4 is both.
        /// </summary>
        private bool IsILSHoldShort(int pt)
        {
            if (pt == 4 || pt == 6) { return true; }
            return false;
        }

        private bool IsReversed(int orientation)
        {
            if (orientation == 0) { return false;} 
            return true;
        }


        /// <summary>
        /// Mathf.Approximately tolerates float error, so two gates at almost the same bias both
        /// match the same point.
        /// </summary>
        private bool QueryIsPointGate(AirportInstance airportInstance, float biasX, float biasZ)
        {
            return airportInstance.Airport.gates.Exists(anAirport => Mathf.Approximately(anAirport.BiasX, biasX) && Mathf.Approximately(anAirport.BiasZ, biasZ));
        }


       

        public void SetRunwayHoldShortTarget(RunwayPath targetPath)
        {
            RunwayHoldShortTarget = targetPath;
        }

        /// <summary>
        /// Zeroing HoldShortType as well keeps it consistent with the cleared flags, so later type
        /// checks also see no hold short.
        /// </summary>
        public void ClearHoldShort()
        {
            IsRunwayHoldShort = false;
            IsILSRunwayHoldShort = false;
            HoldShortType = 0;
        }

        /// <summary>
        /// Unlike ClearHoldShort, HoldShortType is kept and the point is marked declassified, so
        /// its original type stays readable.
        /// </summary>
        public void DeclassifyRunwayHoldShort()
        {
            IsRunwayHoldShort = false;
            IsILSRunwayHoldShort = false;
            IsDeclassifiedHoldShort = true;
        }

        public void SetSandwichedHoldShort(bool value)
        {
            IsSandwichedHoldShort = value;
        }

        public void SetSandwichedBetweenRunways(RunwayPath runwayPath)
        {
            // The flag only ever turns on; nothing here resets it or empties
            // SandwichedRunwayPaths.
            IsSandwichedBetweenRunways = true;
            SandwichedRunwayPaths.Add(runwayPath);
        }

        public void AddPointWithinRunway(RunwayPath path)
        {
            // The HashSet already ignores duplicates, so this guard only saves the second lookup.
            if (PointWithinRunways.Contains(path)) { return; }
            PointWithinRunways.Add(path);
        }

        public void SetPointWithinRunwayExtended()
        {
            IsPointWithinRunwayExtended = true;
        }

        public void SetTerminus(bool state)
        {
            IsTerminus = state;
        }

        public void SetTaxiDirection(TaxiDirection direction)
        {
            FixedPathDirection = direction;
        }

        public void AddConnection(TaxiPoint destination, string icao, bool isGate, int pathType, float widthFeet)
        {
            Connections.Add(new TaxiConnection(destination, icao, isGate, pathType, widthFeet));
        }

        public void AddConnection(TaxiConnection connection)
        {
            Connections.Add(connection);
        }

        /// <summary>
        /// Returns the distance to the neighbor queried if they share a connection, or -1 if it is not a neighbor with this Node.
        /// </summary>
        /// <param name="queryPoint"></param>
        /// <returns></returns>
        public float ReturnDistToNeighbor(TaxiPoint queryPoint) {
            // Returns the first matching connection's distance; -1 is the only negative result,
            // since distances are non-negative.
            for (int i = 0; i < Connections.Count; i++)
            {
                if(Connections[i].ReturnIsEndPoint(queryPoint))
                {
                    return Connections[i].dist;
                }
            }
            return -1;
        }
        /// <summary>
        /// Recalculate the distances of the connections to their target nodes.  This is used for updating the distances at runtime if the underlying taxi graph has changed, usually from the recreation of taxigraphs for fast taxi routes.
        /// </summary>
        public void RecalculateDistances()
        {
            // Must follow any AddBiasOffset on this point or its neighbours, otherwise dist and
            // outgoingDir keep their stale values.
            foreach (var item in Connections)
            {
                item.RecalculateDistances(LocalPosition);
            }
        }
        /// <summary>
        /// Attempts to return the TaxiConnection for the connected node specified, if it is a neighbor of this node.
        /// </summary>
        /// <param name="neighbor"></param>
        /// <returns></returns>
        public TaxiConnection ReturnConnectionTo(TaxiPoint neighbor)
        {
            for (int i = 0; i < Connections.Count; i++)
            {
                if(Connections[i].endPoint == neighbor) {
                    return Connections[i];
                }
            }
            return null;
        }
        /// <summary>
        /// Attempts to return the TaxiConnection for the connected node specified, if it is a neighbor of this node.  Unlike 'ReturnConnectionTo' this attempts to find a connection in the node which references this node as its endPoint - so you get a valid return 'this' node using this version.
        /// </summary>
        /// <param name="neighbor"></param>
        /// <returns></returns>
        public TaxiConnection ReturnReverseConnection(TaxiPoint neighbor)
        {
            // Searches the neighbour's list, because a connection from here does not prove the
            // neighbour links back; null means it has no link to this point.
            for (int i=0; i< neighbor.Connections.Count; i++)
            {
                if(neighbor.Connections[i].endPoint == this) {
                    return neighbor.Connections[i];
                }
            }
            return null;
        }

    }
}
