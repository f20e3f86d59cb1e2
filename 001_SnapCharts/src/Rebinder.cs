/*
 * Base for device-specific rebinders. It holds a binding description, the action it names, and the
 * list of controller maps that subclasses build through FindMaps. Callers start with StartPolling,
 * run PollForRebind until IsPollingComplete is true, and can collect extra time through
 * ClaimPollingTimeExtensions. The description, clearing and conflict helpers all look the action's
 * element map up per map with FindBindingForCurrentAction, matching on the target pole.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rewired;
using Rewired.Integration.UnityUI;
using System.Linq;

abstract class Rebinder
{
	/// <summary>
	/// Names what to rebind: controller type, allowed layouts, map category, action, and axis pole.
	/// </summary>
	public class BindingInfo
	{
		public ControllerType Controller;
		public int[] LayoutIds;
		public int CategoryId;
		public int ActionId;
		public Pole TargetAxisContribution;
		public bool isAlt;

		public bool HasLayoutId(int layoutId)
		{
			// A null layout list matches no layout.
			return LayoutIds != null && LayoutIds.Contains(layoutId);
		}
	}

	protected BindingInfo Binding;
	public InputAction ActionToRebind { get; private set; }
	public bool isAlt { get { return Binding.isAlt; } }
	/// <summary>
	/// Grows through ExtendPollingTimeBy and is reset by StartPolling and by
	/// ClaimPollingTimeExtensions.
	/// </summary>
	private float pollingTimeExtensions;

	protected virtual string DescriptionPrefix { get { return string.Empty; } }

	public abstract Rewired.ControllerType ControllerType { get; }

	public abstract IEnumerator PollForRebind();

	protected abstract List<ControllerMap> FindMaps();

	public void RefreshMap()
	{
		MapsContainingBinding = FindMaps();
	}

	/// <summary>
	/// Button actions use their name. Axis actions use the descriptive name for the pole this
	/// binding targets.
	/// </summary>
	public string GetActionDescription()
	{
		if (ActionToRebind.type == InputActionType.Button)
		{
			return ActionToRebind.name;
		}
		else if (Binding.TargetAxisContribution == Pole.Positive)
		{
			return ActionToRebind.positiveDescriptiveName;
		}
		else
		{
			return ActionToRebind.negativeDescriptiveName;
		}
	}
	
	/// <summary>
	/// Only the first map is consulted. Returns null when there are no maps or no element map for
	/// this action and pole.
	/// </summary>
	public string GetBindingDescription()
	{
		if (MapsContainingBinding == null || MapsContainingBinding.Count == 0)
		{
			return null;
		}

		ControllerMap map = MapsContainingBinding.FirstOrDefault();
		ActionElementMap binding = FindBindingForCurrentAction(map);

		if (binding == null)
		{
			return null;
		}
		else
		{
			return TextMachine.GetControlDescription(DescriptionPrefix + binding.elementIdentifierName);
		}
	}

	public void ClearBinding()
	{
		if (MapsContainingBinding != null)
		{
			foreach (ControllerMap map in MapsContainingBinding)
			{
				if (map != null)
				{
					ActionElementMap binding = FindBindingForCurrentAction(map);
					if (binding != null)
					{
						map.DeleteElementMap(binding.id);
					}
				}
			}

			// After this, GetBindingDescription returns null until RefreshMap rebuilds the list.
			MapsContainingBinding.Clear();
		}

		// Fires even when there was no map list to clear.
		InputManager.Instance.OnReboundControls();
	}

	public virtual void StartPolling()
	{
		UICoreFocusManager.IgnoreAllEvents = true;
		RewiredStandaloneInputModule.IgnoreAllEvents = true;
		pollingTimeExtensions = 0;
		IsPollingComplete = false;
	}

	public virtual void StopPolling()
	{
		UICoreFocusManager.IgnoreAllEvents = false;
		RewiredStandaloneInputModule.IgnoreAllEvents = false;
		IsPollingComplete = true;
	}

	protected void ExtendPollingTimeBy(float extensionTime)
	{
		pollingTimeExtensions += extensionTime;
	}

	/// <summary>
	/// Hands over the accumulated time and zeroes it. After two ExtendPollingTimeBy(1) calls it
	/// returns 2, and the next call returns 0.
	/// </summary>
	public float ClaimPollingTimeExtensions()
	{
		float output = pollingTimeExtensions;
		pollingTimeExtensions = 0.0f;
		return output;
	}

	public bool IsPollingComplete { get; protected set; }
	public InputAction VoidedAction { get; protected set; }

	protected List<ControllerMap> MapsContainingBinding { get; set; }
	protected Rewired.Player Player { get; private set; }

	/// <summary>
	/// RefreshMap runs the subclass FindMaps during base construction. FindMaps may therefore rely
	/// only on Binding, ActionToRebind and Player, which are set before it runs.
	/// </summary>
	protected Rebinder(BindingInfo bindingInfo)
	{
		Binding = bindingInfo;
		ActionToRebind = ReInput.mapping.GetAction(bindingInfo.ActionId);
		Init(bindingInfo.TargetAxisContribution);
	}

	/// <summary>
	/// For each conflict, searches every element map in all of the player's maps for a matching id.
	/// It skips the element map this action already holds in its first map and posts a chat notice
	/// for each hit. Returns the last matching action, or null.
	/// </summary>
	protected InputAction FindConflictingAction(IEnumerable<ElementAssignmentConflictInfo> conflicts)
	{
		var allMaps = Player.controllers.maps.GetAllMaps();
		var bindingForThisAction = FindBindingForCurrentAction(MapsContainingBinding.FirstOrDefault());
		InputAction conflictingAction = null;

		// Search all control maps
		foreach (var conflict in conflicts)
		{
			foreach (var map in allMaps)
			{
				foreach (var action in map.AllMaps)
				{
					if (action.id != conflict.elementMapId) continue;
					if (bindingForThisAction != null && bindingForThisAction.id == action.id) continue;

					var conflictingInputAction = ReInput.mapping.GetAction(action.actionId);
					// The conflicting action is described the same way as GetActionDescription,
					// using the pole of the conflicting element map.
					var conflictingActionName = TextMachine.GetActionDescription(conflictingInputAction.type == InputActionType.Button ? conflictingInputAction.name : action.axisContribution == Pole.Positive ? conflictingInputAction.positiveDescriptiveName : conflictingInputAction.negativeDescriptiveName);
					
					var keyName = TextMachine.GetControlDescription(DescriptionPrefix + action.elementIdentifierName);
					var notification = string.Format(TextMachine.GetUI("options_bind_unbound", false), keyName, conflictingActionName);
					if (ChatPanel.Instance != null)
						ChatPanel.Instance.AddText(notification, UnityEngine.Color.yellow);

					conflictingAction = conflictingInputAction;
				}
			}
		}

		return conflictingAction;
	}

	/// <summary>
	/// Returns the first element map in the map for this action whose pole matches the target.
	/// Returns null for a null map, a null action or no match.
	/// </summary>
	protected Rewired.ActionElementMap FindBindingForCurrentAction(Rewired.ControllerMap map)
	{
		if (map == null || ActionToRebind == null)
		{
			return null;
		}

		var maps = map.GetElementMapsWithAction(ActionToRebind.id);
		if (maps != null && maps.Length > 0)
		{
			foreach (var binding in maps)
			{
				if (binding.axisContribution == Binding.TargetAxisContribution)
				{
					return binding;
				}
			}
		}

		return null;
	}

	private void Init(Pole axisPoleToRebind)
	{
		// Player must be set before RefreshMap because the subclass FindMaps queries Player.
		Player = Rewired.ReInput.players.GetPlayer(0);
		RefreshMap();
	}
}
