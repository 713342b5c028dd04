/*
 * Request type carrying nothing beyond the aircraft held by AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_RequestTransitRequest : AtcRequestBase
    {
        public VFR_RequestTransitRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
