/*
 * Declares no members beyond forwarding the aircraft to AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_TransitRadarCheckInRequest : AtcRequestBase
    {
        public VFR_TransitRadarCheckInRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
