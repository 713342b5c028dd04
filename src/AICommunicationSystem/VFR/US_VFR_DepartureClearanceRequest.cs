/*
 * Adds one public readonly field, wantsFlightFollowing, set at construction and false unless the
 * caller passes true.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_DepartureClearanceRequest : AtcRequestBase
    {
        public readonly bool wantsFlightFollowing;
        public US_VFR_DepartureClearanceRequest(Aircraft aircraft, bool wantsFlightFollowing = false) : base(aircraft)
        {
            this.wantsFlightFollowing = wantsFlightFollowing;
        }
    }
}
