namespace VectorInstructions
{
    public enum VectoringMode
    {
        None,
        Vectored,
        VectorsToRunway,
        VectorsToApproach,
        VectorsBetweenWaypoints,
        VectorsForDeparture,
        Arrival,
        VisualArrival,
        GoAround,
        Recovery,
    }
}
