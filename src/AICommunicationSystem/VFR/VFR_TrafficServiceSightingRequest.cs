namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Pilot report on whether traffic passed by ATC is in sight.
    /// </summary>
    public class VFR_TrafficServiceSightingRequest : AtcRequestBase
    {
        /// <summary>True if the target is in sight; false if it is not in sight.</summary>
        public bool InSight { get; }

        /// <summary>Identifier of the traffic target reported by ATC.</summary>
        public int TargetId { get; }

        /// <summary>
        /// TargetId is stored as given. Nothing here checks that it matches a target ATC actually
        /// passed.
        /// </summary>
        public VFR_TrafficServiceSightingRequest(Aircraft aircraft, bool inSight, int targetId) : base(aircraft)
        {
            InSight = inSight;
            TargetId = targetId;
        }
    }
}
