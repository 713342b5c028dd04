namespace AICommunicationSystem.VFR
{
    public enum VFRJoinType
    {
        Overhead,
        Downwind,
        Base,
        StraightIn,
    }
}
