/*
 * Request type carrying only the aircraft held by AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ReportTransitVrpRequest : AtcRequestBase
    {
        public VFR_ReportTransitVrpRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
