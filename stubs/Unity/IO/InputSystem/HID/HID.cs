// Stand-in for UnityEngine.InputSystem.HID.HID: a HID device and the report descriptor it declares (as JSON in its description's capabilities).
using System;
using Newtonsoft.Json;

namespace UnityEngine.InputSystem.HID
{
    public class HID : InputDevice
    {
        public HID() : base("HID") { }

        public enum HIDReportType { Unknown, Input, Output, Feature }

        [Serializable]
        public struct HIDElementDescriptor
        {
            public HIDReportType reportType;
            public int reportId;
        }

        [Serializable]
        public struct HIDDeviceDescriptor
        {
            public int vendorId;
            public int productId;
            public int usage;
            public HIDElementDescriptor[] elements;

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
