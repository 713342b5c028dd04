// Stand-in for TextMeshPro's TMP_InputField: an editable text field with validation, caret/selection, focus and its value/edit/submit events.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IUpdateSelectedHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, ISubmitHandler, ICancelHandler, ICanvasElement, ILayoutElement, IScrollHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }
        [Serializable] public class TextSelectionEvent : UnityEvent<string, int, int> { }
        [Serializable] public class TouchScreenKeyboardEvent : UnityEvent<int> { }

        private const string kEmailSpecialCharacters = "!#$%&'*+-/=?^_`{|}~";

        [SerializeField] protected RectTransform m_TextViewport;
        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] protected Scrollbar m_VerticalScrollbar;
        [SerializeField] protected float m_ScrollSensitivity = 1.0f;
        [SerializeField] private ContentType m_ContentType = ContentType.Standard;
        [SerializeField] private InputType m_InputType = InputType.Standard;
        [SerializeField] private char m_AsteriskChar = '*';
        [SerializeField] private LineType m_LineType = LineType.SingleLine;
        [SerializeField] private int m_LineLimit;
        [SerializeField] private CharacterValidation m_CharacterValidation = CharacterValidation.None;
        [SerializeField] private string m_RegexValue = string.Empty;
        [SerializeField] private float m_GlobalPointSize = 14;
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] private SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] private SelectionEvent m_OnDeselect = new SelectionEvent();
        [SerializeField] private TextSelectionEvent m_OnTextSelection = new TextSelectionEvent();
        [SerializeField] private TextSelectionEvent m_OnEndTextSelection = new TextSelectionEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] private TouchScreenKeyboardEvent m_OnTouchScreenKeyboardStatusChanged = new TouchScreenKeyboardEvent();
        [SerializeField] private OnValidateInput m_OnValidateInput;
        [SerializeField] private Color m_CaretColor = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        [SerializeField] private bool m_CustomCaretColor;
        [SerializeField] private Color m_SelectionColor = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);
        [SerializeField] [TextArea(5, 10)] protected string m_Text = string.Empty;
        [SerializeField] [Range(0f, 4f)] private float m_CaretBlinkRate = 0.85f;
        [SerializeField] [Range(1, 5)] private int m_CaretWidth = 1;
        [SerializeField] private bool m_ReadOnly;
        [SerializeField] private bool m_RichText = true;
        [SerializeField] protected int m_StringPosition;
        [SerializeField] protected int m_StringSelectPosition;
        [SerializeField] protected bool m_OnFocusSelectAll = true;
        [SerializeField] protected bool m_ResetOnDeActivation = true;
        [SerializeField] private bool m_RestoreOriginalTextOnEscape = true;
        [SerializeField] protected bool m_isRichTextEditingAllowed;
        [SerializeField] protected TMP_InputValidator m_InputValidator;
        [SerializeField] private bool m_ShouldActivateOnSelect = true;
        [SerializeField] protected bool m_HideMobileInput;
        [SerializeField] protected bool m_HideSoftKeyboard;
        [SerializeField] protected TMP_FontAsset m_GlobalFontAsset;

        [NonSerialized] private bool m_AllowInput;
        [NonSerialized] private bool m_ShouldActivateNextUpdate;
        [NonSerialized] private bool m_WasCanceled;
        [NonSerialized] private string m_OriginalText = "";

        protected TMP_InputField() { }

        // ---- references ----
        public RectTransform textViewport { get => m_TextViewport; set => m_TextViewport = value; }
        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; set => m_VerticalScrollbar = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }

        // ---- appearance ----
        public float caretBlinkRate { get => m_CaretBlinkRate; set => m_CaretBlinkRate = value; }
        public int caretWidth { get => m_CaretWidth; set => m_CaretWidth = value; }
        public Color caretColor { get => customCaretColor ? m_CaretColor : (m_TextComponent != null ? m_TextComponent.color : m_CaretColor); set => m_CaretColor = value; }
        public bool customCaretColor { get => m_CustomCaretColor; set => m_CustomCaretColor = value; }
        public Color selectionColor { get => m_SelectionColor; set => m_SelectionColor = value; }
        public bool shouldHideMobileInput { get => m_HideMobileInput; set => m_HideMobileInput = value; }
        public bool shouldHideSoftKeyboard { get => m_HideSoftKeyboard; set => m_HideSoftKeyboard = value; }
        public bool shouldActivateOnSelect { get => m_ShouldActivateOnSelect; set => m_ShouldActivateOnSelect = value; }
        public bool richText { get => m_RichText; set { m_RichText = value; if (m_TextComponent != null) m_TextComponent.richText = value; } }
        public bool isRichTextEditingAllowed { get => m_isRichTextEditingAllowed; set => m_isRichTextEditingAllowed = value; }

        public float pointSize
        {
            get => m_GlobalPointSize;
            set
            {
                m_GlobalPointSize = Math.Max(0, value);
                if (m_TextComponent != null) m_TextComponent.fontSize = m_GlobalPointSize;
                if (m_Placeholder is TMP_Text p) p.fontSize = m_GlobalPointSize;
            }
        }

        public TMP_FontAsset fontAsset
        {
            get => m_GlobalFontAsset;
            set
            {
                m_GlobalFontAsset = value;
                if (m_TextComponent != null) m_TextComponent.font = value;
                if (m_Placeholder is TMP_Text p) p.font = value;
            }
        }

        // ---- behaviour ----
        public bool onFocusSelectAll { get => m_OnFocusSelectAll; set => m_OnFocusSelectAll = value; }
        public bool resetOnDeActivation { get => m_ResetOnDeActivation; set => m_ResetOnDeActivation = value; }
        public bool restoreOriginalTextOnEscape { get => m_RestoreOriginalTextOnEscape; set => m_RestoreOriginalTextOnEscape = value; }
        public bool readOnly { get => m_ReadOnly; set => m_ReadOnly = value; }
        public int characterLimit { get => m_CharacterLimit; set { m_CharacterLimit = Math.Max(0, value); if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit) text = m_Text.Substring(0, m_CharacterLimit); } }
        public int lineLimit { get => m_LineLimit; set => m_LineLimit = value; }
        public char asteriskChar { get => m_AsteriskChar; set { m_AsteriskChar = value; UpdateLabel(); } }
        public string regexValue { get => m_RegexValue; set => m_RegexValue = value; }
        public TMP_InputValidator inputValidator { get => m_InputValidator; set => m_InputValidator = value; }
        public bool multiLine => m_LineType == LineType.MultiLineNewline || m_LineType == LineType.MultiLineSubmit;
        public bool isFocused => m_AllowInput;
        public bool wasCanceled => m_WasCanceled;

        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                m_ContentType = value;
                EnforceContentType();
            }
        }

        public LineType lineType
        {
            get => m_LineType;
            set
            {
                m_LineType = value;
                SetToCustomIfContentTypeIsNot(ContentType.Standard, ContentType.Autocorrected);
            }
        }

        public InputType inputType { get => m_InputType; set { m_InputType = value; SetToCustom(); UpdateLabel(); } }
        public CharacterValidation characterValidation { get => m_CharacterValidation; set { m_CharacterValidation = value; SetToCustom(); } }

        // ---- events ----
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public SelectionEvent onSelect { get => m_OnSelect; set => m_OnSelect = value; }
        public SelectionEvent onDeselect { get => m_OnDeselect; set => m_OnDeselect = value; }
        public TextSelectionEvent onTextSelection { get => m_OnTextSelection; set => m_OnTextSelection = value; }
        public TextSelectionEvent onEndTextSelection { get => m_OnEndTextSelection; set => m_OnEndTextSelection = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public TouchScreenKeyboardEvent onTouchScreenKeyboardStatusChanged { get => m_OnTouchScreenKeyboardStatusChanged; set => m_OnTouchScreenKeyboardStatusChanged = value; }
        public OnValidateInput onValidateInput { get => m_OnValidateInput; set => m_OnValidateInput = value; }

        // ---- text ----
        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        protected void SetText(string value, bool sendCallback = true)
        {
            if (text == value) return;
            value ??= "";
            value = value.Replace("\0", string.Empty);
            if (m_LineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\t", "");

            if (m_CharacterValidation != CharacterValidation.None || m_OnValidateInput != null)
            {
                var sb = new StringBuilder(value.Length);
                string built = "";
                for (int i = 0; i < value.Length; ++i)
                {
                    char c = m_OnValidateInput != null ? m_OnValidateInput(built, built.Length, value[i]) : Validate(built, built.Length, value[i]);
                    if (c != 0)
                    {
                        sb.Append(c);
                        built = sb.ToString();
                    }
                }
                value = sb.ToString();
            }
            m_Text = m_CharacterLimit > 0 && value.Length > m_CharacterLimit ? value.Substring(0, m_CharacterLimit) : value;

            if (m_StringPosition > m_Text.Length) m_StringPosition = m_Text.Length;
            if (m_StringSelectPosition > m_Text.Length) m_StringSelectPosition = m_Text.Length;
            UpdateLabel();
            if (sendCallback) SendOnValueChanged();
        }

        // ---- caret and selection ----
        protected int ClampStringPos(int pos) => pos < 0 ? 0 : (pos > m_Text.Length ? m_Text.Length : pos);

        public int caretPosition
        {
            get => m_StringSelectPosition;
            set
            {
                selectionAnchorPosition = value;
                selectionFocusPosition = value;
            }
        }

        public int stringPosition { get => m_StringSelectPosition; set { selectionStringAnchorPosition = value; selectionStringFocusPosition = value; } }
        public int selectionAnchorPosition { get => m_StringPosition; set { m_StringPosition = ClampStringPos(value); } }
        public int selectionFocusPosition { get => m_StringSelectPosition; set { m_StringSelectPosition = ClampStringPos(value); } }
        public int selectionStringAnchorPosition { get => m_StringPosition; set => m_StringPosition = ClampStringPos(value); }
        public int selectionStringFocusPosition { get => m_StringSelectPosition; set => m_StringSelectPosition = ClampStringPos(value); }

        public void MoveTextStart(bool shift)
        {
            m_StringSelectPosition = 0;
            if (!shift) m_StringPosition = 0;
        }

        public void MoveTextEnd(bool shift)
        {
            m_StringSelectPosition = m_Text.Length;
            if (!shift) m_StringPosition = m_Text.Length;
        }

        public void MoveToStartOfLine(bool shift, bool ctrl)
        {
            int lineStart = m_Text.LastIndexOf('\n', Math.Max(0, m_StringSelectPosition - 1)) + 1;
            if (m_StringSelectPosition == 0) lineStart = 0;
            m_StringSelectPosition = ctrl ? 0 : lineStart;
            if (!shift) m_StringPosition = m_StringSelectPosition;
        }

        public void MoveToEndOfLine(bool shift, bool ctrl)
        {
            int lineEnd = m_Text.IndexOf('\n', m_StringSelectPosition);
            m_StringSelectPosition = ctrl || lineEnd < 0 ? m_Text.Length : lineEnd;
            if (!shift) m_StringPosition = m_StringSelectPosition;
        }

        private bool hasSelection => m_StringPosition != m_StringSelectPosition;

        // ---- editing ----
        /// <summary>Types one character at the caret (replacing any selection), as a key press would.</summary>
        protected virtual void Append(char input)
        {
            if (m_ReadOnly || char.IsControl(input) && input != '\n' && input != '\t') return;
            if (m_OnValidateInput != null) input = m_OnValidateInput(m_Text, caretPosition, input);
            else if (m_CharacterValidation == CharacterValidation.CustomValidator)
            {
                if (m_InputValidator != null)
                {
                    string t = m_Text;
                    int pos = caretPosition;
                    input = m_InputValidator.Validate(ref t, ref pos, input);
                    if (input == 0) return;
                }
            }
            else if (m_CharacterValidation != CharacterValidation.None) input = Validate(m_Text, caretPosition, input);
            if (input == 0) return;
            Insert(input);
        }

        protected virtual void Append(string input)
        {
            if (m_ReadOnly || input == null) return;
            foreach (char c in input) Append(c);
        }

        private void Insert(char c)
        {
            if (m_ReadOnly) return;
            string replaceString = c.ToString();
            DeleteSelection();
            if (m_CharacterLimit > 0 && m_Text.Length >= m_CharacterLimit) return;
            m_Text = m_Text.Insert(m_StringPosition, replaceString);
            m_StringPosition = m_StringSelectPosition = m_StringPosition + 1;
            UpdateLabel();
            SendOnValueChanged();
        }

        private void DeleteSelection()
        {
            if (!hasSelection) return;
            int start = Math.Min(m_StringPosition, m_StringSelectPosition);
            int end = Math.Max(m_StringPosition, m_StringSelectPosition);
            m_Text = m_Text.Remove(start, end - start);
            m_StringPosition = m_StringSelectPosition = start;
        }

        /// <summary>Checks one typed character against the field's character validation; 0 means it is rejected.</summary>
        protected char Validate(string text, int pos, char ch)
        {
            if (m_CharacterValidation == CharacterValidation.None || !enabled) return ch;
            if (m_CharacterValidation == CharacterValidation.Integer || m_CharacterValidation == CharacterValidation.Decimal)
            {
                bool cursorBeforeDash = pos == 0 && text.Length > 0 && text[0] == '-';
                bool selectionAtStart = m_StringPosition == 0 || m_StringSelectPosition == 0;
                if (!cursorBeforeDash)
                {
                    if (ch >= '0' && ch <= '9') return ch;
                    if (ch == '-' && (pos == 0 || selectionAtStart) && !text.Contains("-")) return ch;
                    if ((ch == '.' || ch == ',') && m_CharacterValidation == CharacterValidation.Decimal && text.IndexOfAny(new[] { '.', ',' }) == -1) return ch;
                }
            }
            else if (m_CharacterValidation == CharacterValidation.Digit)
            {
                if (ch >= '0' && ch <= '9') return ch;
            }
            else if (m_CharacterValidation == CharacterValidation.Alphanumeric)
            {
                if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) return ch;
            }
            else if (m_CharacterValidation == CharacterValidation.Name)
            {
                char prevChar = pos > 0 ? text[pos - 1] : ' ';
                char nextChar = pos < text.Length ? text[pos] : '\n';
                if (char.IsLetter(ch))
                {
                    if (char.IsLower(ch) && prevChar == ' ') return char.ToUpper(ch);
                    if (char.IsUpper(ch) && prevChar != ' ' && prevChar != '\'') return char.ToLower(ch);
                    return ch;
                }
                if (ch == '\'')
                {
                    if (prevChar != ' ' && prevChar != '\'' && nextChar != '\'' && !text.Contains("'")) return ch;
                }
                if (ch == ' ')
                {
                    if (prevChar != ' ' && prevChar != '\'' && nextChar != ' ' && nextChar != '\'') return ch;
                }
            }
            else if (m_CharacterValidation == CharacterValidation.EmailAddress)
            {
                if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) return ch;
                if (ch == '@' && text.IndexOf('@') == -1) return ch;
                if (kEmailSpecialCharacters.IndexOf(ch) != -1) return ch;
                if (ch == '.')
                {
                    char lastChar = text.Length > 0 ? text[Mathf.Clamp(pos, 0, text.Length - 1)] : ' ';
                    char nextChar = text.Length > 0 ? text[Mathf.Clamp(pos + 1, 0, text.Length - 1)] : '\n';
                    if (lastChar != '.' && nextChar != '.') return ch;
                }
            }
            else if (m_CharacterValidation == CharacterValidation.Regex)
            {
                if (Regex.IsMatch(ch.ToString(), m_RegexValue ?? "")) return ch;
            }
            else if (m_CharacterValidation == CharacterValidation.CustomValidator)
            {
                if (m_InputValidator != null)
                {
                    string t = text;
                    int p = pos;
                    return m_InputValidator.Validate(ref t, ref p, ch);
                }
                return ch;
            }
            return (char)0;
        }

        // ---- display ----
        /// <summary>Shows the text (masked for passwords) in the text component and the placeholder when empty.</summary>
        protected void UpdateLabel()
        {
            if (m_TextComponent != null)
            {
                string shown = m_InputType == InputType.Password ? new string(m_AsteriskChar, m_Text.Length) : m_Text;
                m_TextComponent.text = shown;
            }
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        public void ForceLabelUpdate() => UpdateLabel();

        private void EnforceContentType()
        {
            if (contentType == ContentType.Custom) return;
            (m_InputType, m_CharacterValidation) = contentType switch
            {
                ContentType.Autocorrected => (InputType.AutoCorrect, CharacterValidation.None),
                ContentType.IntegerNumber => (InputType.Standard, CharacterValidation.Integer),
                ContentType.DecimalNumber => (InputType.Standard, CharacterValidation.Decimal),
                ContentType.Alphanumeric => (InputType.Standard, CharacterValidation.Alphanumeric),
                ContentType.Name => (InputType.Standard, CharacterValidation.Name),
                ContentType.EmailAddress => (InputType.Standard, CharacterValidation.EmailAddress),
                ContentType.Password => (InputType.Password, CharacterValidation.None),
                ContentType.Pin => (InputType.Password, CharacterValidation.Digit),
                _ => (InputType.Standard, CharacterValidation.None),
            };
            if (contentType != ContentType.Standard && contentType != ContentType.Autocorrected) m_LineType = LineType.SingleLine;
        }

        private void SetToCustomIfContentTypeIsNot(params ContentType[] allowedContentTypes)
        {
            if (contentType == ContentType.Custom) return;
            foreach (var t in allowedContentTypes) if (contentType == t) return;
            contentType = ContentType.Custom;
        }

        private void SetToCustom()
        {
            if (contentType == ContentType.Custom) return;
            m_ContentType = ContentType.Custom;
        }

        // ---- focus ----
        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_Text == null) m_Text = string.Empty;
            if (m_TextComponent == null)
            {
                m_TextComponent = GetComponentInChildren<TMP_Text>(true);
                if (m_TextComponent != null && m_TextComponent == m_Placeholder) m_TextComponent = null;
            }
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            m_ShouldActivateNextUpdate = false;
            DeactivateInputField();
            base.OnDisable();
        }

        /// <summary>Focuses the field from the next frame, as Unity does.</summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_ShouldActivateNextUpdate = true;
        }

        private void ActivateInputFieldInternal()
        {
            if (EventSystem.current == null) return;
            if (EventSystem.current.currentSelectedGameObject != gameObject) EventSystem.current.SetSelectedGameObject(gameObject);
            m_AllowInput = true;
            m_OriginalText = text;
            m_WasCanceled = false;
            if (m_OnFocusSelectAll)
            {
                m_StringPosition = 0;
                m_StringSelectPosition = m_Text.Length;
            }
            else
            {
                m_StringPosition = m_StringSelectPosition = m_Text.Length;
            }
            UpdateLabel();
        }

        protected virtual void LateUpdate()
        {
            if (m_ShouldActivateNextUpdate)
            {
                if (!isFocused)
                {
                    ActivateInputFieldInternal();
                    m_ShouldActivateNextUpdate = false;
                    return;
                }
                m_ShouldActivateNextUpdate = false;
            }
            if (isFocused && (!IsActive() || !IsInteractable())) DeactivateInputField();
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            if (m_WasCanceled && m_RestoreOriginalTextOnEscape) text = m_OriginalText;
            if (m_ResetOnDeActivation || clearSelection)
            {
                m_StringPosition = m_StringSelectPosition = 0;
            }
            SendOnEndEdit();
            if (clearSelection && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                EventSystem.current.SetSelectedGameObject(null);
            UpdateLabel();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            SendOnFocus();
            if (m_ShouldActivateOnSelect) ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            SendOnFocusLost();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused) m_ShouldActivateNextUpdate = true;
            SendOnSubmit();
        }

        public virtual void OnCancel(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable() || !isFocused) return;
            m_WasCanceled = true;
            DeactivateInputField();
        }

        /// <summary>While focused, takes the frame's typed characters: backspace deletes, return submits (or breaks the line), escape cancels.</summary>
        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            if (!isFocused) return;
            foreach (char c in Input.inputString)
            {
                if (c == '\b')
                {
                    Backspace();
                    continue;
                }
                if (c == '\n' || c == '\r')
                {
                    if (m_LineType == LineType.MultiLineNewline)
                    {
                        Append('\n');
                        continue;
                    }
                    SendOnSubmit();
                    DeactivateInputField();
                    return;
                }
                Append(c);
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                m_WasCanceled = true;
                DeactivateInputField();
            }
        }

        private void Backspace()
        {
            if (m_ReadOnly) return;
            if (hasSelection) DeleteSelection();
            else if (m_StringPosition > 0)
            {
                m_Text = m_Text.Remove(m_StringPosition - 1, 1);
                m_StringPosition = m_StringSelectPosition = m_StringPosition - 1;
            }
            else return;
            UpdateLabel();
            SendOnValueChanged();
        }

        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }

        public virtual void OnScroll(PointerEventData eventData)
        {
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.value = Mathf.Clamp01(m_VerticalScrollbar.value - eventData.scrollDelta.y * m_ScrollSensitivity * 0.1f);
        }

        protected void SendOnValueChanged() => onValueChanged?.Invoke(text);
        protected void SendOnEndEdit() => onEndEdit?.Invoke(m_Text);
        protected void SendOnSubmit() => onSubmit?.Invoke(m_Text);
        protected void SendOnFocus() => onSelect?.Invoke(m_Text);
        protected void SendOnFocusLost() => onDeselect?.Invoke(m_Text);
        protected void SendOnTextSelection() => onTextSelection?.Invoke(m_Text, selectionAnchorPosition, selectionFocusPosition);
        protected void SendOnEndTextSelection() => onEndTextSelection?.Invoke(m_Text, selectionAnchorPosition, selectionFocusPosition);

        // ---- canvas element / layout ----
        public virtual void Rebuild(CanvasUpdate update) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0;
        public virtual float preferredWidth => m_TextComponent == null ? 0 : m_TextComponent.preferredWidth + 16;
        public virtual float flexibleWidth => -1;
        public virtual float minHeight => 0;
        public virtual float preferredHeight => m_TextComponent == null ? 0 : m_TextComponent.preferredHeight + 16;
        public virtual float flexibleHeight => -1;
        public virtual int layoutPriority => 1;
    }
}
