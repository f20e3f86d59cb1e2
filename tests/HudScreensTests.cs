using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

// The HUD's screens that a player's keys and commands open, on a player's client at the keys: each
// opens, shows its texts, and its items, chosen by the keys, do what they say and close it.
public class HudScreensTests
{
    /// <summary>A player at the keys joins (skyreach, or the scenario given); the test plays; the
    /// client logged no exception, and no inventory in a slot the game doesn't use.</summary>
    static void Play(Action<HudTests.Client> test, bool untilTerms = false, string scenario = "skyreach")
    {
        using (var client = new HudTests.Client(false, untilTerms, scenario: scenario))
        {
            test(client);
            client.AssertLoggedNoException();
            Assert.DoesNotContain("rogue equipment slot", client.Log);
        }
    }

    static void Press(params KeyCode[] keys)
    {
        HudTests.Client.Press(keys);
    }

    [Fact]
    public void HelpOpensOnItsKeyAndClosesOnOk()
    {
        Play(client =>
        {
            Assert.Equal("Press F1 for help", PlayerHud.Instance.helpInstruction.text);
            Press(KeyCode.F1);
            var help = UnityEngine.Object.FindObjectOfType<HelpMenu>();
            Assert.True(help.IsFocusedWithActionButtons);
            Assert.Equal(TextMachine.GetUI("help_screen_text"), help.HelpText.text);
            Assert.EndsWith(" OK", help.Actions[0].RightText.text);
            Press(KeyCode.Return);
            Assert.False(help.IsOpen);
            Assert.Null(UICoreFocusManager.Instance.Focus);
        });
    }

    [Fact]
    public void DieAsksFirstThenTheDeathSummaryAndThePilotSchoolTakeTheKeysAndANewPlaneTakesOff()
    {
        Play(client =>
        {
            var plane = UnitScript.localPlayerUnitScript;
            HudTests.Client.Type("/die");
            var suicide = UnityEngine.Object.FindObjectOfType<SuicideSubmenu>();
            Assert.True(suicide.IsFocusedWithActionButtons);
            Assert.Equal("Self-destruct", suicide.Title.text);
            Assert.Equal(new[] { "Destroy my plane", "Never mind" }, suicide.Actions.Select(action => action.RightText.text));
            // never mind (its button, or the back key): the menu closes, the plane flies on
            Press(KeyCode.DownArrow);
            Press(KeyCode.Return);
            Assert.False(suicide.IsOpen);
            HudTests.Client.Type("/die");
            Press(KeyCode.Escape);
            Assert.False(suicide.IsOpen);
            Assert.False(plane.IsPleaseKillMe());
            // destroy: the plane's 200 XP take its pilot to level 2
            client.Server.Game.scoreXp(client.Player.peerId, 200, false);
            HudTests.Client.Type("/die");
            Press(KeyCode.Return);
            Assert.False(suicide.IsOpen);
            client.Pump(() => client.Log.Contains("Lost PlaneRecord") ? client : null);
            Assert.Contains("of Pilot pilot xp 200 level 1 to 2", client.Log);

            // the death summary shows its lines one after the other; then Return goes on
            var summary = client.Pump(() => UnityEngine.Object.FindObjectOfType<DeathSummary>()).LeftMenu;
            client.Pump(() => Texts(summary).Contains("Rank") ? summary : null);
            for (int i = 0; i < 6; i++)
                HudTests.Client.Wait();
            Assert.Equal(new[] { "Shot down", "Shot down by self-destruct", "Plane", "Biplane", "Plane level", "2", "Pilot XP", "+200", "Rank up!", "Rank", "2", "Continue" },
                Texts(summary).Where(text => text != ""));
            Press(KeyCode.Return);
            var school = client.Pump(() => PlayerHud.Instance.currentPilotSchool);
            client.Pump(() => summary == null && UGUIGenericLeftMenu.ActiveOne == null ? school : null);

            // its intro (the XP, the rank and the point it gives) closes on Return
            var intro = school.transform.Find("IntroOverlayGroup").gameObject;
            Assert.Contains("+200 pilot XP", Texts(intro));
            Assert.Contains("+1 skill points", Texts(intro));
            Press(KeyCode.Return);
            client.Pump(() => intro.activeSelf ? null : school);
            // a pilot's first school: the sergeant's word on it, which Return reads on
            ReadConversation(client, "The sergeant", "intro_pilot_school_1", "intro_pilot_school_2");
            // the first skill, thick hide, is learned; heavy plating (to its right) is refused: its three points are more than the pilot has
            Press(KeyCode.Return);
            client.Pump(() => Notices(school).Contains("Learned Thick hide 1") ? school : null);
            Assert.Equal(1, client.Player.playerData.pilot.skills["thick_hide"]);
            Press(KeyCode.RightArrow, KeyCode.Return);
            client.Pump(() => Notices(school).Contains("Not enough points for Heavy plating.") ? school : null);
            // the loadouts (below the tree): the menu's wipe (below its two loadouts) forgets the skill, its second loadout is flown
            Press(KeyCode.DownArrow, KeyCode.Return, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return);
            client.Pump(() => Notices(school).Contains("Unlearned Thick hide 1") ? school : null);
            Assert.Empty(client.Player.playerData.pilot.skills);
            Press(KeyCode.Return, KeyCode.DownArrow, KeyCode.Return);
            client.Pump(() => Notices(school).Contains("Loadout 2") ? school : null);
            Assert.Equal(1, client.Player.playerData.pilot.skillLoadoutIndex);
            var keys = Texts(school.gameObject).Where(text => System.Text.RegularExpressions.Regex.IsMatch(text, @"\b[a-z]+_[a-z_]+\b"));
            Assert.Empty(keys);

            // back leaves it, and a new biplane takes off
            Press(KeyCode.Escape);
            client.Pump(() => school == null && client.Game.ClientUIState == GameClient.ClientUIStateEnum.PlayingGame ? client : null);
            Assert.Contains("Created biplane default", client.Log);
            // the HUD takes the keys as before: /die asks again; back goes on from the summary (which goes),
            // closes the intro and leaves the school
            HudTests.Client.Type("/die");
            Assert.True(suicide.IsFocusedWithActionButtons);
            Press(KeyCode.Return);
            summary = client.Pump(() => UnityEngine.Object.FindObjectOfType<DeathSummary>()).LeftMenu;
            Press(KeyCode.Escape);
            school = client.Pump(() => summary == null ? PlayerHud.Instance.currentPilotSchool : null);
            intro = school.transform.Find("IntroOverlayGroup").gameObject;
            Press(KeyCode.Escape);
            client.Pump(() => intro.activeSelf ? null : school);
            Press(KeyCode.Escape);
            client.Pump(() => school == null && client.Game.ClientUIState == GameClient.ClientUIStateEnum.PlayingGame ? client : null);
        });
    }

