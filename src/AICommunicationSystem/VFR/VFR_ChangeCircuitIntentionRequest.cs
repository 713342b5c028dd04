/*
 * Holds one readonly flag, intentionPreset, fixed at construction and false when the caller omits
 * it.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ChangeCircuitIntentionRequest : AtcRequestBase
    {
        public readonly bool intentionPreset;
        public VFR_ChangeCircuitIntentionRequest(Aircraft aircraft, bool intentionPreset = false) : base(aircraft)
        {
            this.intentionPreset = intentionPreset;
        }
    }
}
