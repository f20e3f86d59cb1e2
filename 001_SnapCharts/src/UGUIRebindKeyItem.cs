/*
 * Shows one input action's title and current binding in an options list row, and runs an
 * interactive rebind for that action through a Rebinder. Setup stores the rebinder, the parent
 * menu and the entry id, then fills the labels. Rebind starts a coroutine that waits for held
 * buttons to be released, polls the rebinder until it completes or a timeout passes, and then
 * refreshes the key label. Any global rebind event makes every enabled row re-read its map.
 * Disabling a row in the middle of a rebind stops polling and restores its label.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using Rewired;

class UGUIRebindKeyItem : UGUIBase
{
	[SerializeField]
	private Text titleLabel;
	[SerializeField]
	private Text keyLabel;
	[SerializeField]
	private Text modifierLabel;
	[SerializeField]
	private float timeout = 3f;

	private bool isRebinding;
	private UGUIOptionsMenu parent;
	private string entryId;
	private Rebinder actionRebinder;

	public void SetupKeyboardButton(int index, Rebinder rebinder, Action<UGUIEvent, int> cb, UGUIOptionsMenu parent, string entryId)
	{
		Setup(index, cb);

		this.parent = parent;
		this.actionRebinder = rebinder;
		this.entryId = entryId;

		// Alternate bindings are wrapped in an indent prefix and a flag suffix, so they read
		// differently from the primary row.
		if (rebinder.isAlt)
		{
			titleLabel.text = TextMachine.GetUI("options_menu_keyboard_controls_alt_indent") +
				TextMachine.GetActionDescription(rebinder.GetActionDescription()) +
				TextMachine.GetUI("options_menu_keyboard_controls_alt_flag");
		}
		else
		{
			titleLabel.text = TextMachine.GetActionDescription(rebinder.GetActionDescription());
		}

		modifierLabel.gameObject.SetActive(false);

		RefreshKeyLabelFromBinding();
	}

	public void Rebind()
	{
		// The flag stops a second polling coroutine from starting while one is still running.
		if (!isRebinding)
		{
			StartCoroutine(Rebinder());
		}
	}

	public void Unbind()
	{
		actionRebinder.ClearBinding();
	}

	public int CurrentActionID
	{
		get { return actionRebinder.ActionToRebind.id; }
	}

	private void OnEnable()
	{
		InputManager.Instance.ControlsRebound += OnAnyRebind;
	}

	private void OnDisable()
	{
		InputManager.Instance.ControlsRebound -= OnAnyRebind;
		// Without this the rebinder would keep polling after the row is hidden, and the key label
		// would be left showing the placeholder.
		if (isRebinding)
		{
			StopAllCoroutines();
			actionRebinder.StopPolling();
			isRebinding = false;
			RefreshKeyLabelFromBinding();
		}
	}

	private IEnumerator Rebinder()
	{
		isRebinding = true;
		keyLabel.text = "...";

		var player = ReInput.players.GetPlayer(0);
		var startTime = Time.realtimeSinceStartup;
		// This is ten frames at 60 fps, about 0.167 s. The loop exits early once no button is
		// held, so the press that opened the rebind is not captured as the new binding.
		float ignoreDelay = 10f / 60f;
		while ((Time.realtimeSinceStartup < startTime + ignoreDelay))
		{
			if (!player.GetAnyButton())
			{
				break;
			}
			yield return null;
		}

		actionRebinder.StartPolling();
		float endTime = Time.unscaledTime + timeout;
		while(endTime > Time.unscaledTime)
		{
			yield return StartCoroutine(actionRebinder.PollForRebind());

			if (actionRebinder.IsPollingComplete)
			{
				break;
			}
			else
			{
				// The rebinder can grant extra time. For example, with a 3 s timeout and a 1 s
				// extension claimed, polling ends about 4 s after it began.
				endTime += actionRebinder.ClaimPollingTimeExtensions();
			}

			yield return new WaitForEndOfFrame();
		}

		actionRebinder.StopPolling();
		RefreshKeyLabelFromBinding();

		isRebinding = false;
		if (actionRebinder is KeyboardAndMouseRebinder)
		{
			parent.RefreshAndSelect(entryId);
		}
	}

	void OnAnyRebind()
	{
		actionRebinder.RefreshMap();
		RefreshKeyLabelFromBinding();
	}

	private void RefreshKeyLabelFromBinding()
	{
		var bindingString = actionRebinder.GetBindingDescription();
		keyLabel.text = bindingString ?? TextMachine.GetControlDescription("none");
	}

}
