/*
 * Request type whose only data is the aircraft in AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_DepartureRequest : AtcRequestBase
    {
        public VFR_DepartureRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
