using System.Collections.Generic;
using System.Text;
using Rewired;

/// <summary>
/// The texts that are made from the player's bindings and plane records.
/// </summary>
public static partial class TextMachine
{
    static partial void FindInputActionBinding(string action, ref string binding)
    {
        int id;
        InputAction inputAction = int.TryParse(action, out id) ? ReInput.mapping.GetAction(id) : ReInput.mapping.GetAction(action);
        if (inputAction != null)
        {
            binding = inputAction.FindActiveBindingName();
        }
    }

    /// <summary>
    /// The hangar's lines about a plane class: what it starts with, and whether it is still
    /// locked, one bullet each.
    /// </summary>
    public static string GetPlaneHangarBulletList(PlayerRecord record, PlayerClassConfig classConfig, UGUIPlaneListItem item)
    {
        var lines = new List<string>();
        foreach (string itemId in new[] { classConfig.StartingMainGunID, classConfig.StartingSecondaryID, classConfig.GetStartingCloud(SBConfig.Instance) })
        {
            if (!string.IsNullOrEmpty(itemId))
            {
                lines.Add(GetItemSummary(itemId));
            }
        }
        if (item != null && item.IsLocked)
        {
            lines.Add(GetUI("hangar_plane_locked"));
        }

        var sb = new StringBuilder();
        foreach (string line in lines)
        {
            sb.Append(FormatSafeUI("hangar_bullet", line)).Append('\n');
        }
        return sb.ToString().TrimEnd('\n');
    }
}
