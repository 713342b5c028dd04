namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Request raised when a pilot requests airfield information.
    /// </summary>
    public class AerodromeServiceAirfieldInfoRequest : AtcRequestBase
    {
        /// <param name="aircraft">Aircraft making the request.</param>
        public AerodromeServiceAirfieldInfoRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