    /// <summary>The texts that show under the object, one after the other.</summary>
    static string[] Texts(Component root)
    {
        return Texts(root.gameObject);
    }

    static string[] Texts(GameObject root)
    {
        return root.GetComponentsInChildren<Component>().Where(part => part is TMPro.TMP_Text || part is UnityEngine.UI.Text)
            .Select(text => text is TMPro.TMP_Text ? ((TMPro.TMP_Text)text).text : ((UnityEngine.UI.Text)text).text).ToArray();
    }

    /// <summary>The pilot school's notices that show.</summary>
    static string[] Notices(PilotSchoolUI school)
    {
        return school.GetComponentsInChildren<PilotSchoolNotificationUI>().SelectMany(notice => Texts(notice)).ToArray();
    }

    [Fact]
    public void ALanguageChangeAsksToRestartAndClosesTheGameOrWaits()
    {
        Play(client =>
        {
            // (a licence check that an earlier test ran in this process may have asked to quit)
            Application.CancelQuit();
            try
            {
                // the options' language (the twelfth row below the first): German
                Press(KeyCode.Escape);
                for (int row = 0; row < 12; row++)
                    Press(KeyCode.DownArrow);
                Press(KeyCode.Return, KeyCode.DownArrow, KeyCode.Return);
                var restart = UnityEngine.Object.FindObjectOfType<LanguageChangeRestartMenu>();
                Assert.True(restart.IsFocusedWithActionButtons);
                Assert.Equal("Language changed", restart.Title.text);
                Assert.Equal(new[] { "Close the game", "Not yet" }, restart.Actions.Select(action => action.RightText.text));
                Assert.Equal("English", TextMachine.CurrentLocale.name);
                // close the game
                Press(KeyCode.Return);
                Assert.True(FrameLoop.QuitRequested);
                Assert.False(restart.IsOpen);
                Application.CancelQuit();
                // English again (no restart), German again: not yet, and the game goes on
                Press(KeyCode.Return, KeyCode.UpArrow, KeyCode.Return);
                Assert.False(restart.IsOpen);
                Press(KeyCode.Return, KeyCode.DownArrow, KeyCode.Return);
                Assert.True(restart.IsOpen);
                Press(KeyCode.DownArrow, KeyCode.Return);
                Assert.False(restart.IsOpen);
                Assert.False(FrameLoop.QuitRequested);
            }
            finally
            {
                Application.CancelQuit();
                TextMachine.SetSavedLocaleToIndex(0);
            }
        });
    }

