using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pathing
{
    /// <summary>
    /// Represents a runway and logic for navigating along it, including separation considerations.
    /// </summary>
    public class RunwayPath
    {
        public List<TaxiPoint> TerminusPointsInRunway { get; private set; } = new List<TaxiPoint>();
        public List<TaxiPoint> AllPointsInRunway { get; private set; } = new List<TaxiPoint>();


        public List<TaxiPoint> AllPointsInRunwayExtendedStart { get; private set; } = new List<TaxiPoint>();
        public List<TaxiPoint> TerminusPointsInRunwayExtendedStart { get; private set; } = new List<TaxiPoint>();
        

        public List<TaxiPoint> AllPointsInRunwayExtendedEnd { get; private set; } = new List<TaxiPoint>();
        public List<TaxiPoint> TerminusPointsInRunwayExtendedEnd { get; private set; } = new List<TaxiPoint>();

        public RunwayDetails RunwayDetailsStart { get; private set; }
        public RunwayDetails RunwayDetailsEnd { get; private set; }

        public PlayerData PlayerData { get; private set; }

        public WorldCoordinate StartCoord { get; private set; }
        public WorldCoordinate StartCoordExtended { get; private set; }

        public WorldCoordinate EndCoord { get; private set; }
        public WorldCoordinate EndCoordExtended { get; private set; }
        
        public string IdentifierStart { get; private set; }
        public string IdentifierEnd { get; private set; }

        public int WidthFeet { get; private set; }
        
        // Returns the "number" identifier for the runway to be plugged into UI elements
        public string DrawerLabel() => RunwayDetailsStart.runwayIdentifier;
        
        public void AssignTaxiPointsWithinRunways(List<TaxiPoint> allPoints)
        {
            // ReturnStartEndPoints is called twice here. The two calls return the extended start
            // and end oriented from IdentifierStart, so runwayP1 is the extended start and
            // runwayP2 is the extended end.
            var runwayP1 = ReturnStartEndPoints(IdentifierStart, true)[0];
            var runwayP2 = ReturnStartEndPoints(IdentifierStart, true)[1];
            
            // Add all points on the runway
            foreach (var pt in allPoints)
            {
                // This first pass must run before the extended-threshold passes, because those
                // only re-test points already in AllPointsInRunway.
                if (PositionUtilities.ReturnPointWithinRectangle(pt.Position, runwayP1, runwayP2, WidthFeet))
                {
                    AllPointsInRunway.Add(pt);
                    if (pt.IsTerminus)
                    {
                        TerminusPointsInRunway.Add(pt);
                    }
                    // Running this method more than once adds duplicates to every list and calls
                    // AddPointWithinRunway again, because nothing clears the lists first.
                    pt.AddPointWithinRunway(this);
                }
            }

            if (RunwayDetailsStart.HasExtendedThreshold)
            {
                // Index 0 of the non-extended pair for IdentifierStart is the regular start, so
                // this rectangle covers the area between the extended and regular start.
                var runwayStartP2 = ReturnStartEndPoints(IdentifierStart, false)[0];
                
                foreach (var pt in AllPointsInRunway)
                {
                    if (PositionUtilities.ReturnPointWithinRectangle(pt.Position, runwayP1, runwayStartP2, WidthFeet))
                    {
                        AllPointsInRunwayExtendedStart.Add(pt);
                        if (pt.IsTerminus)
                        {
                            TerminusPointsInRunwayExtendedStart.Add(pt);
                        }
                        
                        pt.SetPointWithinRunwayExtended();
                    }    
                }
            }
            
            if (RunwayDetailsEnd.HasExtendedThreshold)
            {
                // Oriented from IdentifierEnd, index 0 is the regular end, so this rectangle
                // covers the displaced area at the far end.
                var runwayEndP1 = ReturnStartEndPoints(IdentifierEnd, false)[0];
                
                foreach (var pt in AllPointsInRunway)
                {
                    if (PositionUtilities.ReturnPointWithinRectangle(pt.Position, runwayP2, runwayEndP1, WidthFeet))
                    {
                        AllPointsInRunwayExtendedEnd.Add(pt);
                        if (pt.IsTerminus)
                        {
                            TerminusPointsInRunwayExtendedEnd.Add(pt);
                        }
                        pt.SetPointWithinRunwayExtended();
                    }    
                }
            }
            
            // Debug indices are set only in the editor. They cover every point passed in, not just
            // runway points, ranked by distance from the extended start.
            if (!Application.isEditor) return;
            
            int index = 0;
            // Sort the entire list by closest point to the start of the runway, and set debugRunwayIndex
            foreach (var pt in allPoints.OrderBy(p => Vector3.Distance(p.Position, runwayP1)).ToList())
            {
                pt.debugRunwayIndex = ++index; // Incrementally assign the index after sorting
            }
        }
        
        public void SetRunwayData(RunwayDetails runwayDetailsStart, RunwayDetails runwayDetailsEnd, PlayerData playerData)
        {
            RunwayDetailsStart = runwayDetailsStart;
            RunwayDetailsEnd = runwayDetailsEnd;
            PlayerData = playerData;
            
            // SetRunwayData or SetSingleEndRunwayData must run before any other method, because
            // they set PlayerData and the coordinates used everywhere.
            StartCoordExtended = RunwayDetailsStart.ReturnStartCoord(true);
            StartCoord = RunwayDetailsStart.ReturnStartCoord();
            // The far end is taken from the opposite runway's own start coordinate.
            EndCoordExtended = RunwayDetailsEnd.ReturnStartCoord(true);
            EndCoord = RunwayDetailsEnd.ReturnStartCoord();
            
            IdentifierStart = RunwayDetailsStart.runwayIdentifier;
            IdentifierEnd = RunwayDetailsEnd.runwayIdentifier;
            
            WidthFeet = RunwayDetailsStart.widthFeet;
            
        }

        /// <summary>
        /// Sets runway data using a single runway entry (both ends use same coords/identifier).
        /// </summary>
        public void SetSingleEndRunwayData(RunwayDetails runwayDetails, PlayerData playerData)
        {
            RunwayDetailsStart = runwayDetails;
            RunwayDetailsEnd = runwayDetails;
            PlayerData = playerData;
            
            StartCoordExtended = runwayDetails.ReturnStartCoord(true);
            StartCoord = runwayDetails.ReturnStartCoord();
            // Both end coordinates use ReturnEndCoord, so for a single-entry runway the extended
            // end and the regular end are the same point.
            EndCoordExtended = runwayDetails.ReturnEndCoord();
            EndCoord = runwayDetails.ReturnEndCoord();
            
            IdentifierStart = runwayDetails.runwayIdentifier;
            // Falls back to the start identifier when no reverse identifier is given. In that case
            // both identifiers match, and the lookups treat every request as the start.
            IdentifierEnd = !string.IsNullOrEmpty(runwayDetails.reverseRunwayIdentifier)
                ? runwayDetails.reverseRunwayIdentifier
                : runwayDetails.runwayIdentifier;
            
            WidthFeet = runwayDetails.widthFeet;
        }

        public bool RunwayPathContainsIdentifier(string identifier)
        {
            return IdentifierStart == identifier 
                   || IdentifierEnd == identifier;
        }
        
        public Vector3[] ReturnStartEndPoints(string identifier, bool useExtended)
        {
            var startEndPoints = new Vector3[2];
            ReturnStartEndPoints(identifier, useExtended, out startEndPoints[0], out startEndPoints[1]);
            return startEndPoints;
        }
        
        public void ReturnStartEndPoints(string identifier, bool useExtended, out Vector3 startPos, out Vector3 endPos)
        {
            var start = useExtended ? StartCoordExtended : StartCoord;
            var end = useExtended ? EndCoordExtended : EndCoord;

            // Reorient the runway according to the identifier
            startPos = identifier == IdentifierStart ? start.TransformCoord(PlayerData) : end.TransformCoord(PlayerData);
            // Any identifier other than IdentifierStart, including an unknown one, gets the
            // reversed orientation.
            endPos = identifier == IdentifierStart ? end.TransformCoord(PlayerData) : start.TransformCoord(PlayerData);
        }
        
        public bool ReturnHasExtendedThreshold(string identifier)
        {
            if (identifier == RunwayDetailsStart.runwayIdentifier)
            {
                return RunwayDetailsStart.HasExtendedThreshold;
            }
            
            return identifier == RunwayDetailsEnd.runwayIdentifier && RunwayDetailsEnd.HasExtendedThreshold;
        }

        public bool AllowsBacktrackEntry(string identifier)
        {
            if (identifier == IdentifierStart)
            {
                // A backtrack entry is allowed unless the end is classified and does not require
                // backtracking.
                return !RunwayDetailsStart.runwayBacktrackClassified || RunwayDetailsStart.requiresRunwayBacktrack;
            }

            // Identifiers matching neither end return true.
            return identifier != IdentifierEnd || (!RunwayDetailsEnd.runwayBacktrackClassified || RunwayDetailsEnd.requiresRunwayBacktrack);
        }
        
        /// <summary>
        /// Returns the closest taxi point within the extended hold short lines of specified runway.
        /// If none are found, returns the appropriate extended threshold.
        /// Used when:
        /// 1. Assigning a random runway taxi destination
        /// 2. Aligning with provided runway identifier when none is provided in request
        /// </summary>
        /// <param name="identifier"></param>
        /// <param name="origin"></param>
        /// <returns></returns>
        public Vector3 ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(string identifier, Vector3 origin)
        {
            var entryPoints = ReturnAllTaxiEntryPoints(identifier, origin);
            
            if (entryPoints.Count == 0)
            {
                // If no entry point remains, this falls back to the extended threshold of the
                // requested end. Any identifier that is not IdentifierStart is treated as the end.
                return identifier == IdentifierStart 
                    ? RunwayDetailsStart.ReturnStartPos(PlayerData, true) 
                    : RunwayDetailsEnd.ReturnStartPos(PlayerData, true);
            }
            
            // This returns the last filtered entry, which is the one closest to origin because
            // of the descending sort in ReturnAllTaxiEntryPoints.
            return entryPoints[entryPoints.Count - 1];
        }
        
        /// <summary>
        /// Finds the closest on-runway point to the runway threshold.
        /// Used as fallback when no properly-oriented entry point (hold short line) exists on this runway end.
        /// Returns Vector3.zero if no valid point is found.
        /// </summary>
        public Vector3 ReturnClosestOnRunwayPointToThreshold(string identifier)
        {
            if (TerminusPointsInRunway.Count == 0)
            {
                return Vector3.zero;
            }
            
            var threshold = identifier == IdentifierStart 
                ? RunwayDetailsStart.ReturnStartPos(PlayerData, true) 
                : RunwayDetailsEnd.ReturnStartPos(PlayerData, true);
            
            TaxiPoint closest = null;
            var closestDist = float.MaxValue;
            
            foreach (var point in TerminusPointsInRunway)
            {
                var dist = Vector3.Distance(point.Position, threshold);
                if (dist >= closestDist) continue;
                closestDist = dist;
                closest = point;
            }
            
            // Returns Vector3.zero when no point is found, so callers cannot tell that from a real
            // point at the origin.
            return closest?.Position ?? Vector3.zero;
        }
        
        public List<Vector3> ReturnAllTaxiEntryPoints(string identifier, Vector3 origin)
        {
            if (!RunwayPathContainsIdentifier(identifier))
            {
                Debug.LogError("AIRCRAFT TRYING TO TAXI TO RUNWAY THAT DOES NOT EXIST! " + identifier);
                return new List<Vector3>();
            }
            
            var entryPointIdentifier = identifier == IdentifierStart 
                ? IdentifierStart 
                : IdentifierEnd;
            
            var entryPoints = identifier == IdentifierStart 
                ? TerminusPointsInRunwayExtendedStart
                : TerminusPointsInRunwayExtendedEnd;
            
            // Filter hold-short points that are geometrically in line with the runway centerline.
            // Uses airport-anchored world coords converted to Unity, as CalculateRemainingFeetFromPoint does.
            var airportAnchor = new WorldCoordinate(RunwayDetailsStart.latitudeStart, RunwayDetailsStart.longitudeStart);
            // For the end identifier the threshold and far end swap, so the centerline is measured
            // from the end being entered.
            var runwayThresholdWC = entryPointIdentifier == IdentifierStart ? StartCoordExtended : EndCoordExtended;
            var runwayEndWC = entryPointIdentifier == IdentifierStart ? EndCoordExtended : StartCoordExtended;
            var runwayStartLocal = TransformUtilities.TransformCoord(runwayThresholdWC, airportAnchor);
            var runwayEndLocal = TransformUtilities.TransformCoord(runwayEndWC, airportAnchor);
            const float MaxLineDistanceMeters = 3f;

            // The list is ordered by descending distance from origin, so index 0 is the farthest
            // candidate, not the closest.
            var filteredPoints = entryPoints
                .Where(tp =>
                {
                    var localPos = TransformUtilities.TransformCoord(tp.WorldCoord, airportAnchor);
                    var lineDist = DistanceToRunwayCenterline(localPos, runwayStartLocal, runwayEndLocal);
                    // An entry point must lie within 3 m of the centerline of the chosen end and
                    // have more than one connection. A single-connection point cannot lead onto
                    // the taxiway network.
                    return lineDist < MaxLineDistanceMeters && tp.Connections.Count > 1;
                })
                .OrderByDescending(tp => Vector3.Distance(tp.Position, origin))
                .ToList();
            
            // Log all candidate filter decisions (only when entry points exist)
            if (filteredPoints.Count > 0)
            {
                var ptDetails = string.Join(", ", filteredPoints.Select((tp, i) =>
                {
                    var d = Vector3.Distance(tp.Position, origin);
                    return $"#{i}:dist={d:F1}";
                }));
                EventLogger.Log($"[EntryPoints] {identifier} sourcePoints={entryPoints.Count} candidates={filteredPoints.Count} [{ptDetails}]", false);
            }
            else if (entryPoints.Count > 0)
            {
                var rejectDetails = string.Join(", ", entryPoints.Select((tp, i) =>
                {
                    var localPos = TransformUtilities.TransformCoord(tp.WorldCoord, airportAnchor);
                    var lineDist = DistanceToRunwayCenterline(localPos, runwayStartLocal, runwayEndLocal);
                    return $"#{i}:clDist={lineDist:F2},conns={tp.Connections.Count}";
                }));
                EventLogger.Log($"[EntryPoints] {identifier} sourcePoints={entryPoints.Count} candidates=0 REJECTED [{rejectDetails}]", false);
            }
            
            return filteredPoints.Select(tp => tp.Position).ToList();
        }
        
        /// <summary>
        /// Calculates remaining runway feet from an arbitrary point (e.g., aircraft position) to the end of the runway.
        /// Projects the point onto the runway centerline and uses actual runway length for proportional calculation.
        /// </summary>
        public int CalculateRemainingFeetFromPoint(string identifier, Vector3 point)
        {
            if (!RunwayPathContainsIdentifier(identifier)) return 0;
            
            var isStart = identifier == IdentifierStart;
            var lengthFeet = (isStart ? RunwayDetailsStart : RunwayDetailsEnd).lengthFeet;
            if (lengthFeet <= 0) return 0;
            
            var airportAnchor = new WorldCoordinate(RunwayDetailsStart.latitudeStart, RunwayDetailsStart.longitudeStart);
            var thresholdWC = isStart ? StartCoordExtended : EndCoordExtended;
            var endWC = isStart ? EndCoordExtended : StartCoordExtended;
            
            var thresholdLocal = thresholdWC.TransformCoord(airportAnchor);
            var endLocal = endWC.TransformCoord(airportAnchor);
            var runwayLength = Vector3.Distance(thresholdLocal, endLocal);
            
            // Guard against degenerate geometry (e.g., helipad with start == end)
            if (runwayLength < 1f) return 0;
            
            // Convert world point to same Unity space as runway endpoints
            var pointLocal = TransformUtilities.InverseTransformCoord(point, PlayerData).TransformCoord(airportAnchor);
            
            // Project point onto runway line: how far along from threshold?
            var runwayDir = (endLocal - thresholdLocal).normalized;
            // This is the signed distance along the runway from the threshold. It is negative when
            // the point lies behind the threshold.
            var distAlongRunway = Vector3.Dot(pointLocal - thresholdLocal, runwayDir);
            
            // If point is beyond the runway end, no usable runway remains
            if (distAlongRunway > runwayLength) return 0;
            
            // A point before the threshold gives a negative fraction, so the result can exceed
            // lengthFeet. For example, -0.1 gives 1.1 * lengthFeet.
            var fractionCovered = distAlongRunway / runwayLength;
            // For example, with lengthFeet 8000 and a point 25% along, this returns
            // RoundToInt(0.75 * 8000) = 6000.
            return Mathf.RoundToInt((1f - fractionCovered) * lengthFeet);
        }
        
        /// <summary>
        /// Returns true if the taxi path crosses the runway centerline at any point
        /// within the first <paramref name="stopIndex"/> points (inclusive).
        /// One-sided checks miss paths that cross and return to the same side
        /// (e.g. U-turns, two-pass shortcuts).
        /// The crossing position along the runway is interpolated between the two
        /// bracketing points, and only crossings between threshold and far end count.
        /// </summary>
        public bool PathCrossesCenterlineBeforeIndex(List<TaxiPoint> taxiPointPath, int stopIndex)
        {
            // A crossing needs at least two points, so null input, fewer than two points, or
            // stopIndex below 1 always gives false.
            if (taxiPointPath == null || taxiPointPath.Count < 2 || stopIndex < 1)
                return false;
            
            var airportAnchor = new WorldCoordinate(RunwayDetailsStart.latitudeStart, RunwayDetailsStart.longitudeStart);
            var start = StartCoordExtended.TransformCoord(airportAnchor);
            var end = EndCoordExtended.TransformCoord(airportAnchor);
            
            var runwayLength = Vector3.Distance(start, end);
            if (runwayLength < 1f) return false;
            
            // Unit direction along the runway.
            // Side sign = cross product Z component: > 0 = one side of the runway, < 0 = the other.
            var runwayDir = (end - start) / runwayLength;
            // For example, a 3000-unit runway gives an epsilon of 0.3 units.
            var epsilon = runwayLength * 0.0001f; // 0.01% of runway length — treated as on the centerline

            // Clamps stopIndex to the last path index so an oversized index does not read past the
            // list.
            var endIdx = Mathf.Min(stopIndex, taxiPointPath.Count - 1);

            // Track the last off-centerline point so the crossing fraction can be interpolated
            // between it and the point on the other side.
            var lastNonBorderSide = 0;
            float lastAbsCross = 0f; // cross-product magnitude at the last off-centerline point
            float lastFrac = 0f;     // fraction along the runway at the last off-centerline point

            for (int i = 0; i <= endIdx; i++)
            {
                var pos      = taxiPointPath[i].WorldCoord.TransformCoord(airportAnchor);
                var toPoint  = pos - start;
                // This is the 2D cross product in the XZ plane. Its sign tells which side of the
                // centerline the point is on, and its magnitude is the perpendicular distance
                // because runwayDir is unit length.
                var crossZ    = runwayDir.z * toPoint.x - runwayDir.x * toPoint.z;

                // Points within epsilon of the centerline are skipped and do not reset the tracked
                // side. A path that goes side A, then on the line, then side B still counts as a
                // crossing between the A and B points.
                if (Mathf.Abs(crossZ) <= epsilon) continue;

                var side       = crossZ > 0f ? 1 : -1;
                var projection = Vector3.Dot(toPoint, runwayDir);
                var frac       = projection / runwayLength;

                if (lastNonBorderSide != 0 && side != lastNonBorderSide)
                {
                    // Interpolate the centerline fraction at the crossing using the
                    // cross-product magnitudes of the two bracketing points.
                    var absCross = Mathf.Abs(crossZ);
                    // Linear interpolation weighted by the side distances. For example,
                    // lastAbsCross 2, absCross 6, lastFrac 0.2 and frac 0.6 give 0.2 + 0.4 * (2 /
                    // 8) = 0.3.
                    var crossingFrac = lastFrac + (frac - lastFrac) * (lastAbsCross / (lastAbsCross + absCross));
                    if (crossingFrac >= 0f && crossingFrac <= 1f)
                        return true;
                }

                lastNonBorderSide = side;
                lastAbsCross      = Mathf.Abs(crossZ);
                lastFrac          = frac;
            }
            
            return false;
        }
        
        public void RemoveInvalidEntryPoint(string identifier, Vector3 entryPoint)
        {
            var entryPoints = identifier == IdentifierStart 
                ? TerminusPointsInRunwayExtendedStart 
                : TerminusPointsInRunwayExtendedEnd;
            
            // Matches on exact Vector3 equality, so entryPoint must be a Position value taken from
            // this runway's points. Only the first match is removed. An identifier that is not
            // IdentifierStart edits the end list.
            var pointToRemove = entryPoints.FirstOrDefault(tp => tp.Position == entryPoint);
            if (pointToRemove != null)
            {
                entryPoints.Remove(pointToRemove);
            }
        }

        /// <summary>
        /// Computes intersection departure points along the runway from the terminal points within it.
        /// These are taxiway intersections that indicate remaining runway measured from the point.
        /// </summary>
        /// <param name="identifier">Runway end identifier to compute measurements from</param>
        /// <returns>Ordered list of intersection departure points from threshold to runway end</returns>
        public List<IntersectionDeparturePoint> CalculateIntersectionDeparturePoints(string identifier)
        {
            if (!RunwayPathContainsIdentifier(identifier))
            {
                return new List<IntersectionDeparturePoint>();
            }

            bool isStart = identifier == IdentifierStart;
            int lengthFeet = (isStart ? RunwayDetailsStart : RunwayDetailsEnd).lengthFeet;
            
            // If runway length is not available, can't calculate measurements
            if (lengthFeet <= 0)
            {
                return new List<IntersectionDeparturePoint>();
            }

            var airportAnchor = new WorldCoordinate(RunwayDetailsStart.latitudeStart, RunwayDetailsStart.longitudeStart);
            // This uses the regular thresholds, not the extended ones, so distances are measured
            // from the regular threshold.
            var runwayThresholdWC = isStart ? StartCoord : EndCoord;
            var runwayEndWC = isStart ? EndCoord : StartCoord;
            
            var runwayStartLocal = runwayThresholdWC.TransformCoord(airportAnchor);
            var runwayEndLocal = runwayEndWC.TransformCoord(airportAnchor);
            var runwayVector = runwayEndLocal - runwayStartLocal;
            var runwayLength = Vector3.Distance(runwayStartLocal, runwayEndLocal);
            
            if (runwayLength < 1f)
            {
                return new List<IntersectionDeparturePoint>();
            }

            var runwayDir = runwayVector.normalized;
            var intersections = new List<IntersectionDeparturePoint>();

            // Collect terminus points from both standard and extended line lists,
            // deduplicating by TaxiPoint reference
            var allTerminusPoints = new List<TaxiPoint>();
            // Terminus points appear in both the full list and the extended list. The HashSet
            // below keeps each reference only once.
            allTerminusPoints.AddRange(TerminusPointsInRunway);
            if (isStart)
                allTerminusPoints.AddRange(TerminusPointsInRunwayExtendedStart);
            else
                allTerminusPoints.AddRange(TerminusPointsInRunwayExtendedEnd);
            
            var uniqueTerminusPoints = new HashSet<TaxiPoint>();
            var deduplicatedAllPoints = new List<TaxiPoint>();
            foreach (var point in allTerminusPoints)
            {
                if (uniqueTerminusPoints.Add(point))
                    deduplicatedAllPoints.Add(point);
            }

            // Find terminus points that are intersections (have more than one connection)
            var intersectionsByName = new Dictionary<string, IntersectionDeparturePoint>();
            
            foreach (var terminus in deduplicatedAllPoints)
            {
                if (terminus.Connections.Count <= 1)
                {
                    continue; // Not an intersection
                }

                // Points with no named connection are skipped because they have no name to group
                // or announce.
                var connectionName = terminus.ReturnFirstConnectionWithIcao();
                if (string.IsNullOrEmpty(connectionName))
                {
                    continue;
                }

                var terminusLocal = terminus.WorldCoord.TransformCoord(airportAnchor);
                var delta = terminusLocal - runwayStartLocal;
                var projectedDistance = Vector3.Dot(delta, runwayDir);
                // The fraction is clamped to 0..1 but remainingDistance is not. A point before the
                // threshold gives more than the full runway length, and one past the end gives a
                // negative value that the 656-feet check then drops.
                var fraction = Mathf.Clamp01(projectedDistance / runwayLength);
                var remainingDistance = runwayLength - projectedDistance;

                // Converts the remaining distance to feet by dividing local units by 0.1 and
                // multiplying by 3.28084. For example, 100 local units gives 100 / 0.1 * 3.28084,
                // about 3281 feet. This does not use lengthFeet, unlike
                // CalculateRemainingFeetFromPoint.
                var remainingFeet = Mathf.RoundToInt(remainingDistance / 0.1f * 3.28084f);

                // Only keep measurements with at least 656 feet remaining
                const int minRemainingFeet = 656;
                if (remainingFeet < minRemainingFeet) continue;
                
                // Keeps, per taxiway name, only the terminus nearest the threshold. A later point
                // with an equal or larger fraction is skipped, so on a tie the first one seen
                // wins.
                if (intersectionsByName.TryGetValue(connectionName, out var existing) && 
                    fraction >= existing.FractionAlongRunway)
                {
                    continue;
                }

                // Add or update the intersection measurement
                var nameText = WordConverter.ConvertLettersToPhonetic(connectionName);
                var namePhrase = new TextSpeakPhrase(connectionName, nameText);
                intersectionsByName[connectionName] = new IntersectionDeparturePoint(
                    terminus,
                    connectionName,
                    remainingFeet,
                    fraction,
                    namePhrase
                );
            }

            // Sort by fraction along runway (threshold toward runway end)
            return intersectionsByName.Values
                .OrderBy(p => p.FractionAlongRunway)
                .ToList();
        }

        /// <summary>
        /// Returns the perpendicular distance from a point to the infinite runway centerline line.
        /// </summary>
        private float DistanceToRunwayCenterline(Vector3 pos, Vector3 startPos, Vector3 endPos)
        {
            var closestPointOnLine = TransformUtilities.PointAlongPath(startPos, endPos, pos);
            return Vector3.Distance(pos, closestPointOnLine);
        }
    }
}
