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
    /// <summary>The login state machine's menus, worked as a player works them, against the account
    /// service: a wrong password ends in the login menu's own error, a new player registers
    /// through the register menu, and a forgotten name is asked for through the reset menu.</summary>
    [Fact]
    public void LoginMenusShowTheServicesErrorsRegisterAndRecoverTheName()
    {
        ConfigLoadingTests.LoadShippedConfig();
        TextMachine.Init();
        using (var accounts = new AlleraServer.AccountService(0, "test-key"))
        {
            var init = SceneBuilder.BuildFirstScene();
            var client = new GameObject("client").AddComponent<GameClient>();
            GameClient.Instance = client;
            client.Persist = Persist.Create(false, client);
            client.Persist.Init(new GameConfig { AlleraUrl = accounts.Url, AlleraSecret = "test-key" });
            var events = new GameObject("events").AddComponent<EventSystem>();
            var hud = Object.Instantiate(init.UICameraPrefab);
            var portraits = Object.Instantiate(init.ScriptsPrefab.transform.Find("PortraitParts").gameObject);
            FrameLoop.Frame();
            var joined = new List<string>();
            var login = new LoginStateMachine();
            login.ExitFlowCallback = (ticket, name, id, servers) => joined.Add(name);
            try
            {
                // A wrong password: the service refuses it and the login menu says so.
                login.StartLogin();
                var menu = LogIn(Object.FindObjectOfType<UGUILoginMenu>(), "bob", "secret");
                Assert.Equal(TextMachine.GetUI("login_error_account_not_found"), menu.items[0].GetComponent<UGUILoginTextItem>().WarningField.text);

                // Registering through the register menu signs the player up and in.
                menu.SelectItemAtIndex(4);
                menu.LeftMenu.OnButtonAdvanceCb();
                var register = Pump(() => Object.FindObjectOfType<UGUILoginRegisterMenu>());
                Type(register, 0, "bob@example.com");
                Type(register, 1, "bob");
                Type(register, 2, "secret");
                Type(register, 3, "secret");
                register.SelectItemAtIndex(5);
                register.LeftMenu.OnButtonAdvanceCb();
                Pump(() => joined.Count > 0 ? joined : null);
                Assert.Equal(new[] { "bob" }, joined);

                // The next login with a wrong password is told so on the password field.
                login.StartLogin();
                menu = LogIn(Pump(() => Object.FindObjectOfType<UGUILoginMenu>()), "bob", "wrong");
                Assert.Equal(TextMachine.GetUI("login_error_wrong_password"), menu.items[1].GetComponent<UGUILoginTextItem>().WarningField.text);

                // Asking for a forgotten name through the reset menu returns to the login menu.
                menu.SelectItemAtIndex(3);
                menu.LeftMenu.OnButtonAdvanceCb();
                var reset = Pump(() => Object.FindObjectOfType<UGUILoginResetMenu>());
                Type(reset, 0, "bob");
                reset.SelectItemAtIndex(1);
                reset.LeftMenu.OnButtonAdvanceCb();
                Pump(() => Object.FindObjectOfType<UGUILoginMenu>());
                lock (accounts.Answered)
                    Assert.Contains("POST recovery/username 200", accounts.Answered);
                Assert.Equal(new[] { "bob" }, joined);
            }
            finally
            {
                foreach (var menu in Object.FindObjectsOfType<UGUIGenericLeftMenu>())
                    Object.Destroy(menu.gameObject);
                Object.Destroy(hud);
                Object.Destroy(portraits);
                Object.Destroy(events.gameObject);
                Object.Destroy(client.Persist.gameObject);
                Object.Destroy(client.gameObject);
                GameClient.Instance = null;
                FrameLoop.Frame();
            }
        }
    }

    static void Type(UGUILeftMenuList menu, int item, string text)
    {
        menu.items[item].GetComponentInChildren<InputField>().text = text;
    }

    /// <summary>Logs in on the login menu with the name and password; the login menu that shows after.</summary>
    static UGUILoginMenu LogIn(UGUILoginMenu menu, string name, string password)
    {
        Type(menu, 0, name);
        Type(menu, 1, password);
        menu.SelectItemAtIndex(2);
        menu.LeftMenu.OnButtonAdvanceCb();
        return Pump(() => Object.FindObjectOfType<UGUILoginMenu>());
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
