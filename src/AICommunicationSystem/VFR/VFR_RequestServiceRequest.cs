/*
 * Adds no members; the constructor only forwards the aircraft to AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_RequestServiceRequest : AtcRequestBase
    {
        public VFR_RequestServiceRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
