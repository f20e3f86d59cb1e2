/*
 * Scrolls a vertical ScrollRect just far enough to bring a selected UI element into view,
 * comparing world-space y positions of the content, viewport and item.
 */
using UnityEngine;
using UnityEngine.UI;

/// Class containing helper functions for FocusManagers
public static class FocusManagerHelper
{
	private enum Visibility
	{
		OffTop,
		Visible,
		OffBottom
	}

	/// <summary>
	/// Returns unchanged when the content is null, the selection has no RectTransform, or it is not
	/// under scrollContent; layout is forced current before anything is measured.
	/// </summary>
	public static void ScrollToSelected(ScrollRect scrollRect, RectTransform scrollContent, Transform selected)
	{
		if (scrollContent == null)
		{
			return;
		}

		RectTransform selectedRT = selected.transform as RectTransform;
		if (selectedRT == null)
		{
			return;
		}
		
		if (!selected.transform.HasParent(scrollContent))
		{
			return;
		}

		Canvas.ForceUpdateCanvases();

		RectTransform hereContent = scrollContent;
		float contentSize =
			hereContent.TransformVector(hereContent.rect.max - hereContent.rect.min).y;
		RectTransform hereViewport = scrollRect.GetComponent<RectTransform>();
		float viewportStart = hereViewport.TransformPoint(hereViewport.rect.min).y;
		float viewportEnd = hereViewport.TransformPoint(hereViewport.rect.max).y;
		float viewportSize = viewportEnd - viewportStart;

		// Content shorter than the viewport cannot scroll, so it is pinned to the top, normalized
		// y 1.
		if (viewportSize > contentSize)
		{
			scrollRect.normalizedPosition = new Vector2(scrollRect.normalizedPosition.x, 1);
			return;
		}

		// Converts world distance to normalized scroll: content 1000 tall with a 400 viewport
		// gives range 1/600.
		float range = 1 / (contentSize - viewportSize);

		RectTransform hereItem = selectedRT;
		float itemStart = hereItem.TransformPoint(hereItem.rect.min).y;
		float itemEnd = hereItem.TransformPoint(hereItem.rect.max).y;

		Visibility vis = itemEnd > viewportEnd ? Visibility.OffTop :
			itemStart < viewportStart ? Visibility.OffBottom : Visibility.Visible;

		if (vis == Visibility.Visible)
		{
			return;
		}

		// Distance past the edge, positive above and negative below: with the numbers above, an
		// item ending 60 units over the viewport top adds 60/600 = 0.1 to normalized y, scrolling
		// up.
		float needed = (vis == Visibility.OffTop ? itemEnd - viewportEnd : itemStart - viewportStart);
		float currentPosition = needed * range;

		scrollRect.normalizedPosition = new Vector2(scrollRect.normalizedPosition.x, scrollRect.normalizedPosition.y + currentPosition);
	}
}
