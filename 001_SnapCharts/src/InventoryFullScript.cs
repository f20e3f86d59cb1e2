/*
 * Shows a timed inventory-full warning that fades in and out through a CanvasGroup and, while
 * visible, cycles the arrow and both texts through a gradient while bobbing them vertically.
 * Trigger is the entry point: it extends the remaining lifetime and calls Show, which activates
 * the object and fades it in. Update counts the lifetime down and calls Hide at zero, and Hide's
 * fade-out deactivates the object when it finishes. canvasTargetAlpha records the direction of the
 * last fade, so repeated Show or Hide calls do nothing, and a Show during a fade-out keeps the
 * object active.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class InventoryFullScript : MonoBehaviour
{
    public float timeNormal = 5f;
    public float timeReminder = 3f;
    public float timeFade = 0.2f;
    public AnimationCurve tweenCurve;
    public Gradient colors;
    public float bounceOffset;
    public Image imageArrow;
    public Text textWarning;
    public Text textDescription;

    private float timeToLive;
    private float tweeningTime;
    private float tweeningTimeTotal;
    [HideInInspector] public RectTransform transform;
    private CanvasGroup canvasGroup;
    private float canvasTargetAlpha;
    private float basePositionY;

    private void Awake()
    {
        transform = GetComponent<RectTransform>();
        canvasGroup = GetComponent<CanvasGroup>();

        // Start faded
        canvasGroup.alpha = 0;
        canvasTargetAlpha = canvasGroup.alpha;
        basePositionY = transform.anchoredPosition.y;

        // Set warning text
        textWarning.text = TextMachine.GetUI("inventory_full_popup_warning");
        textDescription.text = TextMachine.ReplaceInputActions(TextMachine.GetUI("inventory_full_popup_description"));

        // The tween clock wraps after twice the time of the curve's last key, e.g. a last key at
        // 0.5 s gives a 1 s cycle.
        tweeningTimeTotal = tweenCurve[tweenCurve.length - 1].time *2;

        // Start deactivated
        gameObject.SetActive(false);
        timeToLive = 0f;
        tweeningTime = 0f;
    }

    private void Update()
    {
        // Deactivate object when it is gone. Effectively removing it from the canvas hierarchy.
        timeToLive -= Time.deltaTime;
        // Update runs only while the object is active. Once the lifetime is used up, Hide is
        // reached every frame, but it returns early after the first call because the target alpha
        // is already 0.
        if (timeToLive <= 0f)
        {
            Hide();
        }

        // Update UI colors
        tweeningTime = (tweeningTime + Time.deltaTime) % tweeningTimeTotal;
        float lerp = tweenCurve.Evaluate(tweeningTime);
        Color color = colors.Evaluate(lerp);
        imageArrow.color = color;
        textWarning.color = color;
        textDescription.color = color;

        // Update position
        Vector2 position = transform.anchoredPosition;
        position.y = basePositionY + (lerp * bounceOffset);
        transform.anchoredPosition = position;
    }

    public Color GetColor()
    {
        // When hidden, the gradient is sampled at its end (1) rather than at the current tween
        // point.
        float lerp = IsShowing() ? tweenCurve.Evaluate(tweeningTime) : 1f;
        return colors.Evaluate(lerp);
    }

    public void Show()
    {
        // Show needs a positive lifetime, so it only takes effect after Trigger has set one.
        if (IsShowing() || timeToLive <= 0)
        {
            return;
        }

        gameObject.SetActive(true);

        // If already fading or faded in, reactivating is enough, so there is no new fade and no
        // repeated NotifyFull.
        if (canvasTargetAlpha == 1f)
        {
            return;
        }

        canvasTargetAlpha = 1;
        // Kills the fade-out started by Hide, the tween that has canvasGroup as its target, so its
        // completion cannot later deactivate the object.
        canvasGroup.DOKill();
        DOTween.To(() => canvasGroup.alpha, x => canvasGroup.alpha = x, 1, timeFade);

        InventoryNotificationManager.Instance.NotifyFull();
    }

    public void Trigger(bool normalNotReminder)
    {
        Audio.PlaySoundAndForget("Pickup Full");

        // Only update timer if it is less that the value pushed.
        var pushTime = normalNotReminder ? timeNormal : timeReminder;
        // Keeps the longer lifetime: with 1.5 s left, a reminder push of 3 s sets 3 s, but with 4
        // s left it stays at 4 s.
        if (timeToLive < pushTime)
        {
            timeToLive = pushTime;
        }
        
        // Deactivating first lets Show pass its IsShowing guard and activate the object again.
        if (IsShowing())
        {
            gameObject.SetActive(false);
        }

        Show();
    }

    public void Hide()
    {
        if (canvasTargetAlpha == 0f)
        {
            return;
        }

        timeToLive = 0f;
        canvasTargetAlpha = 0;
        DOTween.To(() => canvasGroup.alpha, x => canvasGroup.alpha = x, 0.0f, timeFade).SetTarget(canvasGroup).OnComplete(() =>
        {
            if (canvasTargetAlpha == 0f)
            {
                gameObject.SetActive(false);
            }
        });
    }

    public bool IsShowing()
    {
        return gameObject.activeSelf;
    }
}
