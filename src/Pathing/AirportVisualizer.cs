/*
 * Builds a scene map of the airport's taxi graph: a node per graph point, a line per connected
 * pair, hold-short markers, one object per runway pair, gate nodes, and an overlay of the player's
 * current taxi route. Construction waits for the TaxiPathCalculator's path tree: Start subscribes
 * to OnPathTreeReady and also builds at once if the tree is already ready. All objects sit under
 * one holder that Update, once the map is built, keeps on the airport's world position, so graph
 * positions act as offsets from it. The player route is rebuilt whenever the new-readback event
 * fires, and OnDestroy removes both subscriptions.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace Pathing
{
    public class AirportVisualizer : MonoBehaviour
    {
        [Header("Prefabs")] 
        [SerializeField] private GameObject taxiMapNodePrefab;
        [SerializeField] private TaxiMap.TaxiMapConnectionLine taxiMapConnectionPrefab;
        [SerializeField] private TaxiMap.TaxiMapTaxiPath taxiMapTaxiPathPrefab;
        [SerializeField] private TaxiMap.TaxiMapRunway taxiMapRunwayPrefab;
        [SerializeField] private TaxiMap.TaxiMapGateNode taxiMapGateNodePrefab;
        [SerializeField] private GameObject taxiMapRunwayHoldShortPrefab;

        [Header("References")] 
        [SerializeField] private AirportInstance airportInstance;
        [SerializeField] private TaxiPathCalculator taxiPathCalculator;
        [SerializeField] private VoidEvent onNewPlayerTaxiReadback;
        [SerializeField] private CommonData commonData;
        [SerializeField] private DebugData debugData;

        [Header("Scene Debug")]
        [Tooltip("Draw the synthetic ATZ cylinder (surface + 2,000 ft AAL rings).")]
        [SerializeField] private bool drawAtz = false;

        [Tooltip("Synthetic ATZ radius (NM) — read-only; the value is AtzGeometry.DefaultRadiusNm.")]
        private float AtzRadiusNm => AtzGeometry.DefaultRadiusNm;

        [Tooltip("Draw the field's Class D CTR + CTA family polygons (real airspace data).")]
        [SerializeField] private bool drawAirspace = false;

        [Tooltip("Draw the circuit geometry (legs, turn points) via the CircuitManager.")]
        [SerializeField] private bool drawCircuit = false;

        /// <summary>
        /// Set only at the end of BuildAirportVisualization; until then nodeHolder is null, and
        /// Update returns early before touching it.
        /// </summary>
        private bool isInitialized = false;
        
        /// <summary>
        /// Midpoints and icao values of non-runway connections, filled during the build. Callers
        /// get a read-only view, which is empty before the build.
        /// </summary>
        public ReadOnlyCollection<TaxiMapConnection> TaxiMapConnections => taxiMapConnections.AsReadOnly();

        private Transform nodeHolder;

        private TaxiMap.TaxiMapTaxiPath taxiMapPathInstance;
        private List<TaxiMapConnection> taxiMapConnections = new List<TaxiMapConnection>();

        /// <summary>
        /// Helper class for deconstructing consolidated connections from TaxiMap.TaxiMapConnectionLine
        /// </summary>
        public class TaxiMapConnection
        {
            /// <summary>
            /// Copied from the connection's icao field.
            /// </summary>
            public string icao;
            /// <summary>
            /// Midpoint between the connection's two end points, wrapped with the player data.
            /// </summary>
            public WorldPosition worldPos;
        }

        /// <summary>
        /// Each call creates a new holder and a new set of objects. It runs from the tree-ready
        /// event or directly from Start.
        /// </summary>
        private void BuildAirportVisualization()
        {
            GameObject holder = new GameObject("AirportVisualizer");
            holder.transform.SetParent(transform, false);
            nodeHolder = holder.transform;
            nodeHolder.localPosition = Vector3.zero;

            Dictionary<TaxiPoint, List<TaxiPoint>> buildDict = new Dictionary<TaxiPoint, List<TaxiPoint>>();
            List<TaxiPoint> runwayHoldShortPoints = new List<TaxiPoint>();
            
            foreach (TaxiPoint pathCalculatorTaxiPoint in taxiPathCalculator.AirportGraph)
            {
                GameObject node = Instantiate(taxiMapNodePrefab, pathCalculatorTaxiPoint.Position, Quaternion.identity);
                node.transform.SetParent(nodeHolder);
                // Instantiated at the world position and then given the same value as a local
                // position, so the node sits relative to the holder that Update moves.
                node.transform.localPosition = pathCalculatorTaxiPoint.Position;

                if (pathCalculatorTaxiPoint.IsRunwayHoldShort)
                {
                    runwayHoldShortPoints.Add(pathCalculatorTaxiPoint);
                }

                foreach (TaxiConnection connection in pathCalculatorTaxiPoint.Connections)
                {
                    // buildDict records the end points already drawn from each start point. If the
                    // far end already drew a line back to this point, the reverse connection is
                    // skipped. Example: A lists B and B lists A; A is visited first and draws A–B,
                    // then B finds itself in buildDict[A] and draws nothing.
                    if (buildDict.ContainsKey(connection.endPoint) &&
                        buildDict[connection.endPoint].Contains(pathCalculatorTaxiPoint))
                    {
                        continue;
                    }
                    
                    TaxiMap.TaxiMapConnectionLine taxiMapConnection = Instantiate(taxiMapConnectionPrefab, Vector3.zero, Quaternion.identity, nodeHolder);
                    taxiMapConnection.Sync(pathCalculatorTaxiPoint, connection.endPoint);

                    // Runway connections get a line but no entry, so TaxiMapConnections holds only
                    // non-runway links.
                    if (connection.pathType != TaxiConnection.PathType.Runway)
                    {
                        WorldPosition newWorldPos = new WorldPosition(
                            Vector3.Lerp(
                                pathCalculatorTaxiPoint.Position, 
                                connection.endPoint.Position, 
                                0.5f
                            ),
                            commonData.PlayerData
                        );
                        taxiMapConnections.Add(new TaxiMapConnection()
                        {
                            icao = connection.icao, 
                            worldPos = newWorldPos
                        });
                    }
                    
                    // Recorded whether or not a label was added, so the reverse check above can
                    // see every drawn pair.
                    if (buildDict.ContainsKey(pathCalculatorTaxiPoint))
                    {
                        buildDict[pathCalculatorTaxiPoint].Add(connection.endPoint);
                    }
                    else
                    {
                        buildDict.Add(pathCalculatorTaxiPoint, new List<TaxiPoint> { connection.endPoint });
                    }
                }
            }

            // Each marker's heading comes from a route from the hold-short point to the point
            // returned by ReturnIntersectionAlongPlane for the runway line between the start and
            // end points of the runway's start identifier. The marker faces along the first
            // segment of that route.
            foreach (TaxiPoint holdShort in runwayHoldShortPoints)
            {
                RunwayPath path = holdShort.RunwayHoldShortTarget;
                Vector3[] runwayPoints = path.ReturnStartEndPoints(path.IdentifierStart, true);
                Vector3 holdShortOriginPos = runwayPoints[0];
                Vector3 holdShortEndPos = runwayPoints[1];
                Vector3 closestPoint = TransformUtilities.ReturnIntersectionAlongPlane(holdShortOriginPos, holdShortEndPos, holdShort.Position);

                TaxiReadback taxiReadback = taxiPathCalculator.ReturnTaxiReadback(
                    holdShort.Position, 
                    closestPoint,
                    string.Empty, 
                    new List<string>(),  
                    TaxiDirection.Outgoing,
                    Vector3.zero,
                    false, 
                    false, 
                    true,
                    true, 
                    TaxiPathCalculator.PathingSearchType.DirectionAndAngle,
                    false);

                // A route of fewer than two points gives no direction, so no marker is created for
                // that hold-short.
                if (taxiReadback.taxiPointPath.Count >= 2)
                {
                    Vector3 origin = taxiReadback.taxiPointPath[0].Position;
                    Vector3 dir = (taxiReadback.taxiPointPath[1].Position - origin).normalized;
                    
                    GameObject red = Instantiate(taxiMapRunwayHoldShortPrefab, holdShort.Position, Quaternion.identity, nodeHolder);
                    red.transform.forward = dir;
                }
            }

            // Runways.
            HashSet<string> alreadyCreated = new HashSet<string>();
            foreach (RunwayDetails runway in airportInstance.Airport.runways)
            {
                // Both designators are recorded after one object is created, so a runway and its
                // listed reverse, such as 09 and 27, produce a single map runway. When the reverse
                // is missing from runwaysById, the runway is synced with null reverse details.
                if (alreadyCreated.Contains(runway.runwayIdentifier) || alreadyCreated.Contains(runway.reverseRunwayIdentifier))
                {
                    continue;
                }

                string reverse = runway.reverseRunwayIdentifier;
                RunwayDetails reverseDetails = null;
                if (airportInstance.Airport.runwaysById.ContainsKey(reverse))
                {
                    reverseDetails = airportInstance.Airport.runwaysById[reverse];
                }
                
                TaxiMap.TaxiMapRunway taxiMapRunway = Instantiate(taxiMapRunwayPrefab, Vector3.zero, Quaternion.identity, nodeHolder);
                taxiMapRunway.Sync(runway, reverseDetails, runway.runwayIdentifier, runway.reverseRunwayIdentifier);
                alreadyCreated.Add(runway.runwayIdentifier);
                alreadyCreated.Add(runway.reverseRunwayIdentifier);
            }

            // Gates.
            foreach (GateDetails gate in airportInstance.Airport.gates)
            {
                // Gates typed None get no map node.
                if (gate.gateType == GateDetails.GateType.None)
                {
                    continue;
                }
                
                TaxiMap.TaxiMapGateNode gateNode = Instantiate(taxiMapGateNodePrefab, gate.Position, Quaternion.identity, nodeHolder);
                gateNode.Sync(gate);
            }
            
            isInitialized = true;
        }

        private void TryBuildTaxiPath()
        {
            // The old overlay is destroyed before the checks, so a missing aircraft or readback
            // leaves no route shown rather than the previous one.
            if (taxiMapPathInstance)
            {
                Destroy(taxiMapPathInstance.gameObject);
            }
            
            if (!commonData.PlayerData.playerAircraft)
            {
                return;
            }

            if (commonData.PlayerData.playerAircraft.TaxiReadback == null)
            {
                return;
            }
            
            List<TaxiPoint> path = commonData.PlayerData.playerAircraft.TaxiReadback.taxiPointPath;

            taxiMapPathInstance = Instantiate(taxiMapTaxiPathPrefab, Vector3.zero, Quaternion.identity, nodeHolder);
            taxiMapPathInstance.Sync(path);
        }

        private void Update()
        {
            if (!isInitialized)
            {
                return;
            }

            // Runs every frame so the holder follows the airport's world position.
            nodeHolder.position = airportInstance.WorldPos.Position;
        }

        private void Start()
        {
            // Subscribing before the ready check means a tree that finishes later still triggers
            // the build.
            taxiPathCalculator.OnPathTreeReady += BuildAirportVisualization;
            onNewPlayerTaxiReadback.OnEvent += TryBuildTaxiPath;
            // The airport loader builds the tree in the frame that creates this instance, before Start.
            if (taxiPathCalculator.PathTreeReady) BuildAirportVisualization();
        }

        private void OnDestroy()
        {
            // Removes both handlers so neither the calculator nor the event calls into this
            // destroyed component.
            taxiPathCalculator.OnPathTreeReady -= BuildAirportVisualization;
            onNewPlayerTaxiReadback.OnEvent -= TryBuildTaxiPath;
        }
    }
}
