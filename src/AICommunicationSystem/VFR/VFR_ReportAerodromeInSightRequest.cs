/*
 * Adds no members; the constructor only forwards the aircraft to AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ReportAerodromeInSightRequest : AtcRequestBase
    {
        public VFR_ReportAerodromeInSightRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
