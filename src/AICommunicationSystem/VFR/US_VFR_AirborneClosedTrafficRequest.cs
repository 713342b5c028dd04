/*
 * Declares no members; only the aircraft is passed to AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_AirborneClosedTrafficRequest : AtcRequestBase
    {
        public US_VFR_AirborneClosedTrafficRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
