/*
 * Handles clicks and drops on example slot buttons. A main click opens the shared context menu on
 * a new modal layer. When the menu answers, the clicked button takes the chosen sprite, or is
 * cleared on -1. Dropping one example button onto another swaps their sprites.
 */
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.EventSystems;

public class UICoreExampleGroup : MonoBehaviour, IUICoreEvent
{
    public void OnCoreClick(UICoreControl obj, UICoreClickType clickType, BaseEventData eventData)
    {

        // Alternate and tertiary clicks do not open the menu.
        if( clickType != UICoreClickType.Main )
            return;

        var group = UICoreExampleTest.Instance.GroupContext;
        var myGroup = GetComponent<UICoreControlGroup>();
        group.gameObject.SetActive(true);
        myGroup.focusManager.AddToNewLayerAndFocus(group, true);
        group.GetComponent<UICoreExampleContextMenu>().Callback = (idx) =>
        {
            Jot.Out("button", idx, "clicked");
            // The index can be used directly on Sprites because the menu creates its buttons in
            // Sprites order.
            obj.GetComponent<UICoreExampleButton>().Sprite = idx < 0 ? null : UICoreExampleTest.Instance.Sprites[idx];
        };

    }

    public void OnCoreDeselect(UICoreControl obj, BaseEventData eventData)
    {

    }

    public void OnCoreSelect(UICoreControl obj, BaseEventData eventData)
    {

    }

    public void OnCoreCancel(UICoreControl obj, BaseEventData eventData)
    {

    }

    public void OnCoreDrop(UICoreControl obj, UICoreControl draggedControl, PointerEventData baseEventData)
    {
        // draggedControl may be null, and the swap happens only when both controls carry an
        // example button.
        var exampleButton1 = draggedControl == null ? null : draggedControl.GetComponent<UICoreExampleButton>();
        var exampleButton2 = obj.GetComponent<UICoreExampleButton>();

        if (exampleButton1 != null && exampleButton2 != null)
        {
            
            var tmp = exampleButton2.Sprite;
            exampleButton2.Sprite = exampleButton1.Sprite;
            exampleButton1.Sprite = tmp;
        }
    }
}
