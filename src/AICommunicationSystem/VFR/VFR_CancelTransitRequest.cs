/*
 * Adds no members; the constructor only forwards the aircraft to AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_CancelTransitRequest : AtcRequestBase
    {
        public VFR_CancelTransitRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
