/*
 * Names UI event kinds and the click types that trigger actions.
 */
using UnityEngine;

public enum UGUIEvent
{
	Click,
	Select,
	Deselect,
	Cancel
}
public enum UICoreClickType
{
	Main,
	Alternate,
	Tertiary
}
