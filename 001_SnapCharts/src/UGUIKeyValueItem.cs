using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A row of a stats list: a key, a value and a description line. Setting a part to null hides it.
/// </summary>
public class UGUIKeyValueItem : MonoBehaviour
{
    public Text KeyField;
    public Text ValueField;
    public Text DescriptionField;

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

    public string Description
    {
        get { return DescriptionField != null ? DescriptionField.text : null; }
        set { SetText(DescriptionField, value); }
    }

    /// <summary>
    /// The tint of the key and the value.
    /// </summary>
    public Color Color
    {
        get { return KeyField.color; }
        set
        {
            KeyField.color = value;
            if (ValueField != null)
            {
                ValueField.color = value;
            }
        }
    }

    static void SetText(Text field, string text)
    {
        if (field == null)
        {
            return;
        }
        field.gameObject.SetActive(text != null);
        field.text = text ?? string.Empty;
    }
}
