/*
 * Drives the shared PlayerHud.Instance.itemSubmenu as a small context menu. Each Open variant
 * clears the submenu, sets its title, help text and option buttons plus a trailing cancel button,
 * then stores one result callback. Every button, and Close, goes through RunCallback, which
 * invokes the stored callback at most once, clears it and puts the submenu away. Start calls
 * Close, so the submenu begins put away. IsOpen reflects the shared submenu, not this component.
 */
using System;
using VeldeNia.Common;
using UnityEngine;

public class UIContextMenu : MonoBehaviour
{
	/// <summary>
	/// Horizontal offset passed to SetPositionOffset when the caller gives none.
	/// </summary>
	private const float defaultOffset = 208;
    public enum Result
    {
        /// <summary>
        /// Option values match button indices 0 to 9; the array overload casts the index straight
        /// to Result.
        /// </summary>
        Nothing = -1,
        Option0,
        Option1,
        Option2,
        Option3,
        Option4,
        Option5,
        Option6,
        Option7,
        Option8,
        Option9,
    }

	public bool IsOpen
	{
		get { return PlayerHud.Instance != null && PlayerHud.Instance.itemSubmenu != null && PlayerHud.Instance.itemSubmenu.IsOpen; }
    }

	private Action<Result> callbackResult;

	void Start()
	{
		Close();
	}

	/// <summary>
	/// Shows only a title with no help text and with action buttons hidden. It leaves any stored
	/// callback in place.
	/// </summary>
	public void ShowTextOnly(string title, float xOffset = defaultOffset)
	{
		ItemSubmenu submenu = PlayerHud.Instance.itemSubmenu;
		submenu.Clear();
		submenu.Activate(true);
		submenu.SetPositionOffset(xOffset);
		submenu.SetHelpTexts(string.Empty, string.Empty);
		submenu.Title.text = title;
		submenu.ShowActionButtonsAndFocus(false);
	}

	public void Open(string title, string option0, string option1, Action<Result> callbackResult)
	{
		Open(title, option0, option1, null, callbackResult);
	}

	public void Open(string title, string option0, string option1, string option2, Action<Result> callbackResult)
	{
		Open(title, option0, option1, option2, null, callbackResult);
	}

	public void Open(string title, string option0, string option1, string option2, string option3, Action<Result> callbackResult)
	{
		this.callbackResult = callbackResult;

		ItemSubmenu submenu = PlayerHud.Instance.itemSubmenu;
		submenu.Clear();
		submenu.Activate(false);
		submenu.SetPositionOffset(defaultOffset);
		submenu.SetHelpTexts(string.Empty, TextMachine.GetUIWithReplacements("context_menu_inventory_confirm"));
		submenu.Title.text = title;

        // Only non-null options are counted, and one extra slot is prepared for cancel. For
        // example, two options give buttons 0 and 1 with cancel at slot 2.
        int optionCount = (option0 != null ? 1 : 0)
            + (option1 != null ? 1 : 0)
            + (option2 != null ? 1 : 0)
            + (option3 != null ? 1 : 0);
		submenu.PrepareAndShowActionButtons(optionCount+1, true);

        if (!string.IsNullOrEmpty(option0))
        {
		    submenu.SetupAction(0, () => RunCallback(Result.Option0), option0, string.Empty);
        }
        if (!string.IsNullOrEmpty(option1))
        {
            submenu.SetupAction(1, () => RunCallback(Result.Option1), option1, string.Empty);
        }
        if (!string.IsNullOrEmpty(option2))
        {
            submenu.SetupAction(2, () => RunCallback(Result.Option2), option2, string.Empty);
        }
        if (!string.IsNullOrEmpty(option3))
        {
            submenu.SetupAction(3, () => RunCallback(Result.Option3), option3, string.Empty);
        }
        submenu.SetupActionAsCancel(optionCount, () => RunCallback(Result.Nothing));

        submenu.ShowActionButtonsAndFocus(true);
	}

    /// <summary>
    /// If the submenu is already open it is put away first. The old callback has already been
    /// replaced at that point, so it is never invoked. Null or empty entries keep their index but
    /// get no action. Cancel goes at index options.Length.
    /// </summary>
    public void Open(string title, string[] options, Action<Result> callbackResult, float xOffset = defaultOffset)
    {
        this.callbackResult = callbackResult;
        ItemSubmenu submenu = PlayerHud.Instance.itemSubmenu;
        if (submenu.IsOpen)
        {
            Jot.Warn("There is already a context menu open so we close the existing one. This will probably cause problems.");
            submenu.PutAway();
        }
        submenu.Clear();
        submenu.Activate(false);
        submenu.SetPositionOffset(xOffset);
        submenu.SetHelpTexts(string.Empty, TextMachine.GetUIWithReplacements("context_menu_inventory_confirm"));
        submenu.Title.text = title;
        submenu.PrepareAndShowActionButtons(options.Length + 1, true);

        for (int i = 0; i < options.Length; ++i)
        {
            // A per-iteration copy is needed because a lambda capturing the for-loop variable
            // would see its final value.
            int capture = i;
            if (!string.IsNullOrEmpty(options[i]))
                submenu.SetupAction(i, () => RunCallback((Result)capture), options[i], string.Empty);
        }
        submenu.SetupActionAsCancel(options.Length, () => RunCallback(Result.Nothing));

        submenu.ShowActionButtonsAndFocus(true);
    }

	/// <summary>
	/// An exception from the callback is logged, not rethrown. The callback is then cleared and the
	/// submenu put away regardless, so later calls only put the submenu away again.
	/// </summary>
	private void RunCallback(Result result)
	{
		try
		{
			if (callbackResult != null)
				callbackResult(result);
		}
		catch (Exception e)
		{
			Jot.Error("Exception in context menu callback: ", e);
		}
		callbackResult = null;
		PlayerHud.Instance.itemSubmenu.PutAway();
	}

	public bool IsOpenAndFocused
	{
		get
		{
			var submenu = PlayerHud.Instance.itemSubmenu;
			return submenu.IsOpen && submenu.ControlGroup.HasFocus;
		}
	}

	public void Close()
	{
		RunCallback(Result.Nothing);
	}

	/// <summary>
	/// Leaves a focused open menu alone; otherwise it reports Nothing and closes.
	/// </summary>
	public void CloseIfNotOpenAndFocused()
	{
		if (IsOpenAndFocused)
			return;
		Close();
	}

}
