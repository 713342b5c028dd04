namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Represents a controller request to change frequencies
    /// </summary>
    public class VFR_FrequencyChangeRequest : AtcRequestBase
    {
        /// <summary>
        /// Holds only the aircraft. No target frequency is carried.
        /// </summary>
        public VFR_FrequencyChangeRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
