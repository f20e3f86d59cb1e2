/*
 * Unity event-system handler that receives select, deselect, click and cancel events on a
 * UICoreControl; a click also carries a UICoreClickType.
 */
using UnityEngine.EventSystems;

public interface IUICoreEvent : IEventSystemHandler
{
    void OnCoreSelect(UICoreControl obj, BaseEventData eventData);
    void OnCoreDeselect(UICoreControl obj, BaseEventData eventData);
    void OnCoreClick(UICoreControl obj, UICoreClickType clickType, BaseEventData eventData);
    void OnCoreCancel(UICoreControl obj, BaseEventData eventData);
}
