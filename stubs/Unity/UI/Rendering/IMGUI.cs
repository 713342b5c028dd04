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
        public EventType rawType => type;
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public char character { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;

        /// <summary>The event being handled; with no device there are only repaints.</summary>
        public static Event current { get => s_Current; set => s_Current = value ?? new Event { type = EventType.Repaint }; }

        public void Use() => type = EventType.Used;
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
        public Texture2D background { get; set; }
    }

    public sealed class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();

        public string name { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public Vector2 contentOffset { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; richText = other.richText;
            wordWrap = other.wordWrap; alignment = other.alignment;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            overflow = new RectOffset(other.overflow.left, other.overflow.right, other.overflow.top, other.overflow.bottom);
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            contentOffset = other.contentOffset;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            hover = new GUIStyleState { textColor = other.hover.textColor, background = other.hover.background };
            active = new GUIStyleState { textColor = other.active.textColor, background = other.active.background };
            focused = new GUIStyleState { textColor = other.focused.textColor, background = other.focused.background };
            onNormal = new GUIStyleState { textColor = other.onNormal.textColor, background = other.onNormal.background };
        }

        private float PointSize => fontSize > 0 ? fontSize : 13;

        public float lineHeight => PointSize * TextMetrics.LineHeightFactor;

        public Vector2 CalcSize(GUIContent content)
        {
            string text = richText ? TMPro.RichText.Strip(content?.text ?? "", out _) : content?.text ?? "";
            Vector2 s = TextMetrics.Measure(text, PointSize, fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic, 0f, 1f, 0f, out _);
            return new Vector2(fixedWidth > 0 ? fixedWidth : s.x + padding.horizontal, fixedHeight > 0 ? fixedHeight : s.y + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            string text = richText ? TMPro.RichText.Strip(content?.text ?? "", out _) : content?.text ?? "";
            float wrap = wordWrap ? Mathf.Max(0f, width - padding.horizontal) : 0f;
            return TextMetrics.Measure(text, PointSize, fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic, 0f, 1f, wrap, out _).y + padding.vertical;
        }
    }

    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }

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
        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

        /// <summary>True when the button was clicked in this event: when the host pressed the button of this label.</summary>
        public static bool Button(Rect position, string text) => Pressed(text);
        public static bool Button(Rect position, string text, GUIStyle style) => Pressed(text);
        public static bool Button(Rect position, GUIContent content) => Pressed(content?.text);

        /// <summary>The field's text after this event's typing (cut to the limit): what the host typed into the field of this caption.</summary>
        public static string TextField(Rect position, string text) => Typed(text) ?? "";
        public static string TextField(Rect position, string text, int maxLength) => ClampLength(Typed(text), maxLength);
        public static string TextField(Rect position, string text, GUIStyle style) => Typed(text) ?? "";
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => ClampLength(Typed(text), maxLength);

        public static bool Toggle(Rect position, bool value, string text) => value;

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
