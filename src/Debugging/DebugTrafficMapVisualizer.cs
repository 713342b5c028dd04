/*
 * Builds a standalone Leaflet HTML map from the running AI traffic and opens it in the browser, in
 * two variants: STAR allocation for live arrivals and route drift for live enroute flights. Each
 * public generator finds the AIAircraftManager in the scene, reads its private commonData by
 * reflection, indexes the live feed by callsign, then walks the active aircraft and hand-builds
 * one JSON object string per qualifying flight. The object array is injected as the page variable
 * data ahead of the shared map setup and a view-specific script, and the page is written under the
 * persistent data path and opened. Field names in these C# strings must match what the page
 * scripts read, such as cs, spawn and live.p.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Navigraph;
using Newtonsoft.Json;
using TrafficAI;
using UnityEngine;

namespace Debugging
{
    // Dev-only map visualizer: builds a self-contained Leaflet HTML page from live AI state
    // and opens it in the system browser.
    public static class DebugTrafficMapVisualizer
    {
        /// <summary>
        /// Styles for the two-pane layout: a fixed 320px side panel of clickable flight items and a
        /// map filling the rest. The sel class outlines the chosen item, and the sw swatches form
        /// the colour legend that matches the red, green and cyan lines drawn by the page scripts.
        /// </summary>
        private const string Css =
            "html,body{margin:0;height:100%;font-family:system-ui,Segoe UI,Arial,sans-serif}" +
            "#wrap{display:flex;height:100%}#panel{width:320px;background:#11151c;color:#dfe6ee;overflow:auto;padding:10px;font-size:12px;box-sizing:border-box}#map{flex:1}" +
            ".item{padding:6px 8px;margin:4px 0;background:#1b2230;border-radius:6px;cursor:pointer;line-height:1.45}" +
            ".item:hover{background:#243047}.item.sel{outline:2px solid #36d17a}" +
            ".hd{font-size:14px;font-weight:700;margin-bottom:4px}.sub{color:#8da0b8;margin-bottom:8px}" +
            ".big{color:#ff6b6b;font-weight:700}.win{color:#36d17a}" +
            ".sw{display:inline-block;width:16px;border-top-width:3px;vertical-align:middle;margin-right:5px}" +
            ".red{border-top:3px solid #ff4d4d}.grn{border-top:3px dashed #36d17a}.cy{border-top:3px solid #25d0e6}" +
            ".lbl{background:rgba(0,0,0,.7);color:#fff;border:none;border-radius:3px;font-size:11px;padding:1px 4px}";

        /// <summary>
        /// Shared page setup that runs before either view script. It defines arrowEnd, the map, one
        /// layer group that show() clears on every selection, and the dot and sel helpers. arrowEnd
        /// moves a point l degrees along heading h and divides the east part by cos(latitude) so
        /// the arrow keeps its length on screen; at 60°N with h=90 and l=1.1 the longitude moves by
        /// 1.1/0.5 = 2.2.
        /// </summary>
        private const string MapInitJs =
            "var D2R=Math.PI/180;" +
            "function arrowEnd(p,h,l){return [p[0]+l*Math.cos(h*D2R),p[1]+l*Math.sin(h*D2R)/Math.cos(p[0]*D2R)];}" +
            "var map=L.map('map').setView([50,0],4);" +
            "L.tileLayer('https://{s}.basemaps.cartocdn.com/dark_all/{z}/{x}/{y}{r}.png?key=YOUR_CARTO_API_KEY',{subdomains:'abcd',attribution:'&copy; CARTO, &copy; OpenStreetMap contributors'}).addTo(map);" +
            "var layer=L.layerGroup().addTo(map);" +
            "function dot(p,r,c,t,perm){var m=L.circleMarker(p,{radius:r,color:'#fff',weight:1,fillColor:c,fillOpacity:1}).addTo(layer);if(t)m.bindTooltip(t,{permanent:!!perm,className:'lbl'});return m;}" +
            "function sel(el){document.querySelectorAll('.item').forEach(function(x){x.classList.remove('sel');});if(el)el.classList.add('sel');}";

        /// <summary>
        /// STAR view script. show() redraws one flight as grey candidate gates, an optional dashed
        /// red line spawn→old pick→airport, a solid green line spawn→assigned entry→airport and,
        /// when live data exists, the heading arrow and real position, then fits the view to these
        /// points. A list item's STAR text gets the win class only when an old pick exists and its
        /// name differs from the assigned one, and the first flight is shown on load.
        /// </summary>
        private const string StarAllocationBodyJs =
            @"
function show(d,el){layer.clearLayers();
 (d.gates||[]).forEach(function(g){L.circleMarker([g[1],g[2]],{radius:3,color:'#88909c',weight:1,fillColor:'#3a414d',fillOpacity:.8}).addTo(layer).bindTooltip(g[0],{className:'lbl'});});
 if(d.old){L.polyline([d.spawn,d.old.p,d.apt],{color:'#ff4d4d',weight:2,opacity:.7,dashArray:'4,6'}).addTo(layer);dot(d.old.p,6,'#ff4d4d','OLD align: '+d.old.n,true);}
 L.polyline([d.spawn,d.assignedP,d.apt],{color:'#36d17a',weight:3}).addTo(layer);
 if(d.live){var ae=arrowEnd(d.spawn,d.live.hdg,1.1);L.polyline([d.spawn,ae],{color:'#25d0e6',weight:3}).addTo(layer);dot(ae,4,'#25d0e6','live hdg '+d.live.hdg+'°',true);dot(d.live.p,7,'#36d17a','REAL flight',true);}
 dot(d.spawn,6,'#ffd24d','spawn');dot(d.apt,6,'#b388ff',d.dst+' '+d.rwy);dot(d.assignedP,7,'#36d17a','ASSIGNED: '+d.assignedN,true);
 map.fitBounds([d.spawn,d.apt,d.assignedP].concat(d.live?[d.live.p]:[]),{padding:[60,60]});sel(el);}
var p=document.getElementById('panel');p.innerHTML='<div class=hd>STAR Allocation</div><div class=sub>'+data.length+' live arrivals</div><div><span class=""sw grn""></span>assigned STAR<br><span class=""sw red""></span>old alignment pick<br><span class=""sw cy""></span>live heading</div><hr>';
data.forEach(function(d){var b=document.createElement('div');b.className='item';var chg=(d.old&&d.old.n!==d.assignedN);b.innerHTML='<b>'+d.cs+'</b> '+d.dep+'→'+d.dst+' '+d.rwy+'<br><span class='+(chg?'win':'')+'>'+(d.old?d.old.n+' → ':'')+d.assignedN+'</span>';b.onclick=function(){show(d,b);};p.appendChild(b);});
if(data.length)show(data[0],document.querySelector('.item'));";

        /// <summary>
        /// Reroute view script. The AI route plus the destination is drawn as one red line with a
        /// dot per waypoint. The list is sorted by posDiv, highest first, so the largest AI-to-real
        /// gaps lead; flights with no live match carry posDiv -1, so they sort last and show no gap
        /// line, and gaps above 80 get the big class.
        /// </summary>
        private const string RerouteBodyJs =
            @"
function show(d,el){layer.clearLayers();var rl=d.route.concat([d.dest]);
 L.polyline(rl,{color:'#ff4d4d',weight:2.5,opacity:.9}).addTo(layer);
 d.route.forEach(function(p){L.circleMarker(p,{radius:2.5,color:'#ff9b9b',weight:0,fillColor:'#ff9b9b',fillOpacity:.9}).addTo(layer);});
 if(d.live){var ae=arrowEnd(d.spawn,d.live.hdg,1.1);L.polyline([d.spawn,ae],{color:'#25d0e6',weight:3}).addTo(layer);dot(ae,4,'#25d0e6','live hdg '+d.live.hdg+'°',true);dot(d.live.p,7,'#36d17a','REAL flight',true);}
 dot(d.spawn,6,'#ffd24d','spawn');dot(d.aiPos,6,'#ff8c2b','AI now (hdg '+d.aiHdg+'°)',true);dot(d.dest,6,'#b388ff',d.dst);
 map.fitBounds(rl.concat(d.live?[d.live.p]:[]),{padding:[55,55]});sel(el);}
data.sort(function(a,b){return b.posDiv-a.posDiv;});
var p=document.getElementById('panel');p.innerHTML='<div class=hd>Reroute</div><div class=sub>'+data.length+' live flights</div><div><span class=""sw red""></span>AI route<br><span class=""sw cy""></span>live heading<br>● <span style=color:#36d17a>real flight</span> ● <span style=color:#ff8c2b>AI</span></div><hr>';
data.forEach(function(d){var b=document.createElement('div');b.className='item';var big=d.posDiv>80?'big':'';b.innerHTML='<b>'+d.cs+'</b> '+d.dep+'→'+d.dst+'<br>route +'+d.extra+'nm ('+d.ratio+'x) maxXtk '+d.maxXtk+'nm'+(d.posDiv>=0?'<br><span class='+big+'>AI '+d.posDiv+'nm off real flight</span>':'');b.onclick=function(){show(d,b);};p.appendChild(b);});
if(data.length)show(data[0],document.querySelector('.item'));";

        // ---------------------------------------------------------------
        // STAR Allocation: every live arrival's assigned STAR & entry
        // ---------------------------------------------------------------
        public static void GenerateStarAllocationMap()
        {
            // FindObjectOfType returns null when no active manager is in the loaded scenes, and
            // the method then stops after the warning.
            TrafficAI.AIAircraftManager mgr = UnityEngine.Object.FindObjectOfType<TrafficAI.AIAircraftManager>();
            if (mgr == null) { Debug.LogWarning("[DebugMap] No AIAircraftManager (play mode not running)."); return; }
            CommonData cd = ResolveCommonData(mgr);
            if (cd == null || cd.AirportData == null) { Debug.LogWarning("[DebugMap] CommonData/AirportData unavailable."); return; }
            // Live feed aircraft keyed by callsign; each flight plan's callsign is looked up here
            // to add the real aircraft's position and heading.
            var liveByCs = ResolveLiveByCallsign();

            List<string> flights = new List<string>();
            foreach (Aircraft a in mgr.ActiveAircraft)
            {
                if (a == null || a.FlightPlan == null) continue;
                FlightPlan fp = a.FlightPlan;
                // Only flights whose route contains a LIVE_START waypoint count as live arrivals;
                // all others are skipped.
                if (fp.route == null || !fp.route.Waypoints.Exists(w => w.nameId == "LIVE_START")) continue;
                // Without an assigned STAR path there is no entry point to draw, so the flight is
                // left out.
                if (!fp.planHasStar || fp.assignedStar == null || fp.assignedStar.Path == null) continue;
                Airport ap = cd.AirportData.ReturnAirportByIcao(fp.planDestinationIcao);
                if (ap == null || ap.stars == null || ap.runways == null) continue;
                // The planned destination runway must exist because the old alignment pick needs
                // its landing and centre coordinates.
                RunwayDetails rwy = ap.runways.Find(r => r.runwayIdentifier == fp.planDestRunway);
                if (rwy == null) continue;

                // Waypoint 0 of the route serves as the spawn position for the drawn lines.
                WorldCoordinate spawn = fp.route.Waypoints[0].worldPos.worldCoord;
                WorldCoordinate aptC = ap.WorldCoord;

                Waypoint assigned = fp.assignedStar.Path.ReturnFirstWaypointInPath(false);
                // A first waypoint equal to Waypoint.invalidWaypoint means there is no entry to
                // plot, so the flight is dropped.
                if (assigned.Equals(Waypoint.invalidWaypoint)) continue;
                WorldCoordinate assignedP = assigned.worldPos.worldCoord;

                List<string> gates = new List<string>();
                foreach (Star st in ap.stars)
                {
                    // A STAR counts as a gate candidate if it has a transition for the planned
                    // runway or any approach legs. Each candidate that yields an entry fix adds a
                    // [name, lat, lon] triple, drawn by the page as a grey dot.
                    bool usable = (st.runwayTransitions != null &&
                                   st.runwayTransitions.Exists(t => t.runwayIdentifier == fp.planDestRunway)) ||
                                  st.numberApproachLegs > 0;
                    if (!usable) continue;
                    if (TryGetStarEntry(st, fp.planDestRunway, out double eLat, out double eLon, out string eId))
                        gates.Add("[\"" + eId + "\"," + F2(eLat) + "," + F2(eLon) + "]");
                }

                string oldPick = "null";
                // The old pick is computed apart from the assigned STAR so the page can show
                // whether the two differ; with no pick the field stays JSON null.
                if (OldAlignmentPick(ap, rwy, cd, out string oldN, out double oldLat, out double oldLon))
                    oldPick = "{\"n\":\"" + oldN + "\",\"p\":" + C(oldLat, oldLon) + "}";

                string live = "null";
                // Flights missing from the feed keep live as null, which the page checks before
                // drawing the heading arrow and real position.
                if (liveByCs.TryGetValue(fp.planCallsign, out var ra))
                    live = "{\"hdg\":" + ra.headingDegrees + ",\"p\":" + C(ra.latitude, ra.longitude) + "}";

                // Keys here must match those read by StarAllocationBodyJs; coordinates pass
                // through C, so they carry two decimals.
                flights.Add("{\"cs\":\"" + fp.planCallsign + "\",\"dep\":\"" + fp.planDepartureIcao +
                    "\",\"dst\":\"" + fp.planDestinationIcao + "\",\"rwy\":\"" + fp.planDestRunway +
                    "\",\"spawn\":" + C(spawn.latitude, spawn.longitude) +
                    ",\"apt\":" + C(aptC.latitude, aptC.longitude) +
                    ",\"assignedN\":\"" + assigned.nameId + "\",\"assignedP\":" + C(assignedP.latitude, assignedP.longitude) +
                    ",\"old\":" + oldPick + ",\"gates\":[" + string.Join(",", gates) + "],\"live\":" + live + "}");
            }
            // File.WriteAllText replaces any earlier star_allocation.html, so each run overwrites
            // the previous map.
            WriteAndOpen(BuildHtml("STAR Allocation - live arrivals", "[" + string.Join(",", flights) + "]", StarAllocationBodyJs),
                "star_allocation");
            Debug.Log("[DebugMap] STAR Allocation map: " + flights.Count + " live arrivals.");
        }

        // ---------------------------------------------------------------
        // Reroute: geometric AI drift vs the live flight
        // ---------------------------------------------------------------
        public static void GenerateRerouteMap()
        {
            AIAircraftManager mgr = UnityEngine.Object.FindObjectOfType<AIAircraftManager>();
            if (mgr == null) { Debug.LogWarning("[DebugMap] No AIAircraftManager (play mode not running)."); return; }
            CommonData cd = ResolveCommonData(mgr);
            if (cd == null || cd.AirportData == null) { Debug.LogWarning("[DebugMap] CommonData/AirportData unavailable."); return; }
            var liveByCs = ResolveLiveByCallsign();

            List<string> flights = new List<string>();
            foreach (Aircraft a in mgr.ActiveAircraft)
            {
                if (a == null || a.FlightPlan == null) continue;
                FlightPlan fp = a.FlightPlan;
                // At least two waypoints are needed, with waypoint 0 taken as the spawn point.
                if (fp.route == null || fp.route.Waypoints.Count < 2) continue;
                if (!fp.route.Waypoints.Exists(w => w.nameId == "LIVE_START")) continue;
                Airport dest = cd.AirportData.ReturnAirportByIcao(fp.planDestinationIcao);
                if (dest == null) continue;
                WorldCoordinate dw = dest.WorldCoord;
                WorldCoordinate sw = fp.route.Waypoints[0].worldPos.worldCoord;
                // Direct spawn-to-destination distance; it is the baseline for the ratio and extra
                // figures below.
                float gc = TransformUtilities.WorldCoordDistanceMilesFloat(sw, dw);
                // Flights that spawn within 1 unit of the destination are skipped, which also
                // keeps routeLen / gc from dividing by a near-zero distance.
                if (gc < 1f) continue;

                List<Waypoint> route = fp.route.Waypoints;
                List<string> pts = new List<string>();
                float routeLen = 0f, maxXtk = 0f;
                // One pass collects each waypoint's plotted position, sums the legs between
                // consecutive waypoints and keeps the largest cross-track distance from the
                // spawn→destination line.
                for (int i = 0; i < route.Count; i++)
                {
                    WorldCoordinate wc = route[i].worldPos.worldCoord;
                    pts.Add(C(wc.latitude, wc.longitude));
                    if (i > 0) routeLen += TransformUtilities.WorldCoordDistanceMilesFloat(route[i - 1].worldPos.worldCoord, wc);
                    maxXtk = Mathf.Max(maxXtk, CrossTrackNm(sw, dw, wc));
                }
                // The last leg, from the final waypoint to the destination airport, completes the
                // length and matches the line the page draws as route plus dest.
                routeLen += TransformUtilities.WorldCoordDistanceMilesFloat(route[route.Count - 1].worldPos.worldCoord, dw);

                WorldCoordinate aiPos = a.WorldPosition.worldCoord;
                string live = "null";
                // -1 marks no live match; the page hides the gap line for negative values and
                // sorts such flights last.
                float posDiv = -1f;
                if (liveByCs.TryGetValue(fp.planCallsign, out var ra))
                {
                    // posDiv is the distance between the AI aircraft's current world position and
                    // the live feed position for the same callsign.
                    posDiv = TransformUtilities.WorldCoordDistanceMilesFloat(aiPos, new WorldCoordinate(ra.latitude, ra.longitude));
                    live = "{\"hdg\":" + ra.headingDegrees + ",\"p\":" + C(ra.latitude, ra.longitude) + "}";
                }

                // ratio is route length over direct distance and extra is their difference; a 330
                // route over a 300 direct distance gives ratio 1.10 and extra 30.
                flights.Add("{\"cs\":\"" + fp.planCallsign + "\",\"dep\":\"" + fp.planDepartureIcao +
                    "\",\"dst\":\"" + fp.planDestinationIcao +
                    "\",\"spawn\":" + C(sw.latitude, sw.longitude) +
                    ",\"dest\":" + C(dw.latitude, dw.longitude) +
                    ",\"route\":[" + string.Join(",", pts) + "],\"aiPos\":" + C(aiPos.latitude, aiPos.longitude) +
                    ",\"aiHdg\":" + F0(a.AircraftData.HeadingTrue) + ",\"ratio\":" + (routeLen / gc).ToString("F2", IC) +
                    ",\"extra\":" + F0(routeLen - gc) + ",\"maxXtk\":" + F0(maxXtk) +
                    ",\"posDiv\":" + F0(posDiv) + ",\"live\":" + live + "}");
            }
            WriteAndOpen(BuildHtml("Reroute - live enroute", "[" + string.Join(",", flights) + "]", RerouteBodyJs), "reroute");
            Debug.Log("[DebugMap] Reroute map: " + flights.Count + " live flights.");
        }

        // ---------------------------------------------------------------
        // helpers
        // ---------------------------------------------------------------
        private static CommonData ResolveCommonData(AIAircraftManager mgr)
        {
            // commonData is read from a non-public instance field by reflection; if GetField finds
            // no such field it returns null, and both generators then log a warning and stop.
            var f = mgr.GetType().GetField("commonData", System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic);
            return f != null ? f.GetValue(mgr) as CommonData : null;
        }

        /// <summary>
        /// Re-keys the feed's flight-id map by callsign. Entries with no callsign are dropped, and
        /// when two flights share a callsign the one enumerated last wins.
        /// </summary>
        private static Dictionary<string, NavigraphRealTrafficAircraft> ResolveLiveByCallsign()
        {
            var result = new Dictionary<string, NavigraphRealTrafficAircraft>();
            var feed = Singleton<NavigraphTrafficFeed>.main;
            if (feed != null && feed.ByFlightId != null)
            {
                foreach (var kv in feed.ByFlightId)
                {
                    var ra = kv.Value;
                    if (ra != null && !string.IsNullOrEmpty(ra.callsign)) result[ra.callsign] = ra;
                }
            }
            return result;
        }

        /// <summary>
        /// Finds an entry fix in order of preference: the first leg of the first enroute
        /// transition, whatever the runway, then the first leg of the transition for the given
        /// runway, then the first approach leg. When none of these has a leg it returns false with
        /// zeroed coordinates and an empty id.
        /// </summary>
        private static bool TryGetStarEntry(Star st, string runway, out double lat, out double lon, out string id)
        {
            lat = lon = 0.0; id = "";
            if (st.enrouteTransitions != null && st.enrouteTransitions.Count > 0 &&
                st.enrouteTransitions[0].legs != null && st.enrouteTransitions[0].legs.Count > 0)
            {
                ApproachLeg l = st.enrouteTransitions[0].legs[0];
                lat = l.fixLatitude; lon = l.fixLongitude; id = l.fixICAO; return true;
            }
            if (st.runwayTransitions != null)
            {
                foreach (RunwayTransition t in st.runwayTransitions)
                {
                    if (t.runwayIdentifier == runway && t.legs != null && t.legs.Count > 0)
                    {
                        ApproachLeg l = t.legs[0];
                        lat = l.fixLatitude; lon = l.fixLongitude; id = l.fixICAO; return true;
                    }
                }
            }
            if (st.approachLegs != null && st.approachLegs.Count > 0)
            {
                ApproachLeg l = st.approachLegs[0];
                lat = l.fixLatitude; lon = l.fixLongitude; id = l.fixICAO; return true;
            }
            return false;
        }

        /// The approach-only fix with the best runway alignment score.
        /// Returns the winner's name and position.
        private static bool OldAlignmentPick(Airport ap, RunwayDetails rwy, CommonData cd, out string id, out double lat, out double lon)
        {
            // Only STARs with no runway transitions, no enroute transitions and at least one
            // approach leg compete. Each one's first approach fix is scored against the runway
            // landing point and direction, and the strictly higher score wins, so on a tie the
            // earlier STAR stays. The result is false when none qualifies or the winning fix has
            // an empty name.
            id = ""; lat = lon = 0.0;
            // Runway points and fixes all go through TransformCoord with the same player data, so
            // the alignment score compares positions in one frame.
            Vector3 landCoord = TransformUtilities.TransformCoord(rwy.ReturnLandCoord(), cd.PlayerData);
            Vector3 centerCoord = TransformUtilities.TransformCoord(rwy.ReturnCenterCoord(), cd.PlayerData);
            // The direction runs from the runway centre toward the landing coordinate, flattened
            // onto the horizontal plane by zeroing y.
            Vector3 runwayDirection = landCoord - centerCoord;
            runwayDirection.y = 0f;
            float best = float.NegativeInfinity;
            foreach (Star s in ap.stars)
            {
                if (s.numberRunwayTransitions != 0) continue;
                if (s.approachLegs == null || s.approachLegs.Count == 0) continue;
                if (s.enrouteTransitions != null && s.enrouteTransitions.Count > 0) continue;
                ApproachLeg fa = s.approachLegs[0];
                Vector3 fix = TransformUtilities.TransformCoord(new WorldCoordinate(fa.fixLatitude, fa.fixLongitude), cd.PlayerData);
                float sc = ProcedureDataExtractor.RunwayAlignmentScore(landCoord, runwayDirection, fix);
                if (sc > best)
                {
                    best = sc; id = fa.fixICAO; lat = fa.fixLatitude; lon = fa.fixLongitude;
                }
            }
            return !string.IsNullOrEmpty(id);
        }

        /// <summary>
        /// Perpendicular offset of point from the from→to line, computed as the distance from the
        /// start times the sine of the bearing difference: a point 100 from the spawn and 30° off
        /// the direct bearing gives 100 × sin 30° = 50. DeltaAngle keeps the difference within
        /// ±180° across north, and a point at the start returns 0.
        /// </summary>
        private static float CrossTrackNm(WorldCoordinate from, WorldCoordinate to, WorldCoordinate point)
        {
            float along = TransformUtilities.WorldCoordDistanceMilesFloat(from, point);
            if (along <= 0f) return 0f;
            float b = Mathf.DeltaAngle(TransformUtilities.WorldCoordBearingBetween(from, to),
                TransformUtilities.WorldCoordBearingBetween(from, point)) * Mathf.Deg2Rad;
            return Mathf.Abs(along * Mathf.Sin(b));
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal mark, as JSON needs, whatever the system
        /// locale. F2 gives two decimals (51.4775 becomes 51.48) and F0 whole numbers.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        private static string F2(double v) { return v.ToString("F2", IC); }
        private static string F0(double v) { return v.ToString("F0", IC); }
        private static string C(double la, double lo) { return "[" + F2(la) + "," + F2(lo) + "]"; }

        private static void WriteAndOpen(string html, string baseName)
        {
            // Maps go into a DebugMaps folder under the persistent data path; CreateDirectory does
            // nothing if the folder already exists.
            string dir = Path.Combine(Application.persistentDataPath, "DebugMaps");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, baseName + ".html");
            File.WriteAllText(path, html);
            // Backslashes become forward slashes so a Windows path forms a valid file URL.
            Application.OpenURL("file:///" + path.Replace("\\", "/"));
            Debug.Log("[DebugMap] wrote " + path);
        }

        /// <summary>
        /// Assembles the page in order: the Leaflet stylesheet and inline CSS, the panel and map
        /// containers, the Leaflet script, then one inline script that declares data before
        /// MapInitJs and the view script, because both read data and show() needs the map to exist.
        /// The title is inserted as given.
        /// </summary>
        private static string BuildHtml(string title, string dataJson, string bodyJs)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(title).Append("</title>");
            sb.Append("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
            sb.Append("<link rel=\"stylesheet\" href=\"https://unpkg.com/leaflet@1.9.4/dist/leaflet.css\">");
            sb.Append("<style>").Append(Css).Append("</style></head><body><div id=\"wrap\"><div id=\"panel\"></div><div id=\"map\"></div></div>");
            sb.Append("<script src=\"https://unpkg.com/leaflet@1.9.4/dist/leaflet.js\"></script>");
            sb.Append("<script>var data=").Append(dataJson).Append(";");
            sb.Append(MapInitJs).Append(bodyJs);
            sb.Append("</script></body></html>");
            return sb.ToString();
        }
    }
}