    [Fact]
    public void ALegalNoticeShowsUntilAcceptedWithEveryBoxTicked()
    {
        Play(client =>
        {
            var notice = PlayerHud.Instance.LegalNoticeModal;
            Assert.True(notice.IsOpen());
            Assert.Equal("Terms of play", notice.Title.text);
            var boxes = notice.GetComponentsInChildren<LegalNoticeCheckboxUI>();
            Assert.Equal(new[] { "I have read the terms of play and accept them.", "I agree that the game keeps my account data on its servers." },
                boxes.Select(box => box.Label.text));
            // with a box left unticked, the notice stays and its button asks for every box
            Press(KeyCode.Return);
            Press(KeyCode.DownArrow);
            Press(KeyCode.DownArrow);
            Press(KeyCode.Return);
            Assert.Equal("Tick every box to accept", notice.AcceptButtonText.text);
            Press(KeyCode.UpArrow, KeyCode.Return);
            Assert.Equal("Accept", notice.AcceptButtonText.text);
            Press(KeyCode.DownArrow, KeyCode.Return);
            client.Pump(() => notice.IsOpen() ? null : notice);
            Assert.Equal(new[] { "terms" }, client.Player.playerData.legalNoticeAcceptances.Keys);
        }, true);
    }

    [Fact]
    public void TheInventoryOpensOnItsKeyAnItemMovesBetweenCargoAndEquipmentAndItCloses()
    {
        Play(client =>
        {
            var player = client.Player;
            var plane = player.currentPlaneRecord.stdInv;
            // a better gun the player gets is equipped at once, the old one goes to the cargo, after it
            // a drone part and an energy cell
            client.Server.Game.GiveItemToCargo(player, player.currentPlaneRecord, new InventoryItem(InventoryId.Create("twin-1"), GameBase.GetItem("gun_twin")));
            client.Pump(() => plane.Equipped[EquipmentSlot.MainGun].defId == "gun_twin" ? plane : null);
            foreach (var supply in new[] { "drone_part", "energy_cell" })
                client.Server.Game.GiveItemToCargo(player, player.currentPlaneRecord, new InventoryItem(InventoryId.Create(supply), GameBase.GetItem(supply)));
            client.Pump(() => plane.CargoUsedCount == 3 ? plane : null);
            // the chill key opens the friends list (or at once the inventory), whose navigation row opens the inventory
            Press(KeyCode.Tab);
            if (!PlayerHud.Instance.IsWholeInventoryShowing())
                Press(KeyCode.UpArrow, KeyCode.Return);
            var display = PlayerHud.Instance.wholeInventory.GetComponentInChildren<InventoryDisplay>();
            Assert.Equal("gun_pea", display.cargoButtons[0].Item.defId);
            // each item selected shows its panel, which names its slot: along the equipment from the
            // main gun's slot and back, then along the cargo
            Press(KeyCode.RightArrow, KeyCode.RightArrow, KeyCode.RightArrow, KeyCode.LeftArrow, KeyCode.LeftArrow, KeyCode.LeftArrow,
                KeyCode.DownArrow, KeyCode.RightArrow, KeyCode.RightArrow, KeyCode.LeftArrow, KeyCode.LeftArrow);
            Assert.DoesNotContain("no ui text", client.Log);

            // on the cargo's first: its menu equips it
            Press(KeyCode.Return);
            var menu = PlayerHud.Instance.itemSubmenu;
            Assert.True(menu.IsFocusedWithActionButtons);
            Assert.Equal("Equip", menu.Actions[0].RightText.text);
            Press(KeyCode.Return);
            client.Pump(() => plane.Equipped[EquipmentSlot.MainGun].defId == "gun_pea" && display.cargoButtons[0].Item.defId == "gun_twin" ? plane : null);

            // back closes it
            Press(KeyCode.Escape);
            client.Pump(() => PlayerHud.Instance.IsWholeInventoryShowing() ? null : plane);
        });
    }

