/*
 * Request type adding nothing to the aircraft kept by AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class UK_VFR_ReportIntentionsRequest : AtcRequestBase
    {
        public UK_VFR_ReportIntentionsRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
