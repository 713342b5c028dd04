/*
 * Declares no members beyond forwarding the aircraft to AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_PassMessageServiceRequest : AtcRequestBase
    {
        public VFR_PassMessageServiceRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