    [Fact]
    public void AtTheStorageAPlayerMovesAnItemFromTheCargoToTheStorage()
    {
        Play(client =>
        {
            var player = client.Player;
            client.Server.Game.GiveItemToCargo(player, player.currentPlaneRecord, new InventoryItem(InventoryId.Create("part-1"), GameBase.GetItem("drone_part")));
            var cargo = GameClient.Instance.GetLocalPlayerRecord().currentPlaneRecord.stdInv;
            client.Pump(() => cargo.CargoUsedCount > 0 ? cargo : null);
            // the plane flies into the storage building and docks: the storage, empty, and the sergeant's word on it
            var building = client.Building("storage");
            UnitScript.localPlayerUnitScript.transform.position = building.transform.position;
            var storage = client.Pump(() => UnityEngine.Object.FindObjectOfType<UGUIStorage>());
            Assert.Equal("Inventory", storage.LeftMenu.TitleUGUI.text);
            client.Pump(() => ChatPanel.Instance.ChatText.text.Contains("The sergeant") ? client : null);
            // from the storage's first slot right to the plane's first, the drone part's row: move it to the storage
            HudTests.Client.Wait();
            Press(KeyCode.RightArrow);
            Assert.Equal(cargo, EventSystem.current.currentSelectedGameObject.GetComponentInParent<UGUIStorageListButtonItem>().Inventory);
            Press(KeyCode.Return);
            var menu = PlayerHud.Instance.itemSubmenu;
            Assert.Equal("Move to storage (16 free)", menu.Actions[0].RightText.text);
            // (global leaves the sergeant's word on a stored mission item to no rank: here to the first)
            SBConfig.Instance.GetGlobalConfig().showQuestItemStorageTutorialThroughRank = 1;
            Press(KeyCode.Return);
            client.Pump(() => player.playerData.storageInv.CargoUsedCount == 1 && GameClient.Instance.GetLocalPlayerRecord().playerData.storageInv.CargoUsedCount == 1 ? cargo : null);
            Assert.Equal(0, player.currentPlaneRecord.stdInv.CargoUsedCount);
            // the sergeant says mission items are for their missions
            ReadConversation(client, "The sergeant", "tutorial_quest_item_storage_1");

            // closing the storage undocks the plane
            Press(KeyCode.Escape);
            client.Pump(() => storage == null && UnitScript.localPlayerUnitScript.CurrentState != UnitScript.States.Docked ? cargo : null);
        });
    }

    [Fact]
    public void AtTheNexusStoreAPlayerShortOfGoldIsRefusedAndBuysOnceItHasTheGold()
    {
        Play(client =>
        {
            var player = client.Player;
            // the plane flies into the store building and docks: the store, with its title
            var building = client.Building("store");
            UnitScript.localPlayerUnitScript.transform.position = building.transform.position;
            var store = client.Pump(() => UnityEngine.Object.FindObjectOfType<UGUIStore>());
            Assert.Equal("General store", store.LeftMenu.TitleUGUI.text);
            // its section (supplies), the repair kits, buy for their price: refused without the gold
            HudTests.Client.Wait();
            Press(KeyCode.Return, KeyCode.Return);
            Assert.Equal("Buy for", PlayerHud.Instance.itemSubmenu.Actions[0].RightText.text);
            Press(KeyCode.Return);
            client.Pump(() => client.Log.Contains("Refusing repair_kits to Pilot without the currency") ? client : null);
            Assert.Contains("You haven't enough currency for that.", ChatPanel.Instance.ChatText.text);

            // with the gold (two coin pouches' worth), back to the store's sections and bought
            player.playerData.IncCurrency("gold", 50);
            client.Server.Game.updatePlayerScore(player.peerId, false, false, true);
            Press(KeyCode.Escape, KeyCode.Return, KeyCode.Return, KeyCode.Return);
            client.Pump(() => client.Log.Contains("Sold repair_kits to Pilot") ? client : null);
            Assert.Equal("repair_kit", player.currentPlaneRecord.stdInv.Get(new Inventory.InventoryPosition(Inventory.InventoryLocation.Cargo, 0)).defId);
            Assert.Equal(0, player.playerData.GetCurrency("gold"));

            // closing the store undocks the plane
            Press(KeyCode.Escape, KeyCode.Escape);
            client.Pump(() => store == null && UnitScript.localPlayerUnitScript.CurrentState != UnitScript.States.Docked ? client : null);
            // the store and the item panel beside its products show no text key
            Assert.DoesNotMatch("no (ui|store|stores|storeSections|currencies) text", client.Log);
        }, scenario: "Nexus");
    }

    /// <summary>The conversation that shows its speaker by that name and the text of the line (a key of
    /// the conversations' texts), once it shows.</summary>
    internal static ConversationUI Conversation(HudTests.Client client, string speaker, string line, int seconds = 10)
    {
        Assert.NotEqual(line, TextMachine.GetConversationText(line));
        return client.Pump(() => UnityEngine.Object.FindObjectsOfType<ConversationUI>().FirstOrDefault(conversation => Texts(conversation).Contains(speaker)
            && Texts(conversation).Contains(TextMachine.GetConversationText(line))), seconds);
    }

