/*
 * Request type with no data beyond the aircraft in AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_ClosedTrafficRedirectRequest : AtcRequestBase
    {
        public US_VFR_ClosedTrafficRedirectRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
