/*
 * Declares no members beyond forwarding the aircraft to AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ReportZoneBoundaryRequest : AtcRequestBase
    {
        public VFR_ReportZoneBoundaryRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
