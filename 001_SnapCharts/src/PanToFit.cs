/*
 * Moves this RectTransform up only when minMargin exceeds targetY minus its own height plus the
 * parent's height, by the shortfall. Awake must run first, because it caches the rect.
 */
using UnityEngine;

public class PanToFit : MonoBehaviour {
    [SerializeField] float minMargin;

    RectTransform myRectT;

    public void RefreshForTargetY(float targetY) {
        // Forces a canvas update so the heights read below are current.
        Canvas.ForceUpdateCanvases();

        float myHeight = myRectT.rect.height;
        float parentHeight = ((RectTransform)myRectT.parent).rect.height;

        float myOverflow = targetY - myHeight + parentHeight;
        float requiredMargin = minMargin - myOverflow;

        if (requiredMargin > 0f) {
            myRectT.anchoredPosition = new Vector2(myRectT.anchoredPosition.x, targetY + requiredMargin);
        }
    }

    void Awake() {
        myRectT = (RectTransform)transform;
    }
}
