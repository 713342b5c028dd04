/*
 * Adds no members; the constructor only forwards the aircraft to AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_MakeRequestRequest : AtcRequestBase
    {
        public VFR_MakeRequestRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
