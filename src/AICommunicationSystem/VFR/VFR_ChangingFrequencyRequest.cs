namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Request raised by a pilot notifying the controller that they are changing frequencies.
    /// </summary>
    public class VFR_ChangingFrequencyRequest : AtcRequestBase
    {
        /// <summary>
        /// Initializes the request with the aircraft that will receive the ATC reply.
        /// </summary>
        public VFR_ChangingFrequencyRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
