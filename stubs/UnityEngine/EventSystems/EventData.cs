// Stand-ins for the event data that uGUI passes to the handlers (not Unity's code).
namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Unity's also has Use() and used; this stub keeps only the event system.
    /// </summary>
    public class BaseEventData
    {
        readonly EventSystem m_EventSystem;

        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public GameObject pointerEnter { get; set; }
        public GameObject pointerDrag { get; set; }
        public Camera enterEventCamera { get; set; }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
    }

    public enum MoveDirection { Left, Up, Right, Down, None }
}
