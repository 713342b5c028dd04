// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUIStyle, GUIContent, Event): calls keep their state and draw nothing; with no device
// a button is pressed, or a text field typed into, when the host names it (by the button's label, by the caption drawn before the field).
namespace UnityEngine
{
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8,
        DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15,
        ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21
    }

    public sealed class Event
    {
        private static Event s_Current = new Event { type = EventType.Repaint };

        public EventType type { get; set; } = EventType.Layout;

        /// <summary>The event being handled; with no device there are only repaints.</summary>
        public static Event current { get => s_Current; set => s_Current = value ?? new Event { type = EventType.Repaint }; }
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");

        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";

        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public sealed class GUIStyle
    {
        public int fontSize { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public GUIStyle() { }
    }

    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        // What the host's pointer and keys deliver to the next GUI pass: the button of that label is pressed, and the text field drawn
        // after a label of that caption takes the text; each is taken once (what no pass took stays set).
        public static string pressedButton { get; set; }
        public static string typedCaption { get; set; }
        public static string typedText { get; set; }
        private static string s_Caption;

        public static void Label(Rect position, string text) => s_Caption = text;
        public static void Label(Rect position, string text, GUIStyle style) => s_Caption = text;
        public static void Label(Rect position, GUIContent content) => s_Caption = content?.text;
        public static void Label(Rect position, GUIContent content, GUIStyle style) => s_Caption = content?.text;
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }

        /// <summary>True when the button was clicked in this event: when the host pressed the button of this label.</summary>
        public static bool Button(Rect position, string text) => Pressed(text);
        public static bool Button(Rect position, string text, GUIStyle style) => Pressed(text);
        public static bool Button(Rect position, GUIContent content) => Pressed(content?.text);

        /// <summary>The field's text after this event's typing (cut to the limit): what the host typed into the field of this caption.</summary>
        public static string TextField(Rect position, string text, int maxLength) => ClampLength(Typed(text), maxLength);

        private static bool Pressed(string label)
        {
            if (label == null || label != pressedButton) return false;
            pressedButton = null;
            return true;
        }

        private static string Typed(string text)
        {
            if (typedCaption == null || typedCaption != s_Caption) return text;
            typedCaption = null;
            return typedText;
        }

        private static string ClampLength(string text, int maxLength)
        {
            text ??= "";
            return maxLength > 0 && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }
    }
}
