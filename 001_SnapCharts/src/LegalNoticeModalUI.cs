/*
 * Shows a legal notice the player must accept before going on. Show fills the title, one pooled
 * body piece per line and one pooled checkbox per label, then sizes the scroll view to its
 * content. Accept stays dimmed until the player has reached the bottom of the text and every
 * checkbox reports satisfied. Scrolled and CheckboxToggled feed that check, and Accept sends the
 * acceptance to the server. Every spawned piece comes from the "UI" spawn pool and goes back to it
 * on the next Show.
 */
using DG.Tweening;
using PathologicalGames;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

#pragma warning disable CS0109, CS0108

public class LegalNoticeModalUI : MonoBehaviour
{
	public TMP_Text Title;
	public ScrollRect ScrollRect;
	public Scrollbar scrollbar;
	private LayoutElement scrollContentLayout;
	/// <summary>
	/// Height of the scroll view at Awake, used as the cap; shorter content shrinks the view to fit
	/// instead of scrolling.
	/// </summary>
	private float scrollMaxHeight;

	public RectTransform BodyContainer;
	public Transform BodyPrefab;
	public RectTransform CheckboxContainer;
	public Transform CheckboxPrefab;
	public CanvasGroup AcceptButtonCanvasGroup;
	public TMP_Text AcceptButtonText;

	private List<LegalNoticeBodyUI> bodyPieces = new List<LegalNoticeBodyUI>();
	private List<LegalNoticeCheckboxUI> checkboxes = new List<LegalNoticeCheckboxUI>();
	private string legalNoticeId;
	/// <summary>
	/// Set when the view reaches its bottom, or at once when there is nothing to scroll; Accept
	/// requires it.
	/// </summary>
	private bool haveScrolledToBottom;

	#region Unity Overrides
	void Awake()
	{
		this.scrollContentLayout = this.ScrollRect.GetComponent<UnityEngine.UI.LayoutElement>();
		this.scrollMaxHeight = (ScrollRect.transform as RectTransform).sizeDelta.y;
	}
	#endregion
	#region Logic
	public bool IsOpen()
	{
		return this.gameObject.activeSelf;
	}

	public string GetCurrentId()
	{
		return this.legalNoticeId;
	}

	public void Show(string legalNoticeId)
	{
		if (this.IsOpen())
		{
			// Showing the same id again while open does nothing, so the player's scroll position
			// and checkbox state are kept.
			if (this.legalNoticeId == legalNoticeId)
			{
				// Already showing, ignore
				return;
			}
			// Otherwise, switch notices.
			this.Hide();
		}

		// Lookup info
		this.legalNoticeId = legalNoticeId;
		this.gameObject.SetActive(true);
		this.Title.text = TextMachine.GetLegalTitle(legalNoticeId);

		// Body
		this.ClearBody();
		string body = TextMachine.GetLegalBody(legalNoticeId);
		// Each newline-separated line becomes its own body piece, which lets LegalNoticeBodyUI
		// indent each line by its leading spaces.
		string[] lines = body.Split(new []{'\n'});
		foreach (string line in lines)
		{
			this.AddBody(line);
		}

		// Checkboxes
		this.ClearCheckboxes();
		// Labels are fetched by index from 0 until a null comes back; with no labels the checkbox
		// container stays hidden.
		for (int index = 0; ; index++)
		{
			string label = TextMachine.GetLegalCheckboxLabel(legalNoticeId, index);
			if (label == null)
			{
				break;
			}
			this.AddCheckbox(label);
		}

		// Setup scrolling
		// Only permit scrolling when the scroll content is too big
		{
			this.ScrollRect.vertical = true;
			this.ScrollRect.verticalNormalizedPosition = 1f;
			// The height is reset to the maximum before the rebuild, so content left over from a
			// previous notice does not decide the new size.
			scrollContentLayout.preferredHeight = this.scrollMaxHeight;
			LayoutRebuilder.ForceRebuildLayoutImmediate(this.ScrollRect.content);
			Vector2 contentSize = this.ScrollRect.content.sizeDelta;
			if (contentSize.y < this.scrollMaxHeight)
			{
				this.ScrollRect.vertical = false;
				scrollContentLayout.preferredHeight = this.ScrollRect.content.sizeDelta.y;
			}
			if (this.ScrollRect.vertical)
			{
				haveScrolledToBottom = false;
			}
			else
			{
				haveScrolledToBottom = true;
			}
			this.UpdateAcceptButton();

			// Default focus to scrollbar
			this.scrollbar.Select();

			this.ScrollRect.transform.DOKill();
		}
	}

