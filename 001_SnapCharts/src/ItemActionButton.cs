/*
 * Action row: two labels and the callback run when chosen.
 */
using System;
using TMPro;
using UnityEngine;

public class ItemActionButton : MonoBehaviour {

	public TextMeshProUGUI RightText;
	public TextMeshProUGUI LeftText;

	public Action OnActionCallback;

}
