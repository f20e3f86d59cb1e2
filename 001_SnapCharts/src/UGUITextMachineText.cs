/*
 * Writes a localised text entry, chosen by Section and Key, into whichever text components share
 * this object. It refreshes on enable, on Set, and whenever TextMachine raises RefreshNecessary
 * while the component is enabled.
 */
using UnityEngine;
using UnityEngine.UI;
using VeldeNia.Common;

public class UGUITextMachineText : MonoBehaviour
{
    public string Section;
    public string Key;

    private Rng rng;

    TextMesh text0;
    TMPro.TMP_Text text1;
    TMPro.TextMeshProUGUI text2;
    Text text3;

    void Awake()
    {
        // The Rng is built from this instance's hash code. It is passed by ref to
        // ResolveTextEntry, so its state carries across refreshes.
        rng = Rng.Create(GetHashCode());

        text0 = GetComponent<TextMesh>();
        text1 = GetComponent<TMPro.TMP_Text>();
        text2 = GetComponent<TMPro.TextMeshProUGUI>();
        text3 = GetComponent<Text>();
    }

    void Refresh()
    {
        string text = TextMachine.ResolveTextEntry(Section, Key, Key, ref rng);
        text = TextMachine.ReplacePlaceholders(text);

        // Each component is written only when its text differs.
        if (text0 != null && text0.text != text)
            text0.text = text;

        if (text1 != null && text1.text != text)
            text1.text = text;

        if (text2 != null && text2.text != text)
            text2.text = text;

        if (text3 != null && text3.text != text)
            text3.text = text;
    }

    void OnEnable()
    {
        TextMachine.RefreshNecessary += Refresh;
        Refresh();
    }

    void OnDisable()
    {
        TextMachine.RefreshNecessary -= Refresh;
    }

    public void Set(string section, string key)
    {
        Section = section;
        Key = key;

        Refresh();
    }
}
