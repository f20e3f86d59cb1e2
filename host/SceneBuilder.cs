// The first scene, as the Unity project had it: the project's layers, the prefabs that
// InitLoadingSequence's fields name (plain GameObjects with the game's components and blank art),
// and the root object with InitLoadingSequence. The host and the tests share this file.
using System.Collections.Generic;
using System.Linq;
using DarkTonic.MasterAudio;
using PathologicalGames;
using Rewired;
using UnityEngine;

public static class SceneBuilder
{
    /// <summary>The project's user layers, from layer 8 on, by the names StaticLayers looks up.</summary>
    static readonly string[] UserLayers =
    {
        "tk2dUI", "Distortion", "Terrain", "GreenTeam", "Human", "AI", "HitHuman", "HitAI", "Wall",
        "Human_Server", "AI_Server", "HitHuman_Server", "HitAI_Server", "Wall_Server",
        "Human_Mirror", "AI_Mirror", "HitHuman_Mirror", "HitAI_Mirror", "Wall_Mirror",
    };

    /// <summary>The pools the game looks up by name (PortraitParts and Units, which a server uses too, are on the Scripts prefab).</summary>
    static readonly string[] PoolNames =
    {
        "AmbientEffects", "ClassPortraits", "ClientOnly", "Clouds", "Ground", "Items", "PFX", "Planes",
        "Trails", "UI", "Walls",
    };

    static Transform s_Prefabs;

    /// <summary>Builds the scene; its root stays asleep until it is activated (the host does, and
    /// InitLoadingSequence's Awake queues the loading steps).</summary>
    public static InitLoadingSequence BuildFirstScene()
    {
        var root = new GameObject("InitLoadingSequence");
        root.SetActive(false);
        var init = root.AddComponent<InitLoadingSequence>();
        init.ScriptsPrefab = ScriptsPrefab();
        init.ConfigPrefab = Prefab("Config", typeof(GameConfigMenu));
        init.ControlsPrefab = Prefab("Controls", typeof(InputManager));
        init.UICameraPrefab = Prefab("UICamera", typeof(Camera), typeof(SystemHud), typeof(UICoreFocusManager));
        // the hud wakes after the widgets it hides as it wakes (the player info it syncs before it shows it)
        var hud = Child(init.UICameraPrefab, "PlayerHud", typeof(PlayerHud)).GetComponent<PlayerHud>();
        hud.genericLeftMenuPrefab = LeftMenuPrefab("GenericLeftMenu");
        hud.scrollingLoginPrefab = MenuPrefab(typeof(UGUILoginMenu));
        hud.scrollingLoginRegisterPrefab = MenuPrefab(typeof(UGUILoginRegisterMenu));
        hud.scrollingLoginResetPrefab = MenuPrefab(typeof(UGUILoginResetMenu));
        hud.scrollingSlotPrefab = MenuPrefab(typeof(UGUISlotSelectMenu));
        hud.scrollingPlanePrefab = MenuPrefab(typeof(UGUIPlaneSelectMenu));
        hud.scrollingVariantPrefab = MenuPrefab(typeof(UGUIPlaneVariantSelectMenu));
        hud.firstClassChoiceMenuPrefab = Prefab("FirstClassChoiceMenu", typeof(RectTransform), typeof(UGUIFirstClassChoiceMenu));
        FillWithBlanks(hud.firstClassChoiceMenuPrefab.GetComponent<UGUIFirstClassChoiceMenu>(), 2);
        // the bug report's form, whose field doesn't name its component: its subject over its
        // message, so Tab moves from one to the other
        var bugForm = Prefab("BugReporterPanel", typeof(RectTransform), GameType("BugReporterPanel"), typeof(UnityEngine.UI.VerticalLayoutGroup));
        FillWithBlanks(bugForm.GetComponent("BugReporterPanel"), 1);
        foreach (var field in bugForm.GetComponentsInChildren<UnityEngine.UI.InputField>(true))
            SizeAsRow(field.transform);
        hud.bugReporterPrefab = bugForm.GetComponent<RectTransform>();
        hud.friendListPrefab = FriendListPrefab();
        WholeInventoryPrefab(hud);
        hud.storageLeftMenuPrefab = StorageLeftMenuPrefab();
        var abuseReporter = GameType("AbuseReporterPanel");
        hud.abuseReporterPrefab = (RectTransform)Prefab("AbuseReporter", typeof(RectTransform), abuseReporter).transform;
        FillWithBlanks(hud.abuseReporterPrefab.GetComponent(abuseReporter), 1);
        hud.storeLeftMenuPrefab = StoreLeftMenuPrefab();
        hud.scrollingStorePrefab = Prefab("UGUIStore", typeof(RectTransform), typeof(UGUIStore));
        hud.scrollingStorePrefab.GetComponent<UGUIStore>().ButtonPrefab = StoreButtonPrefab("ButtonPrefab");
        hud.secureTradeLeftMenuPrefab = SecureTradeLeftMenuPrefab();
        // the item submenu (a product's prices and back; a context menu's choices) with its action
        // buttons in its actions root, each chosen through its control, reused from one popup to
        // the next, and more made from the action prefab when a popup needs them
        hud.itemSubmenu = Child(init.UICameraPrefab, "itemSubmenu", typeof(RectTransform), typeof(UICoreControlGroup), typeof(ItemSubmenu)).GetComponent<ItemSubmenu>();
        hud.itemSubmenu.ActionsRoot = Child(hud.itemSubmenu.gameObject, "ActionsRoot", typeof(RectTransform), typeof(UnityEngine.UI.VerticalLayoutGroup));
        hud.itemSubmenu.Actions = Enumerable.Range(0, 4).Select(i => ActionButton(hud.itemSubmenu.ActionsRoot)).ToList();
        hud.itemSubmenu.actionPrefab = ActionButton(s_Prefabs.gameObject);
        hud.itemSubmenu.ControlGroup = hud.itemSubmenu.GetComponent<UICoreControlGroup>();
        FillWithBlanks(hud.itemSubmenu, 4);
        hud.scrollingQuestGiverPrefab = MenuPrefab(typeof(UGUIQuestGiver));
        hud.scrollingQuestLogPrefab = MenuPrefab(typeof(UGUIQuestLog));
        // a conversation is its own control group, which tells it when it is put away, advanced by
        // its continue button's control
        hud.conversationPrefab = Prefab("Conversation", typeof(RectTransform), typeof(UICoreControlGroup), typeof(ConversationUI));
        Child(hud.conversationPrefab, "Continue", typeof(RectTransform), typeof(UnityEngine.UI.Button), typeof(UICoreControl));
        hud.conversationPrefab.GetComponent<ConversationUI>().ControlGroup = hud.conversationPrefab.GetComponent<UICoreControlGroup>();
        FillWithBlanks(hud.conversationPrefab.GetComponent<ConversationUI>(), 1);
        hud.pilotSchoolPrefab = PilotSchoolPrefab();
        hud.upcomingEventsPrefab = UpcomingEventsPrefab();
        // the nexus selection's list, each nexus server a row with its name and its players
        hud.nexusSelectionPrefab = Prefab("UGUINexusSelectionMenu", typeof(RectTransform), typeof(UGUINexusSelectionMenu));
        hud.nexusSelectionPrefab.GetComponent<UGUINexusSelectionMenu>().ListItemPrefab = ListItemPrefab(GameType("UGUINexusSelectionListItem"));
        hud.errorDialogPrefab = ErrorDialogPrefab();
        hud.portraitSelectorPrefab = PortraitSelectorPrefab();
        OptionsMenuPrefab(hud);
        ActionMenuCanvases(hud);
        LegalNoticeModal(hud);
        EarlyAccessMessage(hud);
        DebugCharts(hud);
        FillWithBlanks(hud, init.UICameraPrefab, 5);
        // the corner's equipment: an icon, an alternative's icon and a cooldown meter for each slot it shows
        var corner = hud.cornerEquipment;
        for (int i = 0; i < InventoryDisplay.VISIBLE_SLOT_COUNT; i++)
        {
            corner.equipmentButtons.Add(Child(corner.gameObject, "Equipment", typeof(RectTransform), typeof(ItemIcon)).GetComponent<ItemIcon>());
            corner.equipmentAlternativeButtons.Add(Child(corner.gameObject, "Alternative", typeof(RectTransform), typeof(ItemIcon)).GetComponent<ItemIcon>());
            corner.equipmentCooldownMeters.Add(CooldownMeter(corner.gameObject));
        }
        foreach (var icon in corner.equipmentButtons.Concat(corner.equipmentAlternativeButtons))
            FillWithBlanks(icon, 1);
        // the quest card's goal row is a template, asleep until the card copies it
        hud.questPopupUI.GoalPrefab.gameObject.SetActive(false);
        // the modals that show only when told to, asleep till then (the menus' keys don't move to them)
        hud.InvalidEmailModal.gameObject.SetActive(false);
        hud.BannedNoticeModal.gameObject.SetActive(false);
        // the friend list and the inventory the HUD has open: none yet
        Object.DestroyImmediate(hud.friendList);
        Object.DestroyImmediate(hud.wholeInventory);
        hud.friendList = hud.wholeInventory = null;
        // the health bar over the other units
        foreach (var stats in new[] { hud.unitStatsDisplay.enemyStatsPrefab, hud.unitStatsDisplay.otherStatsPrefab })
            Child(stats.gameObject, "healthMeter", typeof(StraightStatMeter));
        FillWithBlanks(init.UICameraPrefab.GetComponent<SystemHud>(), 3);
        var hudCanvas = Child(init.UICameraPrefab, "HudCanvas", typeof(RectTransform), typeof(Canvas),
            typeof(DialogueManager), typeof(SpeechBubbleManager), typeof(InventoryNotificationManager));
        // the speech bubbles, each showing its text
        var bubbles = hudCanvas.GetComponent<SpeechBubbleManager>();
        foreach (var field in typeof(SpeechBubbleManager).GetFields())
            if (field.Name.EndsWith("Prefab"))
            {
                var bubble = Prefab(field.Name, typeof(RectTransform), typeof(SpeechBubbleIndex));
                FillWithBlanks(bubble.GetComponent<SpeechBubbleIndex>(), 1);
                field.SetValue(bubbles, bubble.transform);
            }
        Notifications(hud, hudCanvas.GetComponent<InventoryNotificationManager>());
        foreach (var manager in hudCanvas.GetComponents<MonoBehaviour>())
            FillWithBlanks(manager, 2);
        // the chat: its text in a scroll view, fading with its canvas group
        var chat = Child(hudCanvas, "ChatPanel", typeof(RectTransform), typeof(CanvasGroup), typeof(ChatPanel)).GetComponent<ChatPanel>();
        chat.CanvasGroup = chat.GetComponent<CanvasGroup>();
        chat.ScrollRect = Child(chat.gameObject, "Scroll", typeof(RectTransform), typeof(UnityEngine.UI.ScrollRect)).GetComponent<UnityEngine.UI.ScrollRect>();
        chat.ChatText = Child(chat.ScrollRect.gameObject, "ChatText", typeof(RectTransform), typeof(UnityEngine.UI.Text)).GetComponent<UnityEngine.UI.Text>();
        hud.transform.SetAsLastSibling();
        init.VisualPoolsPrefab = VisualPoolsPrefab("VisualPools");
        init.VisualPoolsMinimalPrefab = VisualPoolsPrefab("VisualPoolsMinimal");
        init.MasterAudioPrefab = Prefab("MasterAudio", typeof(MasterAudio));
        init.PlaylistControllerPrefab = Prefab("PlaylistController", typeof(PlaylistController));
        init.AdditionalClientPrefabs = new List<GameObject>();
        init.AdditionalClientPrefabs.Add(AnomalyPrefab());
        init.AdditionalClientPrefabs.Add(RadarPrefab());
        // what clicks through the screens that open while the client runs in autopilot mode
        init.AdditionalClientPrefabs.Add(Prefab("UIAutopilot", typeof(PlayerUIAutopilot)));
        return init;
    }

