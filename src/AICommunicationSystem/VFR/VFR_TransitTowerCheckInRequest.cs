/*
 * Request type whose only data is the aircraft in AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_TransitTowerCheckInRequest : AtcRequestBase
    {
        public VFR_TransitTowerCheckInRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
