/*
 * Declares no members; only the aircraft is passed to AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_GroundFlightFollowingRequest : AtcRequestBase
    {
        public VFR_GroundFlightFollowingRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
