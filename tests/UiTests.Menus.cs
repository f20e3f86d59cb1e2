using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public partial class UiTests
{
    static Text AddText(Transform parent, string name)
    {
        var text = new GameObject(name).AddComponent<Text>();
        text.transform.SetParent(parent, false);
        return text;
    }

    /// <summary>
    /// A list item prefab: an item with a child control that takes the selection.
    /// </summary>
    static RectTransform ButtonItemPrefab(string name)
    {
        var item = new GameObject(name).AddComponent<RectTransform>();
        var button = new GameObject("Button").AddComponent<Button>();
        button.gameObject.AddComponent<UICoreControl>();
        button.transform.SetParent(item, false);
        var ugui = item.gameObject.AddComponent<UGUIButtonItem>();
        ugui.TitleField = AddText(item, "Title");
        ugui.DescriptionField = AddText(item, "Description");
        return item;
    }

    static RectTransform TextItemPrefab()
    {
        var item = new GameObject("TextItem").AddComponent<RectTransform>();
        var input = new GameObject("Input").AddComponent<InputField>();
        input.gameObject.AddComponent<UICoreControl>();
        input.transform.SetParent(item, false);
        var ugui = item.gameObject.AddComponent<UGUILoginTextItem>();
        ugui.InputField = input;
        ugui.DescriptionField = AddText(item, "Description");
        ugui.PlaceholderField = AddText(item, "Placeholder");
        ugui.WarningField = AddText(item, "Warning");
        return item;
    }

    /// <summary>
    /// Opens the reset menu the way LoginStateMachine does: a generic left menu, the menu bound
    /// to it by Init, its control group focused on a new layer.
    /// </summary>
    static UGUILoginResetMenu OpenResetMenu(List<string> completions, List<Object> prefabs)
    {
        var leftMenuRoot = new GameObject("LeftMenu").AddComponent<RectTransform>();
        var leftMenu = leftMenuRoot.gameObject.AddComponent<UGUIGenericLeftMenu>();
        leftMenuRoot.gameObject.AddComponent<UICoreControlGroup>();
        leftMenu.ScrollContent = new GameObject("ScrollContent").AddComponent<RectTransform>();
        leftMenu.ScrollContent.SetParent(leftMenuRoot, false);
        leftMenu.TitleUGUI = AddText(leftMenuRoot, "Title");
        leftMenu.AdvanceButtonText = AddText(leftMenuRoot, "Advance");
        leftMenu.CancelButtonText = AddText(leftMenuRoot, "Cancel");

        var menu = new GameObject("ResetMenu").AddComponent<UGUILoginResetMenu>();
        menu.TextItemPrefab = TextItemPrefab();
        menu.ShortItemPrefab = ButtonItemPrefab("ShortItem");
        menu.ButtonItemPrefab = ButtonItemPrefab("ButtonItem");
        prefabs.AddRange(new Object[] { menu.TextItemPrefab.gameObject, menu.ShortItemPrefab.gameObject, menu.ButtonItemPrefab.gameObject });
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
        var prefabs = new List<Object>();

        // Init fills the list into the left menu and the focus selects the first item.
        var menu = OpenResetMenu(completions, prefabs);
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
        menu = OpenResetMenu(completions, prefabs);
        leftMenu = menu.LeftMenu;
        menu.SelectItemAtIndex(2);
        Assert.Equal("Register", leftMenu.AdvanceButtonText.text);
        Assert.Equal("Back", leftMenu.CancelButtonText.text);
        leftMenu.OnButtonCancelCb();
        leftMenu.OnButtonCancelCb();
        Assert.Equal(new[] { "Cancel:" }, completions);
        FrameLoop.Frame();
        Assert.True(leftMenu == null);

        prefabs.ForEach(Object.Destroy);
        Object.Destroy(focus.gameObject);
        Object.Destroy(events.gameObject);
        FrameLoop.Frame();
    }
}
