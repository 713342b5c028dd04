/*
 * Declares no members; only the aircraft is passed to AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ReportDownwindRequest : AtcRequestBase
    {
        public VFR_ReportDownwindRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
