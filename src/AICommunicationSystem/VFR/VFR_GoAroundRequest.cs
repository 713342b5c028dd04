namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Request raised when a pilot reports going around.
    /// </summary>
    public class VFR_GoAroundRequest : AtcRequestBase
    {
        /// <param name="aircraft">Aircraft reporting the go around.</param>
        public VFR_GoAroundRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
