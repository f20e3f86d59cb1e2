/*
 * Shows a timed notification: Init sets the text, cancels earlier tweens and fades a white flash
 * out. Update starts a fade-out once the timeout passes, or after half of it if the owning
 * PilotSchoolUI reports that this notification is stalling its queue. When the fade finishes, the
 * owner removes the notification.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PilotSchoolNotificationUI : MonoBehaviour
{
	[SerializeField]
	private TMP_Text Message;

	[SerializeField]
	private Image WhiteFlash;

	[SerializeField]
	private CanvasGroup Group;

	[SerializeField]
	private float WhiteFlashTime;

	[SerializeField]
	private AnimationCurve WhiteFlashCurve;

	[SerializeField]
	private float FadeOutTime;

	[SerializeField]
	private AnimationCurve FadeOutCurve;

	private PilotSchoolUI top;

	private float liveUntil;

	private float liveUntilEarly;

	private bool isFadingOut;

	[HideInInspector]
	public RectTransform transform;

	private void Awake()
	{
		transform = GetComponent<RectTransform>();
	}

	public void Init(PilotSchoolUI top, string msg, float timeout)
	{
		this.top = top;
		Message.text = msg;
		liveUntil = Time.time + timeout;
		// For example, a timeout of 4 at time 10 gives liveUntil 14 and liveUntilEarly 12.
		liveUntilEarly = Time.time + timeout / 2f;
		// Tweens use the transform as their id, so a reused notification drops its old flash or
		// fade here.
		DOTween.Kill(transform);
		isFadingOut = false;
		Group.alpha = 1f;
		WhiteFlash.color = Color.white;
		WhiteFlash.DOFade(0f, WhiteFlashTime).SetId(transform)
			.SetEase(WhiteFlashCurve);
	}

	private void Update()
	{
		if (!isFadingOut && (!(liveUntil > Time.time) || (!(liveUntilEarly > Time.time) && top.IsNotificationStallingQueue(this))))
		{
			FadeOut();
		}
	}

	public void FadeOut()
	{
		// This guard keeps a second call from starting another tween or removing the notification
		// twice.
		if (!isFadingOut)
		{
			isFadingOut = true;
			Group.DOFade(0f, FadeOutTime).SetId(transform).SetEase(FadeOutCurve)
				.OnComplete(Done);
		}
	}

	private void Done()
	{
		DOTween.Kill(transform);
		top.RemoveNotification(this);
	}
}
