/*
 * Adjusts Rewired input mappings: temporarily enables or disables a player's maps and puts them
 * back, adds a keyboard binding for an action, and builds a display name for an action's current
 * binding. TryGentleBind adds a binding only when the action has none and the key does not
 * conflict. During that conflict check it uses the store-and-restore pair so that only maps of the
 * requested layout are enabled. FindActiveBindingName tries fixed button text first, then the
 * current controller's maps, then the keyboard's maps.
 */
using Rewired;
using VeldeNia.Common;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class RewiredExtensions {
    /// <summary>
    /// Records each map's enabled flag under its map id before overwriting it with funEnabled. The
    /// returned dictionary is the input RestoreMapEnableState needs.
    /// </summary>
    public static Dictionary<int, bool> StoreAndChangeMapEnableState(this Player player, ControllerType controllerType, System.Func<ControllerMap, bool> funEnabled) {
        var enabledMap = new Dictionary<int, bool>();
        var maps = player.controllers.maps.GetAllMaps(controllerType);
        foreach(var map in maps) {
            enabledMap[map.id] = map.enabled;
            map.enabled = funEnabled(map);
        }

        return enabledMap;
    }

    public static void RestoreMapEnableState(this Player player, ControllerType controllerType, Dictionary<int, bool> enabledStateMap) {
        var maps = player.controllers.maps.GetAllMaps(controllerType);
        foreach(var map in maps) {
            // Every map present now must have been recorded by StoreAndChangeMapEnableState, since
            // the dictionary indexer throws for an id that was never stored.
            map.enabled = enabledStateMap[map.id];
        }
    }

    public static void TryGentleBind(int actionID, KeyCode newKey, string layout) {
        var action = ReInput.mapping.GetAction(actionID);
        var category = InputManager.Instance.GetMapCategoryOfAction(action);
        var player = ReInput.players.GetPlayer(0);
        var lid = ReInput.mapping.GetLayoutId(ControllerType.Keyboard, layout);
        // The same value 0 goes to GetMap and to the conflict check, so both address the same
        // keyboard map.
        var boardLayout = 0;
        var map = player.controllers.maps.GetMap(ControllerType.Keyboard, boardLayout, category, lid);
        var bindings = map.GetElementMapsWithAction(actionID);
        // Any existing element map for the action ends the attempt, and the existing binding is
        // logged but left unchanged.
        if (bindings != null && bindings.Length > 0) {
            Jot.Out("already have binding for action", action.name, bindings.Length, string.Join(",", bindings.Select(elementMap => elementMap.ToString()).ToArray()));
            return;
        }
        Jot.Out("creating binding for action", action.name);
        // Only maps whose layout id matches the requested layout stay enabled during the conflict
        // check. The previous states are restored right after it, before either return path.
        var enabledMap = player.StoreAndChangeMapEnableState(ControllerType.Keyboard, (mp => lid == mp.layoutId));
        var conflictCheck = new ElementAssignmentConflictCheck(player.id, ControllerType.Keyboard, boardLayout, map.id, newKey, default(ModifierKeyFlags), action.id, default(Pole));
        var doesConflict = ReInput.controllers.conflictChecking.DoesElementAssignmentConflict(conflictCheck, true);
        player.RestoreMapEnableState(ControllerType.Keyboard, enabledMap);
        if (doesConflict) {
            // We like this behavior (not rebinding if existing bind exists)
            // But it feels bad for new players, so let's learn a little while first.
            Jot.Out("already have binding for key", newKey, "when binding action", action.name);
            return;
        }
        // Binds newKey with no modifier keys to the positive pole of the action in the chosen
        // layout's map.
        map.CreateElementMap(actionID, Pole.Positive, newKey, default(ModifierKeyFlags));
    }

    public static string FindActiveBindingName(this InputAction action)
    {
        var inputManager = InputManager.Instance;

        // Some classes of action can have non-bindable keys like Backspace;
        // we should use those first.
        var buttonText = TextMachine.GetButtonTextFromActionId(action.id, action.type == InputActionType.Axis);
        if (!string.IsNullOrEmpty(buttonText)) {
            return buttonText;
        }

        var actionCategory = inputManager.GetMapCategoryOfAction(action);
        var player = ReInput.players.GetPlayer(0);
        var controllerType = inputManager.GetCurrentController();
        // The current controller is tried first, and the keyboard is the fallback when that finds
        // nothing. So an action with no pad binding still shows its keyboard name.
        var name = FindBindingName(action.id, actionCategory, controllerType, player.controllers.maps);
        if (string.IsNullOrEmpty(name))
        {
            name = FindBindingName(action.id, actionCategory, ControllerType.Keyboard, player.controllers.maps);
        }
        return name;
    }

    private static string FindBindingName(int actionID, int actionMapCategory, ControllerType sourceType, Player.ControllerHelper.MapHelper maps)
    {
        IEnumerable<ControllerMap> mapsInCategory = maps.GetAllMapsInCategory(actionMapCategory, sourceType);
        // Picks the first map in the category that has any element mapped to the action, in the
        // order GetAllMapsInCategory returns them.
        var map = mapsInCategory.FirstOrDefault(m => m.GetFirstElementMapWithAction(actionID) != null);
        if (map == null)
        {
            return null;
        }

        var mapWithAction = map.GetFirstElementMapWithAction(actionID);
        if (mapWithAction == null)
        {
            return null;
        }

        // Joystick element names get a "pad " prefix before lookup, so they resolve to different
        // descriptions than keyboard names.
        var prefix = sourceType == ControllerType.Joystick ? "pad " : string.Empty;
        return TextMachine.GetControlDescription(prefix + mapWithAction.elementIdentifierName);
    }
}
