/*
 * Carries an ArrivalIntention value from VFR_ArrivalIntentionAction with the aircraft; the value
 * cannot change after construction.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ClearOfRunwayWithIntentionRequest : AtcRequestBase
    {
        public VFR_ArrivalIntentionAction.ArrivalIntention Intention { get; }

        public VFR_ClearOfRunwayWithIntentionRequest(Aircraft aircraft, VFR_ArrivalIntentionAction.ArrivalIntention intention) : base(aircraft)
        {
            Intention = intention;
        }
    }
}
