using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

// The HUD's screens that a player's keys and commands open, on a player's client in local play:
// each opens, shows its texts, and its items, chosen as the UI's input module chooses the selected
// control, do what they say and close it.
public class HudScreensTests : IDisposable
{
    /// <summary>The exceptions that the client and server log while a test runs: none.</summary>
    readonly System.Collections.Generic.List<string> exceptions = new System.Collections.Generic.List<string>();

    public HudScreensTests()
    {
        Application.logMessageReceived += OnLog;
    }

    void OnLog(string message, string stack, LogType type)
    {
        if (type == LogType.Exception)
            exceptions.Add(message + "\n" + stack);
    }

    public void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    static ChatTests.World Play(string name)
    {
        var world = new ChatTests.World(true);
        world.Play(28250, name);
        return world;
    }

    /// <summary>Presses the key for a frame, as a player does.</summary>
    static void Press(KeyCode key)
    {
        Input.SetKey(key, true);
        FrameLoop.Frame();
        Input.SetKey(key, false);
        FrameLoop.Frame();
    }

    /// <summary>Moves the selection to the action and chooses it, as the UI's keys do.</summary>
    static void Choose(ItemActionButton action)
    {
        EventSystem.current.SetSelectedGameObject(action.gameObject);
        Choose();
    }

