/*
 * Carries the routing as three strings (written clause, spoken clause and display form) plus a
 * cancel flag that defaults to false; the constructor only stores them.
 */
namespace AICommunicationSystem.VFR
{
    public class UK_VFR_LeaveZoneRoutingRequest : AtcRequestBase
    {
        public string RoutingClause { get; }
        public string RoutingClauseSpoken { get; }
        public string RoutingDisplay { get; }
        public bool IsCancel { get; }

        public UK_VFR_LeaveZoneRoutingRequest(Aircraft aircraft, string routingClause, string routingClauseSpoken, string routingDisplay, bool isCancel = false) : base(aircraft)
        {
            RoutingClause = routingClause;
            RoutingClauseSpoken = routingClauseSpoken;
            RoutingDisplay = routingDisplay;
            IsCancel = isCancel;
        }
    }
}
