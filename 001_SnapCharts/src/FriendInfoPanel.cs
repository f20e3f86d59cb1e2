using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The panel beside the friends list that shows the selected player: name, where they are, and
/// the plane they were last seen flying.
/// </summary>
public class FriendInfoPanel : MonoBehaviour
{
    public Text Name;
    public Text Status;
    public Text Plane;

    /// <summary>
    /// Fills the panel for rpd. anchoredY is where the list put the panel; it is raised as far
    /// as needed to stay inside its parent.
    /// </summary>
    public void Show(RemotePlayerData rpd, float anchoredY)
    {
        Name.text = rpd.playerName;
        Status.text = UGUIFriendListItem.StatusOf(rpd);
        if (string.IsNullOrEmpty(rpd.lastSeenPlaneClass))
        {
            Plane.text = string.Empty;
        }
        else
        {
            Plane.text = TextMachine.FormatSafeUI("friend_info_plane", TextMachine.GetPlaneClassName(rpd.lastSeenPlaneClass), rpd.lastSeenPlaneLevel);
        }

        var rect = (RectTransform)transform;
        var parent = rect.parent as RectTransform;
        if (parent != null)
        {
            float lowest = -parent.rect.height + rect.rect.height;
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, Mathf.Max(anchoredY, lowest));
        }
    }
}
