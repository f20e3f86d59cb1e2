using TMPro;
using UnityEngine;

/// <summary>
/// A key and value row drawn with TextMesh Pro. Setting a part to null hides it.
/// </summary>
public class UGUIKeyValueTMPItem : MonoBehaviour
{
    public TextMeshProUGUI KeyField;
    public TextMeshProUGUI ValueField;

    public string Key
    {
        get { return KeyField.text; }
        set { SetText(KeyField, value); }
    }

    public string Value
    {
        get { return ValueField.text; }
        set { SetText(ValueField, value); }
    }

    static void SetText(TextMeshProUGUI field, string text)
    {
        field.gameObject.SetActive(text != null);
        field.text = text ?? string.Empty;
    }
}
