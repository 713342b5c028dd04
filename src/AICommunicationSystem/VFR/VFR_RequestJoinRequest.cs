/*
 * Request type whose only data is the aircraft in AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_RequestJoinRequest : AtcRequestBase
    {
        public VFR_RequestJoinRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
