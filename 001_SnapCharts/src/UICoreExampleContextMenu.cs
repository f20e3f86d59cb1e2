/*
 * Builds a context menu with one button per shared example sprite and reports the choice through a
 * one-shot callback. A click reports the clicked button's index in Buttons, while a cancel or a
 * put-away reports -1. After a click or cancel the group is put away, and OnCorePutAway then
 * deactivates the menu object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class UICoreExampleContextMenu : MonoBehaviour, IUICoreEvent, IUICoreControlGroupEvent
{
    public List<UICoreControl> Buttons;
    public UICoreExampleButton ButtonPrefab;

    public Action<int> Callback;

    private void CallCallback(int idx)
    {
        // Return result
        if (Callback != null)
        {
            // The callback is cleared before it runs, so the -1 sent again by OnCorePutAway, after
            // a click has already reported, reaches nobody.
            var prev = Callback;
            Callback = null;
            prev(idx);
        }
    }

    public void OnCoreClick(UICoreControl obj, UICoreClickType clickType, BaseEventData eventData)
    {
        // IndexOf gives -1 for a control not in Buttons, which reports the same as a cancel.
        var idx = Buttons.IndexOf(obj);
        CallCallback(idx);
        GetComponent<UICoreControlGroup>().PutAway();
    }

    public void OnCoreDeselect(UICoreControl obj, BaseEventData eventData)
    {

    }

    public void OnCoreSelect(UICoreControl obj, BaseEventData eventData)
    {

    }

    public void OnCoreCancel(UICoreControl obj, BaseEventData eventData)
    {
        CallCallback(-1);
        GetComponent<UICoreControlGroup>().PutAway();
    }

    public void OnCoreGainFocus()
    {

    }

    public void OnCoreLoseFocus()
    {

    }

    public void OnCorePutAway()
    {
        CallCallback(-1);
        gameObject.SetActive(false);
    }

    public void OnCoreAddToLayer()
    {
        // The buttons are built only on the first add, in Sprites order, so a button's index in
        // Buttons matches its sprite's index in Sprites each time the menu is reopened.
        if (Buttons == null || Buttons.Count == 0)
        {
            foreach (var spr in UICoreExampleTest.Instance.Sprites)
            {
                var instance = (GameObject) Instantiate(ButtonPrefab.gameObject);
                var button = instance.GetComponent<UICoreExampleButton>();
                button.Sprite = spr;
                instance.transform.SetParent(transform);
                Buttons.Add(instance.GetComponent<UICoreControl>());
            }
        }
    }

    public void OnCoreDrop(UICoreControl obj, UICoreControl draggedControl, PointerEventData baseEventData)
    {
    }
}
