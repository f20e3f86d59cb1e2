/*
 * List row with a title and a state label. Selection reads and writes the state label's text
 * directly and holds no separate value.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

class UGUISelectionItem : UGUIBase
{
	[SerializeField]
	private Text titleLabel;
	[SerializeField]
	private Text stateLabel;

	public void Setup(int index, string titleText, Action<UGUIEvent, int> cb = null)
	{
		base.Setup(index, cb);
		titleLabel.text = titleText;
	}

	public string Selection
	{
		get { return stateLabel.text; }
		set { stateLabel.text = value; }
	}
}
