/*
 * Looks up a table route by origin and destination ICAO and writes its route string and midpoint
 * into a flight record. It returns true only when the route string actually changed.
 */
using UnityEngine;

namespace TrafficAI
{
    public static class TrafficRouteUtilities
    {
        public static bool ApplyTableRoute(TrafficFlightDB db, CommonData commonData)
        {
            if (db == null || commonData == null || commonData.TrafficRoutes == null)
            {
                return false;
            }

            if (!commonData.TrafficRoutes.TryGetRoute(db.OrigIcao, db.DestIcao, out TrafficRoutes.RouteEntry route))
            {
                return false;
            }

            bool routeChanged = false;
            // An empty table route keeps the flight's existing route.
            if (!string.IsNullOrEmpty(route.route) && route.route != db.Route)
            {
                db.Route = route.route;
                routeChanged = true;
            }

            // The midpoint is overwritten whenever a table entry is found, even if the route is
            // unchanged.
            db.MIDLat = route.midLat;
            db.MIDLon = route.midLon;

            if (routeChanged)
            {
                // Waypoints and time samples are cleared only on a route change; null lists are
                // skipped.
                db.RawWaypointList?.Clear();
                db.CompletePathTimeSamples?.Clear();
            }

            return routeChanged;
        }
    }
}
