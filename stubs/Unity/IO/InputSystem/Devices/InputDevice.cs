// Stand-in for UnityEngine.InputSystem.InputDevice and its description: a device the input system knows, with its controls.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange
    {
        Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged, SoftReset, HardReset
    }

    [Serializable]
    public struct InputDeviceDescription : IEquatable<InputDeviceDescription>
    {
        public string interfaceName { get; set; }
        public string deviceClass { get; set; }
        public string manufacturer { get; set; }
        public string product { get; set; }
        public string serial { get; set; }
        public string version { get; set; }
        public string capabilities { get; set; }

        public bool Equals(InputDeviceDescription other)
            => interfaceName == other.interfaceName && deviceClass == other.deviceClass && manufacturer == other.manufacturer
               && product == other.product && serial == other.serial && version == other.version && capabilities == other.capabilities;
        public override bool Equals(object obj) => obj is InputDeviceDescription other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(interfaceName, deviceClass, manufacturer, product, serial, version, capabilities);

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(product) && !string.IsNullOrEmpty(manufacturer)) return $"{manufacturer} {product} ({interfaceName})";
            if (!string.IsNullOrEmpty(product)) return product;
            return deviceClass ?? interfaceName ?? "";
        }
    }

    public class InputDevice : InputControl
    {
        public const int InvalidDeviceId = 0;

        internal int m_DeviceId = InvalidDeviceId;
        internal InputDeviceDescription m_Description;
        internal bool m_Added;
        internal double m_LastUpdateTime;
        internal int m_LastUpdateFrame = -1;
        internal InputControl[] m_AllControls = Array.Empty<InputControl>();
        internal AxisControl[] m_Leaves = Array.Empty<AxisControl>();
        internal FourCC m_StateFormat = new FourCC("GENC");

        public InputDevice() : this("InputDevice") { }

        protected InputDevice(string layout)
        {
            m_Layout = layout;
            m_Name = layout;
            m_Device = this;
        }

        public int deviceId => m_DeviceId;
        public InputDeviceDescription description => m_Description;
        public ReadOnlyArray<InputControl> allControls => m_AllControls;
        public new string displayName => !string.IsNullOrEmpty(m_Description.product) ? m_Description.product : m_DisplayName ?? m_Layout;

        public override Type valueType => typeof(float[]);

        public override object ReadValueAsObject()
        {
            var values = new float[m_Leaves.Length];
            for (int i = 0; i < values.Length; i++) values[i] = m_Leaves[i].m_Value;
            return values;
        }

        public override float EvaluateMagnitude() => -1f;

        public virtual void MakeCurrent() { }
        protected virtual void OnAdded() { }

        public override string ToString() => $"{layout}:{path}";

        // ---- inside the stand-in ----
        internal void FinishSetup()
        {
            var all = new List<InputControl>();
            CollectAll(all);
            foreach (var c in all) c.m_Device = this;
            m_AllControls = all.ToArray();
            var leaves = new List<AxisControl>();
            foreach (var c in all)
                if (c is AxisControl axis) { axis.m_StateIndex = leaves.Count; leaves.Add(axis); }
            m_Leaves = leaves.ToArray();
        }

        internal void NotifyAdded() { m_Added = true; OnAdded(); }

        // Layouts this device answers to in a binding path: its own and those of its base classes.
        internal bool MatchesLayout(string layoutName)
        {
            if (string.Equals(layoutName, m_Layout, StringComparison.OrdinalIgnoreCase)) return true;
            for (Type t = GetType(); t != null && t != typeof(InputControl); t = t.BaseType)
                if (string.Equals(t.Name, layoutName, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Called after a state change so the device can keep derived controls (such as anyKey) in step.
        internal virtual void OnStateChanged(AxisControl control) { }
    }
}
