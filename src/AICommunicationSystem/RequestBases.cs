/*
 * Defines the request types that player actions hand to the controller. An abstract base holds the
 * aircraft and the submitted transcription, and each kind of call has its own thin subclass. Every
 * subclass except the acknowledgement request adds no data, so the type itself tells the
 * controller what was asked. The pirep listener, for example, tests pending requests by type.
 * AcknowledgmentRequest alone adds a field, recording whether a farewell was included.
 */
namespace AICommunicationSystem
{
    /// <summary>
    /// Abstract base class, so only a concrete request kind can be created; each passes its
    /// aircraft up through the protected constructor.
    /// </summary>
    public abstract class AtcRequestBase
    {
        /// <summary>
        /// Set by the constructor; the protected setter means only subclasses can change it later.
        /// </summary>
        public Aircraft Aircraft { get; protected set; }
        /// <summary>
        /// Starts as an empty string rather than null, and stays empty until something assigns the
        /// transcription.
        /// </summary>
        public string submittedTranscription = string.Empty;

        protected AtcRequestBase(Aircraft aircraft)
        {
            Aircraft = aircraft;
        }
    }

    /// <summary>
    /// The only request here that carries data of its own beyond the base.
    /// </summary>
    public class AcknowledgmentRequest : AtcRequestBase
    {
        /// <summary>
        /// Get-only, so it is fixed at construction.
        /// </summary>
        public bool ContainsFarewell { get; }

        public AcknowledgmentRequest(Aircraft aircraft, bool containsFarewell) : base(aircraft)
        {
            ContainsFarewell = containsFarewell;
        }
    }

    public class GenericWithYou : AtcRequestBase
    {
        public GenericWithYou(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    public class HowYouDoingRequest : AtcRequestBase
    {
        public HowYouDoingRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    public class IcingPirepReportRequest : AtcRequestBase
    {
        public IcingPirepReportRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    public class LLMFalldownRequest : AtcRequestBase
    {
        public LLMFalldownRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    public class RadioCheckRequest : AtcRequestBase
    {
        public RadioCheckRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    public class ReportBirdActivityRequest : AtcRequestBase
    {
        public ReportBirdActivityRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    public class ReportClearOfRunwayRequest : AtcRequestBase
    {
        public ReportClearOfRunwayRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    public class ReportHijackRequest : AtcRequestBase
    {
        public ReportHijackRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    public class ReportMaydayRequest : AtcRequestBase
    {
        public ReportMaydayRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    public class ReportMedicalEmergencyRequest : AtcRequestBase
    {
        public ReportMedicalEmergencyRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    public class ReportStuckPositionRequest : AtcRequestBase
    {
        public ReportStuckPositionRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    public class RudePilotRequest : AtcRequestBase
    {
        public RudePilotRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    public class StoryScriptSystemRequest : AtcRequestBase
    {
        public StoryScriptSystemRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    /// <summary>
    /// The pirep listener recognises this type, like IcingPirepReportRequest, with an "is" test.
    /// </summary>
    public class TurbulencePirepReportRequest : AtcRequestBase
    {
        public TurbulencePirepReportRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    public class WindCheckRequest : AtcRequestBase
    {
        public WindCheckRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }

    public class TaxiRequest : AtcRequestBase
    {
        public TaxiRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
