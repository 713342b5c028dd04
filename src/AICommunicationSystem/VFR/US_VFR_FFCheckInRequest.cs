namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Represents a pilot request to check in after being handed off to a new flight following facility.
    /// </summary>
    public class US_VFR_FFCheckInRequest : AtcRequestBase
    {
        /// <param name="aircraft">Reference to the calling pilot's aircraft instance.</param>
        public US_VFR_FFCheckInRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
