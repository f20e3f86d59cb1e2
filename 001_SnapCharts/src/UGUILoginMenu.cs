/*
 * Builds the sign-in list in the shared left menu and turns its two buttons into navigation and
 * submission. Init creates five items in this order: username field, password field, login button,
 * forgot-password entry and new-player entry. Their Setup indices match their positions, and every
 * switch on SelectedItemIndex relies on that order. Advance steps through the fields and acts on
 * the later entries through OnChooseImpl, which reports the result through OnCompleted. Init
 * subscribes PutSelfAway to that delegate, so any reported outcome also dismisses the menu.
 */
using UnityEngine;
using UnityEngine.UI;

using System;

public class UGUILoginMenu : UGUILoginBaseMenu {

    /// <summary>
    /// Receives username, password and outcome. The credentials are filled only for
    /// LoginOutcome.Success; reset and registration requests pass empty strings.
    /// </summary>
    public System.Action<String, String, LoginOutcome> OnCompleted;

    /// <summary>
    /// Kept so OnChooseImpl can read and check the typed text at submission time.
    /// </summary>
    UGUILoginTextItem usernameField;
    UGUILoginTextItem passwordField;

    public UGUILoginMenu () {}

    public void Init (UGUIGenericLeftMenu leftMenu, string savedUsername, string savedPassword) {
        base.Init(leftMenu);

        // Routes item choice from the base menu to the same handler that the Advance button uses
        // at index 2 and above.
        OnChoose += OnChooseImpl;
        
        LeftMenu.TitleText = TextMachine.GetUI("login_sign_in");
        LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("login_login");
        LeftMenu.CancelButtonText.text = TextMachine.GetUI("login_cancel");

        {
            RectTransform itemTransform = UnityEngine.Object.Instantiate(TextItemPrefab);
            itemTransform.SetParent(LeftMenu.ScrollContent, false);
            items.Add(itemTransform);
            usernameField = itemTransform.GetComponent<UGUILoginTextItem>();
            usernameField.Setup(0, TextMachine.GetUI("login_username_or_email"), TextMachine.GetUI("login_username_email_placeholder_login"), savedUsername);
        }

        {
            RectTransform itemTransform = UnityEngine.Object.Instantiate(TextItemPrefab);
            itemTransform.SetParent(LeftMenu.ScrollContent, false);
            items.Add(itemTransform);
            passwordField = itemTransform.GetComponent<UGUILoginTextItem>();
            // The Password input type masks the text, and the placeholder is left empty.
            passwordField.Setup(1, TextMachine.GetUI("login_password"), String.Empty, savedPassword, null, InputField.InputType.Password);
        }

        {
            RectTransform itemTransform = UnityEngine.Object.Instantiate(ShortItemPrefab);
            itemTransform.SetParent(LeftMenu.ScrollContent, false);
            items.Add(itemTransform);
            itemTransform.GetComponent<UGUIButtonItem>().Setup(2, TextMachine.GetUI("login_login"), String.Empty);
        }

        {
            RectTransform itemTransform = UnityEngine.Object.Instantiate(ButtonItemPrefab);
            itemTransform.SetParent(LeftMenu.ScrollContent, false);
            items.Add(itemTransform);
            itemTransform.GetComponent<UGUIButtonItem>().Setup(3, TextMachine.GetUI("login_forgot_password"), TextMachine.GetUI("login_forgot_password_info"));
        }

        {
            RectTransform itemTransform = UnityEngine.Object.Instantiate(ButtonItemPrefab);
            itemTransform.SetParent(LeftMenu.ScrollContent, false);
            items.Add(itemTransform);
            itemTransform.GetComponent<UGUIButtonItem>().Setup(4, TextMachine.GetUI("login_new_player_title"), TextMachine.GetUI("login_new_player_subtitle"));
        }

        HideScrollbar();

        // Registered by the menu itself, so any outcome dismisses it. Outside subscribers added
        // with += still run as well.
        OnCompleted += (username, password, outcome) => {
            PutSelfAway();
        };

        // With both saved values present, focus starts on the login button (index 2) so a single
        // Advance submits. Otherwise, for example with only a saved username, focus starts on the
        // username field.
        if(!String.IsNullOrEmpty(savedUsername) && !String.IsNullOrEmpty(savedPassword)) {
            SelectItemAtIndex(2);
        } else {
            SelectItemAtIndex(0);
        }
    }

    protected override void OnSelectItem (RectTransform item) {
        base.OnSelectItem(item);

        // Relabels the shared buttons for the focused item: the fields and the login button show
        // login, index 3 shows reset and index 4 shows register. Cancel keeps the same label
        // throughout.
        switch(SelectedItemIndex){
            case 0:
            case 1:
                LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("login_login");
                LeftMenu.CancelButtonText.text = TextMachine.GetUI("login_cancel");
                break;

            case 2:
                LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("login_login");
                LeftMenu.CancelButtonText.text = TextMachine.GetUI("login_cancel");
                break;

            case 3:
                LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("login_reset");
                LeftMenu.CancelButtonText.text = TextMachine.GetUI("login_cancel");
                break;

            case 4:
                LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("login_register");
                LeftMenu.CancelButtonText.text = TextMachine.GetUI("login_cancel");
                break;
        }
    }

    public override void OnButtonAdvance () {
        // Returns early once isBeingPutAway is set, so presses made while the menu is leaving do
        // nothing.
        if(isBeingPutAway) {
            return;
        }

        // Fields step forward: from index 0 Advance moves to 1, and from 1 to the login button at
        // 2. From 2 onward the selected entry is acted on.
        if(SelectedItemIndex >= 2) {
            base.OnButtonAdvance();
            OnChooseImpl();

        } else {
            SelectItemAtIndex(SelectedItemIndex+1);
        }
    }

    /// <summary>
    /// Cancel leaves the application instead of going back to a previous menu.
    /// </summary>
    public override void OnButtonCancel () {
        GameClient.Instance.ApplicationDotQuit();
    }


    public void OnChooseImpl () {
        if(isBeingPutAway) {
            return;
        }

        // Choosing a text field does nothing here; only the login, reset and new-player entries
        // produce an outcome.
        switch(SelectedItemIndex){
            case 0:
            case 1:
                break;

            case 2:
                // Clears earlier messages first. The checks then stop at the first problem, so an
                // empty username hides a missing password until the username is filled.
                ClearErrors();

                if(String.IsNullOrEmpty(usernameField.GetContent())) {
                    ShowError(0, TextMachine.GetUI("login_error_supply_username"));

                } else if(String.IsNullOrEmpty(passwordField.GetContent())) {
                    ShowError(1, TextMachine.GetUI("login_error_supply_password"));
                
                } else {
                    if(OnCompleted != null) {
                        OnCompleted(usernameField.GetContent(), passwordField.GetContent(), LoginOutcome.Success);
                    }
                }
                break;

            case 3:
                if(OnCompleted != null) {
                    // Reset and registration requests carry empty strings; only the outcome tells
                    // them apart.
                    OnCompleted(String.Empty, String.Empty, LoginOutcome.NeedsReset);
                }
                break;

            case 4:
                if(OnCompleted != null) {
                    OnCompleted(String.Empty, String.Empty, LoginOutcome.NeedsRegistration);
                }
                break;
        }
    }

    /// <summary>
    /// Maps a field name to its item index. Any other name, such as "email", falls back to 0.
    /// </summary>
    public override int GetFieldIndex (string name) {
        if(name == "username") {
            return 0;
        } else if(name == "password") {
            return 1;
        } else {
            return 0;
        }
    }
}
