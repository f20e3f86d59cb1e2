/*
 * Runs a help panel that shows localized text and a row of action buttons, on top of the list
 * focus manager. Init hooks the back, click, blur and close events and labels button 0. Activate
 * shows the panel and its buttons and pushes the control group onto a new focus layer. A choice or
 * a cancel runs one callback, after every stored callback is cleared, and may then put the panel
 * away.
 */
using VeldeNia.Common;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class HelpMenu : ListFocusManager {

	public System.Collections.Generic.List<ItemActionButton> Actions;
	public ItemActionButton actionPrefab;
	[HideInInspector]
	public RectTransform transform;
	public bool IsOpen {
		get {
			return this.gameObject.activeSelf;
		}
	}
	public bool IsFocusedWithActionButtons {
		get {
			return IsOpen && ControlGroup != null && ControlGroup.HasFocus;
		}
	}
	public System.Action OnCancelCallback;
	public GameObject ActionsRoot;
	public TextMeshProUGUI HelpText;
	public bool PutAwayMenuOnChoose;
	Vector2 initialAnchoredPosition;

	public void Init() {
		this.ActionsRoot.SetActive(false);
		this.ControlGroup = GetComponent<UICoreControlGroup>();
		this.OnBack += PutAway;
		this.OnItemClick += OnButtonChoose;
		for (int i = 0; i < this.Actions.Count; i++) {
			this.Actions[i].GetComponentInChildren<UICoreControl>().Setup(i, null);
		}
		// This combines the delegate that OnCancelCallback holds at this moment, so a later
		// SetupCancelCallback does not change what OnBlur runs.
		this.OnBlur += OnCancelCallback;

		TextMachine.RefreshNecessary += SetTexts;

        OnClose += () => {
        	RunProtectedCallbackAndClear(OnCancelCallback);
            Hide();
        };

        // This only sets PutAwayMenuOnChoose, so each choice hides the panel.
        PrepareAndShowActionButtons(true);
        SetTexts();

    }

    public void SetTexts() {
    	HelpText.text = TextMachine.ReplacePlaceholders(TextMachine.GetUI("help_screen_text"));
    	labelButtons();
    }

    public void Activate() {
    	if (this.gameObject != null) {
    		this.gameObject.SetActive(true);
    	}
    	if (this.ActionsRoot != null) {
    		this.ActionsRoot.SetActive(true);
    	}
    	
    	ActivateAllButtons();
    	UICoreFocusManager.Instance.AddToNewLayerAndFocus(this.ControlGroup);
    }

	public void PrepareAndShowActionButtons(bool putAwayMenuOnChoose) {
		PutAwayMenuOnChoose = putAwayMenuOnChoose;
	}

	/// <summary>
	/// The empty action is still non-null, so choosing button 0 runs it instead of
	/// OnCancelCallback, and only the put-away has any effect.
	/// </summary>
	public Action CreateBackAction() {
		Action action = (() => {
			});
		return action;
	}

	public void SetupAction(int index, Action actionCallback, string rightText, string leftText= "") {
		var item = Actions[index];
		item.LeftText.text = leftText;
		item.RightText.text = rightText;
		item.OnActionCallback = actionCallback;
	}

    public void SetupCancelCallback(System.Action cancelCallback) {
		this.OnCancelCallback = cancelCallback;
	}

	public void PutAway() {
		Hide();
		if (this.ControlGroup != null) {
			this.ControlGroup.PutAway();
		}
	}

	protected void Awake() {
    	transform = GetComponent<RectTransform>();
		gameObject.SetActive(false);
		// Recorded once in Awake; SetPositionOffset adds its offset to this value, so repeated
		// calls do not accumulate.
		initialAnchoredPosition = transform.anchoredPosition;
	}

	private void OnDestroy() {
		// The event is static, so without this unsubscribe it would keep calling SetTexts on a
		// destroyed menu.
		TextMachine.RefreshNecessary -= SetTexts;
	}

    private void DeactivateAllButtons() {
    	for (int i = 0; i < Actions.Count; i++) Actions[i].gameObject.SetActive(false);
    }

    private void labelButtons() {
        var format = TextMachine.ReplacePlaceholders(TextMachine.GetUI("help_screen_ok_key_command"));
        var cancelText = TextMachine.GetUI("modal_ok");
        var okWithReturn = string.Format(format,cancelText);
        SetupAction(0,CreateBackAction(), okWithReturn);
    }

    private void ActivateAllButtons() {
    	for (int i = 0; i < Actions.Count; i++) Actions[i].gameObject.SetActive(true);
        // Choosing clears every button callback, so re-labelling on reopen restores button 0's
        // back action.
        labelButtons();
    }
	private void ClearCallbacks() {
		for (int i = 0; i < Actions.Count; i++) Actions[i].OnActionCallback = null;
		OnCancelCallback = null;
	}

	private void RunProtectedCallbackAndClear(System.Action callback) {
		// Callbacks are cleared before the call, but the caller has already evaluated the
		// callback, so it still runs, and any callbacks it sets up survive.
		this.ClearCallbacks();
		if (callback != null) {
			try {
				callback();
			}
			catch (Exception e) {
				Jot.Error(e);
			}
		}
	}

    public override void OnCoreCancel(UICoreControl obj, BaseEventData eventData) {
		base.OnCoreCancel(obj, eventData);
    	this.OnButtonChoose(-1);
	}

	public void OnButtonChoose(int idx) {
		// Both values are read before the clear. For example, idx 0 with the back action runs that
		// action, while idx -1 from a cancel, or any index past the list, runs OnCancelCallback.
		bool shouldPutAway = PutAwayMenuOnChoose;
		System.Action callback = OnCancelCallback;
		if (0 <= idx && idx < Actions.Count && Actions[idx].OnActionCallback != null) {
			callback = Actions[idx].OnActionCallback;
		}
		RunProtectedCallbackAndClear(callback);
		if (shouldPutAway) {
			PutAway();
		}
	}

	public void SetPositionOffset(float xoffset) {
		
		transform.pivot = transform.anchorMax = transform.anchorMin = new Vector2(0, 0.5f);
		// The pivot and anchors are first moved to the left middle. For example, an initial
		// position of (40, 12) with xoffset 100 gives (140, 0).
		var apos = this.initialAnchoredPosition + new Vector2(xoffset, 0);
		apos.y = 0;
		transform.anchoredPosition = apos;
	}

    void Hide() {
        if (this.gameObject != null) {
    		this.gameObject.SetActive(false);
    	}
    	if (this.ActionsRoot != null) {
    		this.ActionsRoot.SetActive(false);
    	}
    	if (this.ControlGroup != null) {
    		// Drops the group's remembered selection as the panel closes.
    		this.ControlGroup._lastSelectedControl = null;
    	}
        DeactivateAllButtons();
    }
}
