// Stand-in for UnityEngine.InputSystem.InputControlPath: binding paths such as "<Keyboard>/f5", "/Mouse/scroll/y" or "<Joystick>/*"
// matched against controls and turned into readable text. Usages ("{Submit}") are not known here and match nothing.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputControlPath
    {
        public const string Wildcard = "*";
        public const char Separator = '/';

        [Flags]
        public enum HumanReadableStringOptions
        {
            None = 0,
            OmitDevice = 1 << 1,
            UseShortNames = 1 << 2,
        }

        internal sealed class Part
        {
            public string layout;       // <Layout>
            public string name;         // plain name (device name for the first part)
            public string displayName;  // #(Display Name)
            public bool usage;          // {Usage}: not supported here

            public bool Matches(InputControl control)
            {
                if (usage) return false;
                if (layout != null && !MatchesLayout(control, layout)) return false;
                if (displayName != null && !string.Equals(control.displayName, displayName, StringComparison.OrdinalIgnoreCase)) return false;
                if (name != null && name != Wildcard && !Glob(name, control.name)) return false;
                return layout != null || displayName != null || name != null;
            }

            static bool Glob(string pattern, string value)
            {
                if (pattern.IndexOf('*') < 0) return string.Equals(pattern, value, StringComparison.OrdinalIgnoreCase);
                string regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
                return Regex.IsMatch(value ?? "", regex, RegexOptions.IgnoreCase);
            }
        }

        static bool MatchesLayout(InputControl control, string layout)
        {
            if (control is InputDevice device) return device.MatchesLayout(layout);
            if (string.Equals(control.layout, layout, StringComparison.OrdinalIgnoreCase)) return true;
            for (Type t = control.GetType(); t != null && t != typeof(InputControl); t = t.BaseType)
            {
                string n = t.Name;
                int tick = n.IndexOf('`');
                if (tick >= 0) n = n.Substring(0, tick);
                if (n.EndsWith("Control", StringComparison.Ordinal)) n = n.Substring(0, n.Length - 7);
                if (string.Equals(n, layout, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // Returns null when the path cannot be read.
        internal static List<Part> Parse(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            var parts = new List<Part>();
            foreach (string raw in path.Trim().Split(Separator))
            {
                if (raw.Length == 0) continue;
                var part = new Part();
                string rest = raw;
                while (rest.Length > 0)
                {
                    if (rest[0] == '<')
                    {
                        int end = rest.IndexOf('>');
                        if (end < 0) return null;
                        part.layout = rest.Substring(1, end - 1);
                        rest = rest.Substring(end + 1);
                    }
                    else if (rest[0] == '{')
                    {
                        int end = rest.IndexOf('}');
                        if (end < 0) return null;
                        // A usage after a layout narrows the device ("<XRController>{LeftHand}"); alone it names a control by usage.
                        if (part.layout == null && part.name == null) part.usage = true;
                        rest = rest.Substring(end + 1);
                    }
                    else if (rest.StartsWith("#(", StringComparison.Ordinal))
                    {
                        int end = rest.IndexOf(')');
                        if (end < 0) return null;
                        part.displayName = rest.Substring(2, end - 2);
                        rest = rest.Substring(end + 1);
                    }
                    else
                    {
                        int end = rest.IndexOfAny(new[] { '<', '{', '#' });
                        if (end == 0) end = rest.Length;
                        if (end < 0) end = rest.Length;
                        part.name = rest.Substring(0, end);
                        rest = rest.Substring(end);
                    }
                }
                parts.Add(part);
            }
            return parts.Count == 0 ? null : parts;
        }

        static List<InputControl> Chain(InputControl control)
        {
            var chain = new List<InputControl>();
            for (var c = control; c != null; c = c.parent) chain.Insert(0, c);
            return chain;
        }

        public static bool Matches(string expected, InputControl control)
        {
            if (control == null) return false;
            var parts = Parse(expected);
            if (parts == null) return false;
            var chain = Chain(control);
            if (parts.Count != chain.Count) return false;
            for (int i = 0; i < parts.Count; i++)
                if (!parts[i].Matches(chain[i])) return false;
            return true;
        }

        public static bool MatchesPrefix(string expected, InputControl control)
        {
            if (control == null) return false;
            var parts = Parse(expected);
            if (parts == null) return false;
            var chain = Chain(control);
            if (parts.Count > chain.Count) return false;
            for (int i = 0; i < parts.Count; i++)
                if (!parts[i].Matches(chain[i])) return false;
            return true;
        }

        public static InputControl TryFindControl(InputControl control, string path, int indexInPath = 0)
        {
            if (control == null || string.IsNullOrEmpty(path)) return null;
            var parts = Parse(path);
            if (parts == null || indexInPath >= parts.Count) return null;
            return Descend(control, parts, indexInPath);
        }

        public static InputControl[] TryFindControls(InputControl control, string path, int indexInPath = 0)
        {
            var found = new List<InputControl>();
            var parts = control == null ? null : Parse(path);
            if (parts != null && indexInPath < parts.Count) DescendAll(control, parts, indexInPath, found);
            return found.ToArray();
        }

        static InputControl Descend(InputControl control, List<Part> parts, int index)
        {
            if (!parts[index].Matches(control)) return null;
            if (index == parts.Count - 1) return control;
            foreach (var child in control.m_Children)
            {
                var found = Descend(child, parts, index + 1);
                if (found != null) return found;
            }
            return null;
        }

        static void DescendAll(InputControl control, List<Part> parts, int index, List<InputControl> found)
        {
            if (!parts[index].Matches(control)) return;
            if (index == parts.Count - 1) { found.Add(control); return; }
            foreach (var child in control.m_Children) DescendAll(child, parts, index + 1, found);
        }

        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null)
            => ToHumanReadableString(path, out _, out _, options, control);

        public static string ToHumanReadableString(string path, out string deviceLayoutName, out string controlPath,
            HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null)
        {
            deviceLayoutName = null;
            controlPath = null;
            if (string.IsNullOrEmpty(path)) return string.Empty;
            var parts = Parse(path);
            if (parts == null) return path;

            Part first = parts[0];
            deviceLayoutName = first.layout;
            InputDevice device = control?.device;
            if (device == null || !first.Matches(device)) device = InputSystem.FindDeviceForPart(first);

            var text = new StringBuilder();
            var pathText = new StringBuilder();
            InputControl current = device;
            bool useShort = (options & HumanReadableStringOptions.UseShortNames) != 0;
            for (int i = 1; i < parts.Count; i++)
            {
                Part part = parts[i];
                InputControl next = null;
                if (current != null)
                    foreach (var child in current.m_Children)
                        if (part.Matches(child)) { next = child; break; }
                string shown;
                if (next != null) shown = useShort && !string.IsNullOrEmpty(next.shortDisplayName) ? next.shortDisplayName : next.displayName;
                else if (part.displayName != null) shown = part.displayName;
                else if (part.name != null && part.name != Wildcard) shown = InputControl.Humanize(part.name);
                else if (part.layout != null) shown = part.layout;
                else shown = part.name ?? "";
                if (i > 1) { text.Append('/'); pathText.Append('/'); }
                text.Append(shown);
                pathText.Append(part.name ?? shown);
                current = next;
            }
            controlPath = pathText.ToString();

            if ((options & HumanReadableStringOptions.OmitDevice) == 0)
            {
                string deviceText = first.layout ?? (first.name == Wildcard ? "Any" : first.name) ?? "";
                if (deviceText.Length > 0) text.Append(" [").Append(deviceText).Append(']');
            }
            return text.ToString();
        }
    }
}
