// Stand-in for UnityEngine.InputSystem.InputControl: a named control of a device (buttons, axes, sticks), holding the value the host fed in.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal string m_Name;
        internal string m_DisplayName;
        internal string m_ShortDisplayName;
        internal string m_Layout;
        internal InputDevice m_Device;
        internal InputControl m_Parent;
        internal readonly List<InputControl> m_Children = new List<InputControl>();
        internal bool m_Synthetic;
        internal bool m_Noisy;

        protected InputControl() { }

        public string name => m_Name;
        public string displayName => m_DisplayName ?? m_Name;
        public string shortDisplayName => m_ShortDisplayName;
        public string layout => m_Layout;
        public InputDevice device => m_Device;
        public InputControl parent => m_Parent;
        public bool synthetic => m_Synthetic;
        public bool noisy => m_Noisy;

        public string path => m_Parent == null ? "/" + m_Name : m_Parent.path + "/" + m_Name;

        public abstract Type valueType { get; }
        public abstract object ReadValueAsObject();

        // How far the control is actuated, 0 (at rest) up; -1 when the control has no notion of it.
        public virtual float EvaluateMagnitude() => -1f;

        public bool IsActuated(float threshold = 0f)
        {
            float magnitude = EvaluateMagnitude();
            if (magnitude < 0) return false;
            if (Mathf.Approximately(threshold, 0f)) return magnitude > 0f;
            return magnitude >= threshold;
        }

        public override string ToString() => $"{layout}:{path}";

        // ---- building and state, inside the stand-in ----
        internal TControl AddChild<TControl>(TControl control, string name, string displayName = null, string layout = null)
            where TControl : InputControl
        {
            control.m_Name = name;
            control.m_DisplayName = displayName ?? Humanize(name);
            control.m_Layout = layout ?? control.DefaultLayout;
            control.m_Parent = this;
            m_Children.Add(control);
            return control;
        }

        internal virtual string DefaultLayout => GetType().Name.EndsWith("Control") ? GetType().Name.Substring(0, GetType().Name.Length - "Control".Length) : GetType().Name;

        internal void CollectAll(List<InputControl> into)
        {
            foreach (var c in m_Children)
            {
                into.Add(c);
                c.CollectAll(into);
            }
        }

        // "leftShift" -> "Left Shift", "numpad1" -> "Numpad 1", "f5" -> "F5".
        internal static string Humanize(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            var sb = new StringBuilder();
            int letters = 0;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                bool boundary = i > 0 && ((char.IsUpper(c) && char.IsLower(name[i - 1]))
                                          || (char.IsDigit(c) && char.IsLetter(name[i - 1]) && letters > 1));
                if (boundary) { sb.Append(' '); letters = 0; }
                if (char.IsLetter(c)) letters++;
                sb.Append(sb.Length == 0 || sb[sb.Length - 1] == ' ' ? char.ToUpperInvariant(c) : c);
            }
            return sb.ToString();
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public override Type valueType => typeof(TValue);
        public abstract TValue ReadValue();
        public override object ReadValueAsObject() => ReadValue();
    }
}
