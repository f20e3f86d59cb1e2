using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public partial class UiTests
{
    /// <summary>
    /// Opens the reset menu the way LoginStateMachine does, from the scene's prefabs: a generic
    /// left menu, the menu bound to it by Init, its control group focused on a new layer.
    /// </summary>
    static UGUILoginResetMenu OpenResetMenu(PlayerHud hud, List<string> completions)
    {
        var leftMenu = Object.Instantiate(hud.genericLeftMenuPrefab).GetComponent<UGUIGenericLeftMenu>();
        var menu = Object.Instantiate(hud.scrollingLoginResetPrefab).GetComponent<UGUILoginResetMenu>();
        menu.OnCompleted += (username, outcome) => completions.Add(outcome + ":" + username);
        menu.Init(leftMenu);
        UICoreFocusManager.Instance.AddToNewLayerAndFocus(menu.ControlGroup, false);
        return menu;
    }

    [Fact]
    public void LeftMenuListIsDrivenThroughSelectionAdvanceAndBack()
    {
        LoadShippedTexts();
        var events = new GameObject("events").AddComponent<EventSystem>();
        var focus = new GameObject("focus").AddComponent<UICoreFocusManager>();
        var completions = new List<string>();
        var hud = SceneBuilder.BuildFirstScene().UICameraPrefab.GetComponentInChildren<PlayerHud>(true);

        // Init fills the list into the left menu and the focus selects the first item.
        var menu = OpenResetMenu(hud, completions);
        UGUIGenericLeftMenu leftMenu = menu.LeftMenu;
        Assert.Same(menu, leftMenu.Controller);
        Assert.Equal("Forgot your password?", leftMenu.TitleUGUI.text);
        Assert.Equal(3, menu.ItemCount);
        Assert.Same(leftMenu.ScrollContent, menu.items[0].parent);
        Assert.Equal(0, menu.SelectedItemIndex);
        Assert.Equal(string.Empty, leftMenu.AdvanceButtonText.text);

        // Cancel on the field does nothing; advance on the empty field moves on and chooses the
        // request, which asks for the name.
        leftMenu.OnButtonCancelCb();
        leftMenu.OnButtonAdvanceCb();
        Assert.Empty(completions);
        Assert.Equal(1, menu.SelectedItemIndex);
        Assert.Equal("Send reset link", leftMenu.AdvanceButtonText.text);
        Assert.Equal("Please enter your username.", menu.items[0].GetComponent<UGUILoginTextItem>().WarningField.text);

        // With a name, advance on the request reports it once and puts the menu away.
        menu.items[0].GetComponentInChildren<InputField>().text = "ace";
        leftMenu.OnButtonAdvanceCb();
        Assert.Equal(new[] { "Success:ace" }, completions);
        FrameLoop.Frame();
        Assert.True(leftMenu == null);
        Assert.True(menu == null);
        Assert.Null(focus.Focus);

        // Back from an action item reports the cancel and closes the menu.
        completions.Clear();
        menu = OpenResetMenu(hud, completions);
        leftMenu = menu.LeftMenu;
        menu.SelectItemAtIndex(2);
        Assert.Equal("Register", leftMenu.AdvanceButtonText.text);
        Assert.Equal("Back", leftMenu.CancelButtonText.text);
        leftMenu.OnButtonCancelCb();
        leftMenu.OnButtonCancelCb();
        Assert.Equal(new[] { "Cancel:" }, completions);
        FrameLoop.Frame();
        Assert.True(leftMenu == null);

        Object.Destroy(focus.gameObject);
        Object.Destroy(events.gameObject);
        FrameLoop.Frame();
    }
}

public class LoginMenuTests
{
    /// <summary>The login menus, worked as a player works them, by keys and by lines typed into the
    /// focused field, against the account service: an unknown name and a wrong password end in the
    /// login menu's own errors, a forgotten name is asked for through the reset menu, and a new player
    /// registers through the register menu and joins the server.</summary>
    [Fact]
    public void LoginMenusShowTheServicesErrorsRegisterAndRecoverTheName()
    {
        using (var client = new HudTests.Client(false, true, c =>
        {
            // an account the service holds, signed up as an autopilot with -mail signs up
            c.Game.Persist.backendClient.Signup("ace", "secret", "ace@example.com", null, null);
            c.Pump(() => Answered(c, "POST users 200"));

            // An unknown name: the service refuses it and the login menu says so, the focus on its
            // login button.
            c.Pump(() => Object.FindObjectOfType<UGUILoginMenu>());
            LogIn("bob", "secret");
            c.Pump(() => Warned(0, "login_error_account_not_found"));

            // A wrong password is told so on the password field.
            Press(KeyCode.UpArrow, KeyCode.UpArrow);
            LogIn("ace", "wrong");
            c.Pump(() => Warned(1, "login_error_wrong_password"));

            // Asking for a forgotten name through the reset menu returns to the login menu.
            Press(KeyCode.DownArrow, KeyCode.Return);
            c.Pump(() => Object.FindObjectOfType<UGUILoginResetMenu>());
            Type("ace");
            Press(KeyCode.Return, KeyCode.Return);
            c.Pump(() => Answered(c, "POST recovery/username 200"));
            c.Pump(() => Object.FindObjectOfType<UGUILoginMenu>());

            // Registering through the register menu (past its portrait) signs the player up and in.
            Press(KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return);
            c.Pump(() => Object.FindObjectOfType<UGUILoginRegisterMenu>());
            foreach (var line in new[] { "bob@example.com", "bob", "secret" })
            {
                Type(line);
                Press(KeyCode.Tab);
            }
            Type("secret");
            Press(KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return);
        }))
            Assert.Equal("bob", client.Player.GetPlayerNameOrDefault(null));
    }

    static void Type(string line)
    {
        HudTests.Client.Type(line);
    }

    static void Press(params KeyCode[] keys)
    {
        HudTests.Client.Press(keys);
    }

    /// <summary>Logs in on the login menu, its name field focused: the name, Tab, the password, then Return
    /// on to Log in and Return.</summary>
    static void LogIn(string name, string password)
    {
        Type(name);
        Press(KeyCode.Tab);
        Type(password);
        Press(KeyCode.Return, KeyCode.Return);
    }

    /// <summary>The login menu if its field shows that error.</summary>
    static UGUILoginMenu Warned(int field, string error)
    {
        var menu = Object.FindObjectOfType<UGUILoginMenu>();
        return menu != null && menu.items[field].GetComponent<UGUILoginTextItem>().WarningField.text == TextMachine.GetUI(error) ? menu : null;
    }

    /// <summary>The calls the account service answered, if it answered that one.</summary>
    static List<string> Answered(HudTests.Client client, string call)
    {
        lock (client.Accounts.Answered)
            return client.Accounts.Answered.Contains(call) ? client.Accounts.Answered : null;
    }

    /// <summary>Runs frames until found is there (ten seconds at most).</summary>
    internal static T Pump<T>(System.Func<T> found) where T : class
    {
        var until = System.DateTime.UtcNow.AddSeconds(10);
        for (T result = null; ; )
        {
            FrameLoop.Frame();
            if ((result = found()) != null && !(result is Object && !(result as Object)))
                return result;
            Assert.True(System.DateTime.UtcNow < until);
            System.Threading.Thread.Sleep(10);
        }
    }
}
