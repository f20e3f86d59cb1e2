using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The modal that tells a player whose account is banned; its button quits the game.
/// </summary>
public class BannedNotice : MonoBehaviour
{
    public Text Title;
    public Text Description;

    public void Show()
    {
        Title.text = TextMachine.GetUI("banned_notice_title");
        Description.text = TextMachine.GetUI("banned_notice_description");
        gameObject.SetActive(true);
    }

    /// <summary>
    /// For the modal's button.
    /// </summary>
    public void Quit()
    {
        GameClient.Instance.ApplicationDotQuit();
    }
}
