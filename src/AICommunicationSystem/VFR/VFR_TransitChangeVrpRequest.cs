/*
 * Stores VrpName and IsEntry with the aircraft; both are get-only and fixed at construction.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_TransitChangeVrpRequest : AtcRequestBase
    {
        public string VrpName { get; }
        public bool IsEntry { get; }

        public VFR_TransitChangeVrpRequest(Aircraft aircraft, string vrpName, bool isEntry) : base(aircraft)
        {
            VrpName = vrpName;
            IsEntry = isEntry;
        }
    }
}
