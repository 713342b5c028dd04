namespace VectorInstructions
{
    /// <summary>
    /// Observes an aircraft's existing engine state and guesses what vector "kind" it's
    /// effectively operating under, without changing any engine behavior.
    ///
    /// Observation only. No behavior change.
    /// </summary>
    public static class VectoringSessionObserver
    {
        /// <summary>
        /// Derives the most specific vectoring mode that currently applies, in priority
        /// order. Pure observation: reads existing engine state, writes nothing.
        /// </summary>
        public static VectoringMode Derive(Aircraft aircraft)
        {
            var flags = aircraft.AircraftStateFlags;

            // Go-around outranks all vectoring.
            if (flags.isGoingAround || flags.enteredGoAroundState)
                return VectoringMode.GoAround;

            // Field in sight or cleared to the IF/IAF: ownership has left the vector cycle.
            if (flags.calledFieldInSight)
                return VectoringMode.None;
            if (flags.isClearedIf || flags.isClearedIaf)
                return VectoringMode.None;

            // The aircraft instruction already gave an intercept-localizer hand-off:
            // also outside the vector cycle.
            var instruction = flags.currentVectorInstruction;
            // This is checked before IsInVectorSegment, so the hand-off wins even while a segment
            // is still marked active.
            if (instruction != null && instruction.GaveInterceptLocalizer)
                return VectoringMode.None;

            // Not currently flying a vector segment at all.
            if (instruction == null || !instruction.IsInVectorSegment)
                return VectoringMode.None;

            var waypoint = aircraft.WaypointPath.CurrentWaypoint;
            if (waypoint.Equals(Waypoint.invalidWaypoint))
                return VectoringMode.None;

            // From here down, the aircraft IS currently flying a vector segment.
            if (waypoint.isVectorBringAround)
                return VectoringMode.Recovery;
            if (waypoint.isVectorBetweenLegs)
                return VectoringMode.VectorsBetweenWaypoints;
            if (waypoint.isDepartureVector)
                return VectoringMode.VectorsForDeparture;

            // On approach: a plan without an approach gets runway vectors, unless the
            // destination is known and its approach type for the assigned runway is not
            // visual; a plan with an approach gets approach vectors.
            if (flags.isOnApproach)
            {
                // Without an approach in the plan this defaults to runway vectors. It flips to
                // approach vectors only when a known destination reports a non-visual approach
                // type for the assigned runway.
                bool noIlsApproach = !aircraft.FlightPlan.planHasApproach;
                if (noIlsApproach)
                {
                    string destIcao = aircraft.FlightPlan.planDestinationIcao;
                    var airportDatas = aircraft.CommonData.AirportData.AirportsByIcao;
                    if (!string.IsNullOrEmpty(destIcao) && airportDatas.ContainsKey(destIcao))
                        noIlsApproach = aircraft.ReturnApproachType(airportDatas[destIcao], flags.assignedRunway) == Airport.ApproachType.Visual;
                }

                if (noIlsApproach)
                    return VectoringMode.VectorsToRunway;
                return VectoringMode.VectorsToApproach;
            }

            // A vector segment with no specific waypoint flag and not on approach falls back to
            // between-waypoints.
            return VectoringMode.VectorsBetweenWaypoints;
        }
    }
}
