/*
 * A Selectable wrapper that keeps its first Selectable child non-interactable until the wrapper is
 * clicked. A click enables and selects the child, then a coroutine polls each frame until the
 * selection leaves this hierarchy, a non-keyboard back button is released, or the child's TMP
 * input field loses focus. At that point the child is disabled again. Update moves selection back
 * to the wrapper whenever the disabled child gets selected. Cancel stops the coroutine and
 * disables the child.
 */
using System.Collections;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Rewired;
using TMPro;
using VeldeNia.Common;
using UnityEngine;

public class UIInteractableOnClick : Selectable, IUICoreEvent {
	Selectable selectableChild;
	TMP_InputField childInputField;

	protected override void Awake()
	{
		base.Awake();

		// Awake takes the first direct child that has a Selectable and needs one to exist, since
		// the lines after it use that child directly.
		for (int i = 0; i < transform.childCount; i++) {
			Transform t = transform.GetChild(i);
			selectableChild = t.GetComponent<Selectable>();
			if (selectableChild != null) break;
		}
		
		selectableChild.interactable = false;
		childInputField = selectableChild.GetComponent<TMP_InputField>();
	}

	public void OnCoreSelect(UICoreControl obj, BaseEventData eventData) {}
	public void OnCoreDeselect(UICoreControl obj, BaseEventData eventData) {}
	
	/// <summary>
	/// Returns false whenever the keyboard was the last active controller, so only back presses
	/// from other controllers end the interaction.
	/// </summary>
	private bool IsNonKeyboardBackAction(Player player) {
		ControllerType t = ReInput.controllers.GetLastActiveControllerType();
		if (t == ControllerType.Keyboard) return false;
		return player.GetButtonUp(RewiredActions.UI_Menu_Back_Invariant) || player.GetButtonUp(RewiredActions.UI_Menu_Back);
	}

	public void OnCoreClick(UICoreControl obj, UICoreClickType clickType, BaseEventData eventData) {
		DeactivateSelectable();
		StartCoroutine(ActivateSelectable());
	}

	/// <summary>
	/// One-frame yields separate enabling, selecting and the first exit check, so the loop starts
	/// only after the child has been selected.
	/// </summary>
	IEnumerator ActivateSelectable() {
		selectableChild.interactable = true;
		yield return null;
		selectableChild.Select();
		yield return null;

		Player player = ReInput.players.GetPlayer(0);

		while(true) {
			if (EventSystem.current == null || EventSystem.current.currentSelectedGameObject == null) break;
			if (!EventSystem.current.currentSelectedGameObject.HasParent(gameObject)) break;
			if (player != null && IsNonKeyboardBackAction(player)) break;
			if (childInputField != null && !childInputField.isFocused) break;
			yield return null;
		}

		selectableChild.interactable = false;
	}

	void Update()
	{
		if (selectableChild != null && !selectableChild.interactable && EventSystem.current != null 
			&& EventSystem.current.currentSelectedGameObject == selectableChild.gameObject) {
			Select();
		}
	}

	public void OnCoreCancel(UICoreControl obj, BaseEventData eventData) {
		DeactivateSelectable();
	}

	void DeactivateSelectable() {
		// Stopping all coroutines ends any running ActivateSelectable, so it cannot leave the
		// child enabled.
		StopAllCoroutines();
		selectableChild.interactable = false;
	}
}
