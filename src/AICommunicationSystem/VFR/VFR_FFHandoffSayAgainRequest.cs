/*
 * Request type carrying nothing beyond the aircraft held by AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_FFHandoffSayAgainRequest : AtcRequestBase
    {
        public VFR_FFHandoffSayAgainRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
