/*
 * Declares no members beyond forwarding the aircraft to AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_DepartureCheckInRequest : AtcRequestBase
    {
        public VFR_DepartureCheckInRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
