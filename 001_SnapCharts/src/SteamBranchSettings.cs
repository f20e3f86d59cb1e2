/// <summary>
/// Per Steam branch settings, keyed by branch name in the global config's steamBranchSettings.
/// </summary>
public class SteamBranchSettings
{
    /// <summary>Shows the early access message whatever the player saw before.</summary>
    public bool force_ea_msg;
    /// <summary>Text keys of the early access message; empty keeps the HUD's own text.</summary>
    public string ea_msg_ui_title_key;
    public string ea_msg_ui_description_key;
}
