/*
 * Builds a routable taxi graph of TaxiPoint nodes for one airport and answers routing queries on
 * it. GeneratePathingTreeAsync turns the raw points into a linked graph, splitting long edges into
 * shorter chained segments. It then assigns runway membership, reallocates hold shorts with a
 * bounded search outward from each runway, and flags points lying between paired runways. Finally
 * it keeps only the largest connected group and marks pushback chains before raising
 * OnPathTreeReady. ReturnTaxiReadback snaps two positions to graph nodes and runs FindPath, an A*
 * search built on pooled SearchNodes, a binary heap and open and closed sets held in fields that
 * every search clears and reuses. It then turns the node path into hold shorts, runway crossings,
 * a pushback bearing and collated taxiway names.
 */
using Debugging.Performance;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Pathing
{
    /// <summary>
    /// A MonoBehaviour, so that graph generation can run as a coroutine through StartCoroutine and
    /// cleanup can hook OnDestroy.
    /// </summary>
    public class TaxiPathCalculator : MonoBehaviour
    {
        /// <summary>
        /// Raised once at the end of a successful GeneratePathingTreeAsync, after PathTreeReady has
        /// been set to true. It is not raised when generation stops early because the airport has
        /// no pathing instance.
        /// </summary>
        public event PathTreeReadyHandler OnPathTreeReady;
        public delegate void PathTreeReadyHandler();

        /// <summary>
        /// Chooses which edge cost terms FindPath adds on top of plain distance. ShortestPath and
        /// AngleOnly both add only the turn-angle cost, but ShortestPath also skips the runway,
        /// hold-short, gate and reroute penalties. RunwayExit also changes how ReturnTaxiReadback
        /// picks the start node.
        /// </summary>
        public enum PathingSearchType
        {
            /// <summary>
            /// Default: direction-of-flow cost plus turn-angle cost, plus the shared penalties.
            /// </summary>
            DirectionAndAngle = 0,
            DirectionOnly = 1,
            AngleOnly = 2,
            /// <summary>
            /// Adds the direction cost and a flat charge for runway-to-runway edges that do not
            /// move along outgoingDir, and starts the search from a runway node ahead of the start
            /// position.
            /// </summary>
            RunwayExit = 3,
            ShortestPath = 4,
        }

        [SerializeField] private PushbackCalculator pushbackCalculator;
        [SerializeField] private CommonData commonData;
        [SerializeField] private PathingCostAsset pathingCostAsset;
        /// <summary>
        /// Read-only access to the tuning asset, whose thresholds and costs drive both graph
        /// generation and the FindPath edge costs.
        /// </summary>
        public PathingCostAsset CostAsset => pathingCostAsset;

        /// <summary>
        /// False from the start of a generation until every post-processing pass has finished. It
        /// stays false if generation stops early because the airport has no pathing instance.
        /// </summary>
        [field: SerializeField] public bool PathTreeReady { get; private set; }
        /// <summary>
        /// Cached read-only wrapper over airportGraph. It is rebuilt whenever airportGraph is
        /// replaced and set to null by ClearPath, so the getter below recreates it lazily.
        /// </summary>
        private ReadOnlyCollection<TaxiPoint> airportGraphRO;
        public ReadOnlyCollection<TaxiPoint> AirportGraph
        {
            // The wrapper views the live list, so callers see later in-place changes such as the
            // Clear in ClearPath. A wrapper taken before RemoveIslandsFromGraph swaps in a new
            // list keeps pointing at the old list.
            get => airportGraphRO ??= airportGraph.AsReadOnly();
        }


        /// <summary>
        /// Fire-and-forget: the work runs as a coroutine, and callers learn of completion through
        /// OnPathTreeReady or PathTreeReady.
        /// </summary>
        public void GeneratePathingTree(AirportInstance airportInstance, Airport airport)
        {
            StartCoroutine(GeneratePathingTreeAsync(airportInstance, airport));
        }
        
        public IEnumerator GeneratePathingTreeAsync(AirportInstance airportInstance, Airport airport)
        {
            double startTime = Time.realtimeSinceStartup;
            // Cleared before the old graph is emptied, so readers checking the flag do not query a
            // half-built graph.
            PathTreeReady = false;
            
            airportPathingInstance = airportInstance.Pathing;
            connectedAirport = airport;
            // Drops the previous airport's graph and search nodes before the new airport is
            // loaded.
            ClearPath();

            // Without a pathing instance the graph stays empty and PathTreeReady stays false.
            // Queries then return empty results through their airportGraph.Count checks.
            if (!airportPathingInstance) yield break;
            
            commonData.PlayerData.SetPlayerWorldCoord(airportInstance.Airport.WorldCoord);
            // LoadAirportGraph sets airportGraph, which every later step in this method reads.
            yield return LoadAirportGraph(airport, airportInstance);
            commonData.PlayerData.SetPlayerWorldCoord(airportInstance.Airport.WorldCoord);
            // The order matters. Runway membership is assigned first because
            // AssignRunwayHoldShorts and DetectSandwichedTaxiPoints read IsPointWithinRunway,
            // PointWithinRunways and AllPointsInRunway. Island removal then trims the graph, and
            // pushback marking runs on the trimmed set.
            foreach (RunwayPath runwayPath in airportInstance.Pathing.RunwayPaths)
                runwayPath.AssignTaxiPointsWithinRunways(airportGraph);
            AssignRunwayHoldShorts();
            DetectSandwichedTaxiPoints();
            // Guarded because RemoveIslandsFromGraph indexes isolatedGroups[0], which would throw
            // on an empty graph.
            if (airportGraph.Count > 0) RemoveIslandsFromGraph();
            MarkValidPushbackPoints();

            PathTreeReady = true;
            OnPathTreeReady?.Invoke();
            var endTime = Time.realtimeSinceStartup;
            var totalTime = endTime - startTime;
            // Elapsed real time converted from seconds to milliseconds, for example 0.0423 s is
            // logged as 42.3ms.
            EventLogger.Log($"[AirportLoad] {connectedAirport.icaoId} generate path tree took {(float)(totalTime*1000)}ms");
        }

        /// <summary>
        /// Clears IsValidPushbackPoint along the non-branching chain that leads from each gate
        /// terminus, leaving the flag set on the first junction reached. For example, with terminus
        /// T, then A with 2 connections, then B with 2 connections, then J with 3 connections, the
        /// flags on T, A and B are cleared and J keeps its flag. ReturnTaxiReadback later uses the
        /// first flagged point on a path as the pushback end.
        /// </summary>
        private void MarkValidPushbackPoints()
        {
            // Start at every terminal point (nothing intentionally auto sets a terminal's value)
            // and walk 1 valid space at a time stopping when we hit a non terminal unless the only connection is the gate
            for (int i = 0; i < airportGraph.Count; i++)
            {
                var taxiPoint = airportGraph[i];
                var connections = taxiPoint.Connections;
                if (!taxiPoint.IsTerminus || connections == null || connections.Count != 1 || !connections[0].isGate)
                    continue;

                var current = taxiPoint;
                // The walk stops at a node with three or more connections (the junction keeps its
                // flag), at a node with no connection list, or when no neighbour is still flagged.
                while (current != null && current.Connections != null && current.Connections.Count < 3)
                {
                    // Clearing the flag before choosing the next step means the point just left is
                    // never picked again, so the walk moves outward and cannot bounce back.
                    current.IsValidPushbackPoint = false;
                    TaxiPoint nextValid = null;
                    var chainConnections = current.Connections;
                    for (int j = 0; j < chainConnections.Count; j++)
                    {
                        var neighbour = chainConnections[j].endPoint;
                        // The first still-flagged neighbour in connection order is taken. On a
                        // two-connection chain node this is the neighbour further from the gate,
                        // because the one behind has just been cleared.
                        if (neighbour != null && neighbour.IsValidPushbackPoint)
                        {
                            nextValid = neighbour;
                            break;
                        }
                    }
                    current = nextValid;
                }
            }
        }
        
        /// <summary>
        /// Flood-fills groups of points reachable from each other and replaces airportGraph with
        /// the largest group, so searches cannot snap onto a disconnected fragment. validatedPoints
        /// accumulates every point already placed in a group, so later fills do not walk into
        /// groups already collected.
        /// </summary>
        private void RemoveIslandsFromGraph()
        {
            var validatedPoints = new HashSet<TaxiPoint>();
            var isolatedGroups = new List<HashSet<TaxiPoint>>();

            foreach (var point in airportGraph)
            {
                var groupSet = new HashSet<TaxiPoint>();
                RecursiveReturnNeighbors(point, validatedPoints, groupSet);
                
                if (groupSet.Count > 0)
                {
                    validatedPoints.UnionWith(groupSet);
                    isolatedGroups.Add(groupSet);
                }
            }

            // Only a single group leaves the graph and its read-only wrapper untouched.
            if (isolatedGroups.Count == 1) return;

            // OrderByDescending is stable, so if two groups tie for the largest size, the one
            // found first wins. The new list's order follows the HashSet enumeration, not the
            // original graph order.
            isolatedGroups = isolatedGroups.OrderByDescending(x => x.Count).ToList();
            airportGraph = isolatedGroups[0].ToList();
            // The wrapper must be rebuilt here because airportGraph now refers to a new list.
            airportGraphRO = airportGraph.AsReadOnly();
        }

        /// <summary>
        /// Iterative depth-first fill using an explicit stack. returnPoints doubles as this fill's
        /// visited set, and visitedPoints is only read, to stop at points an earlier fill already
        /// claimed. Connections are followed as directed edges, so a point reachable only through
        /// its own outgoing edges is not pulled into the group.
        /// </summary>
        private void RecursiveReturnNeighbors(TaxiPoint targetPoint, HashSet<TaxiPoint> visitedPoints, HashSet<TaxiPoint> returnPoints)
        {
            if (!returnPoints.Contains(targetPoint)) returnPoints.Add(targetPoint);
            if (!visitedPoints.Contains(targetPoint)) visitedPoints.Add(targetPoint);
            
            var stack = new Stack<TaxiPoint>();
            stack.Push(targetPoint);
            while (stack.TryPop(out var point))
            {   
                foreach (var neighbor in point.Connections)
                {
                    var neighborPoint = neighbor.endPoint;
                    if (visitedPoints.Contains(neighborPoint)) continue;
                    // HashSet.Add returns false for a point already in this group, which keeps
                    // each point from being pushed twice and stops cycles.
                    if (returnPoints.Add(neighborPoint)) stack.Push(neighborPoint);
                }
            }
        }

        /// <summary>
        /// Converts raw points into TaxiPoints in two passes: first the nodes, keyed by guid, then
        /// their connections. It then splits any edge long enough to hold intermediate points. A
        /// duplicate guid makes Dictionary.Add throw, and a connection to an unknown guid makes the
        /// indexer throw KeyNotFoundException. A null or empty input returns an empty list.
        /// </summary>
        public static List<TaxiPoint> ConvertFlatToTaxiPoints(Airport airport, AirportInstance airportInstance)
        {
            var taxiPoints = new List<TaxiPoint>();
            if (airport == null || airport.rawTaxiPoints == null || airport.rawTaxiPoints.Count == 0) return taxiPoints;
            
            var fromGuidToTaxiPoint = new Dictionary<string, TaxiPoint>();
            var fromGuidToRawTaxiPoints = new Dictionary<string, TaxiPointRaw>();
            foreach (var rawTaxiPoint in airport.rawTaxiPoints)
            {
                var converted = rawTaxiPoint.ConvertToTaxiPoint(airportInstance);
                taxiPoints.Add(converted); 
                fromGuidToTaxiPoint.Add(rawTaxiPoint.guid, converted);
                fromGuidToRawTaxiPoints.Add(rawTaxiPoint.guid, rawTaxiPoint);
            }

            // The connection pass needs every node to exist first, because a raw connection refers
            // to its target only by guid.
            foreach (var (taxiGuid, taxiPoint) in fromGuidToTaxiPoint)
            {
                var rawTaxiPoint = fromGuidToRawTaxiPoints[taxiGuid];
                var targetPoint = fromGuidToTaxiPoint[taxiGuid];
                foreach (var rawTaxiPointConnection in rawTaxiPoint.connections)
                {
                    var connectedPoint = fromGuidToTaxiPoint[rawTaxiPointConnection.taxiPointGuid];
                    var conversion = rawTaxiPointConnection.ConvertToTaxiConnection(airportInstance, connectedPoint);
                    targetPoint.AddConnection(conversion);
                }
            }
            
            // The loop below iterates this snapshot because it appends new points to taxiPoints.
            // Enumerating taxiPoints itself while adding would throw InvalidOperationException,
            // and newly created points are never re-split.
            var allTaxiPoints = taxiPoints.ToList();
            var visitedPoints = new HashSet<TaxiPoint>();
            
            // Iterate through each taxi point
            foreach (var startPoint in allTaxiPoints)
            {
                // Go through startPoint's connections
                foreach (var startConnection in startPoint.Connections)
                {
                    // If we haven't already visited this connection point
                    var connectedPoint = startConnection.endPoint;
                    // When this endpoint was processed as a start point, its pass already split
                    // the shared edge and redirected this side's connection to an interpolated
                    // point.
                    if (visitedPoints.Contains(connectedPoint)) continue;
                    
                    // Calculate points between
                    int pointsBetween = CalculateSpacesBetween(startPoint.Position, connectedPoint.Position, 10);
                    // Short edges are left intact. An edge already redirected to an interpolated
                    // point is at most about 20 units long, so it also lands here with zero
                    // spaces. For example, 35 units gives 2 points spaced about 11.7 apart, and
                    // 11.7 gives 0.
                    if (pointsBetween == 0) continue;

                    // Find the connection back to the start point
                    var connectedBackPoint = connectedPoint.Connections.FirstOrDefault(p => p.endPoint == startPoint);
                    // Only edges that have a reverse connection are split, because the chain must
                    // rewire both directions. One-way edges stay as a single long edge.
                    if (connectedBackPoint == null) continue;

                    TaxiPoint lastPointInChain = null;
                    for (int i = 0; i < pointsBetween; i++)
                    {
                        // Create point moving from start to end
                        float t = (i + 1f) / (pointsBetween + 1f);
                        float interpolatedBiasX = Mathf.Lerp(startPoint.BiasX, connectedPoint.BiasX, t);
                        float interpolatedBiasZ = Mathf.Lerp(startPoint.BiasZ, connectedPoint.BiasZ, t);
                        // Each inserted point sits at fraction t along the edge by interpolated
                        // bias. For example, with 2 points, t is 1/3 and then 2/3.
                        var newTaxiPoint = new TaxiPoint(false, 0, 0, interpolatedBiasX, interpolatedBiasZ, airportInstance);
                        // If this is the first new point we create, override targetConnection's endpoint
                        if (i == 0)
                        {
                            // The original forward connection is redirected to the first new
                            // point, keeping its icao, type and width. The new point gets a
                            // connection back to startPoint.
                            startConnection.endPoint = newTaxiPoint;
                            // Connect the starting point to this taxi connection
                            var forwardConnection = new TaxiConnection(startPoint, startConnection.icao, false,
                                (int)startConnection.pathType, startConnection.widthFeet);
                            newTaxiPoint.AddConnection(forwardConnection);
                        }

                        // Connect in the middle if we are not the first point
                        // Create a connection from the newly created point to the previously created point
                        // Create a connection from the previously created point to the newly created point
                        if (i > 0 && i < pointsBetween && lastPointInChain != null)
                        {
                            // Middle points are linked in both directions to the previous chain
                            // point, copying the original edge's icao, path type and width so
                            // taxiway naming is preserved along the chain.
                            var connectFront = new TaxiConnection(
                                newTaxiPoint,
                                startConnection.icao,
                                false,
                                (int)startConnection.pathType,
                                startConnection.widthFeet);
                            lastPointInChain.AddConnection(connectFront);
                            
                            var connectBack = new TaxiConnection(
                                lastPointInChain,
                                startConnection.icao,
                                false,
                                (int)startConnection.pathType,
                                startConnection.widthFeet);
                            newTaxiPoint.AddConnection(connectBack);
                        }

                        lastPointInChain = newTaxiPoint;
                        taxiPoints.Add(newTaxiPoint);
                    }
                    
                    // Re-route the back point's end connection to the last point in the chain, and connect that point to the original endpoint
                    connectedBackPoint.endPoint = lastPointInChain;
                    var connectFinal = new TaxiConnection(
                        connectedPoint,
                        startConnection.icao,
                        false,
                        (int)startConnection.pathType,
                        startConnection.widthFeet);
                    lastPointInChain.AddConnection(connectFinal);
                }
                visitedPoints.Add(startPoint);
            }
            
            return taxiPoints;
        }

        /// <summary>
        /// Number of interior points that fit when sampling every sampleLength, minus one so the
        /// ends are not crowded, and never below zero. For example, with a 10 unit sample, 25 gives
        /// floor(2.5) - 1 = 1, 19.9 gives 0, and 40 gives 3.
        /// </summary>
        private static int CalculateSpacesBetween(Vector3 A, Vector3 B, float sampleLength)
        {
            var distance = Vector3.Distance(A, B);
            return Mathf.Max(Mathf.FloorToInt(distance / sampleLength) - 1, 0);
        }

        /// <summary>
        /// Follows a single branch depth-first from startPoint, taking at each node the first
        /// connection whose endpoint is not already in the path and that is not yet in
        /// ignoreConnections. It stops after appending the first terminus reached. It does not
        /// backtrack, so a dead end leaves the path ending at a non-terminus. Taken connections are
        /// added to ignoreConnections, so repeated calls with the same set explore other branches.
        /// </summary>
        public static void RecursiveReturnPathUntilTerminus(ref List<TaxiPoint> passPath, TaxiPoint startPoint, int steps, ref HashSet<TaxiConnection> ignoreConnections)
        {
            steps++;
            // steps is passed by value and counts recursion depth. Past 1000 levels the partial
            // path is cleared, and the empty list tells the caller no terminus was found.
            if (steps > 1000)
            {
                passPath.Clear();
                return;
            }
            
            passPath.Add(startPoint);
            foreach (var node in startPoint.Connections)
            {
                if (passPath.Contains(node.endPoint)) continue;
                if (ignoreConnections.Contains(node)) continue;
                
                ignoreConnections.Add(node);
                if (node.endPoint.IsTerminus)
                {
                    passPath.Add(node.endPoint);
                    return;
                }
                RecursiveReturnPathUntilTerminus(ref passPath, node.endPoint, steps, ref ignoreConnections);
                return;
            }
        }
        
        /// <summary>
        /// Enumerator form so GeneratePathingTreeAsync can yield on it. The conversion itself
        /// completes before the first yield.
        /// </summary>
        public IEnumerator LoadAirportGraph(Airport airport, AirportInstance airportInstance)
        {
            airportGraph = ConvertFlatToTaxiPoints(airport, airportInstance);
            airportGraphRO = airportGraph.AsReadOnly();
            yield break;
        }

        /// <summary>
        /// After the exit-path allocation, looks for pairs of runways whose IdentifierStart gives
        /// the same ReturnNumbersInString result and whose centrelines lie close together. Hold
        /// shorts of each runway that face the other runway and lie within SandwichedHoldShortGap
        /// of each other are both flagged sandwiched, and FindPath charges a flat penalty for
        /// entering them.
        /// </summary>
        private void AssignRunwayHoldShorts()
        {
            AllocateHoldShortsByExitPath();

            var centerlineThreshold = pathingCostAsset.SandwichedCenterlineThreshold;
            var gapThreshold = pathingCostAsset.SandwichedHoldShortGap;
            var runways = airportPathingInstance.RunwayPaths;

            var runwayToHoldShorts = new Dictionary<RunwayPath, List<TaxiPoint>>();

            for (int i = 0; i < runways.Count; i++)
            {
                for (int j = i + 1; j < runways.Count; j++)
                {
                    var runIdA = StringUtilities.ReturnNumbersInString(runways[i].IdentifierStart, false);
                    var runIdB = StringUtilities.ReturnNumbersInString(runways[j].IdentifierStart, false);
                    if (runIdA != runIdB)
                        continue;

                    var endpointsA = runways[i].ReturnStartEndPoints(runways[i].IdentifierStart, true);
                    var endpointsB = runways[j].ReturnStartEndPoints(runways[j].IdentifierStart, true);
                    var centerA = (endpointsA[0] + endpointsA[1]) * 0.5f;
                    var centerB = (endpointsB[0] + endpointsB[1]) * 0.5f;
                    var projA = TransformUtilities.PointAlongPath(endpointsA[0], endpointsA[1], centerB);
                    var projB = TransformUtilities.PointAlongPath(endpointsB[0], endpointsB[1], centerA);

                    if (Vector3.Distance(projA, projB) >= centerlineThreshold)
                        continue;

                    if (!runwayToHoldShorts.ContainsKey(runways[i]))
                        runwayToHoldShorts[runways[i]] = new List<TaxiPoint>();
                    if (!runwayToHoldShorts.ContainsKey(runways[j]))
                        runwayToHoldShorts[runways[j]] = new List<TaxiPoint>();

                    foreach (var taxiPoint in airportGraph)
                    {
                        if (!taxiPoint.IsRunwayHoldShort || taxiPoint.RunwayHoldShortTarget == null)
                            continue;

                        if (taxiPoint.RunwayHoldShortTarget == runways[i])
                        {
                            var hsProjA = TransformUtilities.PointAlongPath(endpointsA[0], endpointsA[1], taxiPoint.Position);
                            var hsProjB = TransformUtilities.PointAlongPath(endpointsB[0], endpointsB[1], taxiPoint.Position);
                            // targetDir points from runway A's line toward runway B's line at this
                            // hold short's position, so a positive dot keeps only hold shorts on
                            // A's side facing B. Hold shorts on the outer side of A are left out.
                            // The branch below is the mirror case for runway B.
                            var targetDir = hsProjB - hsProjA;
                            var forwardDot = Vector3.Dot(taxiPoint.Position - hsProjA, targetDir);
                            if (forwardDot > 0.0f)
                                runwayToHoldShorts[runways[i]].Add(taxiPoint);
                        }
                        else if (taxiPoint.RunwayHoldShortTarget == runways[j])
                        {
                            var hsProjB = TransformUtilities.PointAlongPath(endpointsB[0], endpointsB[1], taxiPoint.Position);
                            var hsProjA = TransformUtilities.PointAlongPath(endpointsA[0], endpointsA[1], taxiPoint.Position);
                            var targetDir = hsProjA - hsProjB;
                            var forwardDot = Vector3.Dot(taxiPoint.Position - hsProjB, targetDir);
                            if (forwardDot > 0.0f)
                                runwayToHoldShorts[runways[j]].Add(taxiPoint);
                        }
                    }

                    var holdShortsA = runwayToHoldShorts[runways[i]];
                    var holdShortsB = runwayToHoldShorts[runways[j]];
                    foreach (var hsA in holdShortsA)
                    {
                        foreach (var hsB in holdShortsB)
                        {
                            // Any facing pair closer than the gap threshold marks both points. One
                            // close partner is enough, and further matches just set the same flag
                            // again.
                            if (Vector3.Distance(hsA.Position, hsB.Position) > gapThreshold)
                                continue;
                            hsA.SetSandwichedHoldShort(true);
                            hsB.SetSandwichedHoldShort(true);
                        }
                    }
                }
            }

            var sandwichedHSByRunwayPair = new Dictionary<string, (int total, int sandwiched)>();
            foreach (var taxiPoint in airportGraph)
            {
                if (!taxiPoint.IsRunwayHoldShort || taxiPoint.RunwayHoldShortTarget == null)
                    continue;
                var key = taxiPoint.RunwayHoldShortTarget.IdentifierStart + "/" + taxiPoint.RunwayHoldShortTarget.IdentifierEnd;
                sandwichedHSByRunwayPair.TryGetValue(key, out var counts);
                counts.total++;
                if (taxiPoint.IsSandwichedHoldShort)
                    counts.sandwiched++;
                sandwichedHSByRunwayPair[key] = counts;
            }
        }

        /// <summary>
        /// Rebuilds the hold short catalogue using exit-path proximity.
        /// Runway-outward Dijkstra through the taxiway graph claims any hold short candidate it
        /// reaches within a tenth of MaxHoldShortToRunwayDistanceMeters as a hold short for that runway.
        /// </summary>
        private void AllocateHoldShortsByExitPath()
        {
            var runwayPaths = airportPathingInstance.RunwayPaths;
            var budgetMeters = pathingCostAsset.MaxHoldShortToRunwayDistanceMeters * 0.1f;

            // Step 1: cull hold shorts sitting ON any runway centreline and on the runway polygon.
            // Anything else is a candidate; everything else gets cleared back to false.
            var candidateHoldShorts = new HashSet<TaxiPoint>();
            foreach (var taxiPoint in airportGraph)
            {
                if (!taxiPoint.IsRunwayHoldShort)
                    continue;

                // Any hold short inside a runway polygon is cleared through ClearHoldShort
                // whatever its centreline distance, so it never becomes a candidate.
                if (taxiPoint.IsPointWithinRunway)
                {
                    var d = NearestCenterlineDistance(taxiPoint, runwayPaths);
                    if (d < 0.5f)
                    {
                        taxiPoint.ClearHoldShort();
                        continue;
                    }
                    taxiPoint.ClearHoldShort();
                    continue;
                }

                candidateHoldShorts.Add(taxiPoint);
            }

            // Step 2: search per runway. Origin = all nodes inside the runway.
            // The shortest claim wins.
            var claimBest = new Dictionary<TaxiPoint, RunwayPath>();
            var claimDist = new Dictionary<TaxiPoint, float>();
            var exitPathSet = new HashSet<TaxiPoint>();
            var nodeDist = new Dictionary<TaxiPoint, float>();
            var visited = new HashSet<TaxiPoint>();
            var frontier = new List<TaxiPoint>();

            foreach (var runway in runwayPaths)
            {
                exitPathSet.Clear();
                nodeDist.Clear();
                visited.Clear();
                frontier.Clear();

                // Multi-source start: every point inside this runway begins at distance 0.
                // exitPathSet both deduplicates the seeds and marks which nodes belong to this
                // runway.
                foreach (var p in runway.AllPointsInRunway)
                {
                    if (!exitPathSet.Add(p)) continue;
                    nodeDist[p] = 0f;
                    frontier.Add(p);
                }

                // Dijkstra over a small frontier — bounded by budget so the search beam is short.
                while (frontier.Count > 0)
                {
                    // A linear scan for the smallest distance stands in for a priority queue. A
                    // node can sit in the frontier more than once, and the visited check below
                    // drops the later copies.
                    int minIdx = 0;
                    for (int i = 1; i < frontier.Count; i++)
                        if (nodeDist[frontier[i]] < nodeDist[frontier[minIdx]]) minIdx = i;
                    var current = frontier[minIdx];
                    frontier.RemoveAt(minIdx);

                    if (visited.Contains(current)) continue;
                    visited.Add(current);
                    var currentDist = nodeDist[current];

                    if (candidateHoldShorts.Contains(current))
                    {
                        if (!claimDist.TryGetValue(current, out var stored) || currentDist < stored)
                        {
                            claimDist[current] = currentDist;
                            claimBest[current] = runway;
                        }
                        // Hold-short candidates end their branch, so a runway cannot claim hold
                        // shorts that lie beyond another hold short.
                        continue; // don't expand past claimed nodes — those are internal HS endpoints
                    }

                    // Points belonging to some other runway are not expanded, so the search never
                    // passes through another runway's surface to claim that runway's hold shorts.
                    if (!exitPathSet.Contains(current) && current.PointWithinRunways.Count > 0)
                        continue;

                    var currentPos = current.Position;
                    foreach (var connection in current.Connections)
                    {
                        var neighbour = connection.endPoint;
                        if (neighbour == null || visited.Contains(neighbour)) continue;
                        var nd = currentDist + Vector3.Distance(currentPos, neighbour.Position);
                        // Neighbours farther than the budget are never queued. With a 60 m budget,
                        // a path of 35 m plus a 30 m edge (65 m) stops there.
                        if (nd > budgetMeters) continue;
                        // Standard relaxation: the neighbour is queued again only when this route
                        // is strictly shorter than its best distance so far.
                        if (nodeDist.TryGetValue(neighbour, out var existing) && existing <= nd)
                            continue;
                        nodeDist[neighbour] = nd;
                        frontier.Add(neighbour);
                    }
                }
            }

            // Step 3: assign winners, declassify the rest.
            int assigned = 0, declassified = 0;
            // Candidates no runway reached within the budget lose their hold-short role, and each
            // one is logged with its coordinates.
            foreach (var hs in candidateHoldShorts)
            {
                if (claimBest.TryGetValue(hs, out var best))
                {
                    hs.SetRunwayHoldShortTarget(best);
                    assigned++;
                    continue;
                }
                EventLogger.Log($"[HoldShortAllocate] declassified HS at {hs.WorldCoord.latitude:F6},{hs.WorldCoord.longitude:F6} (no runway exit path reaches it within {pathingCostAsset.MaxHoldShortToRunwayDistanceMeters:F0}m)");
                hs.DeclassifyRunwayHoldShort();
                declassified++;
            }

            EventLogger.Log($"[HoldShortAllocate] {assigned} allocated, {declassified} declassified of {candidateHoldShorts.Count} candidate hold shorts (runway-outward exit-path allocation, budget {pathingCostAsset.MaxHoldShortToRunwayDistanceMeters:F0}m)");
        }

        /// <summary>
        /// Smallest distance from the point to the point PointAlongPath returns for each runway's
        /// start-to-end line. With no runways the result stays float.MaxValue.
        /// </summary>
        private float NearestCenterlineDistance(TaxiPoint p, List<RunwayPath> runwayPaths)
        {
            var nearest = float.MaxValue;
            foreach (var rp in runwayPaths)
            {
                var ep = rp.ReturnStartEndPoints(rp.IdentifierStart, true);
                var proj = TransformUtilities.PointAlongPath(ep[0], ep[1], p.Position);
                var d = Vector3.Distance(p.Position, proj);
                if (d < nearest) nearest = d;
            }
            return nearest;
        }

        /// <summary>
        /// Flags taxi points outside any runway that lie strictly between two runways of a matched
        /// pair and alongside at least one of them. Each such point records both runways through
        /// SetSandwichedBetweenRunways.
        /// </summary>
        private void DetectSandwichedTaxiPoints()
        {
            var runwayPaths = airportPathingInstance.RunwayPaths;
            var sandwichedThreshold = pathingCostAsset.SandwichedCenterlineThreshold;
            int total = 0;

            for (int i = 0; i < runwayPaths.Count; i++)
            {
                var runIdA = StringUtilities.ReturnNumbersInString(runwayPaths[i].IdentifierStart, false);
                var endpointsA = runwayPaths[i].ReturnStartEndPoints(runwayPaths[i].IdentifierStart, true);

                for (int j = i + 1; j < runwayPaths.Count; j++)
                {
                    var runIdB = StringUtilities.ReturnNumbersInString(runwayPaths[j].IdentifierStart, false);
                    if (runIdA != runIdB) continue;

                    var endpointsB = runwayPaths[j].ReturnStartEndPoints(runwayPaths[j].IdentifierStart, true);

                    var dirA = endpointsA[1] - endpointsA[0];
                    var lenA = dirA.magnitude;
                    // A zero-length runway gets a zero direction, which makes its along-track
                    // value 0. The in-bounds test then passes for that runway, because 0 lies
                    // within [0, 0].
                    var dirNormA = lenA > 0.0f ? dirA / lenA : Vector3.zero;

                    var dirB = endpointsB[1] - endpointsB[0];
                    var lenB = dirB.magnitude;
                    var dirNormB = lenB > 0.0f ? dirB / lenB : Vector3.zero;

                    foreach (var taxiPoint in airportGraph)
                    {
                        if (taxiPoint.IsPointWithinRunway) continue;

                        var projA = TransformUtilities.PointAlongPath(endpointsA[0], endpointsA[1], taxiPoint.Position);
                        var projB = TransformUtilities.PointAlongPath(endpointsB[0], endpointsB[1], taxiPoint.Position);

                        // At this point's position, the two projections are about as far apart as
                        // the runway lines. Pairs farther apart than the sandwich threshold are
                        // skipped.
                        if (Vector3.Distance(projA, projB) >= sandwichedThreshold) continue;

                        var projAToB = projB - projA;
                        var dotProduct = Vector3.Dot(taxiPoint.Position - projA, projAToB);
                        if (dotProduct <= 0.0f || dotProduct >= projAToB.sqrMagnitude) continue;

                        var relA = Vector3.Dot(taxiPoint.Position - endpointsA[0], dirNormA);
                        var relB = Vector3.Dot(taxiPoint.Position - endpointsB[0], dirNormB);

                        // Along-track position from each runway's start. The point counts as
                        // sandwiched if it lies alongside either runway's length, so points off
                        // the far end of both runways are excluded.
                        bool inBoundsA = relA >= 0.0f && relA <= lenA;
                        bool inBoundsB = relB >= 0.0f && relB <= lenB;
                        if (!inBoundsA && !inBoundsB) continue;

                        taxiPoint.SetSandwichedBetweenRunways(runwayPaths[i]);
                        taxiPoint.SetSandwichedBetweenRunways(runwayPaths[j]);
                        total++;
                    }
                }
            }
        }

        
        /// <summary>
        /// Snaps startPos and endPos to graph nodes, runs FindPath, and builds a readback. The
        /// readback holds the node path and per-node g costs, the total cost, the pushback end and
        /// bearing, hold shorts for active runways, and the collated taxiway names with crossing
        /// markers. An empty readback is returned when the positions are under 1 unit apart, when
        /// the graph is empty, when there is no pathing instance, when no node is found, or when no
        /// path exists. ignoreCrossingIds is modified: each matching active hold short removes one
        /// entry from it.
        /// </summary>
        public TaxiReadback ReturnTaxiReadback(Vector3 startPos, Vector3 endPos, string targetRunwayId,
            List<string> ignoreCrossingIds, TaxiDirection taxiDirection, Vector3 outgoingDir, bool truncateToHoldShorts,
            bool verbose = false, bool returnPathOnly = false, bool excludeIcaoPathFromRunways = true,
            PathingSearchType searchType = PathingSearchType.DirectionAndAngle, bool debugMarkNodes = false)
        {
            var readback = new TaxiReadback();
            readback.backtrackMinRunwayTravelMeters = pathingCostAsset.BacktrackMinRunwayTravelMeters;
            if (Vector3.Distance(startPos, endPos) < 1.0f) return readback;
            if (airportGraph.Count == 0) return readback;
            if (!airportPathingInstance) return readback;

            double startTime = Time.realtimeSinceStartup;

            // A RunwayExit search starts from the nearest runway node no more than 90 degrees off
            // outgoingDir, because dotClamp is 0, so the aircraft exits ahead rather than behind.
            // The other modes take the nearest node of any kind.
            var startPoint = searchType == PathingSearchType.RunwayExit
                ? ReturnNearestPointToPositionClampDir(startPos, outgoingDir, 0f, false, true)
                : ReturnNearestPointToPosition(startPos);
            var endPoint = ReturnNearestPointToPosition(endPos);

            if (startPoint == null || endPoint == null)
            {
                EventLogger.Log("[Pathing] Cannot find path from position!");
                return readback;
            }
            if (debugMarkNodes)
            {
                debugDrawMarkedPointsStart.Add(startPoint); debugDrawMarkedPointsEnd.Add(endPoint);
            }

            // The start and target nodes are rented separately and also stored in
            // searchNodesByPoint by FindPath. The drain below skips them so each one goes back to
            // the pool exactly once.
            var startNode = RentSearchNode(startPoint, string.Empty);
            var targetNode = RentSearchNode(endPoint, string.Empty);
            targetDepartureRunwayPath = null;
            if (taxiDirection == TaxiDirection.Outgoing && !string.IsNullOrEmpty(targetRunwayId))
                targetDepartureRunwayPath = airportPathingInstance.ReturnRunwayPathById(targetRunwayId);
            var path = FindPath(startNode, targetNode, taxiDirection, searchType, outgoingDir);
            targetDepartureRunwayPath = null;
            if (path == null)
            {
                DrainSearchDictToPoolExcept(startNode, targetNode);
                ReturnSearchNodeToPool(startNode);
                ReturnSearchNodeToPool(targetNode);
                return readback;
            }

            // The target's g is the full A* cost, including every penalty, not the path length.
            readback.pathCost = targetNode.g;

            bool foundPushback = false;
            bool passedPushback = false;
            TaxiPoint pushbackPoint = null;
            TaxiPoint referencePathPoint = null;
            // The pushback point is the first path node still flagged by MarkValidPushbackPoints,
            // which is normally the junction at the end of a gate chain. The node after it gives
            // the heading. If the flagged node is the last one on the path, no pushback is
            // reported.
            for (int i = 0; i < path.Count; i++)
            {
                // the taxi point after the push back point is what we want to track
                // a trigonometric calculation on these would determine our pushback heading
                if (passedPushback)
                {
                    referencePathPoint = path[i].point;
                    foundPushback = true;
                    break;
                }
                if (path[i].point.IsValidPushbackPoint)
                {
                    passedPushback = true;
                    pushbackPoint = path[i].point;
                }
            }

            if (foundPushback)
            {
                // we need to calc the rotation of the pushback point relative to reference path point
                var referenceDirectionNorm = (referencePathPoint.Position - pushbackPoint.Position).normalized;
                // The yaw of LookRotation in degrees, within [0, 360). For example, a direction
                // along +x gives 90 and one along +z gives 0.
                var pushbackDirectionRot = Quaternion.LookRotation(referenceDirectionNorm, Vector3.up);
                readback.taxiPushbackEndPosition = new WorldPosition(pushbackPoint.Position, 
                    commonData.PlayerData);
                readback.pushbackBearing = pushbackDirectionRot.eulerAngles.y;
                if (verbose) EventLogger.Log($"[Pathing] Pushback bearing {readback.pushbackBearing}");
            }
            
            var taxiConnectionPath = new List<TaxiPointConnection>();
            var totalPathDistance = 0f;
            var pathIcao = new List<string>();
            // Pending state carried along the walk: the outgoing fields describe an active-runway
            // hold short reached but not yet confirmed, and the returnTo fields describe an
            // inactive runway whose crossing should be named once the path reaches it.
            var outgoingRunwayHoldShort = string.Empty;
            RunwayPath outgoingRunwayPath = null;
            Guid outgoingRunwayHoldShortAtId = Guid.Empty;
            var pointsToReachRunwayHoldShort = new List<TaxiPointConnection>();
            var returnToRunwayString = string.Empty;
            RunwayPath returnToRunwayPath = null;
            var runwayCrossingsByRunway = new Dictionary<TaxiPoint, string>();
            var runwayCrossingsOn = new HashSet<string>();
            var runwaysList = airportPathingInstance.ConnectedAirportReference.runways;
            
            for (int i = 0; i < path.Count; i++)
            {
                TaxiPointConnection thisPathConnection = path[i];
                taxiConnectionPath.Add(thisPathConnection);
                var thisPoint = thisPathConnection.point;
                // Ungated crossing: the first interior node of an active runway whose in-bounds
                // edge partner was outside the runway (a gate push / runway walk-on). The runway
                // currently being held short of is not flagged.
                if (thisPoint.IsPointWithinRunway && i > 0 && !readback.crossedActiveRunwayUngated)
                {
                    var lastPoint = path[i - 1].point;
                    foreach (var interiorRunway in thisPoint.PointWithinRunways)
                    {
                        if (lastPoint.PointWithinRunways.Contains(interiorRunway)) continue;
                        TaxiCrossingUtilities.GetRunwayPathActivity(interiorRunway, runwaysList,
                            out var interiorStart, out var interiorEnd);
                        if (!interiorStart && !interiorEnd) continue;
                        if (outgoingRunwayPath == interiorRunway) continue;
                        readback.crossedActiveRunwayUngated = true;
                        break;
                    }
                }
                // The pending hold short is checked before the current node is examined as a new
                // hold short, so a hold short is confirmed on a later node, never on the node
                // where it opened.
                if (!string.IsNullOrEmpty(outgoingRunwayHoldShort) && outgoingRunwayPath != null)
                {
                    // in either case we want to declare our hold short, either because we've stepped onto the stated runway
                    var stepped = thisPoint.IsPointWithinRunway && thisPoint.PointWithinRunwaysContainId(outgoingRunwayHoldShort);
                    if (!stepped && i > 0)
                    {
                        // or because we crossed our target one foot out of the point within the runway
                        var previousPoint = path[i - 1].point;
                        var endpoints = outgoingRunwayPath.ReturnStartEndPoints(outgoingRunwayHoldShort, true);
                        var sP = new Vector2(endpoints[0].x, endpoints[0].z);
                        var eP = new Vector2(endpoints[1].x, endpoints[1].z);
                        var reflASP = new Vector2(previousPoint.Position.x, previousPoint.Position.z);
                        var reflACP = new Vector2(thisPoint.Position.x, thisPoint.Position.z);
                        // The step counts as reaching the runway if the XZ segment between the
                        // previous and current nodes crosses the runway's start-to-end line, even
                        // when neither node lies inside the runway polygon.
                        stepped = MathUtilities.ReturnLinesIntersect(sP, eP, reflASP, reflACP);
                    }
                    
                    // Operator precedence makes this stepped || (last node && Outgoing), so an
                    // outgoing path that ends before reaching the runway still reports its pending
                    // hold short.
                    if (stepped || i == path.Count-1 && taxiDirection == TaxiDirection.Outgoing) // or if we end exactly with
                    {
                        pathIcao.Add(outgoingRunwayHoldShort);
                        var nextIcao = thisPoint.ReturnFirstConnectionWithIcao();
                        var worldPosition = thisPoint.Position;
                        var runwayHoldShort = new RunwayHoldShort(outgoingRunwayHoldShort, nextIcao,
                            worldPosition, totalPathDistance,
                            pointsToReachRunwayHoldShort.ToList(), outgoingRunwayPath, outgoingRunwayHoldShortAtId);
                        readback.runwayHoldShorts.Add(runwayHoldShort);
                        outgoingRunwayHoldShort = string.Empty;
                        outgoingRunwayPath = null;
                        outgoingRunwayHoldShortAtId = Guid.Empty;
                        pointsToReachRunwayHoldShort.Clear();
                    }
                }
                // For an inactive runway, the same reach test places a crossing marker on the
                // first node at or across the runway. The marker is emitted later as XRW plus the
                // IdentifierStart.
                if (!string.IsNullOrEmpty(returnToRunwayString) && returnToRunwayPath != null)
                {
                    var reached = thisPoint.IsPointWithinRunway && (thisPoint.PointWithinRunwaysContainId(returnToRunwayPath.IdentifierStart) || thisPoint.PointWithinRunwaysContainId(returnToRunwayPath.IdentifierEnd));
                    if (!reached && i > 0)
                    {
                        var previousPoint = path[i - 1].point;
                        var endpoints = returnToRunwayPath.ReturnStartEndPoints(returnToRunwayPath.IdentifierStart, true);
                        var sP = new Vector2(endpoints[0].x, endpoints[0].z);
                        var eP = new Vector2(endpoints[1].x, endpoints[1].z);
                        var reflASP = new Vector2(previousPoint.Position.x, previousPoint.Position.z);
                        var reflACP = new Vector2(thisPoint.Position.x, thisPoint.Position.z);
                        reached = MathUtilities.ReturnLinesIntersect(sP, eP, reflASP, reflACP);
                    }
                    if (reached)
                    {
                        runwayCrossingsByRunway[thisPoint] = returnToRunwayString;
                        runwayCrossingsOn.Add(returnToRunwayString);
                        returnToRunwayString = string.Empty;
                        returnToRunwayPath = null;
                    }
                }
                if (thisPoint.IsRunwayHoldShort)
                {
                    var runway = thisPoint.RunwayHoldShortTarget;
                    if (runway != null)
                    {
                        // A runway is only considered when one of its two designators appears in
                        // the airport's runway list. Hold shorts whose target is missing from that
                        // list are passed silently.
                        var isActiveRunwayDirection = runwaysList.Exists(r => r.runwayIdentifier == runway.IdentifierStart);
                        var isReverseRunwayDirection = runwaysList.Exists(r => r.runwayIdentifier == runway.IdentifierEnd);
                        if (isActiveRunwayDirection || isReverseRunwayDirection)
                        {
                            TaxiCrossingUtilities.GetRunwayPathActivity(runway, runwaysList, out var isActiveStart, out var isActiveEnd);
                            if (!isActiveStart && !isActiveEnd)
                            {
                                // Each inactive runway is marked as a crossing at most once per
                                // path, through runwayCrossingsOn.
                                if (!runwayCrossingsOn.Contains(runway.IdentifierStart))
                                {
                                    returnToRunwayString = runway.IdentifierStart;
                                    returnToRunwayPath = runway;
                                }
                            }
                            else
                            {
                                // When both ends are active, the end designator is used because it
                                // is checked first.
                                var activeId = isActiveEnd ? runway.IdentifierEnd : runway.IdentifierStart;
                                if (ignoreCrossingIds.Contains(activeId))
                                {
                                    // A matching ignore entry excuses this one hold short and is
                                    // removed, so a second hold short of the same runway needs its
                                    // own entry in the list.
                                    ignoreCrossingIds.Remove(activeId);
                                }
                                else
                                {
                                    // A new active hold short replaces any pending one that was
                                    // not yet confirmed.
                                    outgoingRunwayHoldShort = activeId;
                                    outgoingRunwayPath = runway;
                                    outgoingRunwayHoldShortAtId = thisPoint.InstanceId;
                                    pointsToReachRunwayHoldShort = taxiConnectionPath.ToList();
                                }
                            }
                        }
                    }
                }
            }
            
            // Covers a path that ends exactly on the pending hold short. The in-loop final-node
            // check runs before that node opens the hold short, so the hold short is added here
            // instead.
            if (!string.IsNullOrEmpty(outgoingRunwayHoldShort) && outgoingRunwayPath != null && taxiDirection == TaxiDirection.Outgoing && path.Count > 0)
            {
                var lastPoint = path[path.Count - 1].point;
                if (lastPoint.IsRunwayHoldShort && lastPoint.InstanceId == outgoingRunwayHoldShortAtId)
                {
                    pathIcao.Add(outgoingRunwayHoldShort);
                    var nextIcao = lastPoint.ReturnFirstConnectionWithIcao();
                    var worldPosition = lastPoint.Position;
                    var runwayHoldShort = new RunwayHoldShort(outgoingRunwayHoldShort, nextIcao,
                        worldPosition, totalPathDistance,
                        pointsToReachRunwayHoldShort.ToList(), outgoingRunwayPath, outgoingRunwayHoldShortAtId);
                    readback.runwayHoldShorts.Add(runwayHoldShort);
                    outgoingRunwayHoldShort = string.Empty;
                    outgoingRunwayPath = null;
                    outgoingRunwayHoldShortAtId = Guid.Empty;
                    pointsToReachRunwayHoldShort.Clear();
                }
            }
            
            // A final hold short for the target runway itself, under either designator, is removed
            // from the list and reported through targetRunwayHasHoldShort instead.
            if (readback.runwayHoldShorts.Count > 0)
            {
                var lastHs = readback.runwayHoldShorts[^1];
                if (!string.IsNullOrEmpty(targetRunwayId) && connectedAirport.runwaysById.ContainsKey(targetRunwayId))
                {
                    var targetStartName = connectedAirport.runwaysById[targetRunwayId].runwayIdentifier;
                    var targetReverseName = connectedAirport.runwaysById[targetRunwayId].reverseRunwayIdentifier;
                    bool matchesTarget = false;
                    if (lastHs.RunwayIdentifier == targetStartName) matchesTarget = true;
                    if (lastHs.RunwayIdentifier == targetReverseName) matchesTarget = true;
                    if (matchesTarget)
                    {
                        readback.targetRunwayHasHoldShort = true;
                        readback.runwayHoldShorts.RemoveAt(readback.runwayHoldShorts.Count - 1);
                    }
                }
            }

            if (!returnPathOnly)
            {
                foreach (var hs in readback.runwayHoldShorts)
                {
                    if (verbose) EventLogger.Log("[Pathing] Hold short runway " + hs.RunwayIdentifier);
                }
                // Truncation keeps the path up to and including the first reported hold short.
                if (readback.runwayHoldShorts.Count > 0 & truncateToHoldShorts)
                    path = readback.runwayHoldShorts[0].PathToRunway;
            }

            readback.taxiConnectionPath = path.ToList();
            foreach (var pathPoint in path)
            {
                readback.taxiPointPath.Add(pathPoint.point);
                float pathNodeGCost;
                SearchNode pathSearchNode;
                // Per-node g costs must be read before the drain below clears searchNodesByPoint.
                // Nodes with no search entry get 0.
                pathNodeGCost = searchNodesByPoint.TryGetValue(pathPoint.point, out pathSearchNode) ? pathSearchNode.g : 0f;
                readback.pathNodeGCosts.Add(pathNodeGCost);
            }
            DrainSearchDictToPoolExcept(startNode, targetNode);
            ReturnSearchNodeToPool(startNode);
            ReturnSearchNodeToPool(targetNode);

            if (!returnPathOnly)
            {
                // Records a traversal on each edge used. GetDirectionCost reads these flow weights
                // in later searches, which steers later traffic with or against this direction.
                PaintConnectionFlow(path);

                // Need to find the icao order and construct the taxi route
                var taxiIcaoList = new List<string>();
                foreach (var pathPoint in path)
                {
                    // The crossing marker goes in before the node's own name, and it is added even
                    // for runway nodes whose names are excluded just below.
                    if (runwayCrossingsByRunway.TryGetValue(pathPoint.point, out var crossingRunwayId))
                        taxiIcaoList.Add("XRW" + crossingRunwayId);
                    // Each node carries the name of the edge used to reach it. Runway nodes and
                    // unnamed edges add nothing. The names are then collated by
                    // StringUtilities.CollateTaxiPath and upper-cased.
                    var icao = pathPoint.icao;
                    if (excludeIcaoPathFromRunways && pathPoint.point.IsPointWithinRunway)
                        continue;
                    if (string.IsNullOrEmpty(icao)) continue;
                    pathPoint.point.SetTaxiDirection(taxiDirection);
                    taxiIcaoList.Add(icao);
                }
                var collatedIcaoStrings = StringUtilities.CollateTaxiPath(taxiIcaoList);
                foreach (var icao in collatedIcaoStrings)
                {
                    if (verbose) EventLogger.Log(icao);
                    readback.taxiIcao.Add(icao.ToUpper());
                }
            }

            var endTime = Time.realtimeSinceStartup;
            var totalTime = endTime - startTime;
            if (verbose) EventLogger.Log($"[Pathing] Path generation took {(float)(totalTime * 1000)}ms");
            return readback;
        }
        
        /// <summary>
        /// Finds the taxiway name and side (left, right or front) of the turn-off from the given
        /// runway direction near samplePos. The turn-off path comes from RunwayTurnoffGenerator.
        /// Any exception, such as an unknown airport or runway key, returns an empty name and
        /// Front.
        /// </summary>
        public (string exitIcao, PositionUtilities.LeftRight leftRight) ReturnExitOffRunway(string airportIcao, string targetRunway, 
            Vector3 samplePos, Vector3 gatePos)
        {
            try
            {
                var airport = commonData.AirportData.AirportsByIcao[airportIcao];
                if (airport == null || airport.airportInstance?.Pathing == null)
                    return (string.Empty, PositionUtilities.LeftRight.Front);
                var runway = airport.runwaysById[targetRunway];
                var runwayPath = airport.airportInstance.Pathing.ReturnRunwayPathById(targetRunway);
                // When targetRunway names the runway's end, the extended coordinates are swapped
                // so that start is always the threshold of the requested direction.
                bool isEnd = runwayPath.IdentifierEnd == targetRunway;
                var runwayStartExpandedCoord = isEnd ? runwayPath.EndCoordExtended : runwayPath.StartCoordExtended;
                var runwayEndExpandedCoord = isEnd ? runwayPath.StartCoordExtended : runwayPath.EndCoordExtended;
                var runwayStartExpandedPos = TransformUtilities.TransformCoord(runwayStartExpandedCoord, commonData.PlayerData);
                var runwayEndExpandedPos = TransformUtilities.TransformCoord(runwayEndExpandedCoord, commonData.PlayerData);
                
                var turnoffPath = RunwayTurnoffGenerator.Generate(airportIcao,
                    targetRunway, samplePos, commonData, gatePos, 0, 0);
                
                if (turnoffPath == null || turnoffPath.Count == 0) 
                    return (string.Empty, PositionUtilities.LeftRight.Front);
                
                var taxiPointOutsideRunway = Vector3.zero;
                var taxiIcao = string.Empty;
                // The first node outside the runway after index 0 is the exit. Its name comes from
                // its connection back to the previous node, and stays empty if no named connection
                // leads there.
                for (int i = 1; i < turnoffPath.Count; i++)
                {
                    var currentTaxiPoint = turnoffPath[i];
                    var previousTaxiPoint = turnoffPath[i-1];
                    
                    if (currentTaxiPoint.IsPointWithinRunway) continue;

                    foreach (var conn in currentTaxiPoint.Connections)
                        if (!string.IsNullOrEmpty(conn.icao) && conn.endPoint == previousTaxiPoint)
                        {
                            taxiIcao = conn.icao;
                            break;
                        }
                    taxiPointOutsideRunway = currentTaxiPoint.Position;
                    break;
                }

                var exitAngle = PositionUtilities.LeftRight.Front;
                // Vector3.zero doubles as "not found", so an exit point exactly at the world
                // origin is treated as missing and reported as Front.
                if (taxiPointOutsideRunway != Vector3.zero)
                {
                    var projected = TransformUtilities.PointAlongPath(runwayEndExpandedPos, runwayStartExpandedPos, taxiPointOutsideRunway);
                    // The side is judged from the exit point's offset off the runway line,
                    // measured against the runway heading.
                    var exitVectorNormalized = (taxiPointOutsideRunway - projected).normalized;
                    var runwayVector = (runwayEndExpandedPos - runwayStartExpandedPos).normalized;
                    exitAngle = PositionUtilities.ReturnLeftRightFromVectors(runwayVector, exitVectorNormalized, false);
                }
                return (taxiIcao, exitAngle);
            }
            catch
            {
                return (string.Empty, PositionUtilities.LeftRight.Front);
            }
        }

        /// <summary>
        /// Delegates to the serialized PushbackCalculator and passes this calculator so it can
        /// query the graph.
        /// </summary>
        public List<WorldPosition> CalculatePushbackPath(List<TaxiPoint> taxiPath, Aircraft aircraft)
        {
            return pushbackCalculator.CalculatePushbackPath(taxiPath, aircraft, this);
        }
        
        public Vector3 ReturnPointInDirectionAtDistance(Vector3 startPosition, Vector3 normalizedDirection, float distance)
        {
            return startPosition + normalizedDirection * distance;
        }

        /// <summary>
        /// Linear scan over the whole graph. Because only strictly greater distances are skipped,
        /// the last of several equally near points wins. Returns null on an empty graph, and with
        /// onlyTerminus when no terminus exists.
        /// </summary>
        public TaxiPoint ReturnNearestPointToPosition(Vector3 queryPosition, bool onlyTerminus = false)
        {
            if (airportGraph.Count == 0) return null;
            TaxiPoint bestMatch = null;
            float record = float.MaxValue;
            foreach (var taxiPoint in airportGraph)
            {
                if (onlyTerminus && !taxiPoint.IsTerminus) continue;
                var distance = Vector3.Distance(taxiPoint.Position, queryPosition);
                if (distance > record) continue;
                record = distance;
                bestMatch = taxiPoint;
            }
            return bestMatch;
        }
        
        /// <summary>Hold-short nodes assigned to the given runway designator. Empty list if none.</summary>
        public List<TaxiPoint> ReturnHoldShortsForRunway(string runwayId)
        {
            var result = new List<TaxiPoint>();
            if (string.IsNullOrEmpty(runwayId)) return result;
            foreach (var tx in airportGraph)
            {
                if (!tx.IsRunwayHoldShort || tx.RunwayHoldShortTarget == null) continue;
                if (!tx.RunwayHoldShortTarget.RunwayPathContainsIdentifier(runwayId)) continue;
                result.Add(tx);
            }
            return result;
        }

        /// <summary>
        /// Walk from the nearest point to the gate along a non-branching chain, capturing every
        /// node until the first node with three or more connections (the main taxiway proper). Mirrors MarkValidPushbackPoints's walk
        /// from a terminus but returns the full walked chain (gate → junction) rather than marking flags.
        /// </summary>
        public List<TaxiPoint> WalkGateToJunction(Vector3 gatePosition, int maxSteps = 50)
        {
            // Returns null, not an empty list, when the graph is empty, so callers can tell "no
            // graph" from "no chain".
            if (airportGraph.Count == 0) return null;
            var start = ReturnNearestPointToPosition(gatePosition);
            if (start == null) return null;

            var chain = new List<TaxiPoint> { start };
            TaxiPoint prev = null;
            var current = start;
            for (int step = 0; step < maxSteps; step++)
            {
                // The chain holds at most maxSteps + 1 points. It ends early at the first node
                // with three or more connections, which is included, or at a dead end.
                if (current.Connections.Count >= 3) return chain;
                TaxiPoint next = null;
                foreach (var conn in current.Connections)
                {
                    // On the first step prev is null, so the start's first connection is taken. At
                    // a gate node this may go either way along a two-way chain.
                    if (conn.endPoint == prev) continue;
                    next = conn.endPoint;
                    break;
                }
                if (next == null) return chain;
                prev = current;
                current = next;
                chain.Add(current);
            }
            return chain;
        }
        
        /// <summary>
        /// Nearest point restricted to a half-space: points whose normalized offset has a dot with
        /// clampDir below dotClamp are skipped. With a normalized clampDir and dotClamp 0, only
        /// points within 90 degrees ahead remain. The initial record of 9999 ignores anything
        /// farther away, and ties go to the last point scanned.
        /// </summary>
        public TaxiPoint ReturnNearestPointToPositionClampDir(Vector3 queryPosition, Vector3 clampDir, float dotClamp, bool onlyTerminus = false, bool onlyInRunway = false)
        {
            if (airportGraph.Count == 0) return null;
            TaxiPoint bestMatch = null;
            float record = 9999f;
            foreach (var taxiPoint in airportGraph)
            {
                if (onlyTerminus && !taxiPoint.IsTerminus) continue;
                if (onlyInRunway && !taxiPoint.IsPointWithinRunway) continue;
                if (Vector3.Dot((taxiPoint.Position - queryPosition).normalized, clampDir) < dotClamp) continue;
                float distance = Vector3.Distance(taxiPoint.Position, queryPosition);
                if (distance > record) continue;
                record = distance;
                bestMatch = taxiPoint;
            }
            return bestMatch;
        }

        private float CalculateDirectionPreferenceCost(SearchNode currentNode, SearchNode neighbourNode, TaxiDirection direction)
        {
            var directionCost = GetDirectionCost(currentNode.point, neighbourNode.point, direction);
            return directionCost;
        }

        /// <summary>
        /// Returns the flow-based direction cost from GetDirectionCost. FindPath multiplies it by
        /// the edge length, so it acts as a cost per unit of distance.
        /// </summary>
        private float CalculateDirectionPreferenceCost(SearchNode currentNode, SearchNode neighbourNode,
            TaxiConnection forwardConn, TaxiDirection direction)
        {
            var directionCost = GetDirectionCost(currentNode.point, neighbourNode.point, forwardConn, direction);
            return directionCost;
        }

        private float CalculateAnglePreferenceCost(SearchNode parentNode, SearchNode currentNode, SearchNode neighbor)
        {
            if (parentNode == null) return 0.0f;
            var dirToCurrent = (currentNode.point.Position - parentNode.point.Position).normalized;
            return CalculateAnglePreferenceCost(true, dirToCurrent, currentNode.point.Position, neighbor.point.Position);
        }

        /// <summary>
        /// Turn cost for going from the incoming direction to the neighbour. Up to the cap, the
        /// cost rises linearly to AngleCost.x. For example, with a cap of 90, 45 degrees costs 0.5
        /// × AngleCost.x. Past the cap it grows steeply: at 135 degrees, over = 0.5, smooth = 0.5,
        /// and the amplifier is 1 + 4 × 0.25 = 2, giving 2 × lerp(x, y, 0.5) + 200 × 0.5. A full
        /// U-turn costs 5 × AngleCost.y + 200 with the default settings.
        /// </summary>
        private float CalculateAnglePreferenceCost(bool hasParent, Vector3 dirToCurrent,
            Vector3 currentPos, Vector3 neighborPos)
        {
            if (!hasParent) return 0.0f;
            var dirToNeighbor = (neighborPos - currentPos).normalized;
            float deviationDeg = Mathf.Abs(Vector3.Angle(dirToCurrent, dirToNeighbor));
            // Clamped to at least 1 so the divisions below never divide by zero.
            float cap = Mathf.Max(1f, preferredMaxTurnAngleDeg);

            if (deviationDeg <= cap)
            {
                // Sub-threshold: linear (matches legacy behaviour, so fitting geometry keeps its small wander)
                float linearT = deviationDeg / cap;
                return pathingCostAsset.AngleCost.x * linearT;
            }

            // Over-cap: smoothstep ramp from uncurved to U-turn, plus an exponential edge-amplifier and a flat shove
            var over = Mathf.Clamp01((deviationDeg - cap) / (180f - cap));
            var smooth = over * over * (3f - 2f * over);
            var baseCost = Mathf.Lerp(pathingCostAsset.AngleCost.x, pathingCostAsset.AngleCost.y, smooth);
            var amplifier = 1f + overCapMultiplier * over * over;
            return baseCost * amplifier + hardTurnPenalty * over;
        }
        
        private float CalculateRunwayExitCost(SearchNode currentNode, SearchNode neighbor, Vector3 outgoingDir)
        {
            return CalculateRunwayExitCost(currentNode.point, neighbor.point,
                currentNode.point.Position, neighbor.point.Position, outgoingDir);
        }

        /// <summary>
        /// A flat RunwayExitCost for any runway-to-runway edge whose direction does not point along
        /// outgoingDir, including edges at exactly 90 degrees. Edges that touch a non-runway node
        /// cost nothing.
        /// </summary>
        private float CalculateRunwayExitCost(TaxiPoint currentPoint, TaxiPoint neighborPoint,
            Vector3 currentPos, Vector3 neighborPos, Vector3 outgoingDir)
        {
            if (!currentPoint.IsPointWithinRunway) return 0.0f;
            if (!neighborPoint.IsPointWithinRunway) return 0.0f;
            var forwardDir = (neighborPos - currentPos).normalized;
            var alignment = Vector3.Dot(forwardDir, outgoingDir);
            return alignment <= 0.0f ? pathingCostAsset.RunwayExitCost : 0;
        }

        // Discourage edges between two runway nodes that run along the nearest runway's heading.
        // The surcharge is scaled by alignment, so lengthwise travel on the runway surface is
        // penalised while transverse edges (crossings) pass through untouched.
        private float CalculateRunwayTraversalPenalty(SearchNode currentNode, SearchNode neighbor)
        {
            var a = currentNode.point;
            var b = neighbor.point;
            var aPos = a.Position;
            var bPos = b.Position;
            return CalculateRunwayTraversalPenalty(a, b, aPos, bPos, Vector3.Distance(aPos, bPos));
        }

        /// <summary>
        /// Only edges with both ends inside a runway are charged, measured against the heading of
        /// the runway line nearest to a. Abs makes the two directions equal. Above the threshold
        /// the multiplier climbs from 1 to 51. For example, with a threshold of 0.8 and an
        /// alignment of 0.9, t = 0.5, so a 10 m edge costs 10 × (RunwayCost + RunwayExitCost) × 26.
        /// </summary>
        private float CalculateRunwayTraversalPenalty(TaxiPoint a, TaxiPoint b, Vector3 aPos, Vector3 bPos, float distAB)
        {
            if (!a.IsPointWithinRunway || !b.IsPointWithinRunway) return 0.0f;

            if (!TryGetNearestRunwayDir(aPos, out var refRunwayDir)) return 0.0f;
            var edgeDir = (bPos - aPos).normalized;
            var alignment = Mathf.Abs(Vector3.Dot(refRunwayDir, edgeDir));
            if (alignment <= pathingCostAsset.RunwayLengthwiseAlignmentThreshold) return 0.0f;

            var t = Mathf.InverseLerp(pathingCostAsset.RunwayLengthwiseAlignmentThreshold, 1.0f, alignment);
            var costPerMeter = pathingCostAsset.RunwayCost + pathingCostAsset.RunwayExitCost;
            return distAB * costPerMeter * (50f * t + 1f);
        }

        // Penalty for reaching a hold short node of an active runway
        private float CalculateActiveRunwayCrossingPenalty(SearchNode neighbor)
        {
            // A flat charge on entering any hold short whose target runway TaxiCrossingUtilities
            // reports as active. Leaving the hold short costs nothing extra.
            if (!neighbor.point.IsRunwayHoldShort) return 0.0f;
            var runwayPath = neighbor.point.RunwayHoldShortTarget;
            if (runwayPath == null) return 0.0f;
            
            var connectedRunways = airportPathingInstance.ConnectedAirportReference.runways;
            return TaxiCrossingUtilities.IsRunwayPathActive(runwayPath, connectedRunways)
                ? pathingCostAsset.ActiveRunwayCrossingCost
                : 0.0f;
        }

        private float CalculateSandwichedHoldShortPenalty(SearchNode neighbor)
        {
            if (!neighbor.point.IsRunwayHoldShort || !neighbor.point.IsSandwichedHoldShort) return 0.0f;
            return pathingCostAsset.SandwichedHoldShortPenalty;
        }

        /// <summary>
        /// Discourages routes through gate nodes. The destination gate itself is exempt, so a path
        /// can still end at a gate.
        /// </summary>
        private float CalculateGatePassThroughPenalty(SearchNode neighbor, SearchNode targetNode)
        {
            if (!neighbor.point.IsGate)
                return 0f;
            if (neighbor.point == targetNode.point)
                return 0f;
            return pathingCostAsset.GatePassThroughPenalty;
        }

        // Nearest runway to `pos` by distance to the runway's primary axis line.
        // Works for any node within the runway surface (or polygon-bounded), no
        // hold-short contact required, this allows penalties downstream of the runway
        // crossing.
        private bool TryGetNearestRunwayDir(Vector3 pos, out Vector3 runwayDir)
        {
            using var _ = InjectionTelemetry.MarkerFindPathRunwayDir.Auto();
            runwayDir = Vector3.zero;
            if (airportPathingInstance == null || airportPathingInstance.RunwayPaths == null) return false;
            float bestSqDist = float.MaxValue;
            Vector3 bestDir = Vector3.zero;
            var runwayPaths = airportPathingInstance.RunwayPaths;
            for (int i = 0; i < runwayPaths.Count; i++)
            {
                var rp = runwayPaths[i];
                rp.ReturnStartEndPoints(rp.IdentifierStart, true, out var startPos, out var endPos);
                var proj = TransformUtilities.PointAlongPath(startPos, endPos, pos);
                var sqDist = (pos - proj).sqrMagnitude;
                if (sqDist >= bestSqDist) continue;
                bestSqDist = sqDist;
                bestDir = (endPos - startPos).normalized;
            }
            if (bestSqDist == float.MaxValue) return false;
            runwayDir = bestDir;
            return true;
        }
        
        /// <summary>
        /// A* from startNode to targetNode with lazy deletion: improved nodes are pushed again, and
        /// stale heap entries are skipped when popped because their point is already closed. g is
        /// the distance plus the mode's extra costs, and h is the straight-line distance to the
        /// target. Returns null when the heap empties without reaching the target.
        /// </summary>
        private List<TaxiPointConnection> FindPath(SearchNode startNode, SearchNode targetNode, TaxiDirection direction
            , PathingSearchType searchType, Vector3 outgoingDir)
        {
            using var findPathMarker = InjectionTelemetry.MarkerTaxiFindPath.Auto();
            var swGate = InjectionTelemetry.Gate ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
            // The scratch structures are shared fields, so every search starts by clearing them.
            // Registering the target here makes the neighbour lookup reuse targetNode, so its g
            // and parent are the ones RetracePath reads.
            searchNodesByPoint.Clear();
            searchNodesByPoint[startNode.point] = startNode;
            searchNodesByPoint[targetNode.point] = targetNode;
            startNode.g = 0.0f;

            aStarHeap.Clear();
            aStarOpenPoints.Clear();
            aStarClosedSet.Clear();

            AStarHeapPush(startNode);
            aStarOpenPoints.Add(startNode.point);

            var targetPos = targetNode.point.Position;
            var preferForward = direction == TaxiDirection.Outgoing;

            while (aStarHeap.Count > 0)
            {
                var currentNode = AStarHeapPop();
                if (aStarClosedSet.Contains(currentNode.point)) continue; // stale entry
                aStarOpenPoints.Remove(currentNode.point);
                aStarClosedSet.Add(currentNode.point);

                if (currentNode.point == targetNode.point)
                {
                    targetNode.parentNode = currentNode.parentNode;
                    List<TaxiPointConnection> path;
                    using (InjectionTelemetry.MarkerFindPathRetrace.Auto())
                        path = RetracePath(startNode, targetNode);
                    LogIfSlowFindPath(swGate);
                    return path;
                }

                var currentPos = currentNode.point.Position;
                var parentNode = currentNode.parentNode;
                var hasParent = parentNode != null;
                var dirToCurrent = hasParent
                    ? (currentPos - parentNode.point.Position).normalized
                    : Vector3.zero;

                using (InjectionTelemetry.MarkerFindPathNeighborLoop.Auto())
                {
                    foreach (var neighbor in currentNode.point.Connections)
                    {
                        // Outgoing searches never enter any gate node. This includes a gate that
                        // is the target itself, so an outgoing search to a gate returns no path.
                        if (preferForward && neighbor.endPoint.IsGate) continue;

                        SearchNode neighbourNode;
                        if (!searchNodesByPoint.TryGetValue(neighbor.endPoint, out neighbourNode))
                        {
                            // Nodes are created lazily on first sight with g = float.MaxValue. The
                            // icao of the connection used to reach the node is stored on it.
                            neighbourNode = RentSearchNode(neighbor.endPoint, neighbor.icao);
                            searchNodesByPoint.Add(neighbor.endPoint, neighbourNode);
                        }

                        var neighbourPoint = neighbourNode.point;
                        if (aStarClosedSet.Contains(neighbourPoint)) continue;

                        var hasOpen = aStarOpenPoints.Contains(neighbourPoint);
                        var neighborPos = neighbourPoint.Position;
                        var distToNeighbor = Vector3.Distance(currentPos, neighborPos);

                        float cost = 0.0f;
                        using (InjectionTelemetry.MarkerFindPathCostCalc.Auto())
                        {
                            switch (searchType)
                            {
                                case PathingSearchType.ShortestPath:
                                    cost += CalculateAnglePreferenceCost(hasParent, dirToCurrent, currentPos, neighborPos);
                                    break;
                                case PathingSearchType.DirectionOnly:
                                    cost += distToNeighbor * CalculateDirectionPreferenceCost(currentNode, neighbourNode, neighbor, direction);
                                    break;
                                case PathingSearchType.AngleOnly:
                                    cost += CalculateAnglePreferenceCost(hasParent, dirToCurrent, currentPos, neighborPos);
                                    break;
                                case PathingSearchType.RunwayExit:
                                    cost += distToNeighbor * CalculateDirectionPreferenceCost(currentNode, neighbourNode, neighbor, direction);
                                    cost += CalculateRunwayExitCost(currentNode.point, neighbourNode.point, currentPos, neighborPos, outgoingDir);
                                    break;
                                case PathingSearchType.DirectionAndAngle:
                                default:
                                    cost += distToNeighbor * CalculateDirectionPreferenceCost(currentNode, neighbourNode, neighbor, direction);
                                    cost += CalculateAnglePreferenceCost(hasParent, dirToCurrent, currentPos, neighborPos);
                                    break;
                            }
                            if (searchType != PathingSearchType.ShortestPath)
                            {
                                cost += CalculateRunwayTraversalPenalty(currentNode.point, neighbourNode.point, currentPos, neighborPos, distToNeighbor);
                                cost += CalculateActiveRunwayCrossingPenalty(neighbourNode);
                                cost += CalculateSandwichedHoldShortPenalty(neighbourNode);
                                cost += CalculateGatePassThroughPenalty(neighbourNode, targetNode);
                                // While armed and before expiry, each step into a listed node adds
                                // 10000, which makes the search route around those nodes whenever
                                // any alternative exists.
                                if (rerouteAvoidNodes != null && Time.time < rerouteAvoidExpiry
                                    && rerouteAvoidNodes.Contains(neighbourNode.point.InstanceId))
                                    cost += rerouteAvoidPenalty;
                            }
                        }

                        var newMovementCost = currentNode.g + distToNeighbor + cost;
                        // A node not yet in the open set is always accepted, because it is new and
                        // its g is still MaxValue. An open node is only updated when the new cost
                        // is strictly lower.
                        if (newMovementCost >= neighbourNode.g && hasOpen) continue;

                        neighbourNode.g = newMovementCost;
                        neighbourNode.h = Vector3.Distance(neighborPos, targetPos);
                        neighbourNode.parentNode = currentNode;
                        // The node's name tracks the edge of its current best parent, so it
                        // changes whenever a cheaper route into the node is found.
                        neighbourNode.icao = neighbor.icao;

                        AStarHeapPush(neighbourNode);
                        if (!hasOpen) aStarOpenPoints.Add(neighbourNode.point);
                    }
                }
            }

            LogIfSlowFindPath(swGate);
            return null;
        }

        /// <summary>
        /// Does nothing while InjectionTelemetry.Gate is off, in which case swStart is 0. Otherwise
        /// it logs searches slower than 15 ms along with the graph size.
        /// </summary>
        private void LogIfSlowFindPath(long swStart)
        {
            if (!InjectionTelemetry.Gate) return;
            var msFind = (System.Diagnostics.Stopwatch.GetTimestamp() - swStart) * 1000.0 /
                         System.Diagnostics.Stopwatch.Frequency;
            if (msFind > 15.0)
                UnityEngine.Debug.Log($"[FindPath] slow: {msFind:F1}ms graph={airportGraph.Count}nodes");
        }

        /// <summary>
        /// Walks parent links from the target back to the start into the shared pathTraceScratch
        /// list, so the result is only valid until the next trace. guard limits the walk to one
        /// more step than the number of search nodes. A broken or looping chain returns a list
        /// holding only the start node.
        /// </summary>
        private List<SearchNode> CreatePathTrace(SearchNode startNode, SearchNode targetNode)
        {
            List<SearchNode> path = pathTraceScratch;
            path.Clear();
            SearchNode parentNode = targetNode;
            int guard = searchNodesByPoint.Count + 1;
            // Pop-time invalidation should make cycles impossible, but bail out if the parent chain
            // walks more steps than the scratch dictionary has nodes — odds are all the nodes
            // associated with the path were cyclic. Break out of it!
            while (parentNode.point != startNode.point)
            {
                path.Add(parentNode);
                parentNode = parentNode.parentNode;
                if (parentNode == null || --guard <= 0)
                {
                    EventLogger.Log("[Pathing] Path trace failed — null or cyclic parent chain");
                    path.Clear();
                    path.Add(startNode);
                    return path;
                }
            }
            path.Add(startNode);

            return path;
        }

        /// <summary>
        /// Reverses the trace in place to start-to-target order, then copies each node's point and
        /// incoming edge name. The start's name is empty, because it is rented with string.Empty.
        /// </summary>
        private List<TaxiPointConnection> RetracePath(SearchNode startNode, SearchNode endNode)
        {
            var pathNodes = CreatePathTrace(startNode, endNode);
            pathNodes.Reverse();

            List<TaxiPointConnection> connections = new List<TaxiPointConnection>();
            foreach (var pathNode in pathNodes)
            {
                TaxiPointConnection conn = new TaxiPointConnection(pathNode.point, pathNode.icao);
                connections.Add(conn);
            }

            return connections;
        }

        // Reroute/validation helper. Caller adds every point of the dead taxiway run to the HashSet;
        // the next FindPath gets +rerouteAvoidPenalty per touch of any of those instanceIds and
        // routes around. Cleared automatically after the configured lifetime via Time.time compare.
        public void ArmRerouteAvoidance(HashSet<System.Guid> nodes, float lifetimeSeconds)
        {
            rerouteAvoidNodes = nodes;
            rerouteAvoidExpiry = Time.time + lifetimeSeconds;
        }

        public void DisarmRerouteAvoidance()
        {
            rerouteAvoidNodes = null;
        }

        /// <summary>
        /// Marks flow on each consecutive edge of the path. A missing connection between two
        /// neighbouring path nodes is skipped.
        /// </summary>
        private void PaintConnectionFlow(List<TaxiPointConnection> path)
        {
            for (int i = 0; i < path.Count - 1; i++)
            {
                var conn = path[i].point.ReturnConnectionTo(path[i + 1].point);
                conn?.ClaimFlow();
            }
        }
        
        private int GetDirectionCost(TaxiPoint point, TaxiPoint neighbour, TaxiDirection preferDirection)
        {
            var forwardConn = point.ReturnConnectionTo(neighbour);
            return GetDirectionCost(point, neighbour, forwardConn, preferDirection);
        }

        // Path penalty based on inbound/outbound based on flow traffic. Time (int) weighted so a
        // single traversal by an aircraft doesnt flip the edge's direction; flow weight stacks up with
        // repeated traversals within a short timeframe.
        private int GetDirectionCost(TaxiPoint point, TaxiPoint neighbour, TaxiConnection forwardConn, TaxiDirection preferDirection)
        {
            var backConn = point.ReturnReverseConnection(neighbour);
            var now = Time.time;
            var forwardWeight = forwardConn != null ? forwardConn.FlowWeight(now) : 0f;
            var reverseWeight = backConn != null ? backConn.FlowWeight(now) : 0f;
            var diff = forwardWeight - reverseWeight;
            if (Mathf.Abs(diff) < 0.5f) return pathingCostAsset.DirectionCostNone;
            if (diff > 0f) return pathingCostAsset.DirectionCostSame;
            var amount = Mathf.Clamp01(reverseWeight / 3f);
            return Mathf.RoundToInt(Mathf.Lerp(pathingCostAsset.DirectionCostNone, pathingCostAsset.DirectionCostNotSame, amount));
        }
        
        #region Cleanup
        private void OnDestroy()
        {
            ClearPath();
        }
        /// <summary>
        /// Empties the existing graph list in place, so a read-only wrapper handed out earlier sees
        /// it empty. The cached wrapper is then dropped so the next access rebuilds it.
        /// </summary>
        public void ClearPath()
        {
            airportGraph.Clear();
            searchNodesByPoint.Clear();
            airportGraphRO = null;
        }

        /// <summary>
        /// Sift-up insert into the binary min-heap held in a List, where the parent of index i is
        /// (i - 1) / 2. f and h are copied at push time, so a later g change needs a fresh push,
        /// and the old entry turns stale.
        /// </summary>
        private void AStarHeapPush(SearchNode node)
        {
            aStarHeap.Add(new AStarHeapEntry { f = node.F, h = node.h, node = node });
            var index = aStarHeap.Count - 1;
            while (index > 0)
            {
                var parent = (index - 1) >> 1;
                if (!AStarHeapLess(aStarHeap[index], aStarHeap[parent])) break;
                var swap = aStarHeap[index];
                aStarHeap[index] = aStarHeap[parent];
                aStarHeap[parent] = swap;
                index = parent;
            }
        }

        /// <summary>
        /// Removes the root and sifts the moved last entry down to restore heap order. The heap
        /// must not be empty, because reading index 0 of an empty list throws.
        /// </summary>
        private SearchNode AStarHeapPop()
        {
            var top = aStarHeap[0].node;
            var last = aStarHeap.Count - 1;
            if (last == 0)
            {
                aStarHeap.RemoveAt(0);
                return top;
            }
            aStarHeap[0] = aStarHeap[last];
            aStarHeap.RemoveAt(last);
            var count = aStarHeap.Count;
            var index = 0;
            while (true)
            {
                var left = (index << 1) + 1;
                var right = left + 1;
                var smallest = index;
                if (left < count && AStarHeapLess(aStarHeap[left], aStarHeap[smallest])) smallest = left;
                if (right < count && AStarHeapLess(aStarHeap[right], aStarHeap[smallest])) smallest = right;
                if (smallest == index) break;
                var swap = aStarHeap[index];
                aStarHeap[index] = aStarHeap[smallest];
                aStarHeap[smallest] = swap;
                index = smallest;
            }
            return top;
        }

        /// <summary>
        /// Orders by f, and on equal f prefers the smaller h, the entry nearer the target. This
        /// breaks ties toward finishing the search sooner.
        /// </summary>
        private static bool AStarHeapLess(in AStarHeapEntry a, in AStarHeapEntry b)
        {
            if (a.f < b.f) return true;
            if (a.f > b.f) return false;
            return a.h < b.h;
        }

        /// <summary>
        /// Reuses a pooled node when one is available, and resets every search field so no cost or
        /// parent carries over from an earlier search.
        /// </summary>
        private SearchNode RentSearchNode(TaxiPoint point, string icao)
        {
            var node = searchNodePool.Count > 0 ? searchNodePool.Pop() : new SearchNode(point, icao);
            node.point = point;
            node.icao = icao;
            node.g = float.MaxValue;
            node.h = 0f;
            node.parentNode = null;
            return node;
        }

        /// <summary>
        /// Clears the references so pooled nodes do not keep graph points alive. g and h are reset
        /// later by RentSearchNode.
        /// </summary>
        private void ReturnSearchNodeToPool(SearchNode node)
        {
            if (node == null) return;
            node.point = null;
            node.parentNode = null;
            node.icao = null;
            searchNodePool.Push(node);
        }

        /// <summary>
        /// Returns every node from the last search to the pool except the two passed in. The caller
        /// returns those itself, so no node is pushed twice.
        /// </summary>
        private void DrainSearchDictToPoolExcept(SearchNode keepStart, SearchNode keepTarget)
        {
            foreach (var node in searchNodesByPoint.Values)
            {
                if (node == keepStart || node == keepTarget) continue;
                node.point = null;
                node.parentNode = null;
                node.icao = null;
                searchNodePool.Push(node);
            }
            searchNodesByPoint.Clear();
        }
        #endregion object pooling
        

        #region AStar
        /// <summary>
        /// Per-search state for one graph point: g is the cost so far, h is the straight-line
        /// estimate to the target, parentNode is the best predecessor, and icao is the name of the
        /// edge used to arrive.
        /// </summary>
        private class SearchNode
        {
            public string icao;
            public TaxiPoint point;
            public float h;
            public SearchNode parentNode;
            public float F => h + g;
            public float g = float.MaxValue; // received from point.distance to now
            
            public SearchNode(TaxiPoint point, string icao)
            {
                this.point = point;
                this.icao = icao;
            }
        }

        /// <summary>
        /// One step of a result path: the point plus the name of the edge taken to reach it.
        /// invalidConnection is the default value, with a null point and a null name.
        /// </summary>
        public struct TaxiPointConnection
        {
            public TaxiPoint point;
            public string icao;
            public static TaxiPointConnection invalidConnection = new TaxiPointConnection();
            
            public TaxiPointConnection (TaxiPoint point, string icao)
            {
                this.point = point;
                this.icao = icao;
            }
        }
        #endregion A Star


        #region Runway Hold Short Allocations
        private class WeightedRunwayExitPath
        {
            public List<TaxiPointConnection> path;
            public TaxiPointConnection exitPoint;
            public float startPointDistFromPlayer;
            public int weight;
            public PositionUtilities.LeftRight leftRight;

            public WeightedRunwayExitPath(List<TaxiPointConnection> path, TaxiPointConnection exitPoint, float startPointDistFromPlayer, int weight, PositionUtilities.LeftRight leftRight)
            {
                this.path = path;
                this.exitPoint = exitPoint;
                this.startPointDistFromPlayer = startPointDistFromPlayer;
                this.weight = weight;
                this.leftRight = leftRight;
            }
            
            /// <summary>
            /// Skips path entries until one equals exitPoint by default struct equality, which
            /// compares both point and name. From there it returns the first non-empty name.
            /// Returns empty if exitPoint is not in the path or no later entry is named.
            /// </summary>
            public string ReturnFirstPathEntryWithIcao()
            {
                bool entryHit = false;
                foreach (var conn in path)
                {
                    if (!entryHit)
                    {
                        if (!conn.Equals(exitPoint)) continue;
                        entryHit = true; 
                    }
                    if (!string.IsNullOrEmpty(conn.icao))
                        return conn.icao;
                }
                return string.Empty;
            }
        }
        #endregion Runway Hold Short Allocations
        
        
        #region Pathways
        private AirportPathing airportPathingInstance;
        private Airport connectedAirport;
        private RunwayPath targetDepartureRunwayPath;
        private TaxiPoint debugRunwayExitPoint;
        private HashSet<System.Guid> rerouteAvoidNodes;
        private float rerouteAvoidExpiry;
        /// <summary>
        /// Large enough to outweigh ordinary distance and turn costs, so avoided nodes are used
        /// only when no other route exists.
        /// </summary>
        private const float rerouteAvoidPenalty = 10000f;

        private List<TaxiPoint> airportGraph = new List<TaxiPoint>();
        /// <summary>
        /// Scratch collections for FindPath, preallocated for 512 entries and reused by every
        /// search, so a query does not allocate them again.
        /// </summary>
        private Dictionary<TaxiPoint, SearchNode> searchNodesByPoint = new Dictionary<TaxiPoint, SearchNode>(512);
        private List<AStarHeapEntry> aStarHeap = new List<AStarHeapEntry>(512);
        private HashSet<TaxiPoint> aStarOpenPoints = new HashSet<TaxiPoint>(512);
        private HashSet<TaxiPoint> aStarClosedSet = new HashSet<TaxiPoint>(512);
        private Stack<SearchNode> searchNodePool = new Stack<SearchNode>(512);
        private List<SearchNode> pathTraceScratch = new List<SearchNode>(64);

        // A* binary min-heap entry. (f, h) packed so the comparator reads both fields without
        // chasing the SearchNode reference for every comparison.
        private struct AStarHeapEntry
        {
            public float f;
            public float h;
            public SearchNode node;
        }
        
        public struct TaxiPointsByDistance
        {
            public TaxiPoint taxiPoint;
            public float distance;
            
            public TaxiPointsByDistance(TaxiPoint taxiPoint, float distance)
            {
                this.taxiPoint = taxiPoint;
                this.distance = distance;
            }
        }
        
        public class DebugPath
        {
            public float startTime;
            public List<TaxiPointConnection> path = new List<TaxiPointConnection>();
            
            public DebugPath(List<TaxiPointConnection> path)
            {
                this.path = path;
                startTime = Time.time;
            }
        }

        private List<TaxiPoint> debugDrawMarkedPointsStart = new List<TaxiPoint>();
        private List<TaxiPoint> debugDrawMarkedPointsEnd = new List<TaxiPoint>();
        #endregion Pathways

        #region Debug
        
        #region Routing Preferences
        /// <summary>
        /// Turn angle up to which the angle cost stays linear. Above it,
        /// CalculateAnglePreferenceCost switches to the steep ramp.
        /// </summary>
        [Range(70f, 140f)] [SerializeField] private float preferredMaxTurnAngleDeg = 90f;
        /// <summary>
        /// Scales the quadratic amplifier on turns past the cap. At 4, a U-turn's base cost is
        /// multiplied by 5.
        /// </summary>
        [Range(1f, 50f)] [SerializeField] private float overCapMultiplier = 4f;
        /// <summary>
        /// Flat extra cost added in proportion to how far a turn exceeds the cap, reaching its full
        /// value for a U-turn.
        /// </summary>
        [Range(0f, 2000f)] [SerializeField] private float hardTurnPenalty = 200f;
        #endregion Routing Preferences

        #region Gizmos Visualization
        [SerializeField] private bool drawPathTree = true;
        [SerializeField] private bool showFlowArrows = true;
        [SerializeField] private bool showHoldShortNodes = true;
        [Range(1, 10)] [SerializeField] private float scaleNodes = 3f;
        [SerializeField] private bool showPathIcao;
        [SerializeField] private bool showPathType;
        [SerializeField] private bool showGateConnections;
        [SerializeField] private bool showTerminusNodes;
        [SerializeField] private bool showRunwayDebugIndices;
        [SerializeField] private bool showHoldShortIcao;
        [SerializeField] private bool showValidPushbackNodes;
        [SerializeField] private AirportPathing debugPathingInstance;
        #endregion Gizmos Visualization
        
        #region PathSelection Gizmos Debug
        [SerializeField] private bool showRunwaySelectionPaths;
        [SerializeField] private bool showSelectionEntryPoints = true;
        [SerializeField] private bool showSelectionCostLabels = true;
        [Range(1f, 5f)] [SerializeField] private float selectionPathThickness = 2f;
        [Range(2f, 8f)] [SerializeField] private float selectionHoldShortScale = 4f;
        [SerializeField] private string debugAircraftCallsign = "";

        [SerializeField]
        [Tooltip("Override runway target (e.g. '16C'). Leave empty to use aircraft's assigned runway.")]
        private string debugTargetRunway = "";
        #endregion PathTreeGizmos Debug
        
        #region A Star Gizmos Debug Toggles
        [SerializeField] private bool showAStarDebug;
        [SerializeField] private bool showAStarExploredNodes;
        [SerializeField] private bool showAStarEdgeCostBreakdown;
        [SerializeField] private bool showAStarCostLabels = true;
        [Range(1f, 8f)] [SerializeField] private float aStarDebugNodeScale = 3f;
        #endregion A Star Gizmos Debug Toggles
        
        #endregion
    }
}