    /// <summary>The conversation shows each line in turn, and Return, pressed a moment apart until the
    /// line goes (a press while the line comes is ignored), reads on from it; after the last it closes.</summary>
    static void ReadConversation(HudTests.Client client, string speaker, params string[] lines)
    {
        foreach (var line in lines)
        {
            var conversation = Conversation(client, speaker, line);
            client.Pump(() =>
            {
                if (conversation && Texts(conversation).Contains(TextMachine.GetConversationText(line)))
                    Press(KeyCode.Return);
                return conversation && Texts(conversation).Contains(TextMachine.GetConversationText(line)) ? null : client;
            });
        }
        client.Pump(() => UnityEngine.Object.FindObjectOfType<ConversationUI>() ? null : client);
    }

    /// <summary>Runs the frames of a few seconds, longer than a building's wait (2 s) before a plane that
    /// undocked in it docks again.</summary>
    static void StaysOut(HudTests.Client client)
    {
        var until = DateTime.UtcNow.AddSeconds(4);
        client.Pump(() => DateTime.UtcNow > until ? client : null);
    }

    [Fact]
    public void AtTheNexusHangarAPilotWithAPointTakesAPlaneThatComesOutOfItUndockedAndHearsTheSergeant()
    {
        Play(client =>
        {
            // a pilot with a skill point: its plane flies into the hangar and docks: the plane
            // selection, where Return takes the first row, the player's biplane
            client.Player.LevelUpPilot();
            client.Server.Game.updatePlayerScore(client.Player.peerId);
            client.Pump(() => client.Game.GetLocalPlayerRecord().GetPilot().skillPointsAvailable > 0 ? client : null);
            var plane = UnitScript.localPlayerUnitScript;
            var hangar = client.Building("hangar");
            Assert.Equal("Hangar", hangar.Title);
            plane.transform.position = hangar.transform.position;
            client.Pump(() => PlayerHud.Instance.ActiveScrollingMenu);
            HudTests.Client.Wait();
            Press(KeyCode.Return);
            // a new plane takes its place, out of the hangar and undocked
            var taken = client.Pump(() => ReferenceEquals(UnitScript.localPlayerUnitScript, plane) ? null : UnitScript.localPlayerUnitScript);
            client.Pump(() => taken.CurrentState == UnitScript.States.Default ? taken : null);
            Assert.Contains("for Pilot at " + hangar.transform.position, client.Log);
            StaysOut(client);
            Assert.Null(PlayerHud.Instance.ActiveScrollingMenu);
            // the sergeant tells of the point to spend
            Assert.Contains("The sergeant", ChatPanel.Instance.ChatText.text);
        }, scenario: "Nexus");
    }

