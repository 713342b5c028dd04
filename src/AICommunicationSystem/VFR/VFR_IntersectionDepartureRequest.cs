/*
 * Request type with no data beyond the aircraft in AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_IntersectionDepartureRequest : AtcRequestBase
    {
        public VFR_IntersectionDepartureRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
