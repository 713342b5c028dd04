/*
 * Request type carrying only the aircraft held by AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_PassMessageRequest : AtcRequestBase
    {
        public VFR_PassMessageRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
