namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Request raised by a pilot reporting ready for departure.
    /// </summary>
    public class AerodromeServiceReadyForDepartureRequest : AtcRequestBase
    {
        /// <param name="aircraft">Aircraft making the request.</param>
        public AerodromeServiceReadyForDepartureRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
