/*
 * Request type holding nothing beyond the aircraft stored by AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_ReportBaseRequest : AtcRequestBase
    {
        public AU_VFR_ReportBaseRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
