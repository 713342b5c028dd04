/*
 * Adds no members; the constructor only hands the aircraft to AtcRequestBase.
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_FieldInSightRequest : AtcRequestBase
    {
        public AU_VFR_FieldInSightRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
