/*
 * Builds the password-reset list in the shared left menu: a username field, a request button and a
 * new-player entry, with Setup indices matching their positions. Advance moves from the field to
 * the request button and, from there on, calls OnChooseImpl. That method reports either the
 * entered username with ResetOutcome.Success or a request to register, and Cancel reports
 * ResetOutcome.Cancel. Init subscribes PutSelfAway to OnCompleted, so each reported outcome
 * dismisses the menu.
 */
using UnityEngine;
using UnityEngine.UI;

using System;
using System.Text.RegularExpressions;

public class UGUILoginResetMenu : UGUILoginBaseMenu {

    /// <summary>
    /// Receives the entered username and the outcome; Cancel and NeedsRegister pass an empty
    /// string.
    /// </summary>
    public System.Action<string, ResetOutcome> OnCompleted;

    const string emailPattern = @"^([0-9a-zA-Z]([\+\-_\.][0-9a-zA-Z]+)*)+@(([0-9a-zA-Z][-\w]*[0-9a-zA-Z]*\.)+[a-zA-Z0-9]{2,17})$";

    UGUILoginTextItem inputField;

    public UGUILoginResetMenu () {}

    public override void Init (UGUIGenericLeftMenu leftMenu) {
        base.Init(leftMenu);

        OnChoose += OnChooseImpl;
        
        LeftMenu.TitleText = TextMachine.GetUI("login_forgot_password");
        LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("login_submit");
        LeftMenu.CancelButtonText.text = TextMachine.GetUI("menu_back");

        {
            RectTransform itemTransform = UnityEngine.Object.Instantiate(TextItemPrefab);
            itemTransform.SetParent(LeftMenu.ScrollContent, false);
            items.Add(itemTransform);
            inputField = itemTransform.GetComponent<UGUILoginTextItem>();

            // The field starts empty, since no saved value is passed into this menu.
            inputField.Setup(0, TextMachine.GetUI("login_username"), TextMachine.GetUI("login_username_placeholder"), String.Empty);
        }

        {
            RectTransform itemTransform = UnityEngine.Object.Instantiate(ShortItemPrefab);
            itemTransform.SetParent(LeftMenu.ScrollContent, false);
            items.Add(itemTransform);
            itemTransform.GetComponent<UGUIButtonItem>().Setup(1, TextMachine.GetUI("login_request_reset"), String.Empty);
        }

        {
            RectTransform itemTransform = UnityEngine.Object.Instantiate(ButtonItemPrefab);
            itemTransform.SetParent(LeftMenu.ScrollContent, false);
            items.Add(itemTransform);
            itemTransform.GetComponent<UGUIButtonItem>().Setup(2, TextMachine.GetUI("login_new_player_title"), TextMachine.GetUI("login_new_player_subtitle"));
        }

        HideScrollbar();

        OnCompleted += (username, outcome) => {
            PutSelfAway();
        };

        SelectItemAtIndex(0);
    }

    protected override void OnSelectItem (RectTransform item) {
        base.OnSelectItem(item);

        // While the field is focused both button labels are blank. The request button and the
        // new-player entry each show their own action, with back as cancel.
        switch(SelectedItemIndex) {
            case 0:
                LeftMenu.AdvanceButtonText.text = String.Empty;
                LeftMenu.CancelButtonText.text = String.Empty;
                break;

            case 1:
                LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("login_request_reset");
                LeftMenu.CancelButtonText.text = TextMachine.GetUI("menu_back");
                break;

            case 2:
                LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("login_register");
                LeftMenu.CancelButtonText.text = TextMachine.GetUI("menu_back");
                break;
        }
    }
    
    public override void OnButtonAdvance () {
        if(isBeingPutAway) {
            return;
        }

        // From the field, Advance moves to the request button; from index 1 on, it acts on the
        // selection. The base handler runs in both cases.
        if(SelectedItemIndex >= 1) {
            OnChooseImpl();

        } else {
            SelectItemAtIndex(SelectedItemIndex+1);
        }
        base.OnButtonAdvance();
    }

    public override void OnButtonCancel () {
        if(isBeingPutAway) {
            return;
        }

        // Cancel is ignored while the username field (index 0) is focused, and reports Cancel only
        // from index 1 or later.
        if(SelectedItemIndex < 1) {
            return;
        }

        if(OnCompleted != null) {
            OnCompleted(String.Empty, ResetOutcome.Cancel);
        }
        base.OnButtonCancel();
    }

    protected void OnChooseImpl () {
        if(isBeingPutAway) {
            return;
        }

        switch(SelectedItemIndex){
            case 0:
                break;

            case 1:
                // Only emptiness is checked, and the typed text is passed on unchanged.
                if(String.IsNullOrEmpty(inputField.GetContent())) {
                    ShowError(0, TextMachine.GetUI("login_error_supply_username"));

                } else {
                    if(OnCompleted != null) {
                        OnCompleted(inputField.GetContent(), ResetOutcome.Success);
                    }
                }
                break;

            case 2:
                if(OnCompleted != null) {
                    OnCompleted(String.Empty, ResetOutcome.NeedsRegister);
                }
                break;
        }
    }

    /// <summary>
    /// Every name maps to 0, the only text field.
    /// </summary>
    public override int GetFieldIndex (string name) {
        return 0;
    }

    bool validateEmail(string email)
    {
        return Regex.IsMatch(email, emailPattern);
    }
}
