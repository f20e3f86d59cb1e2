// Stand-ins for Rewired's data types (Rewired.InputAction, InputCategory, InputLayout and the enums): plain
// holders of what Rewired's Input Manager defines.
using UnityEngine;

namespace Rewired
{
    public enum ControllerType { Keyboard = 0, Mouse = 1, Joystick = 2, Custom = 20 }
    public enum ControllerElementType { Axis = 0, Button = 1 }
    public enum InputActionType { Axis = 0, Button = 1 }
    public enum Pole { Positive = 0, Negative = 1 }
    public enum AxisRange { Full = 0, Positive = 1, Negative = 2 }

    [System.Flags]
    public enum ModifierKeyFlags { None = 0, Control = 1, Alt = 2, Shift = 4 }

    /// <summary>Keyboard keys by Rewired's names (the ones the game names); the values are the UnityEngine.KeyCode values.</summary>
    public enum KeyboardKeyCode
    {
        /// <summary>
        /// Only these keys have names. A keyCode for any other key casts to an unnamed number,
        /// whereas Rewired's KeyboardKeyCode names every keyboard key, letters, digits and arrows
        /// included.
        /// </summary>
        None = KeyCode.None, Pause = KeyCode.Pause, Escape = KeyCode.Escape, Home = KeyCode.Home, PageUp = KeyCode.PageUp, PageDown = KeyCode.PageDown,
        F1 = KeyCode.F1, F2 = KeyCode.F2, F3 = KeyCode.F3, F4 = KeyCode.F4, F5 = KeyCode.F5, F6 = KeyCode.F6, F7 = KeyCode.F7, F8 = KeyCode.F8,
        F9 = KeyCode.F9, F10 = KeyCode.F10, F11 = KeyCode.F11, F12 = KeyCode.F12, F13 = KeyCode.F13, F14 = KeyCode.F14, F15 = KeyCode.F15,
        Numlock = KeyCode.Numlock, CapsLock = KeyCode.CapsLock, ScrollLock = KeyCode.ScrollLock, RightControl = KeyCode.RightControl,
        LeftControl = KeyCode.LeftControl, RightAlt = KeyCode.RightAlt, LeftAlt = KeyCode.LeftAlt, AltGr = KeyCode.AltGr, Help = KeyCode.Help,
        Print = KeyCode.Print, SysReq = KeyCode.SysReq, Break = KeyCode.Break
    }

    public class InputAction
    {
        public InputAction(int id, string name, InputActionType type, int categoryId, bool userAssignable, string positiveDescriptiveName, string negativeDescriptiveName)
        {
            this.id = id;
            this.name = name;
            this.type = type;
            this.categoryId = categoryId;
            this.userAssignable = userAssignable;
            this.positiveDescriptiveName = positiveDescriptiveName;
            this.negativeDescriptiveName = negativeDescriptiveName;
        }

        public int id { get; private set; }
        public string name { get; private set; }
        public InputActionType type { get; private set; }
        public int categoryId { get; private set; }
        public bool userAssignable { get; private set; }
        public string positiveDescriptiveName { get; private set; }
        public string negativeDescriptiveName { get; private set; }

        public override string ToString() { return name + " (" + id + ")"; }
    }

    public class InputCategory
    {
        public InputCategory(int id, string name) { this.id = id; this.name = name; }
        public int id { get; private set; }
        public string name { get; private set; }
    }

    public class InputLayout
    {
        public InputLayout(int id, string name) { this.id = id; this.name = name; }
        public int id { get; private set; }
        public string name { get; private set; }
    }

    /// <summary>
    /// Holds only the controller type, whereas Rewired's InputActionSourceData also gives the
    /// controller, controller map and action element map behind the action.
    /// </summary>
    public struct InputActionSourceData
    {
        internal InputActionSourceData(ControllerType controllerType) : this() { this.controllerType = controllerType; }
        public ControllerType controllerType { get; private set; }
    }
}

namespace Rewired.Dev
{
    /// <summary>Marks a constant of the generated action list with its category and descriptive name.</summary>
    [System.AttributeUsage(System.AttributeTargets.Field)]
    public class ActionIdFieldInfoAttribute : System.Attribute
    {
        public string categoryName { get; set; }
        public string friendlyName { get; set; }
    }
}
