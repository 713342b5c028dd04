namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Represents a pilot request to report final before landing
    /// </summary>
    public class VFR_ReportFinalRequest : AtcRequestBase
    {
        /// <param name="aircraft">Reference to the calling pilot's aircraft instance.</param>
        public VFR_ReportFinalRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
