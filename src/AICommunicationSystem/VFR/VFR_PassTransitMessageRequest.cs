/*
 * Request type whose only data is the aircraft in AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_PassTransitMessageRequest : AtcRequestBase
    {
        public VFR_PassTransitMessageRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
