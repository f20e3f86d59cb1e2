/*
 * Fills the attached UI text with the localized string for TextID from the UI text table. This
 * happens on every enable and, when ReplacePlaceholders is set, again whenever TextMachine raises
 * RefreshNecessary.
 */
using UnityEngine;
using UnityEngine.UI;

public class LocalizeTextScript : MonoBehaviour
{
    [Tooltip("ID within the UI text file")]
    public string TextID;

    public bool ReplacePlaceholders;

    void Refresh()
    {
        string text = TextMachine.GetUI(this.TextID, false);
        if (this.ReplacePlaceholders)
        {
            text = TextMachine.ReplacePlaceholders(text);
        }

        // Writes to both a legacy Text and a TextMeshPro component if they are present. With
        // neither attached, the fetched text is dropped.
        var refUT = this.GetComponent<Text>();
        if (refUT != null)
        {
            refUT.text = text;
        }

        var refTMT = this.GetComponent<TMPro.TMP_Text>();
        if (refTMT != null)
        {
            refTMT.text = text;
        }
    }

    void OnEnable()
    {
        if (this.ReplacePlaceholders)
        {
            TextMachine.RefreshNecessary += this.Refresh;
        }
        this.Refresh();
    }

    void OnDisable()
    {
        if (this.ReplacePlaceholders)
        {
            TextMachine.RefreshNecessary -= this.Refresh;
        }
    }
}
