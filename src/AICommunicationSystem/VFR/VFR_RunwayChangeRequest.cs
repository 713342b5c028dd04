namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Represents a controller request to change active runways
    /// </summary>
    public class VFR_RunwayChangeRequest : AtcRequestBase
    {
        /// <summary>
        /// Despite the summary, this holds only the aircraft. No runway is carried.
        /// </summary>
        public VFR_RunwayChangeRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
