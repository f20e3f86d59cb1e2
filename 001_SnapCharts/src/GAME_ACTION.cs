/// <summary>
/// Rewired action ids under the names the friends list reads them by; the values are those of
/// RewiredActions. UI_FRIENDS and UI_ACCOUNTMENU are mobile buttons that this input manager does
/// not have, so they are never pressed.
/// </summary>
public enum GAME_ACTION
{
    CANCEL = RewiredActions.UI_Menu_Back,
    UICancel = RewiredActions.UI_Menu_Back_Invariant,
    TOGGLE_FRIENDS = RewiredActions.System_Open_Friend_List,
    UI_FRIENDS = -1,
    UI_ACCOUNTMENU = -2,
}
