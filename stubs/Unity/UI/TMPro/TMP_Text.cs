// Stand-in for TextMeshPro's text components (TMP_Text, TextMeshProUGUI): text with rich-text parsing, auto-sizing and layout estimated from the font size.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Rich-text tag handling: strips TextMeshPro tags and turns &lt;br&gt; into a newline.</summary>
    internal static class RichText
    {
        private static readonly HashSet<string> s_Tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "align", "allcaps", "alpha", "b", "br", "color", "cspace", "font", "font-weight", "gradient", "i", "indent", "line-height",
            "line-indent", "link", "lowercase", "margin", "margin-left", "margin-right", "mark", "material", "mspace", "nobr", "noparse",
            "page", "pos", "rotate", "s", "size", "smallcaps", "space", "sprite", "strikethrough", "style", "sub", "sup", "u",
            "underline", "uppercase", "voffset", "width"
        };

        private static readonly Regex s_Tag = new Regex(@"<(/?)([#a-zA-Z][a-zA-Z0-9\-]*)(?:\s*=\s*(""[^""]*""|'[^']*'|[^\s>]*))?[^<>]*>", RegexOptions.Compiled);

        public static string Strip(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            var sb = new StringBuilder(text.Length);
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
                            if (name.Equals("br", StringComparison.OrdinalIgnoreCase)) sb.Append('\n');
                            else if (name.Equals("noparse", StringComparison.OrdinalIgnoreCase) && !closing) noParse = true;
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

        protected bool m_havePropertiesChanged = true;
        protected bool m_isTextOverflowing;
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

        private string DisplayText(string source)
        {
            string s = m_isRichText ? RichText.Strip(source) : source;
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
            if (m_havePropertiesChanged || size != m_LastRectSize) ForceMeshUpdate(true, false);
        }

        /// <summary>Parses the text and picks the auto-size.</summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            m_LastRectSize = rectTransform != null ? rectTransform.rect.size : Vector2.zero;
            m_havePropertiesChanged = false;
            string visible = DisplayText(m_text ?? "");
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

            m_RenderedSize = Measure(visible, size, wrap, out _);
            m_isTextOverflowing = (height > 0f && m_RenderedSize.y > height + 0.01f) || (!enableWordWrapping && width > 0f && m_RenderedSize.x > width + 0.01f);
        }

        private bool Fits(string visible, float size, float width, float height, float wrap)
        {
            Vector2 s = Measure(visible, size, wrap, out _);
            return (height <= 0f || s.y <= height) && (wrap > 0f || width <= 0f || s.x <= width);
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
