/*
 * Exposes a button's icon and toggle object as properties; a null sprite also hides the icon, and
 * OutOfSteam mirrors the toggle's active state.
 */
using UnityEngine;
using UnityEngine.UI;

public class UICoreExampleButton : MonoBehaviour
{
    public Image Image;

    public GameObject GameObjectToggle;

    public bool OutOfSteam
    {
        get { return GameObjectToggle.activeSelf; }
        set { GameObjectToggle.SetActive(value); }
    }

    public Sprite Sprite
    {
        get { return Image.sprite; }
        set
        {
            Image.sprite = value;
            Image.gameObject.SetActive(value != null);
        }
    }
}