	private void ClearBody()
	{
		SpawnPool pool = PathologicalGames.PoolManager.Pools["UI"];
		foreach (LegalNoticeBodyUI piece in this.bodyPieces)
		{
			Transform pieceTransform = piece.transform;
			// Detached before despawning so the container's layout no longer counts the piece and
			// a later spawn is not parented under the old container.
			pieceTransform.SetParent(null, false);
			pool.Despawn(pieceTransform);
		}
		this.bodyPieces.Clear();
	}
	
	private void AddBody(string text)
	{
		SpawnPool pool = PathologicalGames.PoolManager.Pools["UI"];
		Transform spawn = pool.Spawn(this.BodyPrefab);
		spawn.SetParent(this.BodyContainer.transform, false);
		spawn.localRotation = Quaternion.identity;
		
		LegalNoticeBodyUI bodyUI = spawn.GetComponent<LegalNoticeBodyUI>();
		bodyUI.Init(text);
		this.bodyPieces.Add(bodyUI);
	}

	private void ClearCheckboxes()
	{
		SpawnPool pool = PathologicalGames.PoolManager.Pools["UI"];
		foreach (LegalNoticeCheckboxUI piece in this.checkboxes)
		{
			Transform pieceTransform = piece.transform;
			pieceTransform.SetParent(null, false);
			pool.Despawn(pieceTransform);
		}
		this.checkboxes.Clear();
		this.CheckboxContainer.gameObject.SetActive(false);
	}
	
	private void AddCheckbox(string label)
	{
		SpawnPool pool = PathologicalGames.PoolManager.Pools["UI"];
		this.CheckboxContainer.gameObject.SetActive(true);
		Transform spawn = pool.Spawn(this.CheckboxPrefab);
		spawn.SetParent(this.CheckboxContainer.transform, false);
		spawn.localRotation = Quaternion.identity;
		
		LegalNoticeCheckboxUI checkboxUI = spawn.GetComponent<LegalNoticeCheckboxUI>();
		checkboxUI.Init(this, label);
		this.checkboxes.Add(checkboxUI);
	}

	public void Scrolled(Vector2 position)
	{
		// In a ScrollRect a y of 0 means the bottom, so this turns the normalized value into
		// pixels above the bottom, e.g. 0.001 of an 800-high content gives 0.8, which counts as
		// reached.
		float scroll = position.y * this.ScrollRect.content.sizeDelta.y;
		if (scroll < 1f)
		{
			// Select proper checkbox

			// Prefer toggling down.
			Selectable next = this.scrollbar.FindSelectableOnDown();
			if (next == null)
			{
				next = this.scrollbar.FindSelectableOnLeft();
			}
			if (next != null)
			{
				next.Select();
			}
			this.haveScrolledToBottom = true;
			this.UpdateAcceptButton();
		}
	}

	public void CheckboxToggled()
	{
		this.UpdateAcceptButton();
	}

	private void UpdateAcceptButton()
	{
		bool enableAccept = this.haveScrolledToBottom;
		if (enableAccept)
		{
			foreach (LegalNoticeCheckboxUI checkbox in this.checkboxes)
			{
				if (!checkbox.IsSatisfied())
				{
					enableAccept = false;
					break;
				}
			}
		}
		if (enableAccept)
		{
			this.AcceptButtonCanvasGroup.alpha = 1f;
			this.AcceptButtonText.text = TextMachine.GetUI("legal_accept");
		}
		else
		{
			// Incomplete state keeps the button visible but dimmed and changes its label.
			this.AcceptButtonCanvasGroup.alpha = 0.6f;
			this.AcceptButtonText.text = TextMachine.GetUI("legal_accept_incomplete");
		}
	}

	public void Accept()
	{
		if (!this.IsOpen())
		{
			return;
		}

		foreach (LegalNoticeCheckboxUI checkbox in this.checkboxes)
		{
			// Every unsatisfied checkbox pulses before the check below, so the player sees all
			// missing ones at once, not only the first.
			checkbox.PulseIfUnSatisfied();
		}
		foreach (LegalNoticeCheckboxUI checkbox in this.checkboxes)
		{
			if (!checkbox.IsSatisfied())
			{
				return;
			}
		}

		if (!this.haveScrolledToBottom)
		{
			return;
		}

		LegalNoticeAcceptance acceptance = LegalNoticeAcceptance.AcceptNotice(this.legalNoticeId);
		// Sends the notice id together with the acceptance record built for it over the reliable
		// base channel; this method itself does not close the modal.
		GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerAcceptLegalNotice(this.legalNoticeId, acceptance));
	}

	public void Hide()
	{
		if (!this.IsOpen())
		{
			return;
		}
		
		this.gameObject.SetActive(false);
		// The id is cleared so a later Show of the same notice rebuilds it instead of returning
		// early.
		this.legalNoticeId = null;
	}
	#endregion
}
