namespace Pathing
{
    public enum TaxiDirection
    {
        Outgoing,
        Incoming,
        ToDestination,
        FromDestination,
        SingleDirectionOnly,
        ReverseOnly,
    }
}
