/*
 * Request type with no data beyond the aircraft in AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_StartupRequest : AtcRequestBase
    {
        public VFR_StartupRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
