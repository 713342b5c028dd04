/*
 * Adds no members; the constructor only forwards the aircraft to AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ReportOverheadRequest : AtcRequestBase
    {
        public VFR_ReportOverheadRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
