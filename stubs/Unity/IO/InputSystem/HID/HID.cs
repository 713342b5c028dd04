// Stand-in for UnityEngine.InputSystem.HID.HID: a HID device and the report descriptor it declares (as JSON in its description's capabilities).
using System;
using Newtonsoft.Json;

namespace UnityEngine.InputSystem.HID
{
    public class HID : InputDevice
    {
        public HID() : base("HID") { }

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
