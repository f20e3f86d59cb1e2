using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Base of the login, registration and reset menus: the item prefabs they build from, the
/// per-field error lines, and OnSelectItem for each newly selected item. Field errors are shown
/// on the login text item at the field's index.
/// </summary>
public abstract class UGUILoginBaseMenu : UGUILeftMenuList
{
    public RectTransform TextItemPrefab;
    public RectTransform ButtonItemPrefab;
    public RectTransform ShortItemPrefab;
    public RectTransform PortraitItemPrefab;

    /// <summary>
    /// The index of the field that a server error names ("username", "password", ...).
    /// </summary>
    public abstract int GetFieldIndex(string name);

    public void ShowError(string fieldName, string message)
    {
        ShowError(GetFieldIndex(fieldName), message);
    }

    /// <summary>
    /// Shows message under the field at fieldIndex.
    /// </summary>
    public void ShowError(int fieldIndex, string message)
    {
        RectTransform item = GetItemAtIndex(fieldIndex);
        UGUILoginTextItem field = item != null ? item.GetComponent<UGUILoginTextItem>() : null;
        if (field == null)
        {
            Debug.LogWarning("No login field at " + fieldIndex + " for the error: " + message);
            return;
        }
        field.SetError(message);
    }

    public void ClearErrors()
    {
        foreach (RectTransform item in items)
        {
            UGUILoginTextItem field = item != null ? item.GetComponent<UGUILoginTextItem>() : null;
            if (field != null)
            {
                field.SetError(string.Empty);
            }
        }
    }

    /// <summary>
    /// Called with the item of each newly selected control; the menus set their button texts.
    /// </summary>
    protected virtual void OnSelectItem(RectTransform item)
    {
    }

    public override void OnCoreSelect(UICoreControl obj, BaseEventData eventData)
    {
        base.OnCoreSelect(obj, eventData);
        OnSelectItem(GetItemAtIndex(obj.Index));
    }
}
