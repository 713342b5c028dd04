// Stand-in for UnityEngine's legacy Input and KeyCode: key state and typed text that the host feeds in, read by scripts per frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Delete = 127, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263,
        Keypad8 = 264, Keypad9 = 265, KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269,
        KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        F13 = 294, F14 = 295, F15 = 296,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47, Colon = 58, Semicolon = 59, Less = 60, Equals = 61,
        Greater = 62, Question = 63, At = 64, LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109, N = 110,
        O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311,
        RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        static readonly List<KeyValuePair<KeyCode, bool>> s_Pending = new List<KeyValuePair<KeyCode, bool>>();
        static Vector3 s_MousePosition;
        static string s_PendingText = "";

        public static Vector3 mousePosition => s_MousePosition;
        public static Vector2 mouseScrollDelta { get; private set; }
        public static string inputString { get; private set; } = "";

        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);

        // Host side: a key goes down or up; it shows in the next frame.
        public static void SetKey(KeyCode key, bool down) { lock (s_Pending) s_Pending.Add(new KeyValuePair<KeyCode, bool>(key, down)); }
        public static void PressKey(KeyCode key) { SetKey(key, true); SetKey(key, false); }
        public static void TypeText(string text) { lock (s_Pending) s_PendingText += text; }

        // Called by the PlayerLoop at the start of each frame; a press and release in one go spans two frames.
        internal static void NewFrame()
        {
            s_Down.Clear();
            s_Up.Clear();
            lock (s_Pending)
            {
                var keep = new List<KeyValuePair<KeyCode, bool>>();
                var touched = new HashSet<KeyCode>();
                foreach (var e in s_Pending)
                {
                    if (touched.Contains(e.Key)) { keep.Add(e); continue; }
                    touched.Add(e.Key);
                    if (e.Value) { if (s_Held.Add(e.Key)) s_Down.Add(e.Key); }
                    else if (s_Held.Remove(e.Key)) s_Up.Add(e.Key);
                }
                s_Pending.Clear();
                s_Pending.AddRange(keep);
                inputString = s_PendingText;
                s_PendingText = "";
            }
            mouseScrollDelta = Vector2.zero;
        }
    }
}
