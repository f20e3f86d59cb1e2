/*
 * Acts as one focusable panel of core controls placed on a layer of a UICoreFocusManager,
 * connected through AssignFocusManager. OnAddToLayer, OnGainFocus, OnLoseFocus and OnPutAway are
 * entry points that each forward to IUICoreControlGroupEvent handlers on the same object. Gaining
 * focus selects a control, preferring one remembered from the last focus loss or selection. Child
 * navigation is refreshed when the manager raises EvNavigationChanged and whenever the group is
 * enabled.
 */
using VeldeNia.Common;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// A helper class that deals with all working in our UI foo system.

public class UICoreControlGroup : MonoBehaviour, IUICoreEvent
	{
	public UICoreFocusManager focusManager;
	/// <summary>
	/// Index into focusManager.Layers; controls compare it with TopLayerIdx to decide whether they
	/// can be selected.
	/// </summary>
	public int layerIdx;
	[Tooltip("If some other control group received ui events and the top one is not modal the top one gets closed and the received event canceled in most cases. Enable this to continue to execute all the events during the focus change.")]
	public bool ContinueOnStealingFocus;
	[NonSerialized]
	public UICoreControl _lastSelectedControl;
	public bool HasFocus
		{
		get
			{
			return focusManager != null && focusManager.Focus == this;
			}
		}
	public bool IsSomewhereInFocusManager
		{
		get
			{
			try
				{
				// A null manager or an out-of-range index throws, and the catch turns that into
				// false.
				return focusManager.Layers[layerIdx].Groups.Contains( this );
				}
			catch
				{
				return false;
				}
			}
		}
	public bool HasAnyCoreControl
		{
		get
			{
			return gameObject.GetComponentInChildren<UICoreControl>() != null;
			}
		}
	public UICoreControl SelectedControl
		{
		get
			{
			try
				{
				GameObject go = EventSystem.current.currentSelectedGameObject;
				UICoreControl control = go != null ? go.GetComponent<UICoreControl>() : null;
				// Only a selection whose nearest group is this one counts, so controls of nested
				// groups are excluded.
				if( control != null && control.ControlGroup == this )
					return control;
				return null;
				}
			catch( System.Exception ex )
				{
				Jot.Error(ex);
				return null;
				}
			}
		}
	public bool IsModal { get; private set; }
	public void AssignFocusManager( UICoreFocusManager focusManager, int layerIdx, bool isModal )
		{
		this.focusManager = focusManager;
		this.layerIdx = layerIdx;
		UICoreFocusManager.EvNavigationChanged += this.FocusManager_EvNavigationChanged;
		this.IsModal = isModal;
		}
	public void DisconnectFocusManager()
		{
		UICoreFocusManager.EvNavigationChanged -= this.FocusManager_EvNavigationChanged;
		focusManager = null;
		}
	bool isApplicationQuitting;
	private void OnApplicationQuit()
		{
		// Unity calls OnApplicationQuit before destroying objects at shutdown, so OnDestroy then
		// skips the automatic put-away.
		isApplicationQuitting = true;
		}
	private void OnDestroy()
		{
		if( !isApplicationQuitting && focusManager != null )
			{
			Jot.Warn( "Destroying a CoreControlGroup that is still connected -> automatically call PutAway" );
			PutAway();
			}
		}
	private void OnEnable()
		{
		FocusManager_EvNavigationChanged();
		}
	void FocusManager_EvNavigationChanged()
		{
		var controls = gameObject.GetComponentsInChildren<UICoreControl>();
		foreach( var control in controls )
			control.UpdateNavigation();
		}
	/// <summary>
	/// Apply all nav changes to the ui control contained in this group
	/// </summary>
	public void UpdateNavigation()
		{
		FocusManager_EvNavigationChanged();
		}
	public void Focus()
		{
		focusManager.FocusControlGroup( this );
		}
	/// <summary>
	/// Keeps a selection already inside this group; otherwise restores the remembered control if it
	/// is still active; otherwise picks the highest InitialSelectionPriority, where equal values
	/// keep the first in child order, e.g. priorities 0, 5, 5 select the first 5.
	/// </summary>
	public void SelectSomething()
		{
		var currentSelectedControl = SelectedControl;
		if( currentSelectedControl != null )
			{
			_lastSelectedControl = currentSelectedControl;
			}
		else if( _lastSelectedControl != null && _lastSelectedControl.gameObject.activeInHierarchy )
			{
			// Does not take away a selection that is still active somewhere else, unless it is a
			// control of a group under the top layer (one this group's layer was opened over).
			GameObject current = EventSystem.current.currentSelectedGameObject;
			// && binds tighter than ||, so the last two tests form one case: a selected core
			// control that is no longer selectable.
			if(current == null || !current.activeInHierarchy || current.GetComponent<UICoreControl>() != null && !current.GetComponent<UICoreControl>().IsSelectable)
				EventSystem.current.SetSelectedGameObject(_lastSelectedControl.gameObject);
			}
		else
			{
			var maxPrio = int.MinValue;
			UICoreControl control = null;
			var allControls = gameObject.GetComponentsInChildren<UICoreControl>();
			foreach( var c in allControls )
				{
				if( c.InitialSelectionPriority > maxPrio )
					{
					maxPrio = c.InitialSelectionPriority;
					control = c;
					}
				}
			if( control == null )
				control = gameObject.GetComponentInChildren<UICoreControl>();
			if( control != null )
				{
				_lastSelectedControl = control;
				control.Select();
				}
			}
		}
	private bool isGettingPutAway = false;
	public void PutAway()
		{
		// Repeated calls do nothing until OnAddToLayer clears the flag.
		if( this.isGettingPutAway == true )
			return;
		this.isGettingPutAway = true;
		if( focusManager != null )
			{
			focusManager.PutAwayControlGroup( this );
			}
		else
			{
			Jot.Warn( this.gameObject, "group is not connected to a focus manager so we ignore the put away call." );
			}
		}
	public void OnLoseFocus()
		{
		GameObject go = EventSystem.current.currentSelectedGameObject;
		if( go != null )
			{
			UICoreControl control = go.GetComponent<UICoreControl>();
			if( control != null && control.gameObject.HasParent( gameObject ) )
				{
				_lastSelectedControl = control;
				}
			}

		// Sent with null event data to handlers on this object only, not its parents.
		ExecuteEvents.Execute<IUICoreControlGroupEvent>( this.gameObject, null, ( handler, baseEventData ) => handler.OnCoreLoseFocus() );
		}
	public void OnGainFocus()
		{
		SelectSomething();
		ExecuteEvents.Execute<IUICoreControlGroupEvent>( this.gameObject, null, ( handler, baseEventData ) => handler.OnCoreGainFocus() );
		}
	public void OnAddToLayer()
		{
		this.isGettingPutAway = false;
		ExecuteEvents.Execute<IUICoreControlGroupEvent>( this.gameObject, null, ( handler, baseEventData ) => handler.OnCoreAddToLayer() );
		}
	public void OnPutAway()
		{
		ExecuteEvents.Execute<IUICoreControlGroupEvent>( this.gameObject, null, ( handler, baseEventData ) => handler.OnCorePutAway() );
		}
	/// <summary>
	/// With these empty IUICoreEvent bodies, ExecuteHierarchy stops at the group when nothing below
	/// it handles an event, so the event goes no further up and the control's fallback callback is
	/// not called.
	/// </summary>
	public void OnCoreSelect ( UICoreControl obj, BaseEventData eventData )
		{
		}
	public void OnCoreDeselect ( UICoreControl obj, BaseEventData eventData )
		{
		}
	public void OnCoreClick ( UICoreControl obj, UICoreClickType clickType, BaseEventData eventData )
		{
		}
	public void OnCoreCancel ( UICoreControl obj, BaseEventData eventData )
		{
		}
	public void OnCoreDrop ( UICoreControl obj, UICoreControl draggedControl, PointerEventData eventData )
		{
		}
	public void WrapVertically()
		{
		// Layout is rebuilt first so child positions are current before they are compared.
		LayoutRebuilder.ForceRebuildLayoutImmediate( GetComponent<RectTransform>() );
		UICoreControl topControl = null;
		UICoreControl bottomControl = null;
		foreach( var control in GetComponentsInChildren<UICoreControl>() )
			{
			// Highest and lowest world y win, and equal y keeps the earlier child. Top's up then
			// points to the bottom control and bottom's down to the top, with other directions
			// found automatically, so vertical navigation wraps around.
			if( topControl == null || topControl.transform.position.y < control.transform.position.y )
				{
				topControl = control;
				}
			if( bottomControl == null || bottomControl.transform.position.y > control.transform.position.y )
				{
				bottomControl = control;
				}
			}
		if( topControl != null && bottomControl != null )
			{
			var topSelectable = topControl.GetComponent<Selectable>();
			var bottomSelectable = bottomControl.GetComponent<Selectable>();
			topControl.SetExplicitNavigationWithAutomaticDefauls( up: bottomSelectable );
			bottomControl.SetExplicitNavigationWithAutomaticDefauls( down: topSelectable );
			}
		}
	}