    /// <summary>The Scripts prefab: the server, the client and the services beside them.</summary>
    public static GameObject ScriptsPrefab()
    {
        var scripts = Prefab("Scripts");
        var client = Child(scripts, "GameClient", typeof(GameClient)).GetComponent<GameClient>();
        client.MeshAssets = ScriptableObject.CreateInstance<MeshAssetContainer>();
        client.TextureAssets = ScriptableObject.CreateInstance<TextureAssetContainer>();
        // the level the client's world is seen in: the placement of its ground, air and lights, its main camera
        client.LevelObject = Child(scripts, "Level", typeof(PerfMonitor), typeof(GroundPlacement), typeof(AirPlacement), typeof(LightPlacement));
        foreach (var placement in client.LevelObject.GetComponents<MonoBehaviour>())
            FillWithBlanks(placement, 1);
        var camera = Child(client.LevelObject, "Main Camera", typeof(Camera), typeof(CameraScript), typeof(Moments.Recorder));
        camera.tag = "MainCamera";
        FillWithBlanks(camera.GetComponent<CameraScript>(), 1);
        Child(scripts, "GameServer", typeof(GameServer));
        GroundPieces(scripts);
        Child(scripts, "QuestManager", typeof(QuestManager));
        Child(scripts, "ClientEventManager", typeof(ClientEventManager));
        Child(scripts, "SetupLogWatcher", typeof(SetupLogWatcher));
        var logWatcher = Child(scripts, "LogWatcher", typeof(LogWatcher)).GetComponent<LogWatcher>();
        Child(scripts, "BugReporter", typeof(BugReporter)).GetComponent<BugReporter>().logger = logWatcher;
        var chat = Child(scripts, "ChatManager", typeof(ChatManager)).GetComponent<ChatManager>();
        chat.inputField = Child(chat.gameObject, "ChatInput", typeof(RectTransform), typeof(UnityEngine.UI.InputField), typeof(UICoreControlGroup))
            .GetComponent<UnityEngine.UI.InputField>();
        chat.portraitParent = Child(chat.gameObject, "ChatPortrait", typeof(RectTransform)).GetComponent<RectTransform>();
        var prefabs = Child(scripts, "GlobalPrefabContainer", typeof(GlobalPrefabContainer)).GetComponent<GlobalPrefabContainer>();
        // the units: an enemy or any unit with no prefab of its own (run by its AI states), a player's
        // plane, a loot bag, a quest giver and the buildings
        var bullet = Prefab("bullet", typeof(BulletScript));
        // the bullet's blank art: the sprite it tints, turns and scales
        Child(bullet, "Sprite", typeof(SpriteRenderer));
        var generic = UnitPrefab("generic", typeof(UnitScript));
        generic.AddComponent<AI>();
        // a loot bag: a trigger that the plane flying into it collects
        var bag = UnitPrefab("LootBag", typeof(LootBagScript));
        bag.AddComponent<CircleCollider2D>().isTrigger = true;
        // a portal: a trigger, a few units wide, that the local plane flies into
        var portal = BuildingPrefab("Portal", "TDYR.Portal");
        portal.GetComponent<CircleCollider2D>().radius = 3;
        prefabs.prefabTable = new[] { bullet, generic, UnitPrefab("player", typeof(PlayerScript)), bag, QuestGiverPrefab("harbor_master"),
            BuildingPrefab("storage", "StorageBuilding"), BuildingPrefab("store", "StoreBuilding"), BuildingPrefab("hangar", "Hangar"),
            BuildingPrefab("pilot_school", "PilotSchoolBuilding"), portal };
        prefabs.genericPrefabIndex = 1;
        prefabs.playerPlanePrefabIndex = 2;
        // an abuse report posts the log that the log watcher keeps
        Child(scripts, "AbuseReporter", typeof(AbuseReporter)).GetComponent<AbuseReporter>().logger = logWatcher;
        Child(scripts, "PhantasmBinding", typeof(PhantasmBinding), typeof(Phantasm));
        FillWithBlanks(Child(scripts, "AssetReferences", typeof(AssetReferences)).GetComponent<AssetReferences>(), 1);
        UIInputModule(Child(scripts, "EventSystem", typeof(UnityEngine.EventSystems.EventSystem)));
        // the server's portrait database reads the portrait parts, so their pool comes with the scripts;
        // two blank base parts (a base, the least a portrait is made of), so the portrait selector
        // offers a pilot another portrait than its own
        var portraits = Child(scripts, "PortraitParts", typeof(SpawnPool)).GetComponent<SpawnPool>();
        portraits.poolName = "PortraitParts";
        for (ushort id = 1; id <= 2; id++)
        {
            var part = Prefab("PortraitBase" + id, typeof(SpriteRenderer), typeof(PortraitPart)).GetComponent<PortraitPart>();
            part.PartId = id;
            portraits.preloadPrefabs.Add(part.transform);
        }
        // the entities a server or a client spawns
        Child(scripts, "Units", typeof(SpawnPool));
        ScreenCaptureParts(scripts);
        return scripts;
    }

    /// <summary>The anomaly detector's object: every role instantiates the additional client prefabs,
    /// and its Update ticks AnomalyScript.Detector each frame.</summary>
    static GameObject AnomalyPrefab()
    {
        return Prefab("Anomaly", typeof(AnomalyScript));
    }

    /// <summary>What a screen capture needs besides the main camera's recorder: the dispatcher that
    /// hands the recorder's saved GIF back to the main thread.</summary>
    static void ScreenCaptureParts(GameObject scripts)
    {
        Child(scripts, "MainThreadDispatcher", typeof(MainThreadDispatcher));
    }

