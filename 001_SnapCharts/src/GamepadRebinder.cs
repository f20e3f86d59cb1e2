/*
 * Rebinds one action to a joystick element, and to a mouse element through MouseRebinder.
 * PollForRebind takes the first element pressed on any controller of this type and passes it
 * through FilterPollingInfo. It then collects that controller's maps for the binding's layouts and
 * calls CommitRebinding. Last, it waits for the element to be released, re-enables UI events and
 * sets IsPollingComplete. CommitRebinding clears conflicting assignments, writes the new element
 * map into every collected map, and returns the displaced action, which is stored as VoidedAction.
 */
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Rewired;
using Rewired.Integration.UnityUI;
using VeldeNia.Common;

class GamepadRebinder : Rebinder
{
	public GamepadRebinder(BindingInfo bindingInfo) : base(bindingInfo) { }

	public override ControllerType ControllerType { get { return ControllerType.Joystick; } }
	/// <summary>
	/// Put in front of element names when Rebinder looks up control descriptions.
	/// </summary>
	protected override string DescriptionPrefix { get { return "pad "; } }

	protected override List<ControllerMap> FindMaps()
	{
		// Keeps only maps in the category that return an element-map array for the action and
		// whose layout belongs to the binding.
		var allMapsInCategory = Player.controllers.maps.GetAllMapsInCategory(Binding.CategoryId, ControllerType);
		return allMapsInCategory.Where(map => map.GetElementMapsWithAction(ActionToRebind.id) != null && Binding.HasLayoutId(map.layoutId)).ToList();
	}

	/// <summary>
	/// Hook for subclasses. Returning false ends PollForRebind with nothing committed and
	/// IsPollingComplete unchanged.
	/// </summary>
	protected virtual bool FilterPollingInfo(Rewired.ControllerPollingInfo controllerPoll)
	{
		// Joysticks require no filter
		return true;
	}
	
	public override IEnumerator PollForRebind()
	{
		// Checks a single moment. If nothing is pressed, the coroutine ends without changing any
		// state.
		var controllerPoll = Player.controllers.polling.PollAllControllersOfTypeForFirstElement(ControllerType);

		if (!controllerPoll.success) yield break;
		if (!FilterPollingInfo(controllerPoll)) yield break;

		var controller = Player.controllers.GetController(ControllerType, controllerPoll.controllerId);

		// One map per layout id, looked up for the controller that was actually pressed. GetMap
		// can give null for a layout that controller lacks, and the next line drops those entries.
		MapsContainingBinding = Binding.LayoutIds.Select(layoutId => Player.controllers.maps.GetMap(ControllerType, controllerPoll.controllerId, Binding.CategoryId, layoutId)).ToList();
		MapsContainingBinding = MapsContainingBinding.Where(map => map != null).ToList();

		if (MapsContainingBinding == null || MapsContainingBinding.Count == 0)
			yield break;

		
		// The sign of the reading picks the axis range in CommitRebinding. Buttons use 1.0f and so
		// bind as Positive. A stick pushed left that reads -0.8 binds as Negative.
		float axisRead = controllerPoll.elementType == ControllerElementType.Axis ? ((Rewired.ControllerWithAxes)controller).GetAxis(controllerPoll.elementIndex) : 1.0f;
		VoidedAction = CommitRebinding(controllerPoll.elementIdentifierId, controllerPoll.elementType, controllerPoll.controllerId, axisRead);

		// Holds the coroutine until release so the same press does not reach the UI once events
		// are re-enabled.
		if (controllerPoll.elementType == ControllerElementType.Button)
		{
			while (controller.GetButton(controllerPoll.elementIndex))
			{
				yield return null;
			}
		}
		else if (controllerPoll.elementType == ControllerElementType.Axis)
		{
			ControllerWithAxes axisController = (ControllerWithAxes)controller;
			// An axis counts as released once its magnitude falls below 0.01.
			while (UnityEngine.Mathf.Abs(axisController.GetAxis(controllerPoll.elementIndex)) >= 0.01f)
			{
				yield return null;
			}
		}

		// Undoes the event blocking that StartPolling set.
		UICoreFocusManager.IgnoreAllEvents = false;
		RewiredStandaloneInputModule.IgnoreAllEvents = false;
		IsPollingComplete = true;
	}

