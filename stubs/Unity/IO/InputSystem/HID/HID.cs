// Stand-in for UnityEngine.InputSystem.HID.HID: a HID device and the report descriptor it declares (as JSON in its description's capabilities).
using System;
using Newtonsoft.Json;

namespace UnityEngine.InputSystem.HID
{
    public class HID : InputDevice
    {
        public const string kHIDInterface = "HID";

        HIDDeviceDescriptor? m_Descriptor;

        public HID() : base("HID") { }

        public HIDDeviceDescriptor hidDescriptor
        {
            get
            {
                if (m_Descriptor == null)
                {
                    try { m_Descriptor = string.IsNullOrEmpty(description.capabilities) ? new HIDDeviceDescriptor() : HIDDeviceDescriptor.FromJson(description.capabilities); }
                    catch (Exception) { m_Descriptor = new HIDDeviceDescriptor(); }
                }
                return m_Descriptor.Value;
            }
        }

        public enum HIDReportType { Unknown, Input, Output, Feature }

        public enum HIDCollectionType { Physical, Application, Logical, Report, NamedArray, UsageSwitch, UsageModifier }

        public enum UsagePage
        {
            Undefined = 0x00, GenericDesktop = 0x01, Simulation = 0x02, VRControls = 0x03, SportControls = 0x04,
            GameControls = 0x05, GenericDeviceControls = 0x06, Keyboard = 0x07, LEDs = 0x08, Button = 0x09,
            Ordinal = 0x0A, Telephony = 0x0B, Consumer = 0x0C, Digitizer = 0x0D, PID = 0x0F, Unicode = 0x10,
            AlphanumericDisplay = 0x14, MedicalInstruments = 0x40, Monitor = 0x80, Power = 0x84, BarCodeScanner = 0x8C,
            MagneticStripeReader = 0x8E, Camera = 0x90, Arcade = 0x91, VendorDefined = 0xFF00
        }

        public enum GenericDesktop
        {
            Undefined = 0x00, Pointer = 0x01, Mouse = 0x02, Joystick = 0x04, Gamepad = 0x05, Keyboard = 0x06,
            Keypad = 0x07, MultiAxisController = 0x08, TabletPCControls = 0x09, AssistiveControl = 0x0A,
            X = 0x30, Y = 0x31, Z = 0x32, Rx = 0x33, Ry = 0x34, Rz = 0x35, Slider = 0x36, Dial = 0x37, Wheel = 0x38,
            HatSwitch = 0x39, CountedBuffer = 0x3A, ByteCount = 0x3B, MotionWakeup = 0x3C, Start = 0x3D, Select = 0x3E,
            Vx = 0x40, Vy = 0x41, Vz = 0x42, Vbrx = 0x43, Vbry = 0x44, Vbrz = 0x45, Vno = 0x46,
            SystemControl = 0x80, DpadUp = 0x90, DpadDown = 0x91, DpadRight = 0x92, DpadLeft = 0x93
        }

        [Flags]
        public enum HIDElementFlags
        {
            Constant = 1 << 0, Variable = 1 << 1, Relative = 1 << 2, Wrap = 1 << 3, NonLinear = 1 << 4,
            NoPreferred = 1 << 5, NullState = 1 << 6, Volatile = 1 << 7, BufferedBytes = 1 << 8
        }

        [Serializable]
        public struct HIDElementDescriptor
        {
            public int usage;
            public UsagePage usagePage;
            public int unit;
            public int unitExponent;
            public int logicalMin;
            public int logicalMax;
            public int physicalMin;
            public int physicalMax;
            public HIDReportType reportType;
            public int collectionIndex;
            public int reportId;
            public int reportSizeInBits;
            public int reportOffsetInBits;
            public HIDElementFlags flags;
            public int? usageMin;
            public int? usageMax;

            public bool hasNullState => (flags & HIDElementFlags.NullState) == HIDElementFlags.NullState;
            public bool isSigned => logicalMin < 0;
            public bool Is(UsagePage page, int usage) => page == usagePage && usage == this.usage;
        }

        [Serializable]
        public struct HIDCollectionDescriptor
        {
            public HIDCollectionType type;
            public int usage;
            public UsagePage usagePage;
            public int parent;
            public int childCount;
            public int firstChild;
        }

        [Serializable]
        public struct HIDDeviceDescriptor
        {
            public int vendorId;
            public int productId;
            public int usage;
            public UsagePage usagePage;
            public int inputReportSize;
            public int outputReportSize;
            public int featureReportSize;
            public HIDElementDescriptor[] elements;
            public HIDCollectionDescriptor[] collections;

            public string ToJson() => JsonConvert.SerializeObject(this);

            // Throws on text that is not a descriptor, as the engine's JSON reader does.
            public static HIDDeviceDescriptor FromJson(string json)
            {
                if (json == null) throw new ArgumentNullException(nameof(json));
                try
                {
                    return JsonConvert.DeserializeObject<HIDDeviceDescriptor>(json);
                }
                catch (JsonException e)
                {
                    throw new ArgumentException("JSON parse error: " + e.Message, nameof(json), e);
                }
            }
        }
    }
}
