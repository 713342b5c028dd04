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
    public class TMP_InputField : Selectable, IUpdateSelectedHandler, IPointerClickHandler, ICanvasElement, ILayoutElement
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        private const string kEmailSpecialCharacters = "!#$%&'*+-/=?^_`{|}~";

        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] private ContentType m_ContentType = ContentType.Standard;
        [SerializeField] private InputType m_InputType = InputType.Standard;
        [SerializeField] private char m_AsteriskChar = '*';
        [SerializeField] private LineType m_LineType = LineType.SingleLine;
        [SerializeField] private CharacterValidation m_CharacterValidation = CharacterValidation.None;
        [SerializeField] private string m_RegexValue = string.Empty;
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] private SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] private SelectionEvent m_OnDeselect = new SelectionEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] private OnValidateInput m_OnValidateInput;
        [SerializeField] [TextArea(5, 10)] protected string m_Text = string.Empty;
        [SerializeField] private bool m_ReadOnly;
        [SerializeField] protected int m_StringPosition;
        [SerializeField] protected int m_StringSelectPosition;
        [SerializeField] protected bool m_OnFocusSelectAll = true;
        [SerializeField] protected bool m_ResetOnDeActivation = true;
        [SerializeField] private bool m_RestoreOriginalTextOnEscape = true;
        [SerializeField] protected TMP_InputValidator m_InputValidator;
        [SerializeField] private bool m_ShouldActivateOnSelect = true;

        [NonSerialized] private bool m_AllowInput;
        [NonSerialized] private bool m_ShouldActivateNextUpdate;
        [NonSerialized] private bool m_WasCanceled;
        [NonSerialized] private string m_OriginalText = "";

        protected TMP_InputField() { }

        // ---- behaviour ----
        public bool isFocused => m_AllowInput;

        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                m_ContentType = value;
                EnforceContentType();
            }
        }

        // ---- events ----
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public SelectionEvent onSelect { get => m_OnSelect; set => m_OnSelect = value; }
        public SelectionEvent onDeselect { get => m_OnDeselect; set => m_OnDeselect = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        // ---- text ----
        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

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

        public int selectionAnchorPosition { get => m_StringPosition; set { m_StringPosition = ClampStringPos(value); } }
        public int selectionFocusPosition { get => m_StringSelectPosition; set { m_StringSelectPosition = ClampStringPos(value); } }
        public int selectionStringAnchorPosition { get => m_StringPosition; set => m_StringPosition = ClampStringPos(value); }
        public int selectionStringFocusPosition { get => m_StringSelectPosition; set => m_StringSelectPosition = ClampStringPos(value); }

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

        protected void SendOnValueChanged() => onValueChanged?.Invoke(text);
        protected void SendOnEndEdit() => onEndEdit?.Invoke(m_Text);
        protected void SendOnSubmit() => onSubmit?.Invoke(m_Text);
        protected void SendOnFocus() => onSelect?.Invoke(m_Text);
        protected void SendOnFocusLost() => onDeselect?.Invoke(m_Text);

        // ---- canvas element / layout ----
        public virtual void Rebuild(CanvasUpdate update) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
    }
}
