/*
 * Stats menu that binds itself to its required UGUIGenericLeftMenu on Awake and ignores advance.
 * On cancel it runs the base handling and then forces the options menu to show.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using VeldeNia.Common;

[RequireComponent(typeof(UGUIGenericLeftMenu))]
class UGUIStatsMenu : UGUILeftMenuList
{
	public override void OnButtonAdvance()
	{
	}

	public override void OnButtonCancel()
	{
		base.OnButtonCancel();
		PlayerHud.Instance.ForceShowOptionsMenu();
	}

	protected void Awake()
	{
		UGUIGenericLeftMenu leftMenu = GetComponent<UGUIGenericLeftMenu>();
		Init(leftMenu);
	}
}
