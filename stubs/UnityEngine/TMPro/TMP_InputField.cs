// Stand-in for TextMeshPro's TMP_InputField: editable text with focus, caret and selection. Selecting it (a click,
// Select, SetSelectedGameObject) fires onSelect and focuses it at the frame's LateUpdate (select-all on focus);
// while focused, the characters the host types (Input.inputString) are inserted at the caret, '\b' deletes,
// Return ends a single-line edit (onSubmit, then onEndEdit); deselecting ends the edit (onEndEdit, onDeselect).
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_InputField : Selectable,
        IUpdateSelectedHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler
    {
        /// <summary>
        /// Unlike TextMeshPro, setting lineType here does not change the text component's word
        /// wrapping.
        /// </summary>
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        [Serializable] public partial class SubmitEvent : UnityEvent<string> { }
        [Serializable] public partial class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public partial class SelectionEvent : UnityEvent<string> { }

        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] private LineType m_LineType = LineType.SingleLine;
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] private SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] private SelectionEvent m_OnDeselect = new SelectionEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] [TextArea(5, 10)] protected string m_Text = string.Empty;
        [SerializeField] private bool m_ReadOnly;
        [SerializeField] private bool m_OnFocusSelectAll = true;

        // Caret (anchor) and selection end (focus), as indices into the text.
        private int m_AnchorPosition;
        private int m_FocusPosition;
        private bool m_AllowInput;
        private bool m_ShouldActivateNextUpdate;

        // ------------------------------------------------------------------ properties

        public string text
        {
            get { return m_Text; }
            set { SetText(value); }
        }

        /// <summary>Sets the text without onValueChanged.</summary>
        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        private void SetText(string value, bool sendCallback = true)
        {
            if (value == null) value = "";
            value = value.Replace("\0", string.Empty);
            if (m_LineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\t", "");
            if (m_Text == value) return;
            m_Text = value;
            ClampPositions();
            UpdateLabel();
            if (sendCallback) SendOnValueChanged();
        }

        public TMP_Text textComponent
        {
            get { return m_TextComponent; }
            set
            {
                m_TextComponent = value;
                UpdateLabel();
            }
        }

        public Graphic placeholder
        {
            get { return m_Placeholder; }
            set
            {
                m_Placeholder = value;
                UpdateLabel();
            }
        }

        public bool isFocused
        {
            get { return m_AllowInput; }
        }

        public LineType lineType
        {
            get { return m_LineType; }
            set { m_LineType = value; }
        }

        public bool readOnly
        {
            get { return m_ReadOnly; }
            set { m_ReadOnly = value; }
        }

        public bool onFocusSelectAll
        {
            get { return m_OnFocusSelectAll; }
            set { m_OnFocusSelectAll = value; }
        }

        public SubmitEvent onEndEdit { get { return m_OnEndEdit; } set { m_OnEndEdit = value; } }
        public SelectionEvent onSelect { get { return m_OnSelect; } set { m_OnSelect = value; } }
        public SelectionEvent onDeselect { get { return m_OnDeselect; } set { m_OnDeselect = value; } }
        public OnChangeEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

        // ------------------------------------------------------------------ caret and selection

        /// <summary>The caret: reading gives the selection's moving end; setting collapses the selection there.</summary>
        public int caretPosition
        {
            get { return m_FocusPosition; }
            set
            {
                selectionAnchorPosition = value;
                selectionFocusPosition = value;
            }
        }

        public int selectionAnchorPosition
        {
            get { return m_AnchorPosition; }
            set { m_AnchorPosition = ClampIndex(value); }
        }

        public int selectionFocusPosition
        {
            get { return m_FocusPosition; }
            set { m_FocusPosition = ClampIndex(value); }
        }

        private int ClampIndex(int value)
        {
            int len = m_Text != null ? m_Text.Length : 0;
            return value < 0 ? 0 : (value > len ? len : value);
        }

        private void ClampPositions()
        {
            m_AnchorPosition = ClampIndex(m_AnchorPosition);
            m_FocusPosition = ClampIndex(m_FocusPosition);
        }

        private bool hasSelection
        {
            get { return m_AnchorPosition != m_FocusPosition; }
        }

        protected void SelectAll()
        {
            m_AnchorPosition = m_Text.Length;
            m_FocusPosition = 0;
        }

        // ------------------------------------------------------------------ focus

        /// <summary>Asks for focus; it is taken at this frame's LateUpdate, as in Unity.</summary>
        public void ActivateInputField()
        {
            if (m_TextComponent == null || !IsActive() || !IsInteractable()) return;
            m_ShouldActivateNextUpdate = true;
        }

        private void ActivateInputFieldInternal()
        {
            if (EventSystem.current == null) return;
            if (EventSystem.current.currentSelectedGameObject != gameObject)
                EventSystem.current.SetSelectedGameObject(gameObject);
            if (m_OnFocusSelectAll) SelectAll();
            m_AllowInput = true;
            UpdateLabel();
        }

        protected virtual void LateUpdate()
        {
            if (m_ShouldActivateNextUpdate)
            {
                m_ShouldActivateNextUpdate = false;
                if (!isFocused) ActivateInputFieldInternal();
            }
        }

        /// <summary>Ends the edit: focus goes, onEndEdit fires (the EventSystem selection is left as it is).</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            m_ShouldActivateNextUpdate = false;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
            if (m_TextComponent != null && IsInteractable())
            {
                if (clearSelection) m_AnchorPosition = m_FocusPosition;
                SendOnEndEdit();
            }
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            SendOnFocus();
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            SendOnFocusLost();
        }

        protected override void OnDisable()
        {
            m_ShouldActivateNextUpdate = false;
            DeactivateInputField();
            base.OnDisable();
        }

        // ------------------------------------------------------------------ pointer

        private bool MayDrag(PointerEventData eventData)
        {
            return IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left && m_TextComponent != null;
        }

        /// <summary>Selects the field; a press on an already focused field moves the caret to the pressed character.</summary>
        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            bool hadFocusBefore = m_AllowInput;
            base.OnPointerDown(eventData);
            if (hadFocusBefore)
            {
                int index = TMP_TextUtilities.GetCursorIndexFromPosition(m_TextComponent, eventData.position, eventData.pressEventCamera);
                // TextMeshPro extends the selection on shift-click and selects a word on
                // double-click; here every press just collapses the selection at the pressed
                // index.
                caretPosition = index;
            }
            UpdateLabel();
            eventData.Use();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        /// <summary>
        /// This is empty in the stub, while TextMeshPro starts tracking a drag selection here.
        /// </summary>
        public virtual void OnBeginDrag(PointerEventData eventData)
        {
        }

        /// <summary>Dragging over a focused field moves the selection's end to the character under the pointer.</summary>
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!MayDrag(eventData) || !m_AllowInput) return;
            selectionFocusPosition = TMP_TextUtilities.GetCursorIndexFromPosition(m_TextComponent, eventData.position, eventData.pressEventCamera);
            eventData.Use();
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
        }

        // ------------------------------------------------------------------ typing

        /// <summary>While focused, takes the frame's typed characters (Input.inputString) and Return/Backspace keys.</summary>
        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            if (!isFocused) return;
            // TextMeshPro reads keyboard events (Event.PopEvent) here. This stub only takes
            // Input.inputString plus Backspace and Return key-downs, so arrow, Escape and
            // clipboard keys do nothing.
            string typed = Input.inputString ?? "";
            bool sawBackspace = false;
            bool sawReturn = false;
            foreach (char ch in typed)
            {
                if (!m_AllowInput) break;
                if (ch == '\b')
                {
                    sawBackspace = true;
                    Backspace();
                }
                else if (ch == '\n' || ch == '\r')
                {
                    sawReturn = true;
                    if (!ReturnPressed()) break;
                }
                else
                {
                    Append(ch);
                }
            }
            if (m_AllowInput && !sawBackspace && Input.GetKeyDown(KeyCode.Backspace)) Backspace();
            if (m_AllowInput && !sawReturn && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))) ReturnPressed();
            eventData.Use();
        }

        /// <summary>Return: a new line in a MultiLineNewline field; otherwise the edit ends (onSubmit, then onEndEdit).
        /// Returns whether the field still takes input.</summary>
        private bool ReturnPressed()
        {
            if (m_LineType == LineType.MultiLineNewline)
            {
                Append('\n');
                return true;
            }
            SendOnSubmit();
            DeactivateInputField();
            return false;
        }

        private void DeleteSelection()
        {
            if (!hasSelection) return;
            int start = Math.Min(m_AnchorPosition, m_FocusPosition);
            int end = Math.Max(m_AnchorPosition, m_FocusPosition);
            m_Text = m_Text.Substring(0, start) + m_Text.Substring(end);
            m_AnchorPosition = m_FocusPosition = start;
        }

        private void Backspace()
        {
            if (m_ReadOnly) return;
            if (hasSelection)
            {
                DeleteSelection();
            }
            else
            {
                if (m_FocusPosition <= 0) return;
                int pos = m_FocusPosition;
                m_Text = m_Text.Remove(pos - 1, 1);
                m_AnchorPosition = m_FocusPosition = pos - 1;
            }
            UpdateLabel();
            SendOnValueChanged();
        }

        private void Append(char c)
        {
            if (m_ReadOnly) return;
            if (c == '\t' || c == '\0' || c == 127) return;
            if (c == '\n' && m_LineType != LineType.MultiLineNewline) return;
            DeleteSelection();
            int pos = m_FocusPosition;
            m_Text = m_Text.Insert(pos, c.ToString());
            m_AnchorPosition = m_FocusPosition = pos + 1;
            UpdateLabel();
            SendOnValueChanged();
        }

        // ------------------------------------------------------------------ label and events

        /// <summary>Shows the text in the text component, and the placeholder only when the text is empty.</summary>
        protected void UpdateLabel()
        {
            if (m_TextComponent == null) return;
            m_TextComponent.text = m_Text ?? "";
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        protected override void Awake()
        {
            base.Awake();
            // A copy made by Instantiate starts unfocused.
            m_AllowInput = false;
            m_ShouldActivateNextUpdate = false;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_Text == null) m_Text = string.Empty;
            UpdateLabel();
        }

        private void SendOnValueChanged()
        {
            if (m_OnValueChanged != null) m_OnValueChanged.Invoke(text);
        }

        protected void SendOnEndEdit()
        {
            if (m_OnEndEdit != null) m_OnEndEdit.Invoke(m_Text);
        }

        protected void SendOnSubmit()
        {
            if (m_OnSubmit != null) m_OnSubmit.Invoke(m_Text);
        }

        protected void SendOnFocus()
        {
            if (m_OnSelect != null) m_OnSelect.Invoke(m_Text);
        }

        protected void SendOnFocusLost()
        {
            if (m_OnDeselect != null) m_OnDeselect.Invoke(m_Text);
        }
    }
}
