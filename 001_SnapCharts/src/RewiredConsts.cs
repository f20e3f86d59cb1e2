using UnityEngine;
using Rewired.Dev;

#pragma warning disable 1591


public static class RewiredActions {
        /// <summary>
        /// The fallback constant below shares this category and display name but has its own id,
        /// 106, so the two are separate actions that both need checking if either should steer.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "For Turn or Lean steering")]
        public const int Default_Move_Horizontal = 0;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "For Turn or Lean steering")]
        public const int Default_Move_Horizontal_Fallback = 106;
        /// <summary>
        /// Vertical movement is labelled for lean steering only, while the horizontal action serves
        /// both turn and lean.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "For Lean steering")]
        public const int Default_Move_Vertical = 57;
        /// <summary>
        /// Fire is id 2 and secondary fire id 6, out of step with the engine action at 1 and armor
        /// at 3.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Perform action from main gun")]
        public const int Default_Fire = 2;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Perform action from secondary item")]
        public const int Default_Secondary_Fire = 6;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Perform action from engine item")]
        public const int Default_Engine_Action = 1;
        /// <summary>
        /// Engine and armor each have a fallback with the same display name, ids 107 and 108,
        /// matching the pattern of the horizontal movement fallback at 106.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Perform action from engine item")]
        public const int Default_Engine_Action_Fallback = 107;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Perform action from armor item")]
        public const int Default_Armor_Action = 3;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Perform action from armor item")]
        public const int Default_Armor_Action_Fallback = 108;
        /// <summary>
        /// Chill toggles between static and movement; RewiredMapCategory has separate Chilling and
        /// Chill_And_Plane categories, ids 7 and 8.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Toggles between static and movement")]
        public const int Default_Chill = 4;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Quit to the Rebel City")]
        public const int Default_Return_Home = 5;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Jump to another player on the map")]
        public const int Default_Teleport = 7;
        /// <summary>
        /// The four quick chat actions share one display name, and their ids run 63, 66, 65, 64 for
        /// A to D, so letter order does not follow id order.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Use quick chat")]
        public const int Default_Quick_Chat_A = 63;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Use quick chat")]
        public const int Default_Quick_Chat_B = 66;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Use quick chat")]
        public const int Default_Quick_Chat_C = 65;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Use quick chat")]
        public const int Default_Quick_Chat_D = 64;
        /// <summary>
        /// Stick aiming is split into two axis actions, 88 horizontal and 89 vertical, which are
        /// read separately.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "For aiming with the stick")]
        public const int Default_Aim_Horizontal = 88;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "For aiming with the stick")]
        public const int Default_Aim_Vertical = 89;
        /// <summary>
        /// Quick heal is id 92, between the mission actions at 90 and 91 and the alternate weapon
        /// swap at 93.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Try to use any heal item from inventory")]
        public const int Default_Quick_Heal = 92;
        /// <summary>
        /// The ten secondary emotes take consecutive ids 94 through 103, so emote n has id 93 + n;
        /// for example emote 4 is 97 and emote 10 is 103.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Secondary Emote 1")]
        public const int Default_Secondary_Emote_1 = 94;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Secondary Emote 2")]
        public const int Default_Secondary_Emote_2 = 95;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Secondary Emote 3")]
        public const int Default_Secondary_Emote_3 = 96;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Secondary Emote 4")]
        public const int Default_Secondary_Emote_4 = 97;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Secondary Emote 5")]
        public const int Default_Secondary_Emote_5 = 98;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Secondary Emote 6")]
        public const int Default_Secondary_Emote_6 = 99;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Secondary Emote 7")]
        public const int Default_Secondary_Emote_7 = 100;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Secondary Emote 8")]
        public const int Default_Secondary_Emote_8 = 101;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Secondary Emote 9")]
        public const int Default_Secondary_Emote_9 = 102;
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Secondary Emote 10")]
        public const int Default_Secondary_Emote_10 = 103;
        /// <summary>
        /// Modifier, id 105, sits after the last emote at 103; 104 belongs to
        /// System_Open_Friend_List and 106 to the horizontal fallback.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Gameplay", friendlyName = "Modifier")]
        public const int Default_Modifier = 105;
        /// <summary>
        /// Chat actions use ids 11 to 13 in the Chat category, apart from the always-available
        /// actions at 14 and 15 that open the chat window.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Chat", friendlyName = "Send message")]
        public const int Chat_Send = 11;
        [ActionIdFieldInfo(categoryName = "Chat", friendlyName = "Cycle to previous sent message")]
        public const int Chat_Previous = 12;
        [ActionIdFieldInfo(categoryName = "Chat", friendlyName = "Cycle to next sent message")]
        public const int Chat_Next = 13;
        /// <summary>
        /// Actions in this category are labelled always available; 14 opens plain chat and 15 opens
        /// chat with prepared text.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Controls always available", friendlyName = "Opens chat window")]
        public const int System_Chat = 14;
        [ActionIdFieldInfo(categoryName = "Controls always available", friendlyName = "Opens chat window with prepared")]
        public const int System_Command = 15;
        /// <summary>
        /// Chat scrolling is two actions, 38 up and 39 down, rather than one axis.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Controls always available", friendlyName = "Scrolls chat history")]
        public const int System_Scroll_Chat_Up = 38;
        [ActionIdFieldInfo(categoryName = "Controls always available", friendlyName = "Scrolls chat history")]
        public const int System_Scroll_Chat_Down = 39;
        /// <summary>
        /// Options, id 40, is the last of a run from 38 before menu navigation starts at 41.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Controls always available", friendlyName = "Toggles options menu")]
        public const int System_Options = 40;
        /// <summary>
        /// Trade stall and friend list ids, 71 and 104, lie far apart though both are in this
        /// category.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Controls always available", friendlyName = "Offer goods for trade")]
        public const int System_Open_Trade_Stall = 71;
        [ActionIdFieldInfo(categoryName = "Controls always available", friendlyName = "View your friends list")]
        public const int System_Open_Friend_List = 104;
        /// <summary>
        /// Bug report, screenshot and GIF capture use ids 45, 67 and 72.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Controls always available", friendlyName = "Open bug reporting dialog")]
        public const int System_Report_Bug = 45;
        [ActionIdFieldInfo(categoryName = "Controls always available", friendlyName = "Take a screen shot")]
        public const int System_Screenshot = 67;
        [ActionIdFieldInfo(categoryName = "Controls always available", friendlyName = "Captures a GIF of the current action")]
        public const int System_Capture_Gif = 72;
        /// <summary>
        /// The two mission actions take ids 90 and 91: one cycles the HUD's active mission, the
        /// other opens the full log.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Controls always available", friendlyName = "Cycle through current missions as the active mission show in the HUD")]
        public const int System_Change_Active_Mission = 90;
        [ActionIdFieldInfo(categoryName = "Controls always available", friendlyName = "Open the mission log with all current missions")]
        public const int System_Mission_Log = 91;
        /// <summary>
        /// Open help, id 109, is the highest action id in this class.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Controls always available", friendlyName = "Open the Permanent Help Window")]
        public const int System_Open_Help = 109;
        /// <summary>
        /// The constant is named Drop_All while its display name is Drop Trash; code refers to it
        /// by the constant, id 33.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Manage hauled loot", friendlyName = "Drop Trash")]
        public const int Inventory_Drop_All = 33;
        /// <summary>
        /// Swap actions for cargo slots 1 to 8 take consecutive ids 16 to 23, so slot n maps to 15
        /// + n; slot 3 is 18.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Manage hauled loot", friendlyName = "Puts loot from your cargo slot 1 into your plane, if possible")]
        public const int Inventory_Swap_Inventory_1 = 16;
        [ActionIdFieldInfo(categoryName = "Manage hauled loot", friendlyName = "Puts loot from your cargo slot 2 into your plane, if possible")]
        public const int Inventory_Swap_Inventory_2 = 17;
        [ActionIdFieldInfo(categoryName = "Manage hauled loot", friendlyName = "Puts loot from your cargo slot 3 into your plane, if possible")]
        public const int Inventory_Swap_Inventory_3 = 18;
        [ActionIdFieldInfo(categoryName = "Manage hauled loot", friendlyName = "Puts loot from your cargo slot 4 into your plane, if possible")]
        public const int Inventory_Swap_Inventory_4 = 19;
        [ActionIdFieldInfo(categoryName = "Manage hauled loot", friendlyName = "Puts loot from your cargo slot 5 into your plane, if possible")]
        public const int Inventory_Swap_Inventory_5 = 20;
        [ActionIdFieldInfo(categoryName = "Manage hauled loot", friendlyName = "Puts loot from your cargo slot 6 into your plane, if possible")]
        public const int Inventory_Swap_Inventory_6 = 21;
        [ActionIdFieldInfo(categoryName = "Manage hauled loot", friendlyName = "Puts loot from your cargo slot 7 into your plane, if possible")]
        public const int Inventory_Swap_Inventory_7 = 22;
        [ActionIdFieldInfo(categoryName = "Manage hauled loot", friendlyName = "Puts loot from your cargo slot 8 into your plane, if possible")]
        public const int Inventory_Swap_Inventory_8 = 23;
        /// <summary>
        /// Drop actions for cargo slots 1 to 8 take ids 25 to 32, so slot n maps to 24 + n; slot 3
        /// is 27, and no constant here uses 24.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Manage hauled loot", friendlyName = "Throw overboard any loot in cargo slot 1")]
        public const int Inventory_Drop_Inventory_1 = 25;
        [ActionIdFieldInfo(categoryName = "Manage hauled loot", friendlyName = "Throw overboard any loot in cargo slot 2")]
        public const int Inventory_Drop_Inventory_2 = 26;
        [ActionIdFieldInfo(categoryName = "Manage hauled loot", friendlyName = "Throw overboard any loot in cargo slot 3")]
        public const int Inventory_Drop_Inventory_3 = 27;
        [ActionIdFieldInfo(categoryName = "Manage hauled loot", friendlyName = "Throw overboard any loot in cargo slot 4")]
        public const int Inventory_Drop_Inventory_4 = 28;
        [ActionIdFieldInfo(categoryName = "Manage hauled loot", friendlyName = "Throw overboard any loot in cargo slot 5")]
        public const int Inventory_Drop_Inventory_5 = 29;
        [ActionIdFieldInfo(categoryName = "Manage hauled loot", friendlyName = "Throw overboard any loot in cargo slot 6")]
        public const int Inventory_Drop_Inventory_6 = 30;
        [ActionIdFieldInfo(categoryName = "Manage hauled loot", friendlyName = "Throw overboard any loot in cargo slot 7")]
        public const int Inventory_Drop_Inventory_7 = 31;
        [ActionIdFieldInfo(categoryName = "Manage hauled loot", friendlyName = "Throw overboard any loot in cargo slot 8")]
        public const int Inventory_Drop_Inventory_8 = 32;
        /// <summary>
        /// The alternate weapon swap, id 93, belongs to the loot category but sits numerically
        /// among the gameplay actions.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Manage hauled loot", friendlyName = "Swap Alternate Weapon Slot")]
        public const int Inventory_Swap_Alt_Weapon_Slot = 93;
        /// <summary>
        /// Each menu direction has a plain and an Invariant action with separate ids: vertical 41
        /// and 77, horizontal 78 and 79.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "User Interface", friendlyName = "Move between menu items")]
        public const int UI_Menu_Vertical = 41;
        [ActionIdFieldInfo(categoryName = "User Interface", friendlyName = "Move between menu items")]
        public const int UI_Menu_Vertical_Invariant = 77;
        [ActionIdFieldInfo(categoryName = "User Interface", friendlyName = "Move between menu items")]
        public const int UI_Menu_Horizontal = 78;
        [ActionIdFieldInfo(categoryName = "User Interface", friendlyName = "Move between menu items")]
        public const int UI_Menu_Horizontal_Invariant = 79;
        /// <summary>
        /// Select and back are 43 and 44; their Invariant forms further down are 80 and 81.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "User Interface", friendlyName = "Perform action on current menu item")]
        public const int UI_Menu_Select = 43;
        [ActionIdFieldInfo(categoryName = "User Interface", friendlyName = "Dismiss menu")]
        public const int UI_Menu_Back = 44;
        /// <summary>
        /// Alternate and tertiary menu actions are 73 and 74 and have no Invariant forms here.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "User Interface", friendlyName = "Alternate menu action")]
        public const int UI_Menu_Alternate = 73;
        [ActionIdFieldInfo(categoryName = "User Interface", friendlyName = "Extra alternate menu action")]
        public const int UI_Menu_Tertiary = 74;
        /// <summary>
        /// Invariant select and back share display names with the plain forms, so only the constant
        /// tells them apart.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "User Interface", friendlyName = "Perform action on current menu item")]
        public const int UI_Menu_Select_Invariant = 80;
        [ActionIdFieldInfo(categoryName = "User Interface", friendlyName = "Dismiss menu")]
        public const int UI_Menu_Back_Invariant = 81;
}
/// <summary>
/// Map category ids are 0 to 4, then 7 and 8, so a loop from 0 over the seven constants would hit
/// the unused 5 and 6 and miss Chilling and Chill_And_Plane.
/// </summary>
public static class RewiredMapCategory {
        public const int Default = 0;
        public const int Menu = 1;
        public const int Chat = 2;
        /// <summary>
        /// Chat_And_Plane is its own category, id 3, separate from Chat at 2.
        /// </summary>
        public const int Chat_And_Plane = 3;
        public const int Anywhere = 4;
        /// <summary>
        /// The two chill categories, 7 and 8, mirror the chat pairing with a plane variant.
        /// </summary>
        public const int Chilling = 7;
        public const int Chill_And_Plane = 8;
}

#pragma warning restore 1591
