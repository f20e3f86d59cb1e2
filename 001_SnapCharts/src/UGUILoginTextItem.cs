/*
 * Wraps a labeled input field that the login menus read and mark with errors, and handles keyboard
 * movement between such fields. LateUpdate moves focus with Tab or Shift+Tab and, when Return is
 * released, jumps to the next selectable. selectedViaReturn keeps the Return press that focused
 * the field from also moving past it.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

using VeldeNia.Common;

public class UGUILoginTextItem : UGUIBase {
    public Text DescriptionField;
    public Text PlaceholderField;
    public Text WarningField;
    public InputField InputField;
    public Button WrappingButton;

    bool selectedViaReturn;

    public string GetContent () {
        // Drops trailing carriage returns and line feeds, so "bob\r\n" reads as "bob". Leading and
        // inner characters are kept.
        return InputField.text.TrimEnd('\r', '\n');
    }

    public void Setup (int index, string description, string placeholderText, string initialInput, System.Action<UGUIEvent, int> cb = null, InputField.InputType inputType = InputField.InputType.Standard) {
        base.Setup(index, cb);
        InputField.inputType = inputType;
        // An empty description keeps the prefab's label text. The warning is cleared on every
        // Setup.
        if(!String.IsNullOrEmpty(description)) {
            DescriptionField.text = description;
        }
        PlaceholderField.text = placeholderText;
        WarningField.text = String.Empty;
        InputField.text = initialInput;
    }

    public void SetError (string error) {
        WarningField.text = error;
    }

    public void SelectInputField () {
        InputField.ActivateInputField();
        InputField.Select();
        // Records whether Return is held at activation, so LateUpdate can ignore that key's
        // release.
        selectedViaReturn = Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter);
    }

    void LateUpdate () {
        bool isSelected = false;

        if(InputField != null && Input.GetKeyDown(KeyCode.Tab) && InputField.isFocused) {
            // Searches from the first Selectable on this object or its children: down by default,
            // up while either Shift key is held.
            var next = GetComponentInChildren<Selectable>().FindSelectableOnDown();
            if(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) {
                next = GetComponentInChildren<Selectable>().FindSelectableOnUp();
            }

            // Tabbing to a control that is not an input field stops typing instead of moving
            // focus.
            if(next as InputField == null) {
                InputField.DeactivateInputField();
            } else {
                SelectNext(next);
            }
            return;
        }

        // Needs a UICoreControl on the input field's object to read its selection state.
        if(InputField != null && InputField.GetComponent<UICoreControl>().IsSelected) {
            isSelected = true;
        }

        if(isSelected) {
            if(Input.GetKeyUp(KeyCode.Return) || Input.GetKeyUp(KeyCode.KeypadEnter)) {
                // The release of the Return press that activated the field is consumed once and
                // does not advance.
                if(selectedViaReturn) {
                    selectedViaReturn = false;
                    return;
                }

                var next = GetComponentInChildren<Selectable>().FindSelectableOnDown();
                SelectNext(next);
            }
        }
    }

    public void SelectNext(Selectable selectable) {

        // A failing Select, such as when there is no next selectable, is logged as a warning
        // instead of propagating.
        try {
            selectable.Select();

        } catch (System.Exception ex) {
            Jot.Warn("failed to find next selectable", ex.Message, ex.StackTrace);
        }
    }

    void TextBoxSelected(UGUIEvent evt, int index) {
        if( evt == UGUIEvent.Select ) {
            Debug.LogError("TextBoxSelected forcing text input selection mode");

            InputField.ActivateInputField();
            InputField.Select();
        }
    }
}
