/*
 * IntentionsValidated starts as the constructor argument, false by default, and stays writable
 * afterwards through its public setter.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ArrivalTaxiRequest : AtcRequestBase
    {
        public bool IntentionsValidated { get; set; }

        public VFR_ArrivalTaxiRequest(Aircraft aircraft, bool intentionsValidated = false) : base(aircraft)
        {
            IntentionsValidated = intentionsValidated;
        }
    }
}
