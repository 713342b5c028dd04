// Stand-in for UnityEngine.InputSystem.Keyboard and Key: a keyboard whose keys the host presses by name.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, AltGr = RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        LeftWindows = LeftMeta, RightWindows = RightMeta, LeftApple = LeftMeta, RightApple = RightMeta,
        LeftCommand = LeftMeta, RightCommand = RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected
    }

    public class Keyboard : InputDevice
    {
        public const int KeyCount = (int)Key.OEM5;

        readonly KeyControl[] m_Keys = new KeyControl[KeyCount + 1];

        static Keyboard s_Current;

        public static Keyboard current
        {
            get { InputSystem.EnsureInitialized(); return s_Current; }
            private set => s_Current = value;
        }

        public Keyboard() : base("Keyboard")
        {
            m_StateFormat = new FourCC('K', 'E', 'Y', 'S');
            anyKey = AddChild(new AnyKeyControl(), "anyKey", "Any Key", "AnyKey");
            var seen = new HashSet<int>();
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key == Key.None || key == Key.IMESelected || !seen.Add((int)key)) continue;
                string name = ControlName(key);
                var control = AddChild(new KeyControl(), name, DisplayName(key, name), "Key");
                control.keyCode = key;
                control.scanCode = (int)key;
                m_Keys[(int)key] = control;
            }
        }

        public AnyKeyControl anyKey { get; }

        public override void MakeCurrent() { current = this; }

        internal override void OnStateChanged(AxisControl control)
        {
            if (control == anyKey) return;
            bool any = false;
            foreach (var k in m_Keys) if (k != null && k.isPressed) { any = true; break; }
            float value = any ? 1f : 0f;
            if (anyKey.m_Value != value) InputSystem.ApplyValue(anyKey, value);
        }

        // The control names the engine gives keys: camel case of the key, digits by their number.
        internal static string ControlName(Key key)
        {
            switch (key)
            {
                case Key.RightAlt: return "rightAlt";
                case Key.LeftMeta: return "leftMeta";
                case Key.RightMeta: return "rightMeta";
            }
            string s = key.ToString();
            if (s.StartsWith("Digit", StringComparison.Ordinal)) return s.Substring(5);
            if (s.StartsWith("OEM", StringComparison.Ordinal)) return "oem" + s.Substring(3);
            return char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        static string DisplayName(Key key, string name)
        {
            switch (key)
            {
                case Key.Backquote: return "`";
                case Key.Quote: return "'";
                case Key.Semicolon: return ";";
                case Key.Comma: return ",";
                case Key.Period: return ".";
                case Key.Slash: return "/";
                case Key.Backslash: return "\\";
                case Key.LeftBracket: return "[";
                case Key.RightBracket: return "]";
                case Key.Minus: return "-";
                case Key.Equals: return "=";
                case Key.LeftArrow: return "Left Arrow";
                case Key.RightArrow: return "Right Arrow";
                case Key.UpArrow: return "Up Arrow";
                case Key.DownArrow: return "Down Arrow";
            }
            return InputControl.Humanize(name);
        }
    }
}
