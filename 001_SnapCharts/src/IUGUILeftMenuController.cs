/// <summary>
/// What a left menu relays its core UI events to (UGUIGenericLeftMenu.Controller): the control
/// events, the drag events and the control group's focus events.
/// </summary>
public interface IUGUILeftMenuController : IUICoreEvent, IUICoreEventDrag, IUICoreControlGroupEvent
{
}
