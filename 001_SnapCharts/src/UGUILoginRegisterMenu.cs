/*
 * Builds the registration list in the shared left menu: email, username, password and confirmation
 * fields, a portrait preview, a register button and, when the navigation options allow, a link
 * back to sign-in. The item indices given to Setup match their positions in items and drive every
 * switch on SelectedItemIndex. Advance walks the four fields, then opens the portrait selector,
 * submits, or asks for sign-in through OnChooseImpl. Submission checks the fields in a fixed order
 * and reports email, username, password, portrait string and outcome through OnCompleted. Init
 * wires that delegate to PutSelfAway, so every reported outcome dismisses the menu.
 */
using UnityEngine;
using UnityEngine.UI;

using System;
using System.Text.RegularExpressions;
using System.Linq;

using PathologicalGames;

public class UGUILoginRegisterMenu : UGUILoginBaseMenu {
    /// <summary>
    /// Bit flags for optional entries. ShowAll equals ShowLogin, and None leaves out the sign-in
    /// link so the list ends at the register button (index 5).
    /// </summary>
    [Flags]
    public enum Navigation : int {
        None = 0,
        ShowLogin = 1 << 0,

        ShowAll = ShowLogin,
    }
    /// <summary>
    /// Gets the entered values and the outcome. Only Success fills them; Cancel and NeedsLogin pass
    /// empty strings for all four.
    /// </summary>
    public delegate void LoginRegisterMenuCompletionDelegate(string email, string username, string password, string portrait, RegisterOutcome navigationOptions);

    public LoginRegisterMenuCompletionDelegate OnCompleted;

    const string emailPattern = @"^([\+\-_\.0-9a-zA-Z]*)@(([0-9a-zA-Z][-\w]*[0-9a-zA-Z]*\.)+[a-zA-Z0-9]{2,17})$";

    UGUILoginTextItem emailField;
    UGUILoginTextItem usernameField;
    UGUILoginTextItem passwordField;
    UGUILoginTextItem passwordConfirmField;
    /// <summary>
    /// The portrait item holds the current Portrait, and its ToString form is what registration
    /// reports.
    /// </summary>
    UGUILoginPortraitItem portraitDisplayField;