    /// <summary>The options menu, and the stats window it opens: the pilot's and the plane's stats
    /// (a label for each stat, a slot for each equipment), its cancel button the control that takes
    /// the menu's keys.</summary>
    static void OptionsMenuPrefab(PlayerHud hud)
    {
        hud.optionsPrefab = MenuPrefab(typeof(UGUIOptionsMenu));
        var stats = LeftMenuPrefab("StatsWindow", GameType("UGUIStatsMenu"));
        stats.GetComponent<UGUIGenericLeftMenu>().CancelButton.gameObject.AddComponent<UICoreControl>();
        foreach (var panel in new[] { GameType("UGUIPilotStatsMenu"), GameType("UGUIPlaneStatsMenu") })
        {
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            var component = Child(stats, panel.Name, typeof(RectTransform), panel).GetComponent(panel);
            var labels = panel.GetField("statLabels", flags);
            if (labels != null)
            {
                // a label named after each stat it shows, and the equipment's slots
                var stat = System.Array.ConvertAll(new[] { "maxHitPoints", "healthRegenRate", "gunDamageMod", "maxTurnRate", "energyRegenRate", "maxSpeed", "superspeedFactor" },
                    id => Child(component.gameObject, id, typeof(RectTransform), typeof(UGUIKeyValueItem)).GetComponent<UGUIKeyValueItem>());
                var slots = System.Linq.Enumerable.Range(0, Inventory.StandardInventory.UsedEquipmentSlots.Count)
                    .Select(i => Child(component.gameObject, "Equipment", typeof(RectTransform), typeof(UGUIInventoryItemListItem)).GetComponent<UGUIInventoryItemListItem>()).ToArray();
                foreach (var part in stat.Cast<Component>().Concat(slots))
                    FillWithBlanks(part, 2);
                labels.SetValue(component, stat);
                panel.GetField("equipmentUISlots", flags).SetValue(component, slots);
            }
            FillWithBlanks(component, 2);
        }
        typeof(UGUIOptionsMenu).GetField("statsWindowPrefab", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .SetValue(hud.optionsPrefab.GetComponent<UGUIOptionsMenu>(), stats);
    }

    /// <summary>The rows of the options menu, by the names it spawns them by, each its own control;
    /// and the effect a plane shows while it warps home (its warm-up's progress).</summary>
    static void OptionsMenuRows(SpawnPool ui, SpawnPool pfx)
    {
        var rows = new Dictionary<string, System.Type>
        {
            { "ListItemButtonShort", typeof(UGUIButtonItem) }, { "ListItemToggle2", GameType("UGUIToggleItem") },
            { "ListItemRedefineKey", GameType("UGUIRebindKeyItem") }, { "ListItemSelection", GameType("UGUISelectionItem") },
        };
        foreach (var row in rows)
        {
            var prefab = Prefab(row.Key, typeof(RectTransform), typeof(UnityEngine.UI.Button), typeof(UICoreControl), row.Value);
            FillWithBlanks(prefab.GetComponent(row.Value), 1);
            ui.preloadPrefabs.Add(prefab.transform);
        }
        var label = Prefab("ListItemLabel", typeof(RectTransform), typeof(UGUIListItemLabel));
        FillWithBlanks(label.GetComponent<UGUIListItemLabel>(), 1);
        ui.preloadPrefabs.Add(label.transform);
        ui.preloadPrefabs.Add(Prefab("ListItemSpacer", typeof(RectTransform)).transform);
        var warp = Prefab("warpToNexusEffect", typeof(FollowScript), typeof(Animator));
        Child(warp, "warmUpProgress", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        pfx.preloadPrefabs.Add(warp.transform);
    }

    /// <summary>The event system's input module, which hands the menus' actions (moving, choosing,
    /// going back) to the selected control.</summary>
    static void UIInputModule(GameObject events)
    {
        var module = events.AddComponent<Rewired.Integration.UnityUI.RewiredStandaloneInputModule>();
        module.horizontalAxis = "Menu Horizontal";
        module.verticalAxis = "Menu Vertical";
        module.submitButton = "Menu Select";
        module.cancelButton = "Menu Back";
    }

    /// <summary>The friend list: its title, a scroll view whose content takes the category and player
    /// rows, the info panel shown beside a row (spawned from the UI pool), its focus manager, and the
    /// navigation row on top (its items side by side).</summary>
    static GameObject FriendListPrefab()
    {
        var prefab = Prefab("FriendList", typeof(RectTransform), typeof(UGUIFriendList), typeof(UICoreControlGroup), typeof(ListFocusManager));
        var list = prefab.GetComponent<UGUIFriendList>();
        var scroll = Child(prefab, "Scroll", typeof(RectTransform), typeof(UnityEngine.UI.ScrollRect)).GetComponent<UnityEngine.UI.ScrollRect>();
        // the list shows the rows within its height
        ((RectTransform)scroll.transform).sizeDelta = new Vector2(300, 400);
        scroll.content = list.ContentRoot = Child(scroll.gameObject, "Content", typeof(RectTransform), typeof(UnityEngine.UI.VerticalLayoutGroup)).GetComponent<RectTransform>();
        list.ListItemPrefab = ListItemPrefab(GameType("UGUIFriendListItem"));
        list.ListCategoryPrefab = ListItemPrefab(GameType("UGUIFriendListCategory"));
        list.FriendPanelPrefab = (RectTransform)Prefab("FriendPanel", typeof(RectTransform), typeof(FriendInfoPanel)).transform;
        FillWithBlanks(list.FriendPanelPrefab.GetComponent<FriendInfoPanel>(), 1);
        list.FocusManager = prefab.GetComponent<ListFocusManager>();
        list.ChillNavigation = Child(prefab, "Navigation", typeof(RectTransform), typeof(UnityEngine.UI.HorizontalLayoutGroup), typeof(UGUIChillNavigation)).GetComponent<UGUIChillNavigation>();
        list.ChillNavigation.transform.localPosition = new Vector3(0, 230, 0);
        list.ChillNavigation.itemPrefab = ListItemPrefab(typeof(UGUIChillNavigationItem)).GetComponent<UGUIChillNavigationItem>();
        FillWithBlanks(list, 1);
        return prefab;
    }

    /// <summary>A row of a list: the row's component, filled blank, selectable through a UICoreControl.</summary>
    static RectTransform ListItemPrefab(System.Type item)
    {
        return ItemPrefab(item.Name, item);
    }

    /// <summary>A row of a menu or list, at the size a vertical layout lays it out at.</summary>
    static void SizeAsRow(Transform row)
    {
        ((RectTransform)row).sizeDelta = new Vector2(300, 40);
    }

    /// <summary>A menu's item: its component, filled blank; its input field, or else a button child,
    /// is its control.</summary>
    static RectTransform ItemPrefab(string name, System.Type item)
    {
        var prefab = Prefab(name, typeof(RectTransform), item);
        FillWithBlanks(prefab.GetComponent(item), 1);
        var input = prefab.GetComponentInChildren<UnityEngine.UI.InputField>(true);
        (input != null ? input.gameObject : Child(prefab, "Control", typeof(RectTransform), typeof(UnityEngine.UI.Button))).AddComponent<UICoreControl>();
        SizeAsRow(prefab.transform);
        return (RectTransform)prefab.transform;
    }

    /// <summary>A class of the game that is internal to it.</summary>
    static System.Type GameType(string name)
    {
        return typeof(GameClient).Assembly.GetType(name, true);
    }

    static GameObject UnitPrefab(string name, System.Type unit)
    {
        var prefab = Prefab(name, typeof(Rigidbody2D), unit);
        FillWithBlanks(prefab.GetComponent(unit), 1);
        return prefab;
    }

    /// <summary>A quest giver's building, named after its giver: a trigger that the local plane docks in.</summary>
    static GameObject QuestGiverPrefab(string giverId)
    {
        var building = GameType("TDYR.QuestGiverBuilding");
        var prefab = Prefab(giverId, typeof(CircleCollider2D), building);
        prefab.GetComponent<CircleCollider2D>().isTrigger = true;
        building.GetField("giverId").SetValue(prefab.GetComponent(building), giverId);
        FillWithBlanks(prefab.GetComponent(building), 1);
        return prefab;
    }

    /// <summary>The left menu the scrolling menus open in: its cancel button (the first button under it,
    /// clicked backs out), a title, the scroll view whose content the items go into (one under the
    /// other, so the arrows move between them), the button texts and the control group their
    /// controls join.</summary>
    static GameObject LeftMenuPrefab(string name, params System.Type[] parts)
    {
        var prefab = Prefab(name, new[] { typeof(RectTransform), typeof(UGUIGenericLeftMenu), typeof(UICoreControlGroup) }.Concat(parts).ToArray());
        var menu = prefab.GetComponent<UGUIGenericLeftMenu>();
        // (a button to click, which the arrows pass by)
        var cancel = Child(prefab, "CancelButton", typeof(RectTransform), typeof(UnityEngine.UI.Button)).GetComponent<UnityEngine.UI.Button>();
        cancel.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
        UnityEditor.Events.UnityEventTools.AddPersistentListener(cancel.onClick, menu.OnButtonCancelCb);
        menu.CancelButton = (RectTransform)cancel.transform;
        menu.ScrollRect = Child(prefab, "Scroll", typeof(RectTransform), typeof(UnityEngine.UI.ScrollRect)).GetComponent<UnityEngine.UI.ScrollRect>();
        menu.ScrollRect.content = menu.ScrollContent = Child(menu.ScrollRect.gameObject, "Content", typeof(RectTransform), typeof(UnityEngine.UI.VerticalLayoutGroup)).GetComponent<RectTransform>();
        FillWithBlanks(menu, 1);
        return prefab;
    }

    /// <summary>The store's left menu: the generic one with the store's parts (its currency, its
    /// sections, a section's products), each kind of entry a store button.</summary>
    static GameObject StoreLeftMenuPrefab()
    {
        var prefab = LeftMenuPrefab("StoreLeftMenu", typeof(UGUIStoreLeftMenu));
        var menu = prefab.GetComponent<UGUIStoreLeftMenu>();
        menu.FallbackProductIcon = "UnknownArt";
        menu.BannerPrefab = StoreButtonPrefab("BannerPrefab");
        FillWithBlanks(Child(menu.BannerPrefab.gameObject, "Banner", typeof(RectTransform), typeof(UGUIStoreBanner)).GetComponent<UGUIStoreBanner>(), 1);
        menu.SectionsPrefab = StoreButtonPrefab("SectionsPrefab");
        menu.SpecialsSlotPrefab = StoreButtonPrefab("SpecialsSlotPrefab");
        menu.SectionSlotPrefab = StoreButtonPrefab("SectionSlotPrefab");
        FillWithBlanks(menu, 1);
        return prefab;
    }

    /// <summary>A store list entry, selectable through its own control, with its product's icon.</summary>
    static RectTransform StoreButtonPrefab(string name)
    {
        var prefab = Prefab(name, typeof(RectTransform), typeof(UGUIStoreListButtonItem), typeof(UnityEngine.UI.Button), typeof(UICoreControl));
        var item = prefab.GetComponent<UGUIStoreListButtonItem>();
        item.TitleField = Child(prefab, "Title", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>();
        item.DescriptionField = Child(prefab, "Description", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>();
        FillWithBlanks(item, 1);
        return (RectTransform)prefab.transform;
    }

    /// <summary>The secure trade's left menu with the trade on it, one row under the other (so the
    /// arrows move between its controls): your currency and item slots (as many as a side may offer),
    /// the other's (shown, not chosen), the fee's buttons and each side's accept button; the items
    /// page lists the cargo's items, each chosen through its control.</summary>
    static GameObject SecureTradeLeftMenuPrefab()
    {
        var prefab = LeftMenuPrefab("SecureTradeLeftMenu", typeof(UGUISecureTradeLeftMenu), typeof(UGUISecureTrade));
        var menu = prefab.GetComponent<UGUISecureTradeLeftMenu>();
        // the trade is on the menu itself, which hears its controls' events without the menu's relay
        prefab.GetComponent<UGUIGenericLeftMenu>().IsRelayingCoreEventsToController = false;
        menu.ItemPrefab = Prefab("ItemPrefab", typeof(RectTransform), typeof(ItemIcon), typeof(UGUIBase), typeof(UnityEngine.UI.Button), typeof(UICoreControl));
        SizeAsRow(menu.ItemPrefab.transform);
        FillWithBlanks(menu.ItemPrefab.GetComponent<ItemIcon>(), 1);
        var page = menu.PageTrade = Child(prefab, "PageTrade", typeof(RectTransform), typeof(UnityEngine.UI.VerticalLayoutGroup));
        menu.PageItems = Child(prefab, "PageItems", typeof(RectTransform), typeof(UnityEngine.UI.VerticalLayoutGroup));
        foreach (var part in new[] { "Your", "Other" })
        {
            var currency = Child(page, part + "OfferCurrency", typeof(RectTransform), typeof(TMPro.TMP_InputField), typeof(UICoreControl));
            SizeAsRow(currency.transform);
            typeof(UGUISecureTradeLeftMenu).GetField(part + "OfferCurrency").SetValue(menu, currency.GetComponent<TMPro.TMP_InputField>());
            var slots = new List<ItemIcon>();
            for (int i = 0; i < 4; i++)
            {
                var slot = Child(page, part + "OfferItemSlot", typeof(RectTransform), typeof(ItemIcon));
                if (part == "Your")
                    foreach (var control in new[] { typeof(UnityEngine.UI.Button), typeof(UICoreControl) })
                        slot.AddComponent(control);
                SizeAsRow(slot.transform);
                FillWithBlanks(slot.GetComponent<ItemIcon>(), 1);
                slots.Add(slot.GetComponent<ItemIcon>());
            }
            typeof(UGUISecureTradeLeftMenu).GetField(part + "OfferItemSlots").SetValue(menu, slots);
        }
        foreach (var button in new[] { "FeeTypeButton", "FeePayerButton", "YourAcceptButton", "OtherAcceptButton" })
        {
            var item = Child(page, button, typeof(RectTransform), typeof(UGUIGridButtonItem)).GetComponent<UGUIGridButtonItem>();
            Child(item.gameObject, "Control", typeof(RectTransform), typeof(UnityEngine.UI.Button), typeof(UICoreControl));
            SizeAsRow(item.transform);
            FillWithBlanks(item, 1);
            typeof(UGUISecureTradeLeftMenu).GetField(button).SetValue(menu, item);
        }
        FillWithBlanks(menu, 1);
        return prefab;
    }

    /// <summary>The component each item prefab of a menu carries, by the menu's field name.</summary>
    static readonly Dictionary<string, System.Type> MenuItems = new Dictionary<string, System.Type>
    {
        { "TextItemPrefab", typeof(UGUILoginTextItem) }, { "ButtonItemPrefab", typeof(UGUIButtonItem) },
        { "ShortItemPrefab", typeof(UGUIButtonItem) }, { "PortraitItemPrefab", typeof(UGUILoginPortraitItem) },
        { "ListItemPrefab", typeof(UGUIPlaneListItem) }, { "BuyPrefab", typeof(UGUIPlaneListItem) },
        { "ButtonPrefab", typeof(UGUIQuestListButtonItem) },
    };

    /// <summary>A scrolling menu: the menu's component with its item prefabs, each a row selectable
    /// through a UICoreControl (on its input field, else on a button of its own); a header holds
    /// the parts the menus look up by name.</summary>
    static GameObject MenuPrefab(System.Type menu)
    {
        var prefab = Prefab(menu.Name, typeof(RectTransform), menu);
        foreach (var field in menu.GetFields())
        {
            System.Type item;
            if (field.Name == "HeaderPrefab")
            {
                var header = Prefab("Header", typeof(RectTransform));
                Child(header, "IconHolder", typeof(RectTransform));
                Child(header, "Description", typeof(RectTransform), typeof(UnityEngine.UI.Text));
                Child(header, "Shadow", typeof(RectTransform), typeof(UnityEngine.UI.Image));
                Child(header, "IconNewPlane", typeof(RectTransform), typeof(UnityEngine.UI.Image));
                field.SetValue(prefab.GetComponent(menu), header.transform);
            }
            else if (MenuItems.TryGetValue(field.Name, out item))
                field.SetValue(prefab.GetComponent(menu), ItemPrefab(field.Name, item));
        }
        return prefab;
    }

    /// <summary>The pilot school a death leads to: its parts, its control group, the intro overlay with
    /// its texts and its menu (its own group, with the control that takes its keys), the loadout and filter menus, and
    /// the skill tree with the navigation items under it, one under the other (the root the school
    /// scrolls to its selection).</summary>
    static GameObject PilotSchoolPrefab()
    {
        var prefab = SchoolPart("PilotSchool", typeof(PilotSchoolUI));
        prefab.AddComponent<UICoreControlGroup>();
        var school = prefab.GetComponent<PilotSchoolUI>();
        var intro = (ListFocusManager)SchoolField(school, "IntroOverlay");
        intro.gameObject.AddComponent<UICoreControlGroup>();
        Child(intro.gameObject, "Continue", typeof(RectTransform), typeof(UnityEngine.UI.Button), typeof(UICoreControl));
        foreach (var part in new[] { "IntroOverlay", "IntroChange", "IntroRank", "IntroNextRank", "IntroProgressBarBase", "IntroContinue", "IntroUnlockContainer" })
            ((Component)SchoolField(school, part)).transform.SetParent(((CanvasGroup)SchoolField(school, "IntroOverlayGroup")).transform, false);
        SchoolMenu(school, "Loadout", "LoadoutButtonContainer", "LoadoutBuyButton", "LoadoutWipeButton", "LoadoutBackButton");
        SchoolMenu(school, "Filter", "FilterButtonContainer", "FilterBackButton");
        var root = (RectTransform)SchoolField(school, "RootNavItem");
        root.gameObject.AddComponent<UnityEngine.UI.VerticalLayoutGroup>();
        foreach (var item in new[] { "SkillTreeContainer", "LoadoutNavItem", "FilterNavItem", "LoadoutWipeNavItem" })
        {
            var rect = (RectTransform)SchoolField(school, item);
            rect.SetParent(root, false);
            if (item == "SkillTreeContainer")
                rect.gameObject.AddComponent<UnityEngine.UI.VerticalLayoutGroup>();
            else
            {
                rect.gameObject.AddComponent<UICoreControl>();
                SizeAsRow(rect);
            }
        }
        return prefab;
    }

    static object SchoolField(PilotSchoolUI school, string name)
    {
        return typeof(PilotSchoolUI).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(school);
    }

    /// <summary>A menu of the pilot school: its overlay is the menu's object, with the menu's control
    /// group; its list's container and its own buttons lie in it one under the other.</summary>
    static void SchoolMenu(PilotSchoolUI school, string name, params string[] parts)
    {
        var menu = (ListFocusManager)SchoolField(school, name + "Menu");
        menu.gameObject.AddComponent<UICoreControlGroup>();
        menu.gameObject.AddComponent<UnityEngine.UI.VerticalLayoutGroup>();
        Object.DestroyImmediate((GameObject)SchoolField(school, name + "Overlay"));
        typeof(PilotSchoolUI).GetField(name + "Overlay", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(school, menu.gameObject);
        foreach (var part in parts)
        {
            var rect = (RectTransform)SchoolField(school, part);
            rect.SetParent(menu.transform, false);
            if (part.EndsWith("Container"))
                rect.gameObject.AddComponent<UnityEngine.UI.VerticalLayoutGroup>();
            else
                SchoolButton(rect.gameObject, part.EndsWith("BackButton") ? "menu_back" : part == "LoadoutWipeButton" ? "pilot_school_loadout_wipe_heading" : null);
        }
    }

    /// <summary>A button of a pilot school's menu: a list item with its key and value texts (the key
    /// a text of the ui table, if given) and its control.</summary>
    static void SchoolButton(GameObject button, string label = null)
    {
        FillWithBlanks(button.AddComponent<UGUIButtonItem>(), 1);
        var texts = button.GetComponent<UGUIKeyValueTMPItem>() ?? button.AddComponent<UGUIKeyValueTMPItem>();
        FillWithBlanks(texts, 1);
        if (label != null)
        {
            var text = texts.KeyField.gameObject.AddComponent<UGUITextMachineText>();
            text.Section = "ui";
            text.Key = label;
        }
        Child(button, "Control", typeof(RectTransform), typeof(UnityEngine.UI.Button), typeof(UICoreControl));
        SizeAsRow(button.transform);
    }

    /// <summary>The pilot school's parts, by the fields that hold their prefabs.</summary>
    static readonly Dictionary<string, System.Type> SchoolParts = new Dictionary<string, System.Type>
    {
        { "SkillCollectionPrefab", typeof(PilotSkillCollectionUI) }, { "SkillGroupPrefab", typeof(PilotSkillGroupUI) },
        { "SkillNodePrefab", typeof(PilotSkillNodeUI) }, { "SkillNodePlaceholderPrefab", typeof(UGUIButtonItem) },
        { "TimelineNodePrefab", typeof(PilotTimelineNodeUI) }, { "SkillRequirementPrefab", typeof(PilotSkillRequirementUI) },
        { "SkillInfoPrefab", typeof(PilotSkillInfoUI) }, { "NotificationPrefab", typeof(PilotSchoolNotificationUI) },
        { "IntroUnlockPrefab", typeof(TMPro.TextMeshProUGUI) }, { "LoadoutButtonPrefab", typeof(UGUIKeyValueTMPItem) }, { "FilterButtonPrefab", typeof(UGUIKeyValueTMPItem) },
    };

    /// <summary>A part of the pilot school: its component with its texts (of the text class the scene
    /// uses), its layout, its own parts' prefabs and blank art for the rest; a skill node is a
    /// control of the school itself, a menu's button a list item with its control; a collection's
    /// groups lie side by side, a group's skills one under the other.</summary>
    static GameObject SchoolPart(string name, System.Type part)
    {
        var prefab = Prefab(name, typeof(RectTransform), part);
        var component = prefab.GetComponent(part);
        foreach (var field in part.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
            System.Type nested;
            if (field.FieldType == typeof(TMPro.TMP_Text))
                field.SetValue(component, Child(prefab, field.Name, typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TMP_Text>());
            else if (field.FieldType == typeof(UnityEngine.UI.LayoutGroup))
                field.SetValue(component, prefab.AddComponent<UnityEngine.UI.VerticalLayoutGroup>());
            else if (SchoolParts.TryGetValue(field.Name, out nested))
                field.SetValue(component, SchoolPart(field.Name, nested).transform);
        }
        if (part == typeof(PilotSkillNodeUI))
        {
            prefab.AddComponent<UGUIButtonItem>();
            prefab.AddComponent<UICoreControl>();
            ((RectTransform)prefab.transform).sizeDelta = new Vector2(80, 80);
        }
        else if (part == typeof(UGUIKeyValueTMPItem))
            SchoolButton(prefab);
        // the tree's placeholders, hidden, keep only their place in the list
        if (name == "SkillNodePlaceholderPrefab")
            prefab.GetComponent<UGUIBase>().HasNoControlOnlyIndex = true;
        FillWithBlanks((Component)component, 2);
        if (part == typeof(PilotSkillCollectionUI) || part == typeof(PilotSkillGroupUI))
        {
            var content = (RectTransform)part.GetField("Content", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(component);
            content.gameObject.AddComponent(part == typeof(PilotSkillCollectionUI) ? typeof(UnityEngine.UI.HorizontalLayoutGroup) : typeof(UnityEngine.UI.VerticalLayoutGroup));
            if (part == typeof(PilotSkillGroupUI))
                prefab.AddComponent<UnityEngine.UI.VerticalLayoutGroup>();
        }
        return prefab;
    }

    /// <summary>The help, suicide and language change restart screens: each a canvas holding its menu
    /// (its own control group, which hides itself as it wakes), the menu's texts and help lines, and
    /// its action buttons (OK; or the choice and back) in the actions root, each chosen through its
    /// own control.</summary>
    static void ActionMenuCanvases(PlayerHud hud)
    {
        hud.helpCanvasPrefab = ActionMenuCanvas<HelpCanvas>(typeof(HelpMenu), 1);
        hud.suicideCanvasPrefab = ActionMenuCanvas<SuicideCanvas>(typeof(SuicideSubmenu), 2);
        hud.languageChangeRestartCanvasPrefab = ActionMenuCanvas<LanguageChangeRestartCanvas>(typeof(LanguageChangeRestartMenu), 2);
    }

    static T ActionMenuCanvas<T>(System.Type menuType, int actions) where T : Component
    {
        var canvas = Prefab(typeof(T).Name, typeof(RectTransform), typeof(T));
        var menu = (ListFocusManager)Child(canvas, menuType.Name, typeof(RectTransform), typeof(UICoreControlGroup), menuType).GetComponent(menuType);
        menu.ControlGroup = menu.GetComponent<UICoreControlGroup>();
        typeof(T).GetFields()[0].SetValue(canvas.GetComponent<T>(), menu);
        var root = Child(menu.gameObject, "ActionsRoot", typeof(RectTransform), typeof(UnityEngine.UI.VerticalLayoutGroup));
        menuType.GetField("ActionsRoot").SetValue(menu, root);
        menuType.GetField("Actions").SetValue(menu, Enumerable.Range(0, actions).Select(i => ActionButton(root)).ToList());
        menuType.GetField("actionPrefab").SetValue(menu, ActionButton(s_Prefabs.gameObject));
        foreach (var help in new[] { "SelectHelp", "BackHelp" })
            if (menuType.GetField(help) != null)
                menuType.GetField(help).SetValue(menu, Child(menu.gameObject, help, typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)));
        FillWithBlanks(menu, 1);
        return canvas.GetComponent<T>();
    }

    /// <summary>An action button of a menu (a row of its actions): its texts, a button and the control it is chosen through.</summary>
    static ItemActionButton ActionButton(GameObject parent)
    {
        var action = Child(parent, "Action", typeof(RectTransform), typeof(ItemActionButton), typeof(UnityEngine.UI.Button), typeof(UICoreControl)).GetComponent<ItemActionButton>();
        SizeAsRow(action.transform);
        FillWithBlanks(action, 1);
        return action;
    }

    /// <summary>The legal notice, hidden until shown, a control group of its own: its title, a scroll view
    /// (its height the most the notice takes; its scrolling tells the notice) whose content holds the
    /// body's lines and the checkboxes (a box and its tick; its button ticks it), and the accept button
    /// below, each box and the button chosen through its own control.</summary>
    static void LegalNoticeModal(PlayerHud hud)
    {
        var modal = Child(hud.gameObject, "LegalNoticeModal", typeof(RectTransform), typeof(LegalNoticeModalUI), typeof(UICoreControlGroup)).GetComponent<LegalNoticeModalUI>();
        modal.ScrollRect = Child(modal.gameObject, "Scroll", typeof(RectTransform), typeof(UnityEngine.UI.ScrollRect), typeof(UnityEngine.UI.LayoutElement)).GetComponent<UnityEngine.UI.ScrollRect>();
        ((RectTransform)modal.ScrollRect.transform).sizeDelta = new Vector2(500, 400);
        UnityEditor.Events.UnityEventTools.AddPersistentListener(modal.ScrollRect.onValueChanged, modal.Scrolled);
        modal.ScrollRect.content = Child(modal.ScrollRect.gameObject, "Content", typeof(RectTransform), typeof(UnityEngine.UI.VerticalLayoutGroup)).GetComponent<RectTransform>();
        modal.ScrollRect.content.sizeDelta = new Vector2(500, 0);
        modal.ScrollRect.content.pivot = new Vector2(0.5f, 1);
        modal.BodyContainer = Child(modal.ScrollRect.content.gameObject, "Body", typeof(RectTransform), typeof(UnityEngine.UI.VerticalLayoutGroup)).GetComponent<RectTransform>();
        modal.CheckboxContainer = Child(modal.ScrollRect.content.gameObject, "Checkboxes", typeof(RectTransform), typeof(UnityEngine.UI.VerticalLayoutGroup)).GetComponent<RectTransform>();
        var body = Prefab("LegalNoticeBody", typeof(RectTransform), typeof(LegalNoticeBodyUI));
        ((RectTransform)body.transform).sizeDelta = new Vector2(500, 30);
        FillWithBlanks(body.GetComponent<LegalNoticeBodyUI>(), 1);
        modal.BodyPrefab = body.transform;
        var checkbox = Prefab("LegalNoticeCheckbox", typeof(RectTransform), typeof(CanvasGroup), typeof(LegalNoticeCheckboxUI), typeof(UnityEngine.UI.Button), typeof(UICoreControl));
        ((RectTransform)checkbox.transform).sizeDelta = new Vector2(500, 40);
        FillWithBlanks(checkbox.GetComponent<LegalNoticeCheckboxUI>(), 1);
        UnityEditor.Events.UnityEventTools.AddPersistentListener(checkbox.GetComponent<UnityEngine.UI.Button>().onClick, checkbox.GetComponent<LegalNoticeCheckboxUI>().Toggle);
        modal.CheckboxPrefab = checkbox.transform;
        var accept = Child(modal.gameObject, "Accept", typeof(RectTransform), typeof(CanvasGroup), typeof(UnityEngine.UI.Button), typeof(UICoreControl));
        accept.transform.localPosition = new Vector3(0, -230, 0);
        ((RectTransform)accept.transform).sizeDelta = new Vector2(200, 40);
        UnityEditor.Events.UnityEventTools.AddPersistentListener(accept.GetComponent<UnityEngine.UI.Button>().onClick, modal.Accept);
        modal.AcceptButtonCanvasGroup = accept.GetComponent<CanvasGroup>();
        modal.AcceptButtonText = Child(accept, "Text", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>();
        FillWithBlanks(modal, 1);
        // the scroll bar hidden, as the scroll view hides it while the notice fits
        modal.scrollbar.gameObject.SetActive(false);
        modal.gameObject.SetActive(false);
        hud.LegalNoticeModal = modal;
    }

    /// <summary>The early access message on the nexus, hidden until shown: its title and its text, each
    /// a text of the ui table by its key.</summary>
    static void EarlyAccessMessage(PlayerHud hud)
    {
        hud.EarlyAccessMessage = Child(hud.gameObject, "EarlyAccessMessage", typeof(RectTransform), typeof(Animator)).GetComponent<Animator>();
        foreach (var part in new[] { "Title", "Text" })
        {
            var text = Child(hud.EarlyAccessMessage.gameObject, part, typeof(RectTransform), typeof(UnityEngine.UI.Text), typeof(UGUITextMachineText)).GetComponent<UGUITextMachineText>();
            text.Section = "ui";
            text.Key = "early_access_message_" + part.ToLower();
            typeof(PlayerHud).GetField("EarlyAccessMessage" + part).SetValue(hud, text);
        }
        hud.EarlyAccessMessage.gameObject.SetActive(false);
    }

    /// <summary>The whole inventory, its own control group: its panel (which slides in and out) holds
    /// the inventory display (rows of the equipment and alternative equipment slots, of their cooldown
    /// meters, and the cargo slots made from the slot prefab) and the navigation row.</summary>
    static void WholeInventoryPrefab(PlayerHud hud)
    {
        var prefab = Prefab("WholeInventory", typeof(RectTransform), typeof(UICoreControlGroup), typeof(PlayerHUDInventoryUI));
        var panel = Child(prefab, "InventoryPanel", typeof(RectTransform));
        typeof(PlayerHUDInventoryUI).GetField("InventoryPanel", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .SetValue(prefab.GetComponent<PlayerHUDInventoryUI>(), panel.transform);
        var display = Child(panel, "Inventory", typeof(RectTransform), typeof(InventoryDisplay), typeof(UnityEngine.UI.VerticalLayoutGroup)).GetComponent<InventoryDisplay>();
        foreach (var slots in new[] { display.equipmentButtons = new List<ItemIcon>(), display.equipmentAlternativeButtons = new List<ItemIcon>() })
        {
            var row = Child(display.gameObject, "Slots", typeof(RectTransform), typeof(UnityEngine.UI.HorizontalLayoutGroup));
            for (int i = 0; i < InventoryDisplay.VISIBLE_SLOT_COUNT; i++)
                slots.Add(InventorySlot(row));
        }
        foreach (var meters in new[] { display.equipmentCooldownMeters = new List<UnityEngine.UI.Slider>(), display.equipmentAlternativeCooldownMeters = new List<UnityEngine.UI.Slider>() })
        {
            var row = Child(display.gameObject, "Cooldowns", typeof(RectTransform), typeof(UnityEngine.UI.HorizontalLayoutGroup));
            for (int i = 0; i < InventoryDisplay.VISIBLE_SLOT_COUNT; i++)
                meters.Add(CooldownMeter(row));
        }
        display.cargoButtonPrefab = InventorySlot(s_Prefabs.gameObject).gameObject;
        display.cargoButtonRoot = Child(display.gameObject, "Cargo", typeof(RectTransform), typeof(UnityEngine.UI.HorizontalLayoutGroup)).transform;
        FillWithBlanks(display, 1);
        var navigation = Child(panel, "Navigation", typeof(RectTransform), typeof(UnityEngine.UI.HorizontalLayoutGroup), typeof(UGUIChillNavigation)).GetComponent<UGUIChillNavigation>();
        navigation.transform.localPosition = new Vector3(0, -400, 0);
        navigation.itemPrefab = ListItemPrefab(typeof(UGUIChillNavigationItem)).GetComponent<UGUIChillNavigationItem>();
        hud.wholeInventoryPrefab = prefab;
    }

    /// <summary>A slot's cooldown meter: a slider that the menus' keys don't move to (a meter, not a control).</summary>
    static UnityEngine.UI.Slider CooldownMeter(GameObject parent)
    {
        var meter = Child(parent, "Cooldown", typeof(RectTransform), typeof(UnityEngine.UI.Slider)).GetComponent<UnityEngine.UI.Slider>();
        ((RectTransform)meter.transform).sizeDelta = new Vector2(60, 10);
        meter.interactable = false;
        return meter;
    }

    /// <summary>An inventory slot: the icon of the item in it, chosen and dragged through its control.</summary>
    static ItemIcon InventorySlot(GameObject parent)
    {
        var slot = Child(parent, "Slot", typeof(RectTransform), typeof(ItemIcon), typeof(UGUIBase), typeof(UnityEngine.UI.Button), typeof(UICoreControl), typeof(UICoreInvSlot)).GetComponent<ItemIcon>();
        ((RectTransform)slot.transform).sizeDelta = new Vector2(60, 60);
        FillWithBlanks(slot, 1);
        return slot;
    }

    /// <summary>The storage's left menu: the generic one with the storage on it, the areas its rows go
    /// into (navigation, the storage's and the plane's item slots, the footer), the two inventories'
    /// titles and its rows' prefabs (a button, an item slot, a toggle), each selectable through its control.</summary>
    static GameObject StorageLeftMenuPrefab()
    {
        var prefab = LeftMenuPrefab("StorageLeftMenu", typeof(UGUIStorage));
        var storage = prefab.GetComponent<UGUIStorage>();
        storage.ControlGroup = prefab.GetComponent<UICoreControlGroup>();
        // the navigation on top, the plane's slots and the storage's side by side, the footer below
        var areas = new Dictionary<string, Vector3> { { "navigationArea", new Vector3(0, 100) }, { "itemSlots", new Vector3(-310, 0) }, { "rightItemSlots", Vector3.zero }, { "footerArea", new Vector3(0, -800) } };
        foreach (var area in areas)
        {
            var transform = Child(prefab, area.Key, typeof(RectTransform), typeof(UnityEngine.UI.VerticalLayoutGroup)).transform;
            transform.localPosition = area.Value;
            typeof(UGUIStorage).GetField(area.Key).SetValue(storage, transform);
        }
        storage.listButtonPrefab = ListItemPrefab(typeof(UGUIButtonItem));
        storage.itemSlotPrefab = ListItemPrefab(typeof(UGUIStorageListButtonItem));
        storage.toggleButtonPrefab = ListItemPrefab(GameType("UGUIToggleItem"));
        FillWithBlanks(storage, 1);
        return prefab;
    }

    /// <summary>A building (the storage, the store, the hangar, the pilot school): a trigger that the
    /// local plane docks in, which opens the building's screen; or a portal, whose trigger takes the
    /// plane through.</summary>
    static GameObject BuildingPrefab(string name, string component)
    {
        var building = GameType(component);
        var prefab = Prefab(name, typeof(CircleCollider2D), building);
        prefab.GetComponent<CircleCollider2D>().isTrigger = true;
        FillWithBlanks(prefab.GetComponent(building), 1);
        return prefab;
    }

    /// <summary>The particle effects the game plays by name (AllParticlesHolder).</summary>
    static readonly string[] ParticleNames =
    {
        "spark", "shieldHit", "bulletFizzle", "bashParticles", "bashStart", "fireHit", "fireHitBig", "iceHit", "iceHitBig",
        "lightningHit", "lightningHitBig", "poisonHit", "poisonHitBig", "waterHit", "waterHitBig", "shieldHitFire",
        "shieldHitFreeze", "shieldHitLightning", "shieldHitPoison", "shieldHitWater",
    };

    static GameObject VisualPoolsPrefab(string name)
    {
        var pools = Prefab(name);
        foreach (var pool in PoolNames)
            Child(pools, pool, typeof(SpawnPool));
        var pfx = pools.transform.Find("PFX").GetComponent<SpawnPool>();
        var ui = pools.transform.Find("UI").GetComponent<SpawnPool>();
        // the art a plane, unit or item shows when its own is missing, as all of it is here
        var unknownArt = Prefab("UnknownArt", typeof(ArtInfo));
        FillWithBlanks(unknownArt.GetComponent<ArtInfo>(), 1);
        pools.transform.Find("Planes").GetComponent<SpawnPool>().preloadPrefabs.Add(unknownArt.transform);
        // a portal's art, its carrier (blank, its signs holding their texts)
        var portalArt = Prefab("PortalCarrierPrefab", typeof(ArtInfo), typeof(TDYR.PortalCarrierController));
        FillWithBlanks(portalArt.GetComponent<ArtInfo>(), 1);
        FillWithBlanks(portalArt.GetComponent<TDYR.PortalCarrierController>(), 1);
        pools.transform.Find("Planes").GetComponent<SpawnPool>().preloadPrefabs.Add(portalArt.transform);
        // and an item icon (the store's products, the trade's items)
        pools.transform.Find("Items").GetComponent<SpawnPool>().preloadPrefabs.Add(unknownArt.transform);
        // the flash a gun shows as it fires, which emits nothing
        pfx.preloadPrefabs.Add(Prefab(Magic.DEFAULT_MUZZLE_FLASH).transform);
        // an item icon's overlays (better, worse or unusable than what is equipped, soulbound) and
        // the effects of a better item picked up, blank
        foreach (var overlay in new[] { "ArrowGreen", "ArrowRed", "ArrowUnusable", "ItemSoulboundEffect" })
            ui.preloadPrefabs.Add(Prefab(overlay, typeof(RectTransform)).transform);
        foreach (var effect in new[] { "itemUpgradeGun", "itemUpgradeSecondary", "itemUpgradeEngine", "itemUpgradeArmor" })
            pfx.preloadPrefabs.Add(Prefab(effect).transform);
        // the zone that opens on a player asking to trade, as wide as the asker's view (the camera's
        // side length, 40), so that players flying near each other stay in it
        var tradeTrigger = Prefab("TradeTrigger", typeof(CircleCollider2D), typeof(TradeTrigger));
        tradeTrigger.GetComponent<CircleCollider2D>().isTrigger = true;
        tradeTrigger.GetComponent<CircleCollider2D>().radius = 20;
        pools.transform.Find("ClientOnly").GetComponent<SpawnPool>().preloadPrefabs.Add(tradeTrigger.transform);
        // the death summary's header and lines (which only show: the summary takes the keys itself)
        var header = Prefab("DeathHeader", typeof(RectTransform));
        foreach (var part in new[] { "Description", "DescriptionEnemy" })
            Child(header, part, typeof(RectTransform), typeof(UnityEngine.UI.Text));
        Child(header, "IconHolder", typeof(RectTransform));
        var line = Prefab("DeathItem", typeof(RectTransform), typeof(UGUIButtonItem));
        foreach (var part in new[] { "Description", "Value" })
            Child(line, part, typeof(RectTransform), typeof(UnityEngine.UI.Text));
        var special = Prefab("DeathSpecial", typeof(RectTransform), typeof(UGUIButtonItem));
        Child(special, "Description", typeof(RectTransform), typeof(UnityEngine.UI.Text));
        foreach (var item in new[] { line, special })
            item.GetComponent<UGUIButtonItem>().HasNoControlOnlyIndex = true;
        foreach (var prefab in new[] { header, line, special })
            ui.preloadPrefabs.Add(prefab.transform);
        OptionsMenuRows(ui, pfx);
        // the other effects of a fight: an explosion, the pilot bailing out, the gem of a health or
        // energy item picked up, a dodged bullet, the XP a kill gives, and the particles played by
        // name (each a blank effect)
        foreach (var effect in new[] { "Explosion", "planeExplosion", "planeExplosionSmall", "ExplosionShutDown", "Pilot_01", "healPickup", "steamPickup" })
            pfx.preloadPrefabs.Add(Prefab(effect).transform);
        // the words over an item's bag that a full cargo can't take (the bag sets their text)
        pfx.preloadPrefabs.Add(Prefab("InventoryFull", typeof(TMPro.TextMeshPro)).transform);
        pfx.preloadPrefabs.Add(Prefab("DodgedBulletFX", typeof(SpriteRenderer)).transform);
        pfx.preloadPrefabs.Add(Prefab("XPNumber", typeof(FollowScript)).transform);
        pfx.preloadPrefabs.Add(ClassUnlockPrefab(pools.transform.Find("ClassPortraits").GetComponent<SpawnPool>()));
        var particles = Prefab("Particles");
        pfx.preloadPrefabs.Add(particles.transform);
        pools.AddComponent<AllParticlesHolder>().AllParticles = System.Array.ConvertAll(ParticleNames,
            effect => new NamedParticles { Name = effect, Particles = new ExplicitParticlesHolder { Prefab = particles.transform } });
        EventPoolPrefabs(pools);
        return pools;
    }

    /// <summary>The events and news list, its items from the UI pool, and the detail of the selected
    /// event beside it.</summary>
    static GameObject UpcomingEventsPrefab()
    {
        var prefab = Prefab("UpcomingEvents", typeof(RectTransform), typeof(UGUIUpcomingEventsList));
        var detail = Child(prefab, "Detail", typeof(RectTransform), typeof(UGUIUpcomingEventDetail)).GetComponent<UGUIUpcomingEventDetail>();
        FillWithBlanks(detail, 1);
        prefab.GetComponent<UGUIUpcomingEventsList>().Detail = detail;
        return prefab;
    }

    /// <summary>The error dialog, its own control group: its text and its Quit button (its label a
    /// text of the ui table), chosen through its control.</summary>
    static RectTransform ErrorDialogPrefab()
    {
        var prefab = Prefab("ErrorDialog", typeof(RectTransform), typeof(UICoreControlGroup), typeof(UGUIErrorDialog));
        var dialog = prefab.GetComponent<UGUIErrorDialog>();
        dialog.QuitButton = (RectTransform)Child(prefab, "QuitButton", typeof(RectTransform), typeof(UnityEngine.UI.Button), typeof(UICoreControl)).transform;
        SizeAsRow(dialog.QuitButton);
        var label = Child(dialog.QuitButton.gameObject, "QuitButtonText", typeof(RectTransform), typeof(UnityEngine.UI.Text), typeof(UGUITextMachineText));
        label.GetComponent<UGUITextMachineText>().Section = "ui";
        label.GetComponent<UGUITextMachineText>().Key = "options_menu_quit";
        dialog.QuitButtonText = label.GetComponent<UnityEngine.UI.Text>();
        FillWithBlanks(dialog, 1);
        return (RectTransform)prefab.transform;
    }

    /// <summary>The portrait selector, its own control group: its title, its buttons and their
    /// texts, the selection's highlight, and a scroll view whose content takes a row for each
    /// portrait (the portrait inside it), one under the other, each chosen through its control.</summary>
    static GameObject PortraitSelectorPrefab()
    {
        var prefab = Prefab("PortraitSelector", typeof(RectTransform), typeof(UICoreControlGroup), typeof(UGUIPortraitSelector));
        var selector = prefab.GetComponent<UGUIPortraitSelector>();
        selector.ControlGroup = prefab.GetComponent<UICoreControlGroup>();
        var scroll = Child(prefab, "Scroll", typeof(RectTransform), typeof(UnityEngine.UI.ScrollRect)).GetComponent<UnityEngine.UI.ScrollRect>();
        scroll.content = Child(scroll.gameObject, "Content", typeof(RectTransform), typeof(UnityEngine.UI.VerticalLayoutGroup)).GetComponent<RectTransform>();
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        typeof(UGUIPortraitSelector).GetField("scrollContent", flags).SetValue(selector, scroll.content);
        typeof(UGUIPortraitSelector).GetField("portraitDisplayPrefab", flags).SetValue(selector, ListItemPrefab(typeof(UGUIPortraitSelectorItem)));
        FillWithBlanks(selector, 1);
        return prefab;
    }

    /// <summary>The pooled parts of events: an events list item (UI), and the lore text that the
    /// client events and the scheduled events' starts and ends show by the player's plane (ClientOnly:
    /// a zone whose effect, with its text, shows while the plane is in it, from PFX).</summary>
    static void EventPoolPrefabs(GameObject pools)
    {
        pools.transform.Find("UI").GetComponent<SpawnPool>().preloadPrefabs.Add(ItemPrefab("UpcomingEventListItem", GameType("UGUIUpcomingEventListItem")));
        var lore = Prefab("LoreTextClient", typeof(CircleCollider2D), typeof(LoreText));
        var zone = lore.GetComponent<CircleCollider2D>();
        zone.isTrigger = true;
        zone.radius = 10;
        lore.GetComponent<LoreText>().Trigger = zone;
        pools.transform.Find("ClientOnly").GetComponent<SpawnPool>().preloadPrefabs.Add(lore.transform);
        var effect = Prefab("LoreTextEffect");
        Child(effect, "Text", typeof(TMPro.TextMeshPro));
        pools.transform.Find("PFX").GetComponent<SpawnPool>().preloadPrefabs.Add(effect.transform);
    }

    /// <summary>The ground pieces that the territory tiles name by tag and shape, blank: one centre
    /// piece of the "ground" tag, in the same list for the server's world, which picks them by ID, and
    /// for the client's ground placement, which places them from the Ground pool.</summary>
    static void GroundPieces(GameObject scripts)
    {
        var ground = ScriptableObject.CreateInstance<GroundAssetContainer>();
        ground.AllAssets.Add(new GroundAsset { name = "ground_center", prefabAsset = Prefab("ground_center", typeof(MeshRenderer)),
            kind = GroundAsset.Kind.Bottom, tag = "ground", tile = FourPieceTile.Center });
        scripts.GetComponentInChildren<GameServer>(true).groundAssetsNoArt = ground;
        scripts.GetComponentInChildren<GroundPlacement>(true).GroundAssets = ground;
    }

    /// <summary>The HUD's notices: the inventory notice that the manager spawns from the UI pool (a
    /// prefab, its icon holder in the part that a notice without an item hides), and how long the
    /// level-up and pilot school notices stay, slide and fade, and how many of the latter show at once.</summary>
    static void Notifications(PlayerHud hud, InventoryNotificationManager inventory)
    {
        var notice = Prefab("InventoryNotification", typeof(RectTransform), typeof(CanvasGroup), typeof(InventoryNotificationScript)).GetComponent<InventoryNotificationScript>();
        notice.IconHolder = Child(Child(notice.gameObject, "Icon", typeof(RectTransform)), "IconHolder", typeof(RectTransform)).transform;
        // the manager spawns it by the transform it keeps (set at run time on a live one)
        notice.transform = (RectTransform)notice.gameObject.transform;
        FillWithBlanks(notice, 2);
        inventory.NotificationPrefab = notice;
        var levelUp = hud.levelUpNotification;
        levelUp.Lifetime = 4f;
        levelUp.SlideInTime = levelUp.WhiteFlashTime = 0.3f;
        levelUp.FadeOutTime = 0.5f;
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        var school = hud.pilotSchoolPrefab.GetComponent<PilotSchoolUI>();
        typeof(PilotSchoolUI).GetField("NotificationMaxVisible", flags).SetValue(school, 3);
        typeof(PilotSchoolUI).GetField("NotificationTimeout", flags).SetValue(school, 4f);
        var schoolNotice = ((RectTransform)typeof(PilotSchoolUI).GetField("NotificationPrefab", flags).GetValue(school)).GetComponent<PilotSchoolNotificationUI>();
        typeof(PilotSchoolNotificationUI).GetField("WhiteFlashTime", flags).SetValue(schoolNotice, 0.3f);
        typeof(PilotSchoolNotificationUI).GetField("FadeOutTime", flags).SetValue(schoolNotice, 0.5f);
    }

    /// <summary>The card a plane class's unlock shows over the plane a while (its header, the class's
    /// name and portrait), and the classes' portraits, blank.</summary>
    static Transform ClassUnlockPrefab(SpawnPool portraits)
    {
        foreach (var planeClass in new[] { "biplane", "fighter" })
            portraits.preloadPrefabs.Add(Prefab("portrait_" + planeClass, typeof(SpriteRenderer)).transform);
        var card = Prefab("newClassUnlocked", typeof(RectTransform), typeof(NewClassUnlockScript), typeof(AutoDespawn));
        card.GetComponent<AutoDespawn>().lifetime = 4f;
        FillWithBlanks(card.GetComponent<NewClassUnlockScript>(), 1);
        return card.transform;
    }

    /// <summary>The radar a client adds to the scene: for each kind of entity it points at, a marker
    /// (its MarkerIndex with its titles and blank art) that it spawns from the PFX pool.</summary>
    static GameObject RadarPrefab()
    {
        var prefab = Prefab("Radar", typeof(Radar));
        var radar = prefab.GetComponent<Radar>();
        foreach (var field in typeof(Radar).GetFields())
            if (field.FieldType == typeof(Transform))
            {
                var marker = Prefab(field.Name, typeof(MarkerIndex));
                FillWithBlanks(marker.GetComponent<MarkerIndex>(), 1);
                field.SetValue(radar, marker.transform);
            }
        radar.playerFriendColor = Color.green;
        radar.playerOtherColor = Color.white;
        radar.targetDangerColor = Color.red;
        radar.playerFriendMarkerScale = radar.playerOtherMarkerScale = radar.playerPreselectMarkerScale = radar.playerNeighborMarkerScaleFactor = 1f;
        return prefab;
    }

    /// <summary>The debug charts that the HUD shows with the debug info, under its chartsParent (beside
    /// the HUD, so they wake before it hides them): each draws its bars into its mesh and its labels
    /// from a text prefab.</summary>
    static void DebugCharts(PlayerHud hud)
    {
        hud.chartsParent = Child(hud.transform.parent.gameObject, "Charts", typeof(RectTransform));
        var text = Prefab("ChartText", typeof(RectTransform), typeof(UnityEngine.UI.Text)).transform;
        foreach (var field in typeof(PlayerHud).GetFields())
            if (field.Name.EndsWith("Chart"))
            {
                var chart = Child(hud.chartsParent, field.Name, typeof(RectTransform), typeof(MeshFilter), typeof(MeshRenderer), field.FieldType);
                ((RectTransform)chart.transform).sizeDelta = new Vector2(200, 60);
                field.FieldType.GetField("textPrefab").SetValue(chart.GetComponent(field.FieldType), text);
                field.SetValue(hud, chart.GetComponent(field.FieldType));
            }
    }

    /// <summary>The action categories of the input data, by their ids.</summary>
    static readonly string[] ActionCategories = { "Gameplay", "Chat", "Controls always available", "Manage hauled loot", "User Interface" };

    /// <summary>The project's settings: its layers and its input data (Rewired's input manager asset,
    /// whose ids RewiredConsts names "Category_Action_Name" after the action "Action Name"), with the
    /// default maps for keyboard and mouse.</summary>
    static void DefineProjectSettings()
    {
        for (int i = 0; i < UserLayers.Length; i++)
            LayerMask.SetLayerName(8 + i, UserLayers[i]);
        for (int i = 0; i < ActionCategories.Length; i++)
            ReInput.DefineActionCategory(i, ActionCategories[i]);
        foreach (var field in typeof(RewiredActions).GetFields())
        {
            var info = (Rewired.Dev.ActionIdFieldInfoAttribute)System.Attribute.GetCustomAttribute(field, typeof(Rewired.Dev.ActionIdFieldInfoAttribute));
            string name = field.Name.Substring(field.Name.IndexOf('_') + 1).Replace('_', ' ');
            // an axis's poles are named by their direction ("Move Right", "Move Left")
            bool isAxis = name.Contains("Horizontal") || name.Contains("Vertical");
            ReInput.DefineAction((int)field.GetValue(null), name, isAxis ? InputActionType.Axis : InputActionType.Button,
                System.Array.IndexOf(ActionCategories, info.categoryName), true,
                isAxis ? name.Replace("Horizontal", "Right").Replace("Vertical", "Up") : null,
                isAxis ? name.Replace("Horizontal", "Left").Replace("Vertical", "Down") : null);
        }
        foreach (var controller in new[] { ControllerType.Keyboard, ControllerType.Mouse })
        {
            ReInput.DefineLayout(controller, 0, "Default");
            ReInput.DefineLayout(controller, 1, "Absolute");
        }
        foreach (var field in typeof(RewiredMapCategory).GetFields())
            ReInput.DefineMapCategory((int)field.GetValue(null), field.Name.Replace('_', ' '));
        DefineDefaultMaps();
    }

    /// <summary>The keys of each action in the default maps, as a keyboard-and-mouse game has them: a
    /// KeyCode's name (MouseN: the mouse's button), "-" before a key for the axis's negative pole;
    /// after "Relative:" or "Absolute:" only in that steering's layout. The actions that nothing reads
    /// (the chat's scrolling, the bug report's and the trade stall's keys, the modifier...) have none.</summary>
    static readonly Dictionary<int, string> DefaultKeys = new Dictionary<int, string>
    {
        // the plane: turn with A and D or the arrows (leaning, W and S too), aim with the mouse or I J K L
        // (a stick's aim), fire its guns with the mouse's buttons, its superspeed with Shift and its
        // maneuver with Space (or Right Shift and Right Control)
        { RewiredActions.Default_Move_Horizontal, "D -A" },
        { RewiredActions.Default_Move_Horizontal_Fallback, "RightArrow -LeftArrow" },
        { RewiredActions.Default_Move_Vertical, "Absolute: W -S" },
        { RewiredActions.Default_Aim_Horizontal, "Absolute: L -J" },
        { RewiredActions.Default_Aim_Vertical, "Absolute: I -K" },
        { RewiredActions.Default_Fire, "Mouse0" },
        { RewiredActions.Default_Secondary_Fire, "Mouse1" },
        { RewiredActions.Default_Engine_Action, "LeftShift" },
        { RewiredActions.Default_Engine_Action_Fallback, "RightShift" },
        { RewiredActions.Default_Armor_Action, "Space" },
        { RewiredActions.Default_Armor_Action_Fallback, "RightControl" },
        { RewiredActions.Default_Return_Home, "H" },
        { RewiredActions.Default_Teleport, "T" },
        { RewiredActions.Default_Quick_Heal, "G" },
        { RewiredActions.Default_Quick_Chat_A, "Z" },
        { RewiredActions.Default_Quick_Chat_B, "X" },
        { RewiredActions.Default_Quick_Chat_C, "C" },
        { RewiredActions.Default_Quick_Chat_D, "V" },
        { RewiredActions.Default_Secondary_Emote_1, "Keypad1" },
        { RewiredActions.Default_Secondary_Emote_2, "Keypad2" },
        { RewiredActions.Default_Secondary_Emote_3, "Keypad3" },
        { RewiredActions.Default_Secondary_Emote_4, "Keypad4" },
        { RewiredActions.Default_Secondary_Emote_5, "Keypad5" },
        { RewiredActions.Default_Secondary_Emote_6, "Keypad6" },
        { RewiredActions.Default_Secondary_Emote_7, "Keypad7" },
        { RewiredActions.Default_Secondary_Emote_8, "Keypad8" },
        { RewiredActions.Default_Secondary_Emote_9, "Keypad9" },
        { RewiredActions.Default_Secondary_Emote_10, "Keypad0" },
        // the inventory (and friends, return home...) with Tab, the cargo's slots with 1 to 8 (thrown
        // overboard with F2 to F8 and F10)
        { RewiredActions.Default_Chill, "Tab" },
        { RewiredActions.Inventory_Swap_Alt_Weapon_Slot, "Relative: Q Absolute: R" },
        { RewiredActions.Inventory_Drop_All, "Backspace" },
        { RewiredActions.Inventory_Swap_Inventory_1, "Alpha1" },
        { RewiredActions.Inventory_Swap_Inventory_2, "Alpha2" },
        { RewiredActions.Inventory_Swap_Inventory_3, "Alpha3" },
        { RewiredActions.Inventory_Swap_Inventory_4, "Alpha4" },
        { RewiredActions.Inventory_Swap_Inventory_5, "Alpha5" },
        { RewiredActions.Inventory_Swap_Inventory_6, "Alpha6" },
        { RewiredActions.Inventory_Swap_Inventory_7, "Alpha7" },
        { RewiredActions.Inventory_Swap_Inventory_8, "Alpha8" },
        { RewiredActions.Inventory_Drop_Inventory_1, "F2" },
        { RewiredActions.Inventory_Drop_Inventory_2, "F3" },
        { RewiredActions.Inventory_Drop_Inventory_3, "F4" },
        { RewiredActions.Inventory_Drop_Inventory_4, "F5" },
        { RewiredActions.Inventory_Drop_Inventory_5, "F6" },
        { RewiredActions.Inventory_Drop_Inventory_6, "F7" },
        { RewiredActions.Inventory_Drop_Inventory_7, "F8" },
        { RewiredActions.Inventory_Drop_Inventory_8, "F10" },
        // the chat opens with Return (or /), sends with Return, its history with the arrows
        { RewiredActions.System_Chat, "Return" },
        { RewiredActions.System_Command, "Slash" },
        { RewiredActions.Chat_Send, "Return" },
        { RewiredActions.Chat_Previous, "UpArrow" },
        { RewiredActions.Chat_Next, "DownArrow" },
        { RewiredActions.System_Open_Friend_List, "F" },
        { RewiredActions.System_Options, "Escape" },
        { RewiredActions.System_Open_Help, "F1" },
        { RewiredActions.System_Screenshot, "F9" },
        { RewiredActions.System_Capture_Gif, "U" },
        { RewiredActions.System_Change_Active_Mission, "Minus" },
        { RewiredActions.System_Mission_Log, "Equals" },
        // the menus: the arrows move, Return chooses, Escape goes back
        { RewiredActions.UI_Menu_Vertical, "UpArrow -DownArrow" },
        { RewiredActions.UI_Menu_Horizontal, "RightArrow -LeftArrow" },
        { RewiredActions.UI_Menu_Select, "Return" },
        { RewiredActions.UI_Menu_Back, "Escape" },
        { RewiredActions.UI_Menu_Back_Invariant, "Escape" },
        { RewiredActions.UI_Menu_Alternate, "Delete" },
        { RewiredActions.UI_Menu_Tertiary, "Insert" },
    };

    /// <summary>The default maps of keyboard and mouse, of each map category and layout, with the
    /// default keys of the actions that the game's input manager looks up in that category.</summary>
    static void DefineDefaultMaps()
    {
        var rules = new GameObject("InputManager");
        rules.SetActive(false);
        var inputManager = rules.AddComponent<InputManager>();
        foreach (var field in typeof(RewiredMapCategory).GetFields())
            foreach (var controller in new[] { ControllerType.Keyboard, ControllerType.Mouse })
                foreach (var layout in new[] { "Relative", "Absolute" })
                {
                    int category = (int)field.GetValue(null);
                    var map = ReInput.DefineDefaultMap(controller, category, layout == "Relative" ? 0 : 1);
                    foreach (var keys in DefaultKeys)
                    {
                        if (inputManager.GetMapCategoryOfAction(ReInput.mapping.GetAction(keys.Key)) != category)
                            continue;
                        bool inLayout = true;
                        foreach (var key in keys.Value.Split(' '))
                        {
                            if (key.EndsWith(":"))
                                inLayout = key == layout + ":";
                            else if (inLayout)
                            {
                                var code = (KeyCode)System.Enum.Parse(typeof(KeyCode), key.TrimStart('-'));
                                var pole = key.StartsWith("-") ? Pole.Negative : Pole.Positive;
                                if (controller == ControllerType.Keyboard && code < KeyCode.Mouse0)
                                    map.CreateElementMap(keys.Key, pole, code, ModifierKeyFlags.None);
                                else if (controller == ControllerType.Mouse && code >= KeyCode.Mouse0)
                                    // a mouse's buttons come after its three axes
                                    map.CreateElementMap(keys.Key, pole, 3 + code - KeyCode.Mouse0, ControllerElementType.Button, AxisRange.Positive, false);
                            }
                        }
                    }
                }
        Object.DestroyImmediate(rules);
    }

    /// <summary>A prefab: kept under an inactive holder, so it sleeps until it is instantiated.</summary>
    static GameObject Prefab(string name, params System.Type[] components)
    {
        if (s_Prefabs == null)
        {
            DefineProjectSettings();
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            s_Prefabs = holder.transform;
        }
        return Child(s_Prefabs.gameObject, name, components);
    }

    /// <summary>The HUD's art and widgets, blank: each object field of the game's component that the
    /// scene left empty gets a child holding an object of that type, filled in the same way to depth.</summary>
    static void FillWithBlanks(Component component, int depth)
    {
        FillWithBlanks(component, component.gameObject, depth);
    }

    /// <summary>The fields of a component, or of a serializable value it holds, on its GameObject.</summary>
    static void FillWithBlanks(object component, GameObject owner, int depth)
    {
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
        for (var type = component.GetType(); type.Assembly == typeof(GameClient).Assembly; type = type.BaseType)
            foreach (var field in type.GetFields(flags | System.Reflection.BindingFlags.DeclaredOnly))
            {
                // what the scene doesn't show (HideInInspector) is set at run time, not in the scene; so is
                // a control group's focus manager (the UI camera's one, which the group is added to)
                if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true) || field.IsDefined(typeof(HideInInspector), true) || field.GetValue(component) != null
                    || field.FieldType == typeof(UICoreFocusManager))
                    continue;
                var fieldType = field.FieldType;
                var prefabType = PrefabOfType(field);
                if (fieldType.IsArray && typeof(Object).IsAssignableFrom(fieldType.GetElementType()))
                    field.SetValue(component, System.Array.CreateInstance(fieldType.GetElementType(), 0));
                else if (typeof(ScriptableObject).IsAssignableFrom(fieldType) && !fieldType.IsAbstract)
                    field.SetValue(component, ScriptableObject.CreateInstance(fieldType));
                else if (fieldType == typeof(Material))
                    field.SetValue(component, new Material((Shader)null));
                else if (fieldType == typeof(AnimationCurve))
                    field.SetValue(component, AnimationCurve.Linear(0f, 0f, 1f, 1f));
                else if (fieldType == typeof(Gradient))
                    field.SetValue(component, new Gradient());
                else if (!typeof(Object).IsAssignableFrom(fieldType) && fieldType.IsClass && fieldType != typeof(string) && !fieldType.IsAbstract
                    && (fieldType.IsSerializable || fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(List<>)) && fieldType.GetConstructor(System.Type.EmptyTypes) != null)
                {
                    // as Unity's serializer leaves them: lists empty, serializable values made
                    field.SetValue(component, System.Activator.CreateInstance(fieldType));
                    if (depth > 0)
                        FillWithBlanks(field.GetValue(component), owner, depth - 1);
                }
                else if (fieldType == typeof(GameObject))
                    // blank art: an object that draws nothing
                    field.SetValue(component, Child(owner, field.Name, typeof(RectTransform), typeof(MeshRenderer)));
                else if (prefabType != null && depth > 0)
                {
                    // a prefab field named after the game's component it carries ("DialogueMessagePrefab")
                    var prefab = Prefab(field.Name, typeof(RectTransform), typeof(CanvasGroup), prefabType);
                    field.SetValue(component, prefab.transform);
                    FillWithBlanks(prefab.GetComponent(prefabType), depth - 1);
                }
                else if (typeof(Component).IsAssignableFrom(fieldType) && (!fieldType.IsAbstract || fieldType == typeof(TMPro.TMP_Text)) && depth > 0)
                {
                    if (fieldType == typeof(TMPro.TMP_Text))
                        fieldType = typeof(TMPro.TextMeshProUGUI);
                    var child = Child(owner, field.Name, typeof(RectTransform));
                    if (typeof(MonoBehaviour).IsAssignableFrom(fieldType))
                        // a widget's blank art: what it fades and draws its mesh into
                        foreach (var art in new[] { typeof(CanvasGroup), typeof(MeshFilter) })
                            child.AddComponent(art);
                    var value = fieldType == typeof(Transform) || fieldType == typeof(RectTransform) ? child.transform : child.AddComponent(fieldType);
                    field.SetValue(component, value);
                    if (value is MonoBehaviour)
                        FillWithBlanks((Component)value, depth - 1);
                }
            }
    }

    static System.Type PrefabOfType(System.Reflection.FieldInfo field)
    {
        if (!typeof(Transform).IsAssignableFrom(field.FieldType) || !field.Name.EndsWith("Prefab"))
            return null;
        var type = typeof(GameClient).Assembly.GetType(field.Name.Substring(0, field.Name.Length - "Prefab".Length), false, true);
        return type != null && typeof(MonoBehaviour).IsAssignableFrom(type) && !type.IsAbstract ? type : null;
    }

    static GameObject Child(GameObject parent, string name, params System.Type[] components)
    {
        // parented first: a component added under the inactive holder doesn't wake
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        foreach (var component in components)
            go.AddComponent(component);
        return go;
    }
}
