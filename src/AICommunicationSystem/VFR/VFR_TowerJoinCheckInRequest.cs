/*
 * Request type carrying only the aircraft held by AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_TowerJoinCheckInRequest : AtcRequestBase
    {
        public VFR_TowerJoinCheckInRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
