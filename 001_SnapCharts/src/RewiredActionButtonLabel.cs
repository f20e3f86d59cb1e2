/*
 * Shows an action's name and its current binding in brackets. The labels are refreshed on enable
 * and on each TextMachine refresh event. The handler is removed on disable.
 */
using UnityEngine;
using UnityEngine.UI;
using Rewired;

public class RewiredActionButtonLabel : MonoBehaviour
{
	[SerializeField]
	private string actionName;
	[SerializeField]
	private Text nameLabel;
	[SerializeField]
	private Text shortcutLabel;
	[SerializeField]
	private string textMachineBindingOverride;

	void OnEnable()
	{
		UpdateDisplay();
		TextMachine.RefreshNecessary += UpdateDisplay;
	}

	void OnDisable()
	{
		TextMachine.RefreshNecessary -= UpdateDisplay;
	}

	/// <summary>
	/// Sets an action tag override, so the shortcut is resolved through TextMachine instead of
	/// through the active binding.
	/// </summary>
	public void SetByActionId(int id)
	{
		InputAction action = ReInput.mapping.GetAction(id);
		this.actionName = action.name;
		this.textMachineBindingOverride = string.Format("<action:{0}>", id);
		UpdateDisplay();
	}

	private void UpdateDisplay()
	{
		InputAction action = ReInput.mapping.GetAction(actionName);

		// Filled only while empty, so text already on the name label is kept.
		if (nameLabel != null && nameLabel.text == string.Empty)
		{
			nameLabel.text = TextMachine.GetActionDescription(action.name);
		}

		if (!string.IsNullOrEmpty(textMachineBindingOverride))
		{
			string overrideLabel = TextMachine.ReplaceInputActions(textMachineBindingOverride);

			// A single character is upper-cased, so "q" is shown as "[Q]".
			if (overrideLabel != null && overrideLabel.Length == 1)
			{
				overrideLabel = overrideLabel.ToUpper();
			}

			shortcutLabel.text = "[" + overrideLabel + "]";
		}
		else
		{
			string name = action.FindActiveBindingName();
			// With no active binding the shortcut label is cleared.
			shortcutLabel.text = name != null ? "[" + name + "]" : string.Empty;
		}
	}
}
