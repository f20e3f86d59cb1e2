using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A label row of a left-menu list: text only, nothing to select.
/// </summary>
public class UGUIListItemLabel : MonoBehaviour
{
    public Text ContentField;

    public string Content
    {
        get { return ContentField.text; }
        set { ContentField.text = value; }
    }
}
