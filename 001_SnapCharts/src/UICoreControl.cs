/*
 * Turns Unity UI pointer, navigation and drag events on a Selectable into core events for a
 * layered, focus-managed UI. The select, click, submit, cancel and drag handlers drop events while
 * UICoreFocusManager.IgnoreAllEvents is set. Select, click, submit, cancel and begin-drag also ask
 * CheckProcessingAndAdjustFocus whether the enclosing UICoreControlGroup may take the event, which
 * can move focus or put another group away. Accepted events bubble up to IUICoreEvent or
 * IUICoreEventDrag handlers, and the callback given to Setup receives the event with Index only
 * when no handler was found. Selection fades BackgroundImage in and out, and a shared frame stamp
 * limits clicks, submits and Main injected clicks to one per frame.
 */
using DG.Tweening;
using GameObjectExtensions;
using VeldeNia.Common;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// A helper class that deals with all working in our UI foo system.

[RequireComponent(typeof(Selectable))]
public class UICoreControl : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, ISubmitHandler, ICancelHandler, ISelectHandler, IDeselectHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
	{
	/// <summary>
	/// When set, Awake copies the Selectable's current links into NavigationOverride with the mode
	/// forced to Explicit, so UpdateNavigation can restore them when UseExplicitNavigation is on.
	/// </summary>
	public bool GetExplicitNavigationOnAwake = true;
	/// <summary>
	/// With this set, a right click goes out as Alternate in OnPointerClick, and without it as
	/// Main; MiddleClickIsTertiary does the same for the middle button, and the Ignore flags drop a
	/// button before either mapping applies.
	/// </summary>
	public bool RightClickIsAlternate = true;
	public bool MiddleClickIsTertiary = true;
	[HideInInspector]
	public int Index;
	[Tooltip("When a group get selected the first time it selects the control with the highest priority.")]
	public int InitialSelectionPriority;
	public bool UseExplicitNavigation;
	[HideInInspector]
	public Navigation NavigationOverride;
	/// <summary>
	/// Fallback receiver, called only when ExecuteHierarchy finds no IUICoreEvent handler for the
	/// event; TriggerCallback calls it directly.
	/// </summary>
	protected Action<UGUIEvent, int> m_cb;
	/// <summary>
	/// Non-null while a hover delay is pending, so OnPointerEnter never starts a second delay and
	/// OnPointerExit can cancel it.
	/// </summary>
	Coroutine coroHoverSelectTrigger;
	public Func<bool> IsDraggableCallback;
	public bool IgnoreMiddleClick = false;
	public bool IgnoreRightClick = false;
	/// <summary>
	/// Time.frameCount of the last accepted click, shared by OnPointerClick, OnSubmit and both
	/// InjectClick overloads so that one input raising several of them in a frame is handled once.
	/// </summary>
	int lastProcessedClickFrame;
	public Image BackgroundImage;
	public bool IsDraggable
		{
		get
			{
			return IsDraggableCallback != null && IsDraggableCallback();
			}
		}
	public bool HasCallback
		{
		get
			{
			return m_cb != null;
			}
		}
	public void TriggerCallback( UGUIEvent evt, int idx )
		{
		if( m_cb != null )
			m_cb( evt, idx );
		}
	public bool IsSelected { get; private set; }
	public bool IsDragging { get; private set; }
	/// <summary>
	/// Returns true at most once per frame for a given counter: with frame holding 120, a call
	/// during frame 120 returns false, while a call during frame 121 stores 121 and returns true.
	/// </summary>
	bool CheckAndSet( ref int frame )
		{
		var currentFrame = Time.frameCount;
		if( currentFrame == frame )
			return false;
		frame = currentFrame;
		return true;
		}
	Color BackgroundColor;
	public UICoreControlGroup ControlGroup
		{
		get
			{
			return gameObject.GetComponentInParentWithInactives<UICoreControlGroup>();
			}
		}
	void Awake()
		{
		if( GetExplicitNavigationOnAwake )
			{
			NavigationOverride = GetComponent<Selectable>().navigation;
			NavigationOverride.mode = Navigation.Mode.Explicit;
			}
		if( BackgroundImage != null )
			{
			this.BackgroundColor = BackgroundImage.color;
			BackgroundImage.color = BackgroundColor.SetA( 0f );
			}
		}
	void PlayHighlightAnimation( bool highlight )
		{
		if( BackgroundImage != null )
			{
			// Tweens carry this control as their id, so a fade still running is stopped without
			// completing before the new one starts, and a quick select then deselect ends on the
			// right alpha.
			DOTween.Kill( this, false );
			if( highlight )
				BackgroundImage.DOColor( this.BackgroundColor.SetA( 1f ), 0.1f ).SetId( this );
			else
				BackgroundImage.DOColor( this.BackgroundColor.SetA( 0f ), 0.1f ).SetId( this );
			}
		}
	public virtual void Setup( int index, Action<UGUIEvent, int> cb = null )
		{
		this.Index = index;
		this.m_cb = cb;
		}
	private IEnumerator CoroHoverTrigger( PointerEventData eventData )
		{
		// Real-time wait, so hover selection still happens while Time.timeScale is 0.
		yield return new WaitForSecondsRealtime( Magic.MOUSE_HOVER_DURATION_UI );
		this.coroHoverSelectTrigger = null;
		var cg = ControlGroup;
		// Hover only selects when the focus manager reports the mouse as active and no drag is
		// running anywhere.
		if( cg != null && cg.focusManager != null && cg.focusManager.IsMouseActive && !UICoreFocusManager.IsDraggingSomewhere )
			{
			if( IsSelectable )
				EventSystem.current.SetSelectedGameObject( this.gameObject );
			}
		}
	public void Select()
		{
		if( IsSelectable )
			{
			PlayHighlightAnimation( true );
			GetComponent<Selectable>().Select();
			}
		}
	public void OnPointerEnter( PointerEventData eventData )
		{
		if( coroHoverSelectTrigger == null )
			coroHoverSelectTrigger = StartCoroutine( CoroHoverTrigger( eventData ) );
		}
	public void OnPointerExit( PointerEventData eventData )
		{
		if( coroHoverSelectTrigger != null )
			{
			StopCoroutine( coroHoverSelectTrigger );
			coroHoverSelectTrigger = null;
			}
		}
	public void OnSelect( BaseEventData eventData )
		{
		if( UICoreFocusManager.IgnoreAllEvents )
			return;
		if( !IsSelectable )
			return;
		// Set before the focus check, so a later OnDeselect passes its IsSelected guard and clears
		// state even when this selection was refused.
		IsSelected = true;
		// Passes true so that a selection which takes focus from another layer's group is still
		// processed, unless the focused group is modal.
		if( CheckProcessingAndAdjustFocus( true ) )
			{
			// A group selected one of its children.
			this.ControlGroup._lastSelectedControl = this;
			PlayHighlightAnimation( IsSelected );

			// ExecuteHierarchy climbs from this object through its parents and calls only the
			// first object with an IUICoreEvent handler, returning that object, or null when none
			// was found.
			var c = ExecuteEvents.ExecuteHierarchy<IUICoreEvent>( this.gameObject, eventData, ( handler, baseEventData ) =>
				{
				handler.OnCoreSelect( this, baseEventData );
				} );
			if( c == null && this.m_cb != null )
				// If nobody in hierarchy has captured an event..
				this.m_cb( UGUIEvent.Select, Index );
			}
		}
	public void OnDeselect( BaseEventData eventData )
		{
		if( UICoreFocusManager.IgnoreAllEvents )
			return;
		if( !IsSelected )
			return;
		IsSelected = false;
		PlayHighlightAnimation( IsSelected );

		var c = ExecuteEvents.ExecuteHierarchy<IUICoreEvent>( this.gameObject, eventData, ( handler, baseEventData ) =>
			{
			handler.OnCoreDeselect( this, baseEventData );
			} );
		if( c == null && this.m_cb != null )
			// If nobody in hierarchy has captured an event..
			this.m_cb( UGUIEvent.Deselect, Index );
		}
	/// <summary>
	/// True only when the group is connected and sits on the manager's top layer; controls below it
	/// cannot be selected, and UpdateNavigation gives them Mode.None.
	/// </summary>
	public bool IsSelectable
		{
		get
			{
			var cg = ControlGroup;
			return cg != null && cg.focusManager != null && cg.layerIdx == cg.focusManager.TopLayerIdx;
			}
		}
	/// <summary>
	/// Tests in order: no group or manager gives false; this group already focused gives true;
	/// nothing focused gives true; a modal focused group gives false; a focused group on the same
	/// layer hands focus here and gives true. Otherwise the focused group is put away and the
	/// argument is OR'd with that group's ContinueOnStealingFocus; e.g. a click, passing false,
	/// below a non-modal popup whose flag is off closes the popup and is dropped.
	/// </summary>
	bool CheckProcessingAndAdjustFocus( bool continueOnStealingFocus )
		{
		var cg = ControlGroup;
		if( cg == null || cg.focusManager == null )
			{
			Jot.Warn( "UICoreControl", gameObject, "without control group or focus manager in check-and-focus." );
			return false;
			}
		if( cg.HasFocus )
			// The event was received from one of the childs so no problem.
			return true;
		var groupInFocus = cg.focusManager.Focus;
		if( groupInFocus == null )
			// Hm.. we get an event and there is nobody in focus!
			return true;
		if( groupInFocus.IsModal )
			// Modal dialogs don't allow focus changes..
			return false;
		if( groupInFocus.layerIdx == cg.layerIdx )
			{
			// The event was clicked without a focus change - just put this control group in focus (might be e.g. a dialog window).
			cg.Focus();
			return true;
			}
		// Focus Change! Kill old focus group!
		var groupInFocus2 = cg.focusManager.Focus;
		cg.focusManager.PutAwayFocusedGroup();
		// Does the new focus group wants to get all the events that comes after the focus change?
		if( groupInFocus2 != null )
			continueOnStealingFocus |= groupInFocus2.ContinueOnStealingFocus;
		return continueOnStealingFocus;
		}
	public void OnPointerClick( PointerEventData eventData )
		{
		if( UICoreFocusManager.IgnoreAllEvents )
			return;
		if( IgnoreRightClick && eventData.button == PointerEventData.InputButton.Right )
			return;
		if( IgnoreMiddleClick && eventData.button == PointerEventData.InputButton.Middle )
			return;
		if( !CheckAndSet( ref this.lastProcessedClickFrame ) )
			return;
		if( CheckProcessingAndAdjustFocus( false ) )
			{
			UICoreClickType clickType = UICoreClickType.Main;
			if( this.RightClickIsAlternate && eventData.button == PointerEventData.InputButton.Right )
				clickType = UICoreClickType.Alternate;
			else if( this.MiddleClickIsTertiary && eventData.button == PointerEventData.InputButton.Middle )
				clickType = UICoreClickType.Tertiary;

			var c = ExecuteEvents.ExecuteHierarchy<IUICoreEvent>( this.gameObject, eventData, ( handler, baseEventData ) =>
				{
				handler.OnCoreClick( this, clickType, baseEventData );
				} );
			if( c == null && this.m_cb != null )
				// If nobody in hierarchy has captured an event..
				this.m_cb( UGUIEvent.Click, Index );
			}
		}
	public void InjectClick( UICoreClickType clickType )
		{
		if( UICoreFocusManager.IgnoreAllEvents )
			return;
		// Only Main injections use the frame guard; Alternate and Tertiary ones run even after a
		// click in this frame and do not stamp it.
		if( clickType == UICoreClickType.Main && !CheckAndSet( ref this.lastProcessedClickFrame ) )
			return;
		if( CheckProcessingAndAdjustFocus( false ) )
			{
			var eventData = new PointerEventData( EventSystem.current );
			var c = ExecuteEvents.ExecuteHierarchy<IUICoreEvent>( this.gameObject, eventData, ( handler, baseEventData ) =>
				{
				handler.OnCoreClick( this, clickType, baseEventData );
				} );
			if( c == null && this.m_cb != null )
				// If nobody in hierarchy has captured an event..
				this.m_cb( UGUIEvent.Click, Index );
			}
		}
	/// <summary>
	/// Sends a real pointer click so OnPointerClick runs. That call marks the frame, so nothing is
	/// sent when a click was already accepted in this frame.
	/// </summary>
	public void InjectClick()
		{
		if( Time.frameCount == this.lastProcessedClickFrame )
			return;
		var eventData = new PointerEventData( EventSystem.current );
		// Execute targets only this object, so OnPointerClick runs with the default button, Left,
		// and produces a Main click.
		ExecuteEvents.Execute( this.gameObject, eventData, ExecuteEvents.pointerClickHandler );
		}
	public void OnSubmit( BaseEventData eventData )
		{
		if( UICoreFocusManager.IgnoreAllEvents )
			return;
		// Shares the click stamp, so a submit and a pointer click in one frame make a single
		// click; submit always counts as Main.
		if( !CheckAndSet( ref this.lastProcessedClickFrame ) )
			return;
		if( CheckProcessingAndAdjustFocus( false ) )
			{
			var c = ExecuteEvents.ExecuteHierarchy<IUICoreEvent>( this.gameObject, eventData, ( handler, baseEventData ) =>
				{
				handler.OnCoreClick( this, UICoreClickType.Main, baseEventData );
				} );
			if( c == null && this.m_cb != null )
				// If nobody in hierarchy has captured an event..
				this.m_cb( UGUIEvent.Click, Index );
			}
		}
	public void OnCancel( BaseEventData eventData )
		{
		if( UICoreFocusManager.IgnoreAllEvents )
			return;
		// Cancel has no frame guard, so each cancel event is passed on.
		if( CheckProcessingAndAdjustFocus( false ) )
			{
			var c = ExecuteEvents.ExecuteHierarchy<IUICoreEvent>( this.gameObject, eventData, ( handler, baseEventData ) =>
				{
				handler.OnCoreCancel( this, baseEventData );
				} );
			if( c == null && this.m_cb != null )
				// If nobody in hierarchy has captured an event..
				this.m_cb( UGUIEvent.Cancel, Index );
			}
		}
	void OnEnable()
		{
		UpdateNavigation();
		// Reset selected state.
		IsSelected = (EventSystem.current != null) && (EventSystem.current.currentSelectedGameObject == this.gameObject);
		PlayHighlightAnimation( IsSelected );
		}
	void OnDisable()
		{
		IsSelected = false;
		}
	/// <summary>
	/// Picks the mode: None when not selectable, so keyboard and gamepad navigation skips lower
	/// layers; Explicit with NavigationOverride's links when UseExplicitNavigation is set;
	/// Automatic otherwise.
	/// </summary>
	public void UpdateNavigation()
		{
		Selectable selectable = GetComponent<Selectable>();
		if( selectable != null )
			{
			Navigation nav = selectable.navigation;
			if( IsSelectable )
				{
				if( UseExplicitNavigation )
					{
					nav = NavigationOverride;
					nav.mode = Navigation.Mode.Explicit;
					}
				else
					{
					nav.mode = Navigation.Mode.Automatic;
					}
				}
			else
				nav.mode = Navigation.Mode.None;
			selectable.navigation = nav;
			}
		}
	/// <summary>
	/// A given neighbour is kept and each missing one is filled from the Selectable's own search at
	/// call time; the result becomes NavigationOverride with UseExplicitNavigation on, so
	/// UpdateNavigation keeps it.
	/// </summary>
	public void SetExplicitNavigationWithAutomaticDefauls( Selectable down = null, Selectable up = null, Selectable left = null, Selectable right = null )
		{
		Selectable selectable = GetComponent<Selectable>();
		Navigation nav = selectable.navigation;
		nav.mode = Navigation.Mode.Explicit;
		nav.selectOnDown = ( down != null ) ? down : selectable.FindSelectableOnDown();
		nav.selectOnLeft = ( left != null ) ? left : selectable.FindSelectableOnLeft();
		nav.selectOnRight = ( right != null ) ? right : selectable.FindSelectableOnRight();
		nav.selectOnUp = ( up != null ) ? up : selectable.FindSelectableOnUp();
		selectable.navigation = nav;
		UseExplicitNavigation = true;
		NavigationOverride = nav;
		}
	public void OnBeginDrag( PointerEventData eventData )
		{
		if( UICoreFocusManager.IgnoreAllEvents )
			return;
		// Draggability is tested first, so a drag on a non-draggable control never shifts focus.
		if( IsDraggable && CheckProcessingAndAdjustFocus( true ) )
			{
			IsDragging = true;
			// Static flag that stops CoroHoverTrigger from hover-selecting any control while this
			// drag runs.
			UICoreFocusManager.IsDraggingSomewhere = true;
			ExecuteEvents.ExecuteHierarchy<IUICoreEventDrag>( this.gameObject, eventData, ( handler, baseEventData ) =>
				{
				handler.OnCoreBeginDrag( this, eventData );
				} );
			}
		}
	public void OnDrag( PointerEventData eventData )
		{
		if( UICoreFocusManager.IgnoreAllEvents )
			return;
		if( IsDragging )
			ExecuteEvents.ExecuteHierarchy<IUICoreEventDrag>( this.gameObject, eventData, ( handler, baseEventData ) =>
				{
				handler.OnCoreDrag( this, eventData );
				} );
		}
	public void OnEndDrag( PointerEventData eventData )
		{
		if( UICoreFocusManager.IgnoreAllEvents )
			return;
		if( IsDragging )
			{
			IsDragging = false;
			UICoreFocusManager.IsDraggingSomewhere = false;
			ExecuteEvents.ExecuteHierarchy<IUICoreEventDrag>( this.gameObject, eventData, ( handler, baseEventData ) =>
				{
				handler.OnCoreEndDrag( this, eventData );
				} );
			}
		}
	public void OnDrop( PointerEventData eventData )
		{
		if( UICoreFocusManager.IgnoreAllEvents )
			return;
		// pointerDrag is the object the drag began on; the drop is passed on only when that object
		// is a UICoreControl still marked as dragging, and no focus check is made.
		var draggedControl = eventData.pointerDrag == null ? null : eventData.pointerDrag.GetComponent<UICoreControl>();
		if( draggedControl != null )
			{
			// Note: drop is handled regardless of 'IsDragging' on the receiving instance
			if( draggedControl.IsDragging )
				{
				ExecuteEvents.ExecuteHierarchy<IUICoreEventDrag>( this.gameObject, eventData, ( handler, baseEventData ) =>
				   {
					   handler.OnCoreDrop( this, draggedControl, eventData );
				   } );
				}
			}
		}
	}
