/*
 * Draws one checkbox row of a legal notice modal from a satisfied flag: box or checkmark, label
 * text and colour, and group alpha. User toggles are reported to the owning modal, and an
 * unchecked box can be pulsed to draw attention; Init must run before Toggle, which calls the
 * container Init stores.
 */
using DG.Tweening;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LegalNoticeCheckboxUI : MonoBehaviour {
	public GameObject Checkmark;
	public GameObject Checkbox;
	public TMP_Text Label;
	public float SatisfiedAlpha;
	public Color NormalColor;
	public Color SatisfiedColor;
	LegalNoticeModalUI container;
	string label;
	bool satisfied;
	private CanvasGroup canvasGroup;

	void Awake() {
		canvasGroup = GetComponent<CanvasGroup>();
	}
	public void Init(LegalNoticeModalUI container, string label) {
		this.container = container;
		this.label = label;
		satisfied = false;
		Refresh();
		// The pulse tween is tagged with this transform as its id, so this stops any running pulse
		// before the scale is reset.
		transform.DOKill();
		Checkbox.transform.localScale = Vector3.one;
	}
	void Refresh() {
		Checkbox.SetActive(!satisfied);
		Checkmark.SetActive(satisfied);
		if (satisfied) {
			// Rich-text tags are stripped when satisfied, e.g. "<b>Terms</b>" shows as "Terms".
			Label.text = Regex.Replace(label, "<[^>]*>", string.Empty);
			Label.color = SatisfiedColor;
		} else {
			Label.text = label;
			Label.color = NormalColor;
		}
		canvasGroup.alpha = satisfied ? SatisfiedAlpha : 1f;
	}
	public void SetSatisfied(bool satisfied) {
		if (this.satisfied == satisfied) return;
		this.satisfied = satisfied;
		Refresh();
	}
	public bool IsSatisfied() {
		return satisfied;
	}
	public void Toggle() {
		SetSatisfied(!satisfied);
		// The container is notified only after the new state is stored, so it reads the updated
		// value.
		container.CheckboxToggled();
	}
	public void PulseIfUnSatisfied() {
		if (satisfied) return;
		transform.DOKill();
		Transform trf = Checkbox.transform;
		trf.localScale = Vector3.one;
		// A scale punch of 0.4 over 0.3 seconds; OnComplete snaps the scale back to one.
		trf.DOPunchScale(Vector3.one * 0.4f, 0.3f, 0, 0).SetId(transform).OnComplete(() => {
			trf.localScale = Vector3.one;
		});
	}
}
