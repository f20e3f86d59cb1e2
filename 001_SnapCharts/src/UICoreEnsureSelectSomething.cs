/*
 * While enabled, polls every 0.1 scaled seconds and, when the EventSystem has nothing selected,
 * selects the first child Selectable whose navigation mode isn't None, then waits an extra 0.25
 * seconds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UICoreEnsureSelectSomething : MonoBehaviour
	{
	IEnumerator CoroSelectSomething()
		{
		while( true )
			{
			if( EventSystem.current.currentSelectedGameObject == null )
				{
				var all = GetComponentsInChildren<Selectable>();
				foreach( var it in all )
					{
					if( it != null )
						{
						// Skips controls made unreachable, such as those
						// UICoreControl.UpdateNavigation set to Mode.None.
						if( it.navigation.mode != Navigation.Mode.None )
							{
							it.Select();
							break;
							}
						}
					}
				yield return new WaitForSeconds( 0.25f );
				}
			yield return new WaitForSeconds( 0.1f );
			}
		}
	private void OnEnable()
		{
		StopAllCoroutines();
		StartCoroutine( CoroSelectSomething() );
		}
	private void OnDisable()
		{
		StopAllCoroutines();
		}
	}
