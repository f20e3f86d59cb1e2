/*
 * A modal that lets the user change their email, resend verification, or continue into the game.
 * The two backend actions hide the error text, lock all three buttons and show a HUD work
 * indicator. A coroutine completes the indicator's task after Delay seconds and then unlocks the
 * buttons. Disabling the object stops that coroutine, so OnDisable completes the pending tasks and
 * unlocks the buttons itself.
 */
using System.Collections;
using System.Collections.Generic;
using VeldeNia;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class InvalidEmailModalUI : MonoBehaviour {
	public TMP_InputField EMailInput;
	public TextMeshProUGUI ErrorText;
	public Button MailButton;
	public Button ResendButton;
	public Button ContinueButton;
	public float Delay = 3f;

	private readonly List<UTask<object>> pendingTasks = new List<UTask<object>>();

	void Awake() {
		ClearError();
	}

	public bool IsOpen() {
		return gameObject.activeSelf;
	}

	void OnDisable() {
		if (pendingTasks.Count == 0) return;
		foreach (var pending in pendingTasks) {
			pending.CompleteResult(null);
		}
		pendingTasks.Clear();
		ContinueButton.interactable = true;
		MailButton.interactable = true;
		ResendButton.interactable = true;
	}

	public void Show() {
		if (IsOpen()) {
			// Hiding first runs OnDisable, which finishes any pending tasks before the panel
			// reappears.
			Hide();
		}
		gameObject.SetActive(true);
	}

	public void Hide() {
		if (!IsOpen()) return;
		gameObject.SetActive(false);
	}

	void ShowWorkInProgress(float delay) {
		StartCoroutine(CoroShowWorkInProgress(delay));
	}
	IEnumerator CoroShowWorkInProgress(float delay) {
		ContinueButton.interactable = false;
		MailButton.interactable = false;
		ResendButton.interactable = false;
		var t = new UTask<object>(null);
		pendingTasks.Add(t);
		PlayerHud.Instance.ShowWorkInProgress(t);

		yield return new WaitForSeconds(delay);
		pendingTasks.Remove(t);
		t.CompleteResult(null);

		ContinueButton.interactable = true;
		MailButton.interactable = true;
		ResendButton.interactable = true;
	}

	public void DoChangeEMail() {
		ClearError();
		ShowWorkInProgress(Delay);
		// The button lock and the indicator run on the fixed delay, separate from this request,
		// and only a fault is shown.
		var ut = GameClient.Instance.Persist.backendClient.ChangeEmail(EMailInput.text);
		ut.OnComplete += (t) => {
			if (t.IsFaulted) {
				ShowError(t.Fault);
			}
		};
	}

	private void ShowError(System.Exception error) {
		ErrorText.text = TextMachine.GetError(error);
		ErrorText.gameObject.SetActive(true);
	}

	private void ClearError() {
		ErrorText.gameObject.SetActive(false);
	}

	public void DoResend() {
		ClearError();
		ShowWorkInProgress(Delay);

		// The result is not observed, so a failure here shows no error.
		GameClient.Instance.Persist.backendClient.ResendEmailVerificationKey();
	}

	public void DoContinueToGame() {
		Hide();

		GameClient.Instance.AuthenticatedFindNexusAndJoinIt("status_connecting_nexus", 0.5f);
	}
					
}
