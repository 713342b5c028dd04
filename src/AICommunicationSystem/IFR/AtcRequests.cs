/*
 * Declares the request types an aircraft can raise towards ATC under IFR, from clearance, startup
 * and pushback through taxi, departure and en-route changes to approach, arrival and go-around.
 * Every class passes its aircraft to AtcRequestBase and nothing else, so the concrete type alone
 * says which request is meant. TowerDepartureRequest is the one class that adds state: a public
 * flag for whether its queue position was acknowledged.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Each constructor only forwards the aircraft to AtcRequestBase, so these classes differ by
    /// type alone, and any handling that tells them apart has to go by that type.
    /// </summary>
    public class IfrCleranceRequest : AtcRequestBase
    {
        public IfrCleranceRequest(Aircraft aircraft) : base(aircraft) { }
    }

    public class AltitudeChangeRequest : AtcRequestBase
    {
        public AltitudeChangeRequest(Aircraft aircraft) : base(aircraft) { }
    }

    public class ApproachChangeRequest : AtcRequestBase
    {
        public ApproachChangeRequest(Aircraft aircraft) : base(aircraft) { }
    }

    public class DifferentDepartureRunwayRequest : AtcRequestBase
    {
        public DifferentDepartureRunwayRequest(Aircraft aircraft) : base(aircraft) { }
    }

    public class DirectToFixRequest : AtcRequestBase
    {
        public DirectToFixRequest(Aircraft aircraft) : base(aircraft) { }
    }

    public class RunwayChangeRequest : AtcRequestBase
    {
        public RunwayChangeRequest(Aircraft aircraft) : base(aircraft) { }
    }

    public class HeadingToFixRequest : AtcRequestBase
    {
        public HeadingToFixRequest(Aircraft aircraft) : base(aircraft) { }
    }

    public class NextFixRequest : AtcRequestBase
    {
        public NextFixRequest(Aircraft aircraft) : base(aircraft) { }
    }

    public class HoldForReleaseRequest : AtcRequestBase
    {
        public HoldForReleaseRequest(Aircraft aircraft) : base(aircraft) { }
    }

    public class IFRStartupRequest : AtcRequestBase
    {
        public IFRStartupRequest(Aircraft aircraft) : base(aircraft) { }
    }

    public class PushbackRequest : AtcRequestBase
    {
        public PushbackRequest(Aircraft aircraft) : base(aircraft) { }
    }

    public class TaxiToAssignedGateRequest : AtcRequestBase
    {
        public TaxiToAssignedGateRequest(Aircraft aircraft) : base(aircraft) { }
    }

    public class WaitingToCrossRequest : AtcRequestBase
    {
        public WaitingToCrossRequest(Aircraft aircraft) : base(aircraft) { }
    }

    public class TowerArrivalRequest : AtcRequestBase
    {
        public TowerArrivalRequest(Aircraft aircraft) : base(aircraft) { }
    }

    public class TowerGoAroundRequest : AtcRequestBase
    {
        public TowerGoAroundRequest(Aircraft aircraft) : base(aircraft) { }
    }

    /// <summary>
    /// Created by ReportFieldInSightAction.ReturnRequest, a new instance on every call, for the
    /// aircraft that reported the field in sight.
    /// </summary>
    public class AirportInSightRequest : AtcRequestBase
    {
        public AirportInSightRequest(Aircraft aircraft) : base(aircraft) { }
    }

    public class ReadyDescentRequest : AtcRequestBase
    {
        public ReadyDescentRequest(Aircraft aircraft) : base(aircraft) { }
    }

    public class ReportEstablishedRequest : AtcRequestBase
    {
        public ReportEstablishedRequest(Aircraft aircraft) : base(aircraft) { }
    }

    public class TowerDepartureRequest : AtcRequestBase
    {
        public TowerDepartureRequest(Aircraft aircraft) : base(aircraft) { }

        /// <summary>
        /// The only field any request type here adds; it starts false because the constructor
        /// leaves it unset, so any change comes after construction.
        /// </summary>
        public bool queuePositionAcknowledged;
    }
}
