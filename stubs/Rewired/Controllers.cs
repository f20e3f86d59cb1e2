// Stand-ins for Rewired's controllers (Rewired.Controller, ControllerWithAxes, Keyboard, Mouse) read from the
// UnityEngine.Input stand-in. No joystick is ever attached.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Rewired
{
    public abstract class Controller
    {
        internal Controller(ControllerType type, int id, string name) { this.type = type; this.id = id; this.name = name; }

        public ControllerType type { get; private set; }
        public int id { get; private set; }
        public string name { get; private set; }

        /// <summary>Whether the button at the index (a key's KeyCode value on a keyboard, the button number on a mouse) is down.</summary>
        public abstract bool GetButton(int index);

        /// <summary>The first element held down now, if any.</summary>
        internal abstract ControllerPollingInfo PollForFirstElement();
    }

    public abstract class ControllerWithAxes : Controller
    {
        internal ControllerWithAxes(ControllerType type, int id, string name) : base(type, id, name) { }
        public abstract float GetAxis(int index);
    }

    public sealed class Keyboard : Controller
    {
        internal Keyboard() : base(ControllerType.Keyboard, 0, "Keyboard") { }

        /// <summary>
        /// The index is cast straight to a KeyCode here, while Rewired's Keyboard.GetButton takes
        /// the button's index in the keyboard's own element list, which is not its KeyCode value.
        /// </summary>
        public override bool GetButton(int index) { return Input.GetKey((KeyCode)index); }
        public bool GetKey(KeyCode keyCode) { return Input.GetKey(keyCode); }

        /// <summary>Every key held down now, modifier keys included.</summary>
        public IEnumerable<ControllerPollingInfo> PollForAllKeys()
        {
            return Elements.KeyboardKeys.Where(Input.GetKey).Select(k => new ControllerPollingInfo(ControllerType.Keyboard, 0, ControllerElementType.Button, (int)k, (int)k, k)).ToList();
        }

        internal override ControllerPollingInfo PollForFirstElement() { return PollForAllKeys().FirstOrDefault(); }

        public static bool IsModifierKey(KeyCode keyCode) { return KeyCodeToModifierKeyFlags(keyCode) != ModifierKeyFlags.None; }

        public static ModifierKeyFlags KeyCodeToModifierKeyFlags(KeyCode keyCode)
        {
            switch (keyCode)
            {
                case KeyCode.LeftControl: case KeyCode.RightControl: return ModifierKeyFlags.Control;
                case KeyCode.LeftAlt: case KeyCode.RightAlt: return ModifierKeyFlags.Alt;
                case KeyCode.LeftShift: case KeyCode.RightShift: return ModifierKeyFlags.Shift;
                default: return ModifierKeyFlags.None;
            }
        }

        internal static ModifierKeyFlags HeldModifiers()
        {
            var held = ModifierKeyFlags.None;
            foreach (var k in new[] { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftShift, KeyCode.RightShift })
                if (Input.GetKey(k)) held |= KeyCodeToModifierKeyFlags(k);
            return held;
        }
    }

    public sealed class Mouse : ControllerWithAxes
    {
        internal Mouse() : base(ControllerType.Mouse, 0, "Mouse") { }

        public override bool GetButton(int index) { return Input.GetMouseButton(index); }
        public override float GetAxis(int index) { return Input.GetAxisRaw(Elements.AxisName(ControllerType.Mouse, index)); }

        /// <summary>
        /// Only mouse buttons are polled, so moving the mouse or turning its wheel is never
        /// reported, while Rewired's PollForFirstElement also returns an active mouse axis.
        /// </summary>
        internal override ControllerPollingInfo PollForFirstElement()
        {
            for (int b = 0; b < Elements.MouseButtons; b++)
                if (GetButton(b)) return new ControllerPollingInfo(ControllerType.Mouse, 0, ControllerElementType.Button, Elements.MouseAxes + b, b, KeyCode.None);
            return default(ControllerPollingInfo);
        }
    }

    public struct ControllerPollingInfo
    {
        internal ControllerPollingInfo(ControllerType controllerType, int controllerId, ControllerElementType elementType, int elementIdentifierId, int elementIndex, KeyCode keyboardKey)
            : this()
        {
            success = true;
            this.controllerType = controllerType;
            this.controllerId = controllerId;
            this.elementType = elementType;
            this.elementIdentifierId = elementIdentifierId;
            this.elementIndex = elementIndex;
            this.keyboardKey = keyboardKey;
        }

        public bool success { get; private set; }
        public ControllerType controllerType { get; private set; }
        public int controllerId { get; private set; }
        public ControllerElementType elementType { get; private set; }
        public int elementIdentifierId { get; private set; }
        public int elementIndex { get; private set; }
        public KeyCode keyboardKey { get; private set; }
    }

    /// <summary>The elements of each controller: a keyboard key's identifier id is its KeyCode value; a mouse has
    /// the axes 0..2 (horizontal, vertical, wheel) and then its buttons.</summary>
    internal static class Elements
    {
        public const int MouseAxes = 3;
        public const int MouseButtons = 7;
        static readonly string[] s_MouseAxisNames = { "Mouse X", "Mouse Y", "Mouse ScrollWheel" };
        static readonly string[] s_MouseElementNames = { "Mouse Horizontal", "Mouse Vertical", "Mouse Wheel", "Left Mouse Button", "Right Mouse Button", "Mouse Button 3" };

        public static readonly KeyCode[] KeyboardKeys = ((KeyCode[])Enum.GetValues(typeof(KeyCode)))
            .Where(k => k != KeyCode.None && (k < KeyCode.Mouse0 || k > KeyCode.Mouse6)).ToArray();

        public static bool Exists(ControllerType type, int id)
        {
            if (type == ControllerType.Keyboard) return Array.IndexOf(KeyboardKeys, (KeyCode)id) >= 0;
            if (type == ControllerType.Mouse) return id >= 0 && id < MouseAxes + MouseButtons;
            return false;
        }

        public static KeyCode Key(ControllerType type, int id)
        {
            if (type == ControllerType.Keyboard) return (KeyCode)id;
            if (type == ControllerType.Mouse && id >= MouseAxes) return KeyCode.Mouse0 + (id - MouseAxes);
            return KeyCode.None;
        }

        public static string AxisName(ControllerType type, int id)
        {
            return type == ControllerType.Mouse && id >= 0 && id < MouseAxes ? s_MouseAxisNames[id] : "";
        }

        /// <summary>The element's name: a key's name in words ("Left Shift", "Keypad 1", "1" for Alpha1), or the mouse element's.</summary>
        public static string Name(ControllerType type, int id)
        {
            if (type == ControllerType.Mouse)
                return id < s_MouseElementNames.Length ? s_MouseElementNames[id] : "Mouse Button " + (id - MouseAxes + 1);
            var raw = ((KeyCode)id).ToString();
            if (raw.StartsWith("Alpha")) return raw.Substring(5);
            var sb = new StringBuilder();
            for (int i = 0; i < raw.Length; i++)
            {
                if (i > 0 && (char.IsUpper(raw[i]) || char.IsDigit(raw[i])) && char.IsLower(raw[i - 1])) sb.Append(' ');
                sb.Append(raw[i]);
            }
            return sb.ToString();
        }
    }
}
