/*
 * Each LateUpdate, activates visibilityTarget only while this rect lies vertically inside the
 * nearest parent ScrollRect's rect.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Control visibility of object within a scroll rect
/// If it's within the scroll rect, it's visible
/// </summary>
[RequireComponent(typeof(RectTransform))]
class UGUIVisibilityDependsOnScroll : MonoBehaviour
{

	[SerializeField] public GameObject visibilityTarget;
	[SerializeField] float fudge;

	RectTransform scrollRect;
	RectTransform ourRect;

	void Start()
	{
		var scr = this.GetComponentInParent<ScrollRect>();
		if (scr != null)
		{
			scrollRect = scr.transform as RectTransform;
		}
		
		if (scrollRect == null)
		{
			// With no ScrollRect among the parents the component turns itself off, so LateUpdate
			// never runs.
			this.enabled = false;
		}

		ourRect = this.transform as RectTransform;
	}

	void LateUpdate()
	{
		if (visibilityTarget == null
			|| scrollRect == null
			|| ourRect == null)
			return;
		visibilityTarget.SetActive(IsVisibleInScroll());
	}
	
	bool IsVisibleInScroll()
	{
		//cater for fudge
		float ourTopY = ourRect.TransformPoint(ourRect.rect.max).y - fudge;
		float scrTopY = scrollRect.TransformPoint(scrollRect.rect.max).y;
		float ourBottomY = ourRect.TransformPoint(ourRect.rect.min).y + fudge;
		float scrBottomY = scrollRect.TransformPoint(scrollRect.rect.min).y;
		// Only the Y axis is compared, using strict inequalities.
		bool ourTopWithanScr = ourTopY < scrTopY,
			ourBottomWithinScr = ourBottomY > scrBottomY;
		return ourTopWithanScr && ourBottomWithinScr;
	}
}
