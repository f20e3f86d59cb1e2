// Stand-in for the uGUI InputField: it holds its text, caret and focus; code or a test types (sets text)
// and focuses it (a focused field is the selected object; it takes the focus in its next late update, as
// uGUI's does). Setting new text raises onValueChanged; losing focus raises onEndEdit (not Unity's code).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable, IPointerClickHandler
    {
        public enum InputType { Standard, AutoCorrect, Password }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        readonly SubmitEvent m_OnEndEdit = new SubmitEvent();
        readonly OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        string m_Text = "";
        int m_CharacterLimit, m_AnchorPos, m_FocusPos;
        bool m_Focused, m_ShouldActivateNextUpdate;

        public SubmitEvent onEndEdit { get { return m_OnEndEdit; } }
        public OnChangeEvent onValueChanged { get { return m_OnValueChanged; } }
        public InputType inputType { get; set; }
        public bool isFocused { get { return m_Focused; } }

        /// <summary>Cut to characterLimit; a change raises onValueChanged.</summary>
        public string text
        {
            get { return m_Text; }
            set
            {
                var v = value ?? "";
                if (m_CharacterLimit > 0 && v.Length > m_CharacterLimit) v = v.Substring(0, m_CharacterLimit);
                if (v == m_Text) return;
                m_Text = v;
                m_AnchorPos = Math.Min(m_AnchorPos, v.Length);
                m_FocusPos = Math.Min(m_FocusPos, v.Length);
                m_OnValueChanged.Invoke(v);
            }
        }
        public int characterLimit { get { return m_CharacterLimit; } set { m_CharacterLimit = Math.Max(0, value); text = m_Text; } }

        public int caretPosition { get { return m_FocusPos; } set { selectionAnchorPosition = value; selectionFocusPosition = value; } }
        public int selectionAnchorPosition { get { return m_AnchorPos; } set { m_AnchorPos = Mathf.Clamp(value, 0, m_Text.Length); } }
        public int selectionFocusPosition { get { return m_FocusPos; } set { m_FocusPos = Mathf.Clamp(value, 0, m_Text.Length); } }

        public void MoveTextEnd(bool shift)
        {
            m_FocusPos = m_Text.Length;
            if (!shift) m_AnchorPos = m_FocusPos;
        }

        /// <summary>Focuses the field in its next late update, where it takes the selection, as uGUI's does.</summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_ShouldActivateNextUpdate = true;
        }

        protected virtual void LateUpdate()
        {
            if (!m_ShouldActivateNextUpdate) return;
            m_ShouldActivateNextUpdate = false;
            m_Focused = true;
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject) es.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField()
        {
            m_ShouldActivateNextUpdate = false;
            if (!m_Focused) return;
            m_Focused = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }
    }
}
