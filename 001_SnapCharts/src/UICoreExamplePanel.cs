/*
 * Handles example panel buttons. Clicks set or toggle a button's OutOfSteam flag according to the
 * click type. When HasTooltips is set, selecting a control shows a tooltip with its instance id
 * and sprite, and deselecting or cancelling hides it.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class UICoreExamplePanel : MonoBehaviour, IUICoreEvent
{
    public bool HasTooltips;

    public void OnCoreClick(UICoreControl obj, UICoreClickType clickType, BaseEventData eventData)
    {
        var exampleButton = obj.GetComponent<UICoreExampleButton>();
        if (exampleButton != null)
        {
            // Main flips the flag, Alternate clears it and Tertiary sets it; any other click type
            // leaves it unchanged.
            switch (clickType)
            {
                case UICoreClickType.Main:
                    exampleButton.OutOfSteam = !exampleButton.OutOfSteam;
                    break;
                case UICoreClickType.Alternate:
                    exampleButton.OutOfSteam = false;
                    break;
                case UICoreClickType.Tertiary:
                    exampleButton.OutOfSteam = true;
                    break;
            }
        }
    }

    public void OnCoreDeselect(UICoreControl obj, BaseEventData eventData)
    {
        if (HasTooltips)
        {
            UICoreExampleTest.HideTooltip();
        }
    }

    public void OnCoreSelect(UICoreControl obj, BaseEventData eventData)
    {
        if (HasTooltips)
        {
            var button = obj.GetComponent<UICoreExampleButton>();
            // A control without an example button gives null for the sprite part, and
            // string.Format writes null as empty text.
            UICoreExampleTest.ShowTooltip(string.Format("Button {0} {1}", obj.GetInstanceID(), button == null ? null : button.Sprite));
        }
    }

    public void OnCoreCancel(UICoreControl obj, BaseEventData eventData)
    {
        if (HasTooltips)
        {
            UICoreExampleTest.HideTooltip();
        }
    }

    public void OnCoreDrop(UICoreControl obj, UICoreControl draggedControl, PointerEventData baseEventData)
    {


    }
}
