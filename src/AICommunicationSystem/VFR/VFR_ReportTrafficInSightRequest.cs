namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Represents a pilot request to report any traffic they have spotted
    /// </summary>
    public class VFR_ReportTrafficInSightRequest : AtcRequestBase
    {
        /// <summary>
        /// Only the aircraft is carried. No identity of the sighted traffic is stored.
        /// </summary>
        public VFR_ReportTrafficInSightRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
