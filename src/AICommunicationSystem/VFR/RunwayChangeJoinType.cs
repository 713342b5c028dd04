namespace AICommunicationSystem.VFR
{
    public enum RunwayChangeJoinType
    {
        Circuit,
        StraightIn,
        Departure,
    }
}
