/*
 * Drag handler for a UICoreControl: begin, drag and end pass pointer data, and drop also passes
 * the control that was dragged.
 */
using UnityEngine.EventSystems;

public interface IUICoreEventDrag : IEventSystemHandler
{
    void OnCoreDrop(UICoreControl obj, UICoreControl draggedControl, PointerEventData pointerEventData);
    void OnCoreBeginDrag(UICoreControl obj, PointerEventData eventData);
    void OnCoreDrag(UICoreControl obj, PointerEventData eventData);
    void OnCoreEndDrag(UICoreControl obj, PointerEventData eventData);
}
