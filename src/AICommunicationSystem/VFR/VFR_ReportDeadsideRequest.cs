/*
 * Request type carrying nothing beyond the aircraft held by AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ReportDeadsideRequest : AtcRequestBase
    {
        public VFR_ReportDeadsideRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
