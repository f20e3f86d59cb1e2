// Stand-ins for Rewired's controller maps (Rewired.ControllerMap, ActionElementMap and the conflict-check types):
// a map binds elements of one controller (keys, mouse buttons and axes) to actions, for one map category and
// layout; the bindings are read from the UnityEngine.Input stand-in.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
    public class ControllerMap
    {
        static int s_NextId;
        readonly List<ActionElementMap> m_Elements = new List<ActionElementMap>();

        public ControllerMap(ControllerType controllerType, int controllerId, int categoryId, int layoutId)
        {
            id = s_NextId++;
            this.controllerType = controllerType;
            this.controllerId = controllerId;
            this.categoryId = categoryId;
            this.layoutId = layoutId;
            enabled = true;
        }

        public int id { get; private set; }
        public ControllerType controllerType { get; private set; }
        public int controllerId { get; private set; }
        public int categoryId { get; private set; }
        public int layoutId { get; private set; }
        public bool enabled { get; set; }
        public IList<ActionElementMap> AllMaps { get { return m_Elements.AsReadOnly(); } }

        /// <summary>The element maps bound to the action, or null when none is.</summary>
        public ActionElementMap[] GetElementMapsWithAction(int actionId)
        {
            var found = m_Elements.Where(e => e.actionId == actionId).ToArray();
            return found.Length == 0 ? null : found;
        }

        public ActionElementMap GetFirstElementMapWithAction(int actionId) { return m_Elements.FirstOrDefault(e => e.actionId == actionId); }

        /// <summary>Binds a keyboard key (with modifier keys) to the action.</summary>
        public bool CreateElementMap(int actionId, Pole axisContribution, KeyCode keyCode, ModifierKeyFlags modifierKeyFlags)
        {
            if (controllerType != ControllerType.Keyboard || keyCode == KeyCode.None) return false;
            m_Elements.Add(new ActionElementMap(this, actionId, axisContribution, ControllerElementType.Button, (int)keyCode, AxisRange.Positive, false, keyCode, modifierKeyFlags));
            return true;
        }

        /// <summary>Binds an element of the controller (by its identifier id) to the action.</summary>
        public bool CreateElementMap(int actionId, Pole axisContribution, int elementIdentifierId, ControllerElementType elementType, AxisRange axisRange, bool invert)
        {
            if (!Elements.Exists(controllerType, elementIdentifierId)) return false;
            var key = controllerType == ControllerType.Keyboard ? (KeyCode)elementIdentifierId : KeyCode.None;
            m_Elements.Add(new ActionElementMap(this, actionId, axisContribution, elementType, elementIdentifierId, axisRange, invert, key, ModifierKeyFlags.None));
            return true;
        }

        public bool ReplaceElementMap(int elementMapId, int actionId, Pole axisContribution, KeyCode keyCode, ModifierKeyFlags modifierKeyFlags)
        {
            int at = m_Elements.FindIndex(e => e.id == elementMapId);
            if (at < 0 || !CreateElementMap(actionId, axisContribution, keyCode, modifierKeyFlags)) return false;
            Replace(at);
            return true;
        }

        public bool ReplaceElementMap(int elementMapId, int actionId, Pole axisContribution, int elementIdentifierId, ControllerElementType elementType, AxisRange axisRange, bool invert)
        {
            int at = m_Elements.FindIndex(e => e.id == elementMapId);
            if (at < 0 || !CreateElementMap(actionId, axisContribution, elementIdentifierId, elementType, axisRange, invert)) return false;
            Replace(at);
            return true;
        }

        /// <summary>Puts the element map just created in the place of the one at index at.</summary>
        void Replace(int at)
        {
            var created = m_Elements[m_Elements.Count - 1];
            m_Elements.RemoveAt(m_Elements.Count - 1);
            m_Elements[at] = created;
        }

        public bool DeleteElementMap(int elementMapId) { return m_Elements.RemoveAll(e => e.id == elementMapId) > 0; }
        public bool DeleteElementMapsWithAction(int actionId) { return m_Elements.RemoveAll(e => e.actionId == actionId) > 0; }

        internal ControllerMap Copy()
        {
            var copy = new ControllerMap(controllerType, controllerId, categoryId, layoutId) { enabled = enabled };
            foreach (var e in m_Elements)
                copy.m_Elements.Add(new ActionElementMap(copy, e.actionId, e.axisContribution, e.elementType, e.elementIdentifierId, e.axisRange, e.invert, e.keyCode, e.modifierKeyFlags));
            return copy;
        }

        internal void AddElement(ActionElementMap e) { m_Elements.Add(e); }
    }

    public class ActionElementMap
    {
        static int s_NextId;

        internal ActionElementMap(ControllerMap map, int actionId, Pole axisContribution, ControllerElementType elementType, int elementIdentifierId,
            AxisRange axisRange, bool invert, KeyCode keyCode, ModifierKeyFlags modifierKeyFlags)
        {
            id = s_NextId++;
            controllerMap = map;
            this.actionId = actionId;
            this.axisContribution = axisContribution;
            this.elementType = elementType;
            this.elementIdentifierId = elementIdentifierId;
            this.axisRange = axisRange;
            this.invert = invert;
            this.keyCode = keyCode;
            this.modifierKeyFlags = modifierKeyFlags;
        }

        public int id { get; private set; }
        public ControllerMap controllerMap { get; private set; }
        public int actionId { get; private set; }
        public Pole axisContribution { get; private set; }
        public ControllerElementType elementType { get; private set; }
        public int elementIdentifierId { get; private set; }
        public AxisRange axisRange { get; private set; }
        public bool invert { get; private set; }
        public KeyCode keyCode { get; private set; }
        public KeyboardKeyCode keyboardKeyCode { get { return (KeyboardKeyCode)(int)keyCode; } }
        public ModifierKeyFlags modifierKeyFlags { get; private set; }
        public string elementIdentifierName { get { return Elements.Name(controllerMap.controllerType, elementIdentifierId); } }

        /// <summary>The key (keyboard key or mouse button) this element is, or None for an axis.</summary>
        internal KeyCode Key { get { return Elements.Key(controllerMap.controllerType, elementIdentifierId); } }

        internal bool ModifiersHeld { get { return (Keyboard.HeldModifiers() & modifierKeyFlags) == modifierKeyFlags; } }

        /// <summary>What the element gives the action now: -1..1 (keys and buttons give their pole's sign).</summary>
        internal float Value()
        {
            float v;
            if (Key != KeyCode.None) v = Input.GetKey(Key) && ModifiersHeld ? 1f : 0f;
            else
            {
                v = Input.GetAxisRaw(Elements.AxisName(controllerMap.controllerType, elementIdentifierId));
                if (axisRange == AxisRange.Positive) v = Mathf.Max(v, 0f);
                else if (axisRange == AxisRange.Negative) v = -Mathf.Min(v, 0f);
            }
            if (invert) v = -v;
            return axisContribution == Pole.Negative ? -v : v;
        }

        /// <summary>Whether this element sits on the same key or element as the conflict check names.</summary>
        internal bool SameElement(ElementAssignmentConflictCheck check)
        {
            if (controllerMap.controllerType == ControllerType.Keyboard) return keyCode == check.keyboardKey && modifierKeyFlags == check.modifierKeyFlags;
            return elementType == check.elementType && elementIdentifierId == check.elementIdentifierId;
        }

        public override string ToString() { return elementIdentifierName + " -> action " + actionId + (axisContribution == Pole.Negative ? " (-)" : ""); }
    }

    public struct ElementAssignmentConflictCheck
    {
        public ElementAssignmentConflictCheck(int playerId, ControllerType controllerType, int controllerId, int controllerMapId, ControllerElementType elementType,
            int elementIdentifierId, AxisRange axisRange, KeyCode keyboardKey, ModifierKeyFlags modifierKeyFlags, int actionId, Pole axisContribution, bool invert) : this()
        {
            this.playerId = playerId;
            this.controllerType = controllerType;
            this.controllerId = controllerId;
            this.controllerMapId = controllerMapId;
            this.elementType = elementType;
            this.elementIdentifierId = elementIdentifierId;
            this.axisRange = axisRange;
            this.keyboardKey = keyboardKey;
            this.modifierKeyFlags = modifierKeyFlags;
            this.actionId = actionId;
            this.axisContribution = axisContribution;
            this.invert = invert;
        }

        public ElementAssignmentConflictCheck(int playerId, ControllerType controllerType, int controllerId, int controllerMapId, KeyCode keyboardKey,
            ModifierKeyFlags modifierKeyFlags, int actionId, Pole axisContribution)
            : this(playerId, controllerType, controllerId, controllerMapId, ControllerElementType.Button, (int)keyboardKey, AxisRange.Positive, keyboardKey,
                modifierKeyFlags, actionId, axisContribution, false)
        {
        }

        public int playerId { get; private set; }
        public ControllerType controllerType { get; private set; }
        public int controllerId { get; private set; }
        public int controllerMapId { get; private set; }
        public ControllerElementType elementType { get; private set; }
        public int elementIdentifierId { get; private set; }
        public AxisRange axisRange { get; private set; }
        public KeyCode keyboardKey { get; private set; }
        public ModifierKeyFlags modifierKeyFlags { get; private set; }
        public int actionId { get; private set; }
        public Pole axisContribution { get; private set; }
        public bool invert { get; private set; }
    }

    public struct ElementAssignmentConflictInfo
    {
        internal ElementAssignmentConflictInfo(ActionElementMap conflicting) : this()
        {
            elementMapId = conflicting.id;
            actionId = conflicting.actionId;
            controllerMapId = conflicting.controllerMap.id;
        }

        public int elementMapId { get; private set; }
        public int actionId { get; private set; }
        public int controllerMapId { get; private set; }
    }
}
