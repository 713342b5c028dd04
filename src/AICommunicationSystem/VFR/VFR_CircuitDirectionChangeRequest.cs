/*
 * Request type carrying only the aircraft held by AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_CircuitDirectionChangeRequest : AtcRequestBase
    {
        public VFR_CircuitDirectionChangeRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
