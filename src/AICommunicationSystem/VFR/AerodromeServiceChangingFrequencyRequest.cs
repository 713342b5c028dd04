namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Request raised by a pilot when changing frequency with AERD (goodbye message).
    /// </summary>
    public class AerodromeServiceChangingFrequencyRequest : AtcRequestBase
    {
        /// <param name="aircraft">Aircraft issuing the request.</param>
        public AerodromeServiceChangingFrequencyRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    /// <summary>
    /// Request raised by a pilot requesting a service with AERD, optionally led by a radio check and optionally combined with airfield information, start-up or taxi.
    /// </summary>
    public class AerodromeServiceComboRequest : AtcRequestBase
    {
        /// <summary>
        /// True when the pilot opened with a radio check.
        /// </summary>
        public bool RadioCheck { get; }

        /// <summary>
        /// True when the pilot combined the airfield info request with the service request.
        /// </summary>
        public bool AirfieldInfo { get; }

        /// <summary>
        /// True when the pilot additively requested start-up.
        /// </summary>
        public bool Startup { get; }

        /// <summary>
        /// True when the pilot additively requested taxi.
        /// </summary>
        public bool Taxi { get; }

        /// <param name="aircraft">Aircraft issuing the request.</param>
        /// <param name="radioCheck">True for a radio-check opener.</param>
        /// <param name="airfieldInfo">True to combine airfield information into this transmission.</param>
        /// <param name="startUp">True to additively request start-up.</param>
        /// <param name="taxi">True to additively request taxi.</param>
        public AerodromeServiceComboRequest(Aircraft aircraft, bool radioCheck, bool airfieldInfo, bool startUp, bool taxi) : base(aircraft)
        {
            // All four flags are independent, and any combination is accepted, including all
            // false. Nothing here requires a radio check before the service request.
            RadioCheck = radioCheck;
            AirfieldInfo = airfieldInfo;
            Startup = startUp;
            Taxi = taxi;
        }
    }

    /// <summary>
    /// Request raised when the pilot reports that the aircraft has vacated the runway.
    /// </summary>
    public class AerodromeServiceVacatedRequest : AtcRequestBase
    {
        /// <param name="aircraft">Aircraft reporting vacated.</param>
        public AerodromeServiceVacatedRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    /// <summary>
    /// Request raised by a pilot requesting pilot reports (pireps).
    /// </summary>
    public class AerodromeServicePirepRequest : AtcRequestBase
    {
        /// <param name="aircraft">Aircraft issuing the request.</param>
        public AerodromeServicePirepRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    /// <summary>
    /// Request raised by a pilot asking for traffic information.
    /// </summary>
    public class AerodromeServiceTrafficInfoRequest : AtcRequestBase
    {
        /// <param name="aircraft">Aircraft asking for traffic information.</param>
        public AerodromeServiceTrafficInfoRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    /// <summary>
    /// Request raised when the pilot passes the message of a traffic information request.
    /// </summary>
    public class AerodromeServiceTrafficInfoMessageRequest : AtcRequestBase
    {
        /// <param name="aircraft">Aircraft passing the follow-up message.</param>
        public AerodromeServiceTrafficInfoMessageRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    /// <summary>
    /// Request raised when a pilot reports lining up.
    /// </summary>
    public class AerodromeServiceLiningUpRequest : AtcRequestBase
    {
        /// <param name="aircraft">Aircraft reporting lining up.</param>
        public AerodromeServiceLiningUpRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
