/*
 * Stores the Direction string and the WantsFF flag with the aircraft; both are fixed at
 * construction.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_AirborneDepartureRequest : AtcRequestBase
    {
        public string Direction { get; }
        public bool WantsFF { get; }

        public US_VFR_AirborneDepartureRequest(Aircraft aircraft, string direction, bool wantsFF) : base(aircraft)
        {
            Direction = direction;
            WantsFF = wantsFF;
        }
    }
}
