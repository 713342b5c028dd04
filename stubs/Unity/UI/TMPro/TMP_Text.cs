// Stand-in for TextMeshPro's text components (TMP_Text, TextMeshProUGUI) and TMP_TextInfo: text with rich-text parsing, auto-sizing and layout estimated from the font size.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Rich-text tag handling: strips TextMeshPro tags, turns &lt;br&gt; into a newline and records &lt;link&gt; spans.</summary>
    internal static class RichText
    {
        internal struct LinkSpan { public string Id; public int First; public int Length; }

        private static readonly HashSet<string> s_Tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "align", "allcaps", "alpha", "b", "br", "color", "cspace", "font", "font-weight", "gradient", "i", "indent", "line-height",
            "line-indent", "link", "lowercase", "margin", "margin-left", "margin-right", "mark", "material", "mspace", "nobr", "noparse",
            "page", "pos", "rotate", "s", "size", "smallcaps", "space", "sprite", "strikethrough", "style", "sub", "sup", "u",
            "underline", "uppercase", "voffset", "width"
        };

        private static readonly Regex s_Tag = new Regex(@"<(/?)([#a-zA-Z][a-zA-Z0-9\-]*)(?:\s*=\s*(""[^""]*""|'[^']*'|[^\s>]*))?[^<>]*>", RegexOptions.Compiled);

        public static string Strip(string text, out List<LinkSpan> links)
        {
            links = new List<LinkSpan>();
            if (string.IsNullOrEmpty(text)) return text ?? "";
            var sb = new StringBuilder(text.Length);
            var openLinks = new Stack<(string id, int start)>();
            bool noParse = false;
            int i = 0;
            while (i < text.Length)
            {
                if (text[i] == '<')
                {
                    Match m = s_Tag.Match(text, i);
                    if (m.Success && m.Index == i)
                    {
                        bool closing = m.Groups[1].Value == "/";
                        string name = m.Groups[2].Value;
                        if (noParse)
                        {
                            if (closing && name.Equals("noparse", StringComparison.OrdinalIgnoreCase)) { noParse = false; i += m.Length; continue; }
                        }
                        else if (name.StartsWith("#") || s_Tags.Contains(name))
                        {
                            string value = m.Groups[3].Value.Trim('"', '\'');
                            if (name.Equals("br", StringComparison.OrdinalIgnoreCase)) sb.Append('\n');
                            else if (name.Equals("noparse", StringComparison.OrdinalIgnoreCase) && !closing) noParse = true;
                            else if (name.Equals("link", StringComparison.OrdinalIgnoreCase))
                            {
                                if (!closing) openLinks.Push((value, sb.Length));
                                else if (openLinks.Count > 0)
                                {
                                    var (id, start) = openLinks.Pop();
                                    links.Add(new LinkSpan { Id = id, First = start, Length = sb.Length - start });
                                }
                            }
                            i += m.Length;
                            continue;
                        }
                    }
                }
                sb.Append(text[i]);
                i++;
            }
            return sb.ToString();
        }
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public int stringLength;
        public int lineNumber;
        public int pageNumber;
        public float pointSize;
        public bool isVisible;
        public FontStyles style;
        public Color32 color;
        public float origin;
        public float xAdvance;
        public float ascender;
        public float descender;
        public float baseLine;
        public Vector3 bottomLeft;
        public Vector3 topLeft;
        public Vector3 topRight;
        public Vector3 bottomRight;
    }

    public struct TMP_LineInfo
    {
        public int characterCount;
        public int visibleCharacterCount;
        public int spaceCount;
        public int wordCount;
        public int firstCharacterIndex;
        public int firstVisibleCharacterIndex;
        public int lastCharacterIndex;
        public int lastVisibleCharacterIndex;
        public float length;
        public float lineHeight;
        public float ascender;
        public float baseline;
        public float descender;
        public float width;
        public TextAlignmentOptions alignment;
    }

    public struct TMP_WordInfo
    {
        public TMP_Text textComponent;
        public int firstCharacterIndex;
        public int lastCharacterIndex;
        public int characterCount;
    }

    public struct TMP_LinkInfo
    {
        public TMP_Text textComponent;
        public int hashCode;
        public int linkIdFirstCharacterIndex;
        public int linkIdLength;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;
        internal string linkID;
        internal string linkText;
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int spriteCount;
        public int spaceCount;
        public int wordCount;
        public int linkCount;
        public int lineCount;
        public int pageCount;
        public TMP_CharacterInfo[] characterInfo = Array.Empty<TMP_CharacterInfo>();
        public TMP_WordInfo[] wordInfo = Array.Empty<TMP_WordInfo>();
        public TMP_LinkInfo[] linkInfo = Array.Empty<TMP_LinkInfo>();
        public TMP_LineInfo[] lineInfo = Array.Empty<TMP_LineInfo>();

        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }

        public void Clear()
        {
            characterCount = spriteCount = spaceCount = wordCount = linkCount = lineCount = pageCount = 0;
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] [TextArea(5, 10)] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36;
        [SerializeField] protected float m_fontSizeBase = 36;
        [SerializeField] protected float m_fontSizeMin = 18;
        [SerializeField] protected float m_fontSizeMax = 72;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected FontWeight m_fontWeight = FontWeight.Regular;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected bool m_parseCtrlCharacters = true;
        [SerializeField] protected Vector4 m_margin;
        [SerializeField] protected float m_characterSpacing;
        [SerializeField] protected float m_lineSpacing;
        [SerializeField] protected int m_maxVisibleCharacters = 99999;
        [SerializeField] protected int m_maxVisibleLines = 99999;
        [SerializeField] protected int m_firstVisibleCharacter;

        protected bool m_havePropertiesChanged = true;
        protected bool m_isTextOverflowing;
        [NonSerialized] protected TMP_TextInfo m_textInfo;
        private Vector2 m_LastRectSize = new Vector2(-1, -1);
        private string m_ParsedText = "";
        private Vector2 m_RenderedSize;

        public virtual string text
        {
            get => m_text;
            set
            {
                value ??= string.Empty;
                if (m_text == value) return;
                m_text = value;
                MarkChanged();
            }
        }

        protected void MarkChanged()
        {
            m_havePropertiesChanged = true;
            SetVerticesDirty();
            SetLayoutDirty();
        }

        private void SetProp<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            MarkChanged();
        }

        public TMP_FontAsset font
        {
            get => m_fontAsset != null ? m_fontAsset : (m_fontAsset = TMP_FontAsset.Default);
            set => SetProp(ref m_fontAsset, value);
        }

        public virtual Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : font.material;
            set { m_sharedMaterial = value; SetMaterialDirty(); }
        }

        public override Material material { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public override Texture mainTexture => font.atlasTexture != null ? font.atlasTexture : base.mainTexture;

        /// <summary>The point size in use: with auto-sizing on, the size that makes the text fit.</summary>
        public float fontSize
        {
            get
            {
                if (m_enableAutoSizing) EnsureUpdated();
                return m_fontSize;
            }
            set
            {
                if (m_fontSize == value && m_fontSizeBase == value) return;
                m_fontSize = value;
                m_fontSizeBase = value;
                MarkChanged();
            }
        }

        public float fontSizeMin { get => m_fontSizeMin; set => SetProp(ref m_fontSizeMin, value); }
        public float fontSizeMax { get => m_fontSizeMax; set => SetProp(ref m_fontSizeMax, value); }
        public bool enableAutoSizing
        {
            get => m_enableAutoSizing;
            set
            {
                if (m_enableAutoSizing == value) return;
                m_enableAutoSizing = value;
                if (!value) m_fontSize = m_fontSizeBase;
                MarkChanged();
            }
        }

        public bool isUsingBold => (m_fontStyle & FontStyles.Bold) != 0 || m_fontWeight >= FontWeight.Bold;
        public TextAlignmentOptions alignment { get => m_textAlignment; set => SetProp(ref m_textAlignment, value); }

        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)m_textAlignment & 0xFF);
            set => alignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF00) | (int)value);
        }

        public VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)m_textAlignment & 0xFF00);
            set => alignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF) | (int)value);
        }

        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => SetProp(ref m_TextWrappingMode, value); }

        public bool enableWordWrapping
        {
            get => m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public TextOverflowModes overflowMode { get => m_overflowMode; set => SetProp(ref m_overflowMode, value); }

        private float ContentWidth => Mathf.Max(0f, rectTransform.rect.width - m_margin.x - m_margin.z);
        private float ContentHeight => Mathf.Max(0f, rectTransform.rect.height - m_margin.y - m_margin.w);
        private float LineSpacingFactor => 1f + m_lineSpacing * 0.01f;

        private string DisplayText(string source, out List<RichText.LinkSpan> links)
        {
            links = new List<RichText.LinkSpan>();
            string s = m_isRichText ? RichText.Strip(source, out links) : source;
            if (m_parseCtrlCharacters) s = s.Replace("\\n", "\n").Replace("\\t", "\t");
            if ((m_fontStyle & FontStyles.UpperCase) != 0) s = s.ToUpperInvariant();
            else if ((m_fontStyle & FontStyles.LowerCase) != 0) s = s.ToLowerInvariant();
            return s;
        }

        private Vector2 Measure(string visible, float size, float wrapWidth, out int lines)
        {
            return TextMetrics.Measure(visible, size, isUsingBold, m_characterSpacing * size * 0.01f, LineSpacingFactor, wrapWidth, out lines);
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }

        private void EnsureUpdated()
        {
            Vector2 size = rectTransform != null ? rectTransform.rect.size : Vector2.zero;
            if (m_havePropertiesChanged || m_textInfo == null || size != m_LastRectSize) ForceMeshUpdate(true, false);
        }

        /// <summary>Parses the text, picks the auto-size, breaks it into lines and fills <see cref="textInfo"/>.</summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            m_LastRectSize = rectTransform != null ? rectTransform.rect.size : Vector2.zero;
            m_havePropertiesChanged = false;
            string visible = DisplayText(m_text ?? "", out var links);
            m_ParsedText = visible;
            float width = ContentWidth, height = ContentHeight;
            float wrap = enableWordWrapping ? width : 0f;

            float size = m_fontSizeBase;
            if (m_enableAutoSizing)
            {
                float lo = Mathf.Min(m_fontSizeMin, m_fontSizeMax), hi = Mathf.Max(m_fontSizeMin, m_fontSizeMax);
                if (Fits(visible, hi, width, height, wrap)) size = hi;
                else
                {
                    for (int i = 0; i < 12; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (Fits(visible, mid, width, height, wrap)) lo = mid; else hi = mid;
                    }
                    size = Mathf.Floor(lo * 100f) / 100f;
                }
            }
            m_fontSize = size;

            var lines = TextMetrics.Wrap(visible, size, isUsingBold, m_characterSpacing * size * 0.01f, wrap);
            m_RenderedSize = Measure(visible, size, wrap, out _);
            m_isTextOverflowing = (height > 0f && m_RenderedSize.y > height + 0.01f) || (!enableWordWrapping && width > 0f && m_RenderedSize.x > width + 0.01f);
            FillTextInfo(visible, lines, size, links);
        }

        private bool Fits(string visible, float size, float width, float height, float wrap)
        {
            Vector2 s = Measure(visible, size, wrap, out _);
            return (height <= 0f || s.y <= height) && (wrap > 0f || width <= 0f || s.x <= width);
        }

        private void FillTextInfo(string visible, List<string> lines, float size, List<RichText.LinkSpan> links)
        {
            m_textInfo ??= new TMP_TextInfo(this);
            var info = m_textInfo;
            info.Clear();
            info.textComponent = this;
            int n = visible.Length;
            if (info.characterInfo.Length < n) info.characterInfo = new TMP_CharacterInfo[n];
            info.lineInfo = new TMP_LineInfo[lines.Count];
            info.lineCount = lines.Count;
            info.pageCount = 1;
            info.characterCount = n;

            float lineHeight = size * TextMetrics.LineHeightFactor * LineSpacingFactor;
            Rect r = rectTransform.rect;
            float left = r.xMin + m_margin.x, right = r.xMax - m_margin.z, top = r.yMax - m_margin.y, bottom = r.yMin + m_margin.w;
            float blockHeight = lines.Count * lineHeight;
            var v = verticalAlignment;
            float y0 = v == VerticalAlignmentOptions.Bottom ? bottom + blockHeight : (v == VerticalAlignmentOptions.Top ? top : (top + bottom + blockHeight) * 0.5f);
            var h = horizontalAlignment;
            float spacing = m_characterSpacing * size * 0.01f;

            int ci = 0, words = 0, spaces = 0, visibleCount = 0;
            for (int li = 0; li < lines.Count; li++)
            {
                string line = lines[li];
                float lw = TextMetrics.LineWidth(line, size, isUsingBold, spacing);
                float x = h == HorizontalAlignmentOptions.Right ? right - lw : (h == HorizontalAlignmentOptions.Center ? (left + right - lw) * 0.5f : left);
                float baseLine = y0 - (li + 1) * lineHeight + size * 0.25f;
                var lineInfo = new TMP_LineInfo { firstCharacterIndex = ci, lineHeight = lineHeight, width = right - left, length = lw, alignment = m_textAlignment, baseline = baseLine, ascender = baseLine + size * 0.8f, descender = baseLine - size * 0.2f };
                int lineStart = ci;
                foreach (char c in line)
                {
                    // Skip over characters the wrap dropped (the space at a break) to stay aligned with the parsed text.
                    while (ci < n && visible[ci] != c) { info.characterInfo[ci] = new TMP_CharacterInfo { character = visible[ci], index = ci, lineNumber = li, pointSize = size }; ci++; }
                    if (ci >= n) break;
                    float adv = TextMetrics.Advance(c, size, isUsingBold) + spacing;
                    bool isVis = !char.IsWhiteSpace(c) && visibleCount < m_maxVisibleCharacters && ci >= m_firstVisibleCharacter && li < m_maxVisibleLines;
                    if (!char.IsWhiteSpace(c)) visibleCount++;
                    if (c == ' ') spaces++;
                    info.characterInfo[ci] = new TMP_CharacterInfo
                    {
                        character = c, index = ci, stringLength = 1, lineNumber = li, pointSize = size, isVisible = isVis, style = m_fontStyle,
                        color = color, origin = x, xAdvance = x + adv, baseLine = baseLine, ascender = baseLine + size * 0.8f, descender = baseLine - size * 0.2f,
                        bottomLeft = new Vector3(x, baseLine - size * 0.2f), topLeft = new Vector3(x, baseLine + size * 0.8f),
                        topRight = new Vector3(x + adv, baseLine + size * 0.8f), bottomRight = new Vector3(x + adv, baseLine - size * 0.2f)
                    };
                    x += adv;
                    ci++;
                }
                // The newline (or break) that ends the line belongs to it.
                if (ci < n && (visible[ci] == '\n' || visible[ci] == ' '))
                {
                    info.characterInfo[ci] = new TMP_CharacterInfo { character = visible[ci], index = ci, lineNumber = li, pointSize = size };
                    ci++;
                }
                lineInfo.lastCharacterIndex = Math.Max(lineStart, ci - 1);
                lineInfo.characterCount = ci - lineStart;
                info.lineInfo[li] = lineInfo;
            }
            for (; ci < n; ci++) info.characterInfo[ci] = new TMP_CharacterInfo { character = visible[ci], index = ci, lineNumber = Math.Max(0, lines.Count - 1), pointSize = size };

            var wordList = new List<TMP_WordInfo>();
            int start = -1;
            for (int i = 0; i <= n; i++)
            {
                bool wordChar = i < n && (char.IsLetterOrDigit(visible[i]) || visible[i] == '\'' || visible[i] == '-');
                if (wordChar && start < 0) start = i;
                else if (!wordChar && start >= 0)
                {
                    wordList.Add(new TMP_WordInfo { textComponent = this, firstCharacterIndex = start, lastCharacterIndex = i - 1, characterCount = i - start });
                    start = -1;
                    words++;
                }
            }
            info.wordInfo = wordList.ToArray();
            info.wordCount = words;
            info.spaceCount = spaces;

            info.linkInfo = new TMP_LinkInfo[links.Count];
            for (int i = 0; i < links.Count; i++)
            {
                var l = links[i];
                info.linkInfo[i] = new TMP_LinkInfo
                {
                    textComponent = this, hashCode = l.Id.GetHashCode(), linkID = l.Id, linkIdLength = l.Id.Length,
                    linkTextfirstCharacterIndex = l.First, linkTextLength = l.Length, linkText = visible.Substring(l.First, l.Length)
                };
            }
            info.linkCount = links.Count;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            m_havePropertiesChanged = true;
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public class TextMeshProUGUI : TMP_Text, ILayoutElement
    {
    }
}
