/*
 * Adds no members; the constructor only forwards the aircraft to AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_TaxiRequest : AtcRequestBase
    {
        public VFR_TaxiRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
