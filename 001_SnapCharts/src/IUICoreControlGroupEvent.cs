/*
 * Unity event-system handler for focus gain and loss, put-away and add-to-layer notifications.
 */
using UnityEngine.EventSystems;

public interface IUICoreControlGroupEvent: IEventSystemHandler
{
    void OnCoreLoseFocus();
    void OnCoreGainFocus();
    void OnCorePutAway();
    void OnCoreAddToLayer();
}