    /// <summary>Chooses the selected control (the select key on it).</summary>
    static void Choose()
    {
        ExecuteEvents.Execute(EventSystem.current.currentSelectedGameObject, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
        FrameLoop.Frame();
    }

    /// <summary>Types the line into the chat and sends it.</summary>
    static void Type(string line)
    {
        var chat = GameClient.Instance.chatManager;
        chat.Show();
        chat.inputField.text = line;
        chat.ProcessAndDeactivateChatInput();
        FrameLoop.Frame();
    }

    [Fact]
    public void HelpOpensOnItsKeyAndClosesOnOk()
    {
        using (Play("Helped"))
        {
            Assert.Equal("Press F1 for help", PlayerHud.Instance.helpInstruction.text);
            Press(KeyCode.F1);
            var help = UnityEngine.Object.FindObjectOfType<HelpMenu>();
            Assert.True(help.IsFocusedWithActionButtons);
            Assert.Equal(TextMachine.GetUI("help_screen_text"), help.HelpText.text);
            Assert.EndsWith(" OK", help.Actions[0].RightText.text);
            Choose();
            Assert.False(help.IsOpen);
            Assert.Null(UICoreFocusManager.Instance.Focus);
        }
    }

    [Fact]
    public void DieAsksFirstAndDestroysThePlayersPlaneThroughTheServer()
    {
        using (var world = Play("Doomed"))
        {
            var plane = UnitScript.localPlayerUnitScript;
            Type("/die");
            var suicide = UnityEngine.Object.FindObjectOfType<SuicideSubmenu>();
            Assert.True(suicide.IsFocusedWithActionButtons);
            Assert.Equal("Self-destruct", suicide.Title.text);
            // never mind: the menu closes, the plane flies on
            Choose(suicide.Actions[1]);
            Assert.False(suicide.IsOpen);
            Assert.False(plane.IsPleaseKillMe());
            Type("/die");
            Assert.Equal("Destroy my plane", suicide.Actions[0].RightText.text);
            Choose(suicide.Actions[0]);
            Assert.False(suicide.IsOpen);
            world.Pump(null, () => world.Log.Contains("Lost PlaneRecord"));
            Assert.Contains("of Doomed", world.Log);
            Assert.True(plane == null || plane.IsPleaseKillMe());
        }
    }

    [Fact]
    public void ALanguageChangeAsksToRestartAndClosesTheGameOrWaits()
    {
        using (Play("Polyglot"))
        {
            // (a licence check that an earlier test ran in this process may have asked to quit)
            Application.CancelQuit();
            try
            {
                // what the options do when a player picks another language
                TextMachine.SetSavedLocaleToIndex(1);
                PlayerHud.Instance.ShowLanguageChangeRestartMenu(true);
                var restart = UnityEngine.Object.FindObjectOfType<LanguageChangeRestartMenu>();
                Assert.True(restart.IsFocusedWithActionButtons);
                Assert.Equal("Language changed", restart.Title.text);
                Assert.Equal("English", TextMachine.CurrentLocale.name);
                // not yet: the menu closes and the game goes on
                Choose(restart.Actions[1]);
                Assert.False(restart.IsOpen);
                Assert.False(FrameLoop.QuitRequested);
                PlayerHud.Instance.ShowLanguageChangeRestartMenu(true);
                Choose(restart.Actions[0]);
                Assert.True(FrameLoop.QuitRequested);
            }
            finally
            {
                Application.CancelQuit();
                TextMachine.SetSavedLocaleToIndex(0);
            }
        }
    }

    [Fact]
    public void ALegalNoticeShowsUntilAcceptedWithEveryBoxTicked()
    {
        using (var world = Play("Lawful"))
        {
            var notice = PlayerHud.Instance.LegalNoticeModal;
            Assert.True(notice.IsOpen());
            Assert.Equal("Terms of play", notice.Title.text);
            var boxes = notice.GetComponentsInChildren<LegalNoticeCheckboxUI>();
            Assert.Equal(new[] { "I have read the terms of play and accept them.", "I agree that the game keeps my account data on its servers." },
                boxes.Select(box => box.Label.text));
            // with a box left unticked, the notice stays and its button asks for every box
            boxes[0].Toggle();
            notice.Accept();
            Assert.Equal("Tick every box to accept", notice.AcceptButtonText.text);
            boxes[1].Toggle();
            Assert.Equal("Accept", notice.AcceptButtonText.text);
            notice.Accept();
            world.Pump(null, () => !notice.IsOpen());
            var player = world.Server.PlayerDir.AllPlayerRecords.Values.Single(p => p.GetPlayerNameOrDefault(null) == "Lawful");
            Assert.Equal(new[] { "terms" }, player.playerData.legalNoticeAcceptances.Keys);

            // the next join doesn't show it again
            GameClient.Instance.DisconnectFromServer();
            world.Pump(null, () => world.Log.Contains("Deregistering player Lawful"));
            world.Play(28250, "Lawful");
            Assert.False(notice.IsOpen());
            Assert.Contains("terms", GameClient.Instance.GetLocalPlayerRecord().playerData.legalNoticeAcceptances.Keys);
        }
    }

    [Fact]
    public void TheInventoryOpensEquipsAnItemFromTheCargoAndCloses()
    {
        using (var world = Play("Packer"))
        {
            var player = world.Server.PlayerDir.AllPlayerRecords.Values.Single(p => p.GetPlayerNameOrDefault(null) == "Packer");
            var plane = player.currentPlaneRecord.stdInv;
            // a better gun the player gets is equipped at once, the old one goes to the cargo
            world.Server.GiveItemToCargo(player, player.currentPlaneRecord, new InventoryItem(InventoryId.Create("twin-1"), GameBase.GetItem("gun_twin")));
            // what the key that opens the inventory does
            PlayerHud.Instance.TryToOpenInventory();
            var display = PlayerHud.Instance.wholeInventory.GetComponentInChildren<InventoryDisplay>();
            var mainGun = display.equipmentButtons[InventoryDisplay.GetSlotIndex(EquipmentSlot.MainGun)];
            world.Pump(null, () => display.cargoButtons[0].Item != null && mainGun.Item.defId == "gun_twin");
            Assert.Equal("gun_pea", display.cargoButtons[0].Item.defId);

            // the cargo slot's context menu: equip
            EventSystem.current.SetSelectedGameObject(display.cargoButtons[0].gameObject);
            Choose();
            var menu = PlayerHud.Instance.itemSubmenu;
            Assert.True(menu.IsFocusedWithActionButtons);
            Assert.Equal("Equip", menu.Actions[0].RightText.text);
            Choose(menu.Actions[0]);
            world.Pump(null, () => plane.Equipped[EquipmentSlot.MainGun].defId == "gun_pea" && mainGun.Item.defId == "gun_pea");
            Assert.Equal("gun_twin", display.cargoButtons[0].Item.defId);

            // back closes it
            EventSystem.current.currentSelectedGameObject.GetComponent<UICoreControl>().OnCancel(new BaseEventData(EventSystem.current));
            world.Pump(null, () => !PlayerHud.Instance.IsWholeInventoryShowing());
        }
    }

    [Fact]
    public void AtTheStorageAPlayerMovesAnItemFromTheCargoToTheStorage()
    {
        using (var world = Play("Keeper"))
        {
            var player = world.Server.PlayerDir.AllPlayerRecords.Values.Single(p => p.GetPlayerNameOrDefault(null) == "Keeper");
            world.Server.GiveItemToCargo(player, player.currentPlaneRecord, new InventoryItem(InventoryId.Create("kit-1"), GameBase.GetItem("repair_kit")));
            var cargo = GameClient.Instance.GetLocalPlayerRecord().currentPlaneRecord.stdInv;
            world.Pump(null, () => cargo.CargoUsedCount > 0);
            // the plane flies into the storage building and docks
            var building = UnityEngine.Object.FindObjectsOfType<Building>().Single(b => b.name.StartsWith("storage") && b.gameBase == GameClient.Instance);
            UnitScript.localPlayerUnitScript.transform.position = building.transform.position;
            var storage = LoginMenuTests.Pump(() => UnityEngine.Object.FindObjectOfType<UGUIStorage>());
            Assert.Equal("Inventory", storage.LeftMenu.TitleUGUI.text);
            var kit = storage.items.Select(row => row.GetComponent<UGUIStorageListButtonItem>()).Single(row => row != null && row.Item != null && row.Inventory == cargo);

            // the kit's row: move it to the storage
            EventSystem.current.SetSelectedGameObject(kit.Control.gameObject);
            Choose();
            var menu = PlayerHud.Instance.itemSubmenu;
            Assert.Equal("Move to storage (16 free)", menu.Actions[0].RightText.text);
            Choose(menu.Actions[0]);
            world.Pump(null, () => player.playerData.storageInv.CargoUsedCount == 1 && GameClient.Instance.GetLocalPlayerRecord().playerData.storageInv.CargoUsedCount == 1);
            Assert.Equal(0, player.currentPlaneRecord.stdInv.CargoUsedCount);

            // closing the storage undocks the plane
            storage.LeftMenu.OnButtonCancelCb();
            world.Pump(null, () => storage == null && UnitScript.localPlayerUnitScript.CurrentState != UnitScript.States.Docked);
        }
    }
}