    /// <summary>
    /// The saved values refill the form. savedPortrait is a string that Portrait.FromString parses.
    /// </summary>
    public void Init (UGUIGenericLeftMenu leftMenu, string savedEmail, string savedUsername, string savedPassword, string savedPortrait, Navigation navigationOptions = Navigation.ShowLogin) {
        base.Init(leftMenu);

        OnChoose += OnChooseImpl;
        
        LeftMenu.TitleText = TextMachine.GetUI("login_register");
        LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("login_register");
        LeftMenu.CancelButtonText.text = TextMachine.GetUI("menu_back");

        {
            RectTransform itemTransform = UnityEngine.Object.Instantiate(TextItemPrefab);
            itemTransform.SetParent(LeftMenu.ScrollContent, false);
            items.Add(itemTransform);
            emailField = itemTransform.GetComponent<UGUILoginTextItem>();
            emailField.Setup(0, TextMachine.GetUI("login_email"), TextMachine.GetUI("login_email_placeholder"), savedEmail);
        }

        {
            RectTransform itemTransform = UnityEngine.Object.Instantiate(TextItemPrefab);
            itemTransform.SetParent(LeftMenu.ScrollContent, false);
            items.Add(itemTransform);
            usernameField = itemTransform.GetComponent<UGUILoginTextItem>();
            usernameField.Setup(1, TextMachine.GetUI("login_username"), TextMachine.GetUI("login_username_placeholder"), savedUsername);
            // Limits typing to 16 characters; validateUsername itself sets no length bound.
            usernameField.InputField.characterLimit = 16;
        }

        {
            RectTransform itemTransform = UnityEngine.Object.Instantiate(TextItemPrefab);
            itemTransform.SetParent(LeftMenu.ScrollContent, false);
            items.Add(itemTransform);
            passwordField = itemTransform.GetComponent<UGUILoginTextItem>();
            passwordField.Setup(2, TextMachine.GetUI("login_password"), String.Empty, savedPassword, null, InputField.InputType.Password);
        }

        {
            RectTransform itemTransform = UnityEngine.Object.Instantiate(TextItemPrefab);
            itemTransform.SetParent(LeftMenu.ScrollContent, false);
            items.Add(itemTransform);
            passwordConfirmField = itemTransform.GetComponent<UGUILoginTextItem>();
            // The confirmation field is pre-filled with the same saved password, so a restored
            // form passes the match check without retyping.
            passwordConfirmField.Setup(3, TextMachine.GetUI("login_retype_password"), String.Empty, savedPassword, null, InputField.InputType.Password);
        }

        {
            // Portrait parts come from the "PortraitParts" pool. The same database is handed to
            // the portrait item to build its images.
            var portraitDatabase = new PortraitDatabase(PoolManager.Pools["PortraitParts"]);

            // Seeded from the hash of the current UTC time, so the random portrait varies between
            // openings.
            var rng = VeldeNia.Common.Rng.Create(DateTime.UtcNow.GetHashCode());
            Portrait portrait;
            // Without a saved portrait a random one is drawn; otherwise the saved string is
            // parsed.
            if(String.IsNullOrEmpty(savedPortrait)) { 
                portrait = Portrait.GenerateRandomPortrait(portraitDatabase, ref rng);
            } else {
                portrait = Portrait.FromString(savedPortrait);
            }
            
            RectTransform itemTransform = UnityEngine.Object.Instantiate(PortraitItemPrefab);
            itemTransform.SetParent(LeftMenu.ScrollContent, false);
            items.Add(itemTransform);
            portraitDisplayField = itemTransform.GetComponent<UGUILoginPortraitItem>();
            portraitDisplayField.Setup(4, TextMachine.GetUI("portrait_title"), portrait, portraitDatabase, null);
        }

        {
            RectTransform itemTransform = UnityEngine.Object.Instantiate(ShortItemPrefab);
            itemTransform.SetParent(LeftMenu.ScrollContent, false);
            items.Add(itemTransform);
            itemTransform.GetComponent<UGUIButtonItem>().Setup(5, TextMachine.GetUI("login_register"), string.Empty);
        }

        // The sign-in link (index 6) exists only when ShowLogin is set. Without it the last index
        // is 5, and index 6 is never selected.
        if(Utils.HasFlag(navigationOptions, Navigation.ShowLogin)) {
            RectTransform itemTransform = UnityEngine.Object.Instantiate(ButtonItemPrefab);
            itemTransform.SetParent(LeftMenu.ScrollContent, false);
            items.Add(itemTransform);
            itemTransform.GetComponent<UGUIButtonItem>().Setup(6, TextMachine.GetUI("login_already_registered_title"), TextMachine.GetUI("login_already_registered_subtitle"));
        }

        HideScrollbar();

        OnCompleted += (email, username, password, portrait, outcome) => {
            PutSelfAway();
        };

        SelectItemAtIndex(0);
    }

    protected override void OnSelectItem (RectTransform item) {
        base.OnSelectItem(item);

        // The field items clear both button labels. The portrait item offers a change, the
        // register button offers register, and the sign-in link offers login, each with back as
        // cancel.
        switch(SelectedItemIndex){
            case 0:
            case 1:
            case 2:
            case 3:
                LeftMenu.AdvanceButtonText.text = String.Empty;
                LeftMenu.CancelButtonText.text = String.Empty;
                break;

            case 4:
                LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("portrait_change");
                LeftMenu.CancelButtonText.text = TextMachine.GetUI("menu_back");
                break;

            case 5:
                LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("login_register");
                LeftMenu.CancelButtonText.text = TextMachine.GetUI("menu_back");
                break;

            case 6:
                LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("login_login");
                LeftMenu.CancelButtonText.text = TextMachine.GetUI("menu_back");
                break;
        }
    }

    /// <summary>
    /// Callback given to the portrait selector. It parses the returned string and replaces the
    /// previewed portrait, which OnChooseImpl then reports at submission.
    /// </summary>
    void ChangePortrait(string portraitInfo) {
        portraitDisplayField.SetPortrait(Portrait.FromString(portraitInfo));
    }

