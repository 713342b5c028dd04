namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Represents a pilot report of a climb or descent.
    /// </summary>
    public class VFR_ReportAltitudeChangeRequest : AtcRequestBase
    {
        /// <summary>
        /// True if the altitude change is a climb; false for a descent.
        /// </summary>
        public bool IsClimb { get; }

        /// <summary>
        /// Target altitude in feet that was reported (e.g. 1500).
        /// </summary>
        public int TargetAltitudeFt { get; }

        /// <summary>
        /// TargetAltitudeFt defaults to 0 when omitted. A value of 0 therefore means no altitude
        /// was given, not 0 ft.
        /// </summary>
        public VFR_ReportAltitudeChangeRequest(Aircraft aircraft, bool isClimb, int targetAltitudeFt = 0) : base(aircraft)
        {
            IsClimb = isClimb;
            TargetAltitudeFt = targetAltitudeFt;
        }
    }
}
