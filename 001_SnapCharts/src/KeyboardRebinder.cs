using System;
using System.Collections;
using System.Collections.Generic;
using Rewired;
using System.Linq;

class KeyboardRebinder : Rebinder
{
    private ControllerPollingInfo firstModKey;
    /// <summary>
    /// Modifiers pressed so far accumulate across frames until a regular key arrives. StartPolling
    /// resets them.
    /// </summary>
    private ModifierKeyFlags modFlags;

	public KeyboardRebinder(BindingInfo bindingInfo) : base(bindingInfo) { }

	public override ControllerType ControllerType { get { return ControllerType.Keyboard; } }

	protected override List<ControllerMap> FindMaps()
	{
		int keyboardControllerID = 0;//doesn't matter for Keyboard
		return Binding.LayoutIds.Select(layoutId => Player.controllers.maps.GetMap(ControllerType, keyboardControllerID, Binding.CategoryId, layoutId)).ToList();
	}

	public override void StartPolling()
	{
		base.StartPolling();
        firstModKey = default(ControllerPollingInfo);
        modFlags = ModifierKeyFlags.None;
	}

    public override IEnumerator PollForRebind()
	{
		var keyboard = Rewired.ReInput.controllers.Keyboard;
		var presses = keyboard.PollForAllKeys();


		foreach (var press in presses)
		{
            UnityEngine.KeyCode key = press.keyboardKey;
            // AltGr is ignored and never becomes a binding or a modifier.
            if (key == UnityEngine.KeyCode.AltGr)
			{
				continue;
			}
            else if (Keyboard.IsModifierKey(key))
            {
                if(firstModKey.keyboardKey == UnityEngine.KeyCode.None)
                    firstModKey = press;

                var newModFlags = modFlags | Keyboard.KeyCodeToModifierKeyFlags(key);
                if(newModFlags != modFlags)
                {
                    modFlags = newModFlags;
                    // extend our polling time when a new modifier has been pressed
                    ExtendPollingTimeBy(1);
                }
            }
            else
			{
                // It's a regular button. Take that as our binding for this action.
                if (key == UnityEngine.KeyCode.F1 || key == UnityEngine.KeyCode.Escape)
                {
                    var notification = string.Format(TextMachine.GetUI("options_bind_reserved_key", false));
                    if (ChatPanel.Instance != null)
                        ChatPanel.Instance.AddText(notification, UnityEngine.Color.yellow);
                }
                else
                {
                    VoidedAction = CommitRebinding(key, modFlags);
                }

                while (keyboard.GetKey(key))
				{
					yield return null;
				}
				UICoreFocusManager.IgnoreAllEvents = false;
				Rewired.Integration.UnityUI.RewiredStandaloneInputModule.IgnoreAllEvents = false;
				IsPollingComplete = true; 
				break;
			}
		}

        // Special case for a keyboard modifier key being rebound by itself (for instance Control on it's own)
        // Detect this case by checking that there are no presses, but a modifier key exists...because that key came through in the form of a modifier instead of regular button
        if (presses.Count() == 0 && firstModKey.keyboardKey != UnityEngine.KeyCode.None)
        {
            VoidedAction = CommitRebinding(firstModKey.keyboardKey, ModifierKeyFlags.None);
            UICoreFocusManager.IgnoreAllEvents = false;
            Rewired.Integration.UnityUI.RewiredStandaloneInputModule.IgnoreAllEvents = false;
            IsPollingComplete = true;
        }
	}

	/// <summary>
	/// Same conflict removal and per-map write as the gamepad version, but with a key code and
	/// modifier flags. The maps must be non-empty, or First throws.
	/// </summary>
	private InputAction CommitRebinding(UnityEngine.KeyCode newKey, ModifierKeyFlags mods)
	{
		int actionMapId = 0; // The unique ID of the element map. Not needed. Just use 0.
		bool allowElementOverwrite = false;

		// Assignment conflict check to see if the action is already mapped
		var conflictCheckOptions = new ElementAssignmentConflictCheck(
			actionMapId,
			Rewired.ControllerType.Keyboard,
			0, //This value doesn't matter, since we're not checking for specific controller conflicts
			MapsContainingBinding.First().id, //Since we're using categories, every map should contain the same actions - no need to repeat conflict check for each one
			newKey,
			mods,
			ActionToRebind.id,
			Binding.TargetAxisContribution
			);

		bool arg_ignoreDisabledControllerMapsInConflictCheck = true;
		Player player = Rewired.ReInput.players.GetPlayer(0);

		Dictionary<int, bool> enableStates = player.StoreAndChangeMapEnableState(ControllerType, (map) => Binding.HasLayoutId(map.layoutId));
		Rewired.ReInput.ControllerHelper.ConflictCheckingHelper helper = ReInput.controllers.conflictChecking;
		InputAction conflictingAction = FindConflictingAction(helper.ElementAssignmentConflicts(conflictCheckOptions, arg_ignoreDisabledControllerMapsInConflictCheck));
		helper.RemoveElementAssignmentConflicts(conflictCheckOptions, arg_ignoreDisabledControllerMapsInConflictCheck);
		player.RestoreMapEnableState(ControllerType, enableStates);

		// Apply the binding to every map in the category
		foreach (var map in MapsContainingBinding)
        {
			var existingBinding = FindBindingForCurrentAction(map);
			if (existingBinding == null)
			{
				map.CreateElementMap(
					ActionToRebind.id,
					Binding.TargetAxisContribution,
					newKey,
					mods);
			}
			else
			{
				map.ReplaceElementMap(
					existingBinding.id,
					ActionToRebind.id,
					Binding.TargetAxisContribution,
					newKey,
					mods);
			}
        }

        InputManager.Instance.OnReboundControls();

		return conflictingAction;
    }
}
