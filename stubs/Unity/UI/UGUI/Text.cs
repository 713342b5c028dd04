// Stand-in for UnityEngine.Font and UnityEngine.UI.Text: legacy UI text that holds its string and estimates its size from the font size.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public sealed class Font : Object
    {
        private string[] m_FontNames = Array.Empty<string>();

        public Font() { }
        public Font(string name) { this.name = name; m_FontNames = new[] { name }; }

        public Material material { get; set; }
        public string[] fontNames { get => m_FontNames; set => m_FontNames = value ?? Array.Empty<string>(); }
        public bool dynamic => true;
        public int fontSize { get; private set; } = 16;
        public int lineHeight => Mathf.CeilToInt(fontSize * TextMetrics.LineHeightFactor);
        public int ascent => Mathf.CeilToInt(fontSize * 0.9f);

        public bool HasCharacter(char c) => !char.IsControl(c) || c == '\n' || c == '\t';

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "") { fontSize = size, fontNames = fontnames };
        public static string[] GetOSInstalledFontNames() => Array.Empty<string>();
    }

    /// <summary>Text size estimates with no glyph data: an average advance of half the point size and lines of 1.2 points, wrapped at spaces.</summary>
    internal static class TextMetrics
    {
        public const float AdvanceFactor = 0.5f;
        public const float LineHeightFactor = 1.2f;

        public static float Advance(char c, float fontSize, bool bold)
        {
            float w;
            if (c == ' ') w = 0.25f;
            else if ("il.,;:'|!".IndexOf(c) >= 0) w = 0.28f;
            else if ("mwMW@".IndexOf(c) >= 0) w = 0.8f;
            else if (char.IsUpper(c) || char.IsDigit(c)) w = 0.6f;
            else if (c == '\t') w = 1f;
            else w = AdvanceFactor;
            return w * fontSize * (bold ? 1.07f : 1f);
        }

        public static float LineWidth(string line, float fontSize, bool bold, float extraSpacing)
        {
            float w = 0f;
            foreach (char c in line) w += Advance(c, fontSize, bold) + extraSpacing;
            return w;
        }

        /// <summary>Breaks text into lines at newlines and, when <paramref name="maxWidth"/> is positive, at spaces so no line exceeds it.</summary>
        public static List<string> Wrap(string text, float fontSize, bool bold, float extraSpacing, float maxWidth)
        {
            var lines = new List<string>();
            foreach (string para in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                if (maxWidth <= 0f || LineWidth(para, fontSize, bold, extraSpacing) <= maxWidth)
                {
                    lines.Add(para);
                    continue;
                }
                var current = new StringBuilder();
                foreach (string word in para.Split(' '))
                {
                    string candidate = current.Length == 0 ? word : current + " " + word;
                    if (current.Length > 0 && LineWidth(candidate, fontSize, bold, extraSpacing) > maxWidth)
                    {
                        lines.Add(current.ToString());
                        current.Clear();
                        current.Append(word);
                    }
                    else
                    {
                        current.Clear();
                        current.Append(candidate);
                    }
                    // A single word longer than the line is broken between characters.
                    while (LineWidth(current.ToString(), fontSize, bold, extraSpacing) > maxWidth && current.Length > 1)
                    {
                        int fit = 1;
                        while (fit < current.Length && LineWidth(current.ToString(0, fit + 1), fontSize, bold, extraSpacing) <= maxWidth) fit++;
                        lines.Add(current.ToString(0, fit));
                        current.Remove(0, fit);
                    }
                }
                lines.Add(current.ToString());
            }
            return lines;
        }

        public static Vector2 Measure(string text, float fontSize, bool bold, float extraSpacing, float lineSpacing, float maxWidth, out int lineCount)
        {
            var lines = Wrap(text, fontSize, bold, extraSpacing, maxWidth);
            float w = 0f;
            foreach (var l in lines) w = Mathf.Max(w, LineWidth(l, fontSize, bold, extraSpacing));
            lineCount = lines.Count;
            float h = lines.Count * fontSize * LineHeightFactor * lineSpacing;
            return new Vector2(w, h);
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(CanvasRenderer))]
    public class Text : MaskableGraphic, ILayoutElement
    {
        private static Font s_DefaultFont;

        [SerializeField] private Font m_Font;
        [TextArea(3, 10)] [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] private int m_FontSize = 14;
        [SerializeField] private FontStyle m_FontStyle = FontStyle.Normal;
        [SerializeField] private TextAnchor m_Alignment = TextAnchor.UpperLeft;
        [SerializeField] private float m_LineSpacing = 1f;
        [SerializeField] private bool m_RichText = true;
        [SerializeField] private bool m_BestFit;
        [SerializeField] private int m_MinSize = 10;
        [SerializeField] private int m_MaxSize = 40;
        [SerializeField] private bool m_AlignByGeometry;
        [SerializeField] private HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;
        [SerializeField] private VerticalWrapMode m_VerticalOverflow = VerticalWrapMode.Truncate;

        protected Text() { useLegacyMeshGeneration = false; }

        public Font font
        {
            get
            {
                if (m_Font == null)
                {
                    if (s_DefaultFont == null) s_DefaultFont = new Font("LegacyRuntime");
                    return s_DefaultFont;
                }
                return m_Font;
            }
            set { if (m_Font == value) return; m_Font = value; SetAllDirty(); }
        }

        public virtual string text
        {
            get => m_Text;
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    if (string.IsNullOrEmpty(m_Text)) return;
                    m_Text = "";
                    SetVerticesDirty();
                }
                else if (m_Text != value)
                {
                    m_Text = value;
                    SetVerticesDirty();
                    SetLayoutDirty();
                }
            }
        }

        public bool supportRichText { get => m_RichText; set { if (m_RichText == value) return; m_RichText = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public bool resizeTextForBestFit { get => m_BestFit; set { if (m_BestFit == value) return; m_BestFit = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public int resizeTextMinSize { get => m_MinSize; set { if (m_MinSize == value) return; m_MinSize = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public int resizeTextMaxSize { get => m_MaxSize; set { if (m_MaxSize == value) return; m_MaxSize = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public TextAnchor alignment { get => m_Alignment; set { if (m_Alignment == value) return; m_Alignment = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public bool alignByGeometry { get => m_AlignByGeometry; set { if (m_AlignByGeometry == value) return; m_AlignByGeometry = value; SetVerticesDirty(); } }
        public int fontSize { get => m_FontSize; set { if (m_FontSize == value) return; m_FontSize = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public HorizontalWrapMode horizontalOverflow { get => m_HorizontalOverflow; set { if (m_HorizontalOverflow == value) return; m_HorizontalOverflow = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public VerticalWrapMode verticalOverflow { get => m_VerticalOverflow; set { if (m_VerticalOverflow == value) return; m_VerticalOverflow = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public float lineSpacing { get => m_LineSpacing; set { if (m_LineSpacing == value) return; m_LineSpacing = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public FontStyle fontStyle { get => m_FontStyle; set { if (m_FontStyle == value) return; m_FontStyle = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public float pixelsPerUnit => canvas != null ? canvas.scaleFactor : 1f;

        public override Texture mainTexture => font != null && font.material != null && font.material.mainTexture != null ? font.material.mainTexture : base.mainTexture;

        private string VisibleText => m_RichText ? TMPro.RichText.Strip(m_Text, out _) : m_Text;
        private bool Bold => m_FontStyle == FontStyle.Bold || m_FontStyle == FontStyle.BoldAndItalic;

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0;
        public virtual float preferredWidth => TextMetrics.Measure(VisibleText, m_FontSize, Bold, 0f, m_LineSpacing, 0f, out _).x;
        public virtual float flexibleWidth => -1;
        public virtual float minHeight => 0;

        public virtual float preferredHeight
        {
            get
            {
                float wrapWidth = m_HorizontalOverflow == HorizontalWrapMode.Wrap ? GetPixelAdjustedRect().size.x : 0f;
                return TextMetrics.Measure(VisibleText, m_FontSize, Bold, 0f, m_LineSpacing, wrapWidth, out _).y;
            }
        }

        public virtual float flexibleHeight => -1;
        public virtual int layoutPriority => 0;
    }
}
