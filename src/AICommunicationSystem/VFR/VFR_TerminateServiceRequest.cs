namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Represents a pilot request to Terminate Service
    /// </summary>
    public class VFR_TerminateServiceRequest : AtcRequestBase
    {
        /// <param name="aircraft">Reference to the calling pilot's aircraft instance.</param>
        public VFR_TerminateServiceRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
