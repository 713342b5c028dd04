/*
 * Request type with no data beyond the aircraft in AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ReportJoinVrpRequest : AtcRequestBase
    {
        public VFR_ReportJoinVrpRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