	private InputAction CommitRebinding(int elementIdentifierIdToBind, Rewired.ControllerElementType bindingElementType, int controllerID, float axisRead)
	{
		// Without maps or an action there is nothing to bind to. The details are reported and null
		// is returned, so no action is voided.
		if (MapsContainingBinding == null || MapsContainingBinding.Count == 0 || ActionToRebind == null)
		{
			string debugString = string.Format("act:{0} map:{1}", ActionToRebind != null ? ActionToRebind.ToString() : "NULL", MapsContainingBinding != null ? MapsContainingBinding.ToString() : "NULL");
			ErrorTrackingIntegration.LogError("null in gamepad rebinding", debugString);
			return null;
		}

		// A reading of exactly 0 is not greater than zero, so it falls to Negative.
		AxisRange axisRange = axisRead > 0.0f ? AxisRange.Positive : AxisRange.Negative;
		
		int actionMapId = 0; // The unique ID of the element map. Not needed. Just use 0.
		bool allowElementOverwrite = false;

		// Assignment conflict check to see if the action is already mapped
		var conflictCheckOptions = new ElementAssignmentConflictCheck(
			actionMapId,
			ControllerType,
			controllerID, //This value doesn't matter, since we're turning off specific controller conflict checks
			MapsContainingBinding.First().id, //Since we're using categories, every map should contain the same actions - no need to repeat conflict check for each one
			bindingElementType,
			elementIdentifierIdToBind,
			axisRange,
			UnityEngine.KeyCode.None,
			ModifierKeyFlags.None,
			ActionToRebind.id,
			Binding.TargetAxisContribution,
			allowElementOverwrite
			);

		bool arg_ignoreDisabledControllerMapsInConflictCheck = true;
		Player player = Rewired.ReInput.players.GetPlayer(0);

		// Changes the enable state of this controller type's maps according to whether their
		// layout is in the binding. The returned states are handed back after the conflict check,
		// so the player's map setup comes out unchanged.
		Dictionary<int, bool> enableStates = player.StoreAndChangeMapEnableState(ControllerType, (map) => Binding.HasLayoutId(map.layoutId));
		Rewired.ReInput.ControllerHelper.ConflictCheckingHelper helper = ReInput.controllers.conflictChecking;
		// Conflicts must be read before the next line removes them, or FindConflictingAction would
		// see none and nothing would be reported.
		InputAction conflictingAction = FindConflictingAction(helper.ElementAssignmentConflicts(conflictCheckOptions, arg_ignoreDisabledControllerMapsInConflictCheck));
		helper.RemoveElementAssignmentConflicts(conflictCheckOptions, arg_ignoreDisabledControllerMapsInConflictCheck);
		player.RestoreMapEnableState(ControllerType, enableStates);

		// count is the number of maps tried and boundCount the number that accepted the element,
		// so a partial failure can be detected.
		int count = 0;
		int boundCount = 0;
		// Apply the binding to every map in the category
		foreach (var map in MapsContainingBinding)
		{
			bool commitSuccessful = false;
			var existingBinding = FindBindingForCurrentAction(map);
			if (existingBinding == null)
			{
				commitSuccessful = map.CreateElementMap(
					ActionToRebind.id,
					Binding.TargetAxisContribution,
					elementIdentifierIdToBind,
					bindingElementType,
					axisRange,
					allowElementOverwrite);
			}
			else
			{
				// Replacing keeps one element map per action and pole in each map instead of
				// adding a second one.
				commitSuccessful = map.ReplaceElementMap(
					existingBinding.id,
					ActionToRebind.id,
					Binding.TargetAxisContribution,
					elementIdentifierIdToBind,
					bindingElementType,
					axisRange,
					allowElementOverwrite);
			}

			if (commitSuccessful)
			{
				boundCount++;
			}

			count++;
		}

		// Warns when at least one map rejected the new element map.
		if (boundCount < count)
		{
			Jot.Warn("Failed to commit binding.", "ElementId", elementIdentifierIdToBind, "Type", bindingElementType, "ControllerId", controllerID, "Axis", axisRead);
		}
		
		// Called once, after every map has been updated.
		InputManager.Instance.OnReboundControls();
		
		return conflictingAction;
	}
}
