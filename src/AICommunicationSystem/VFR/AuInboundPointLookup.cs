namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Finds the designated VFR point an aircraft inbound to an Australian aerodrome would report
    /// at: one of the aerodrome's VRPs, near the aircraft and on its way in.
    /// </summary>
    public static class AuInboundPointLookup
    {
        /// <summary>
        /// A point may lie this much further from the aerodrome than the aircraft and still be
        /// ahead of it on the way in.
        /// </summary>
        private const float inboundSlackMiles = 2f;

        /// <summary>
        /// The aerodrome's VRP nearest the aircraft within <paramref name="maxMiles"/>, leaving
        /// out points that lie well behind the aircraft (further from the aerodrome than it is).
        /// Null when none qualifies.
        /// </summary>
        public static AirportVRP NearestDesignatedPoint(Airport airport, Aircraft aircraft, float maxMiles)
        {
            if (airport?.VRPs == null || aircraft == null) return null;

            WorldCoordinate aircraftCoord = aircraft.WorldPosition.worldCoord;
            float aircraftFromField = TransformUtilities.WorldCoordDistanceMilesFloat(airport.WorldCoord, aircraftCoord);

            AirportVRP nearest = null;
            float nearestMiles = maxMiles;
            foreach (AirportVRP point in airport.VRPs)
            {
                if (point?.VRP == null) continue;
                WorldCoordinate position = point.VRP.Position;
                if (TransformUtilities.WorldCoordDistanceMilesFloat(airport.WorldCoord, position) > aircraftFromField + inboundSlackMiles)
                    continue;

                float miles = TransformUtilities.WorldCoordDistanceMilesFloat(aircraftCoord, position);
                if (miles <= nearestMiles)
                {
                    nearest = point;
                    nearestMiles = miles;
                }
            }
            return nearest;
        }
    }
}
