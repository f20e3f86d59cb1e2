/*
 * A friend-list section header: it exposes its title text and switches between its expanded and
 * collapsed icons so that exactly one of them is shown.
 */
using UnityEngine;
using UnityEngine.UI;
using VeldeNia.Common;

internal class UGUIFriendListCategory : UGUIBase
{
	[SerializeField]
	Text title;

	[SerializeField]
	RectTransform expandedIcon;

	[SerializeField]
	RectTransform collapsedIcon;

	public int categoryNumber = 0;

	public string Title {
		get {
			return title.text;
		}
		set {
			title.text = value;
		}
	}

	public void ExpandState(bool expanded) {
		expandedIcon.gameObject.SetActive(expanded);
		collapsedIcon.gameObject.SetActive(!expanded);
	}
}
