namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Request raised by a pilot asking to join the circuit.
    /// </summary>
    public class AerodromeServiceJoinRequest : AtcRequestBase
    {
        /// <summary>
        /// Configures the join request with the requesting aircraft.
        /// </summary>
        /// <param name="aircraft">Aircraft that requested to join the circuit.</param>
        public AerodromeServiceJoinRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    /// <summary>
    /// Request raised when the pilot passes the join message.
    /// </summary>
    public class AerodromeServiceJoinMessageRequest : AtcRequestBase
    {
        /// <summary>
        /// Configures the join-message request.
        /// </summary>
        /// <param name="aircraft">Aircraft passing the join message.</param>
        public AerodromeServiceJoinMessageRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    /// <summary>
    /// Request raised when the pilot reports position in the circuit (Downwind, Base, Final).
    /// </summary>
    public class AerodromeServiceCircuitReportRequest : AtcRequestBase
    {
        /// <summary>
        /// Leg the aircraft is reporting (downwind, base, or final).
        /// </summary>
        public string Leg { get; }

        /// <param name="aircraft">Aircraft reporting position.</param>
        /// <param name="leg">"downwind", "base", or "final".</param>
        public AerodromeServiceCircuitReportRequest(Aircraft aircraft, string leg) : base(aircraft)
        {
            // The leg is stored as given. Case and values other than downwind, base and final are
            // not checked.
            Leg = leg;
        }
    }

    /// <summary>
    /// Request raised when the pilot makes a final report for landing or touch and go.
    /// </summary>
    public class AerodromeServiceFinalReportRequest : AtcRequestBase
    {
        /// <summary>
        /// True when the pilot reported a touch and go; false for a landing.
        /// </summary>
        public bool TouchAndGo { get; }

        /// <param name="aircraft">Aircraft making the final report.</param>
        /// <param name="touchAndGo">True for touch and go, false for landing.</param>
        public AerodromeServiceFinalReportRequest(Aircraft aircraft, bool touchAndGo) : base(aircraft)
        {
            // A false value here means a landing. There is no separate state for "not said".
            TouchAndGo = touchAndGo;
        }
    }
}