    public override void OnButtonAdvance () {
        if(isBeingPutAway) {
            return;
        }

        // Fields 0 to 3 step forward one item. From the portrait item on, the selected entry is
        // acted on before the base handler runs.
        if(SelectedItemIndex >= 4) {
            OnChooseImpl();
            base.OnButtonAdvance();

        } else {
            SelectItemAtIndex(SelectedItemIndex+1);
        }
    }
 
    public override void OnButtonCancel () {
        if(isBeingPutAway) {
            return;
        }

        // Cancel reports RegisterOutcome.Cancel with empty values, which also dismisses the menu
        // through the handler added in Init.
        if(OnCompleted != null) {
            OnCompleted(String.Empty, String.Empty, String.Empty, String.Empty, RegisterOutcome.Cancel);
        }
        base.OnButtonCancel();
    }

    protected void OnChooseImpl () {
        if(isBeingPutAway) {
            return;
        }

        switch(SelectedItemIndex){
            case 0:
            case 1:
            case 2:
            case 3:
                break;

            // Opening the selector needs a PlayerHud instance; without one, choosing the portrait
            // does nothing.
            case 4:
                if(PlayerHud.Instance != null) {
                    PlayerHud.Instance.OpenPortraitSelector(portraitDisplayField.Portrait, ChangePortrait);
                }
                break;

            case 5:
                // Clears earlier messages, then stops at the first failing check in field order:
                // email present, email format, username present, username format, password
                // present, confirmation present, confirmation equal. For example, a valid email
                // with an empty username shows only the username error on item 1.
                ClearErrors();
                
                if(String.IsNullOrEmpty(emailField.GetContent())) {
                    ShowError(0, TextMachine.GetUI("login_error_supply_email_address"));

                } else if(!validateEmail(emailField.GetContent())) {
                    ShowError(0, TextMachine.GetUI("login_error_valid_email_address"));

                } else if(String.IsNullOrEmpty(usernameField.GetContent())) {
                    ShowError(1, TextMachine.GetUI("login_error_supply_username"));

                } else if(!validateUsername(usernameField.GetContent())) {
                    ShowError(1, TextMachine.GetUI("login_error_valid_username"));

                } else if(String.IsNullOrEmpty(passwordField.GetContent())) {
                    ShowError(2, TextMachine.GetUI("login_error_supply_password"));

                } else if(String.IsNullOrEmpty(passwordConfirmField.GetContent())) {
                    ShowError(3, TextMachine.GetUI("login_error_confirm_password"));

                } else if(passwordField.GetContent() != passwordConfirmField.GetContent()) {
                    ShowError(3, TextMachine.GetUI("login_error_confirm_doesnt_match"));
                
                } else {
                    if(OnCompleted != null) {
                        // Only a form that passes every check reports Success, with the portrait
                        // turned back into its string form.
                        OnCompleted(emailField.GetContent(), usernameField.GetContent(), passwordField.GetContent(), portraitDisplayField.Portrait.ToString(), RegisterOutcome.Success);
                    }
                }

                break;

            case 6:
                if(OnCompleted != null) {
                    OnCompleted(String.Empty, String.Empty, String.Empty, String.Empty, RegisterOutcome.NeedsLogin);
                }

                break;
        }
    }

    /// <summary>
    /// Maps field names to item indices 0 to 3. Unknown names fall back to 0, the email field.
    /// </summary>
    public override int GetFieldIndex (string name) {
        if(name == "email") {
            return 0;
        } else if(name == "username") {
            return 1;
        } else if(name == "password") {
            return 2;
        } else if(name == "passwordConfirm") {
            return 3;
        } else {
            return 0;
        }
    }

    bool validateEmail(string email)
    {
        return Regex.IsMatch(email, emailPattern);
    }

    bool validateUsername(string username)
    {
        string blacklist = TextMachine.GetUI("login_username_blacklist_chars");

        // Requires one or more Unicode letters or decimal digits, so "Ace7" passes while "Ace_7"
        // or an empty string fails. After that, any character from the localized blacklist string
        // rejects the name; an empty blacklist adds no restriction.
        if(Regex.IsMatch(username,@"^[\p{L}\p{Nd}]+$"))
        {
            if(!String.IsNullOrEmpty(blacklist))
            { 
                for(int i=0;i<blacklist.Length;i++)
                { 
                    if(username.Contains(blacklist[i]))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        else
        {
            return false;
        }

    }
}
