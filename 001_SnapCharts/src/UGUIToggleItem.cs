/*
 * List row that wraps a Toggle with a title and an on/off state label. The isCurrentlySetting flag
 * stops the Toggle's own change callback from re-entering OnToggle while IsToggled writes
 * toggle.isOn. Every write refreshes the background and the label.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

class UGUIToggleItem : UGUIBase
{
	[SerializeField]
	private Text titleLabel;
	[SerializeField]
	private Text stateLabel;
	[SerializeField]
	private Image toggleBG;
	[SerializeField]
	private Toggle toggle;

	bool isCurrentlySetting;

	public void Setup(int index, string titleText, Action<UGUIEvent, int> cb = null)
	{
		base.Setup(index, cb);
		titleLabel.text = titleText;
	}

	public void Toggle()
	{
		OnToggle(!IsToggled);
	}

	// Call back for the toggle itself.
	public void OnToggle(bool isToggled)
	{
		if (isCurrentlySetting)
			return;

		isCurrentlySetting = true;
		IsToggled = isToggled;
		isCurrentlySetting = false;
	}

	public bool IsToggled
	{
		get { return toggle.isOn; }
		set
		{
			// The previous flag value is restored rather than cleared. A write made from inside
			// OnToggle therefore keeps the guard up until OnToggle resets it.
			var was = isCurrentlySetting;
			isCurrentlySetting = true;
			toggle.isOn = value;
			isCurrentlySetting = was;
			UpdateView();
		}
	}

	// Causes us to look correctly.
	private void UpdateView()
	{
		if (toggleBG != null)
		{
			toggleBG.enabled = !IsToggled;
		}
		stateLabel.text = IsToggled ? TextMachine.GetUI("options_menu_on") : TextMachine.GetUI("options_menu_off");
	}
}
