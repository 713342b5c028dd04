namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Pilot self-announce request containing circuit and position announcements.
    /// </summary>
    public class VFR_SelfAnnounceRequest : AtcRequestBase
    {
        /// <summary>
        /// Category of position announcement the pilot chose.
        /// </summary>
        public CallType Call { get; }

        /// <summary>
        /// Builds the request capturing the chosen announcement type.
        /// </summary>
        /// <param name="aircraft">Aircraft making the announcement.</param>
        /// <param name="call">Type of call selected.</param>
        public VFR_SelfAnnounceRequest(Aircraft aircraft, CallType call) : base(aircraft)
        {
            Call = call;
        }

        /// <summary>
        /// Supported announcement categories.
        /// </summary>
        public enum CallType
        {
            /// <summary>
            /// The pattern expander stores these values as ints in the state flags. Inserting or
            /// reordering members shifts the stored numbers. Downwind, Base and Final are the legs
            /// that the expander uses.
            /// </summary>
            Taxi,
            Departing,
            Inbound,
            Downwind,
            Base,
            Final,
            ClearOfRunway,
            Overflight,
            OverheadJoin,
            GoAround,
            Crosswind,
            DeadSide,
            Backtrack,
            LineUp
        }
    }
}
