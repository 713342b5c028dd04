/*
 * Adds no members; the constructor only forwards the aircraft to AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_DisregardRequestRequest : AtcRequestBase
    {
        public VFR_DisregardRequestRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