    [Fact]
    public void AtTheNexusPilotSchoolAPilotWithAPointLearnsASkillAndABeginnerHearsTheSergeant()
    {
        Play(client =>
        {
            // a level-1 pilot docks: the sergeant's bark, and no school; the plane comes out of the
            // building and stays out, so the bark comes once
            var plane = UnitScript.localPlayerUnitScript;
            var school = client.Building("pilot_school");
            Assert.Equal("Pilot school", school.Title);
            plane.transform.position = school.transform.position;
            client.Pump(() => ChatPanel.Instance.ChatText.text.Contains("The sergeant") ? client : null);
            client.Pump(() => plane.CurrentState == UnitScript.States.Default ? plane : null);
            StaysOut(client);
            Assert.Null(PlayerHud.Instance.currentPilotSchool);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(ChatPanel.Instance.ChatText.text, "The sergeant"));

            // at level 2 the pilot has a point: the plane taxis into the building again and the school
            // opens; Return learns the first skill, back closes it and the plane comes out and stays out
            client.Player.LevelUpPilot();
            client.Server.Game.updatePlayerScore(client.Player.peerId);
            plane.transform.position = school.transform.position;
            var ui = client.Pump(() => PlayerHud.Instance.currentPilotSchool);
            HudTests.Client.Wait();
            Press(KeyCode.Return);
            client.Pump(() => client.Log.Contains("Skill thick_hide 1 for Pilot") ? client : null);
            Press(KeyCode.Escape);
            client.Pump(() => ui == null && plane.CurrentState == UnitScript.States.Default ? plane : null);
            StaysOut(client);
            Assert.Null(PlayerHud.Instance.currentPilotSchool);
            Assert.DoesNotMatch("no (ui|barks) text", client.Log);
        }, scenario: "Nexus");
    }

    [Fact]
    public void TheQuestLogOpensOnItsKeyAndFromTheOptionsListsThePlayersQuestsAndCloses()
    {
        Play(client =>
        {
            // the plane docks at the harbour master, whose quest the player accepts; its conversation
            // goes on with the select key until it ends; back closes the giver
            var building = client.Building("harbor_master");
            UnitScript.localPlayerUnitScript.transform.position = building.transform.position;
            client.Pump(() => UnityEngine.Object.FindObjectOfType<UGUIQuestGiver>());
            HudTests.Client.Wait();
            Press(KeyCode.Return);
            for (int i = 0; i < 10 && UnityEngine.Object.FindObjectOfType<ConversationUI>() != null; i++)
                Press(KeyCode.Return);
            HudTests.Client.Wait();
            Press(KeyCode.Escape);
            Assert.Null(PlayerHud.Instance.ActiveScrollingMenu);

            // its key
            Press(KeyCode.Equals);
            var log = UnityEngine.Object.FindObjectOfType<UGUIQuestLog>();
            Assert.Equal("Missions", log.LeftMenu.TitleUGUI.text);
            Assert.Contains("Drone patrol (level 1)", log.LeftMenu.GetComponentsInChildren<UGUIQuestListButtonItem>().Select(row => row.TitleField.text));
            Press(KeyCode.Escape);
            Assert.Null(PlayerHud.Instance.ActiveScrollingMenu);
            // the options' quests (the third row below the first) and crafting quests (the fourth: none)
            Press(KeyCode.Escape, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return);
            log = UnityEngine.Object.FindObjectOfType<UGUIQuestLog>();
            Assert.Contains("Drone patrol (level 1)", log.LeftMenu.GetComponentsInChildren<UGUIQuestListButtonItem>().Select(row => row.TitleField.text));
            Press(KeyCode.Escape);
            Assert.Null(PlayerHud.Instance.ActiveScrollingMenu);
            Press(KeyCode.Escape, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return);
            log = UnityEngine.Object.FindObjectOfType<UGUIQuestLog>();
            Assert.Equal("Crafting", log.LeftMenu.TitleUGUI.text);
            Assert.Empty(log.LeftMenu.GetComponentsInChildren<UGUIQuestListButtonItem>());
            // (no row to go back from: the log's key closes it)
            Press(KeyCode.Equals);
            Assert.Null(PlayerHud.Instance.ActiveScrollingMenu);
        });
    }

    [Fact]
    public void QuickChatsAreSaidByTheirKeysAndFromTheOptionsList()
    {
        Play(client =>
        {
            // Z says the first, C the third, in the chat and to the players near
            Press(KeyCode.Z, KeyCode.C);
            client.Pump(() => client.Log.Contains("Proximity chat from Pilot") ? client : null);
            Assert.Contains("Pilot: Hello!", ChatPanel.Instance.ChatText.text);
            Assert.Contains("Pilot: Help!", ChatPanel.Instance.ChatText.text);
            // the options' quick chat (the fifth row below the first), its list of them: the fourth;
            // back leaves the list, the quick chat and the options
            Press(KeyCode.Escape, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return, KeyCode.Return);
            Assert.Equal(new[] { "Hello", "Follow me", "Help", "Thanks" }, PlayerHud.Instance.ActiveScrollingMenu.GetComponentsInChildren<UGUIButtonItem>().Select(row => row.GetComponentInChildren<UnityEngine.UI.Text>().text));
            Press(KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return);
            Assert.Contains("Pilot: Thanks!", ChatPanel.Instance.ChatText.text);
            Press(KeyCode.Escape, KeyCode.Escape, KeyCode.Escape);
            Assert.Null(PlayerHud.Instance.ActiveScrollingMenu);
        });
    }

    /// <summary>As Play, with the error tracking that SENTRY_DSN names when the reports are set up.</summary>
    static void PlayReporting(Action<HudTests.Client, SentryServer.ErrorTrackingService> test)
    {
        using (var errors = new SentryServer.ErrorTrackingService(0, "test-key"))
            Play(client =>
            {
                Environment.SetEnvironmentVariable("SENTRY_DSN", errors.Dsn);
                ErrorTrackingIntegration.Setup();
                Environment.SetEnvironmentVariable("SENTRY_DSN", null);
                try
                {
                    test(client, errors);
                }
                finally
                {
                    // the errors after it go nowhere
                    Application.logMessageReceived -= (Application.LogCallback)Delegate.CreateDelegate(typeof(Application.LogCallback),
                        typeof(SentryIntegration).GetMethod("HandleLog", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic));
                }
            });
    }

    [Fact]
    public void TheBugReportFormTakesTheKeysFromTheOptionsBehindIt()
    {
        PlayReporting((client, errors) =>
        {
            // the options' bug report (the eleventh row below the first): its form's subject
            // takes the keys, so back closes the form alone
            Press(KeyCode.Escape);
            for (int row = 0; row < 11; row++)
                Press(KeyCode.DownArrow);
            Press(KeyCode.Return);
            Assert.True(BugForm());
            Assert.Equal("subject", EventSystem.current.currentSelectedGameObject.name);
            Press(KeyCode.Escape);
            client.Pump(() => BugForm() ? null : client);
            Assert.NotNull(PlayerHud.Instance.ActiveScrollingMenu);
            // again: the subject and, after Tab, the message typed in, Return sends the report
            Press(KeyCode.Return);
            HudTests.Client.Type("Wing falls off");
            Press(KeyCode.Tab);
            HudTests.Client.Type("after a loop");
            Press(KeyCode.Return);
            var report = client.Pump(() => { lock (errors.Events) return errors.Events.FirstOrDefault(e => ((string)e["message"]).StartsWith("Bug report")); }, 60);
            Assert.Matches(@"^Bug report from Pilot: Wing falls off \(.*\) after a loop$", (string)report["message"]);
            Press(KeyCode.Escape);
            Assert.Null(PlayerHud.Instance.ActiveScrollingMenu);
        });
    }

    /// <summary>Kit, another player, joins: the friends list's rows take the arrows, and Return on Kit's
    /// row gives its menu's commands: add and remove friend, mute and unmute, block and unblock (a
    /// blocked player stays among the recent ones), each kept by the server; report, whose form takes
    /// the reason and sends it to the error tracking; trade, which Kit takes up with /trade; fly to,
    /// which takes the plane to Kit's, and a line typed into the chat then opened leaves the keys working.</summary>
    [Fact]
    public void TheFriendsListsRowsGiveTheirMenusCommandsAtTheKeys()
    {
        PlayReporting((client, errors) =>
        {
            using (var kit = client.Join("71", "Kit"))
            {
                var kitRecord = client.Server.Game.PlayerDir.AllPlayerRecords.Values.Single(p => p.GetPlayerNameOrDefault(null) == "Kit");
                var relations = client.Player.playerData.friends.relations;
                client.Pump(() =>
                {
                    var recent = new System.Collections.Generic.List<RemotePlayerData>();
                    GameClient.Instance.friendList.GetRecent(ref recent, 20);
                    return recent.FirstOrDefault(player => player.accountId == kitRecord.accountId);
                }, 30);
                // trade: Kit takes it up, and the trade screen opens; back closes it (and the chat that
                // the key opened as the list closed)
                HudTests.Client.FriendCommand("Kit - online", "Trade");
                var typed = DateTime.MinValue;
                client.Pump(() =>
                {
                    if (DateTime.UtcNow > typed.AddSeconds(2))
                    {
                        typed = DateTime.UtcNow;
                        kit.Type("/trade");
                    }
                    return UnityEngine.Object.FindObjectOfType<UGUISecureTradeLeftMenu>();
                });
                Press(KeyCode.Escape);
                client.Pump(() => UnityEngine.Object.FindObjectOfType<UGUISecureTradeLeftMenu>() ? null : client);
                // fly to: the plane, flown away meanwhile, comes out by Kit's
                HudTests.Client.FriendCommand("Kit - online", "Fly to");
                client.Pump(() => Vector2.Distance(client.Player.unit.transform.position, kitRecord.unit.transform.position) < 10 ? client : null);
                HudTests.Client.Type("hello kit"); // (into the chat that the key opened as the list closed)
                // Kit's row as it reads (Kit's waiting plane may by now have been shot down by the drones
                // about the start, and the commands below need none)
                Func<string> kitRow = () =>
                {
                    if (!PlayerHud.Instance.IsFriendsListShowing())
                        HudTests.Client.OpenFriendsList();
                    return HudTests.Client.FriendRows().First(row => row.StartsWith("Kit - "));
                };
                // a friend muted and unmuted stays a friend
                foreach (var command in new[] { "Add friend", "Mute", "Unmute", "Remove friend", "Block", "Unblock" })
                {
                    HudTests.Client.FriendCommand(kitRow(), command);
                    var kept = command == "Block" ? FriendType.Blocked : command == "Add friend" || command == "Mute" || command == "Unmute" ? FriendType.Following : (FriendType?)null;
                    client.Pump(() => (relations.TryGetValue(kitRecord.accountId, out var relation) ? relation : (FriendType?)null) == kept
                        && client.Player.playerData.friends.muted.Contains(kitRecord.accountId) == (command == "Mute")
                        && GameClient.Instance.friendList.IsFriendByAccountId(kitRecord.accountId) == (kept == FriendType.Following) ? client : null);
                }
                // report: its kind, then the reason typed into its form
                HudTests.Client.FriendCommand(kitRow(), "Report");
                Press(KeyCode.Return);
                HudTests.Client.Type("flies through walls");
                Press(KeyCode.Return);
                var report = client.Pump(() => { lock (errors.Events) return errors.Events.FirstOrDefault(e => ((string)e["message"]).StartsWith("Abuse report")); }, 60);
                Assert.StartsWith("Abuse report [cheat] of \"Kit\"\nFrom \"Pilot\":\n\nflies through walls\n", (string)report["message"]);
            }
        });
    }

    /// <summary>A player idle on the Nexus (here for twenty seconds, not global's half hour) is warned
    /// ten seconds before, then dropped and shows the error dialog, with its text; Return on its Quit quits.</summary>
    [Fact]
    public void APlayerIdleOnTheNexusIsDroppedWithTheErrorDialogWhoseQuitQuits()
    {
        // (a licence check that an earlier test ran in this process may have asked to quit)
        Application.CancelQuit();
        try
        {
            using (var client = new HudTests.Client(false, scenario: "Nexus", configure: () =>
            {
                SBConfig.Instance.GetGlobalConfig().kickForNexusIdleAfterSeconds = 20;
                SBConfig.Instance.GetGlobalConfig().warnForNexusIdleNSecondsPrior = 10;
            }))
            {
                // warned by the portal operator first
                var warning = Conversation(client, "The portal operator", "idle_warning_disconnect_1", 30);
                Assert.Contains("Press any key", Texts(warning));
                var dialog = client.Pump(() => UnityEngine.Object.FindObjectOfType<UGUIErrorDialog>(), 30);
                Assert.Contains("Kicking idle player from game", client.Log);
                Assert.Equal("You were idle for too long.", dialog.BodyText.text);
                Assert.Equal("Quit the game", dialog.QuitButtonText.text);
                Press(KeyCode.Return);
                Assert.True(FrameLoop.QuitRequested);
                client.AssertLoggedNoException();
                Assert.DoesNotContain("no ui text", client.Log);
            }
        }
        finally
        {
            Application.CancelQuit();
        }
    }

    /// <summary>The options' change portrait opens the portrait selector, a row for each portrait; the
    /// one chosen is the pilot's, kept for its next join.</summary>
    [Fact]
    public void TheOptionsChangePortraitOpensThePortraitSelectorWhosePortraitIsThePilotsOnTheNextJoin()
    {
        Play(client =>
        {
            // the options' interface (the ninth row below the first), its change portrait (the third)
            Press(KeyCode.Escape);
            for (int row = 0; row < 9; row++)
                Press(KeyCode.DownArrow);
            Press(KeyCode.Return, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return);
            var selector = client.Pump(() => PlayerHud.Instance.currentPortraitSelector);
            Assert.Contains("Choose a portrait", Texts(selector));
            // a row for each portrait, the pilot's own selected; the other one chosen
            var rows = selector.GetComponentsInChildren<UGUIPortraitSelectorItem>();
            Assert.Equal(2, rows.Length);
            string own = client.Player.GetPilot().portrait.ToString();
            Assert.Equal(own, EventSystem.current.currentSelectedGameObject.GetComponentInParent<UGUIPortraitSelectorItem>().portrait.ToString());
            string other = rows.Single(row => row.portrait.ToString() != own).portrait.ToString();
            Press(rows[0].portrait.ToString() == own ? KeyCode.DownArrow : KeyCode.UpArrow, KeyCode.Return);
            client.Pump(() => client.Player.GetPilot().portrait.ToString() == other ? client : null);
            Assert.True(selector == null);
            Assert.DoesNotContain("no ui text", client.Log);

            // the next join: the server loads the pilot, with that portrait, from the account service
            client.Game.DisconnectFromServer();
            client.Pump(() => client.Log.Contains("Deregistering player Pilot") ? client : null);
            client.Game.LoginThenJoinLocalServer(client.Server.Game.LocalPeer.Port);
            client.Pump(() => System.Text.RegularExpressions.Regex.Matches(client.Log, "Accepted player Pilot").Count == 2 ? client : null);
            Assert.Equal(other, client.Server.Game.PlayerDir.GetPlayerRecord(client.Game.LocalPeer.Id).GetPilot().portrait.ToString());
        });
    }

    /// <summary>Whether the bug report form shows.</summary>
    static bool BugForm()
    {
        return UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Any(part => part.GetType().Name == "BugReporterPanel");
    }

    [Fact]
    public void AShelfThatWantsEveryTagTakesOnlyTheProductsThatHaveThemAll()
    {
        var selection = new StoreSelection { with_tags_all = new[] { "dye", "rare" } };
        Assert.False(selection.Matches("red", new System.Collections.Generic.List<string> { "dye" }));
        Assert.True(selection.Matches("gold", new System.Collections.Generic.List<string> { "plain", "rare", "dye" }));
    }
}
