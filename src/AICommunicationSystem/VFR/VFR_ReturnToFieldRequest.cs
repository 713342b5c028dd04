/*
 * Declares no members; only the aircraft is passed to AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ReturnToFieldRequest : AtcRequestBase
    {
        public VFR_ReturnToFieldRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
