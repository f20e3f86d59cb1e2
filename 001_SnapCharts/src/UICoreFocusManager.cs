/*
 * Keeps a stack of layers, each a list of control groups, and tracks the one group that has focus.
 * A group is added on a new top layer or joins the current top layer. Focusing a group in a lower
 * layer puts away the layers above it. Putting the focused group away moves focus back to the top
 * layer's remembered or first usable group. Any layer change marks navigation dirty, and Update
 * then raises EvNavigationChanged after a delay. Update also turns player 0's secondary and
 * tertiary presses into clicks and repairs a broken selection after a timeout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;

public class UICoreFocusManager : MonoBehaviour
{
	/// <summary>
	/// Rewired action ids that Update polls for player 0 to inject Alternate and Tertiary clicks on
	/// the selected control.
	/// </summary>
	private const int ActionUIInteractSecondary = 73;
	private const int ActionUIInteractTertiary  = 74;

	private bool isNavigationDirty;

	[NonSerialized][UsedImplicitly] public UICoreControlGroup   Focus;

	public static UICoreFocusManager   Instance;
	[NonSerialized]
	public         int                 layersThisFrame;
	public static  bool                IgnoreAllEvents;
	public static  bool                IsDraggingSomewhere;

	[NonSerialized]
	public List<Layer> Layers = new List<Layer>();

	private Coroutine   coroTriggerNavigationChanged;
	public  float       TimeoutFixSelection = 0.1f;
	/// <summary>
	/// Distance in pixels the pointer must travel from its last recorded position before the mouse
	/// counts as active; it is compared squared.
	/// </summary>
	private float       mouseMoveThreshold  = 5.0f;

	private void Awake()
	{
		Instance = this;
	}


	public static event Action EvNavigationChanged;

	public bool    IsMouseActive { get; private set; }
	public bool    HasAnyLayer => Layers != null && Layers.Count > 0;
	public bool    HadLayersThisFrame => layersThisFrame > 0;
	public int     TopLayerIdx => Layers.Count - 1;

	private void SetFocus(UICoreControlGroup group)
	{
		Focus = group;
		// The layer remembers this group so that TryToFocusTopMost can return to it later.
		Layers[group.layerIdx].LastFocus = group;
		group.OnGainFocus();
	}


	private void TryToRemoveFocus()
	{
		if (Focus != null)
		{
			// Focus is cleared before OnLoseFocus runs, so a handler that reads Focus already sees
			// none.
			UICoreControlGroup oldGroup = Focus;
			Focus = null;
			oldGroup.OnLoseFocus();
		}
	}


	public void FocusControlGroup(UICoreControlGroup group)
	{
		if (Focus == group)
		{
			return;
		}

		TryToRemoveFocus();

		// Pops the layers above the target's layer. Each pass puts away the first group of the top
		// layer, and the layer is removed once it is empty. For example, with layers 0 to 2 and
		// the target in layer 0, layer 2's groups go one per pass, then layer 1's.
		while (TopLayerIdx > @group.layerIdx)
		{
			TryToRemoveFocus();
			if (TopLayerIdx >= 0)
			{
				PutAwayFirstInLayer(Layers[TopLayerIdx]);
			}

			if (TopLayerIdx >= 0 && Layers[TopLayerIdx].Groups.Count == 0)
			{
				Layers.RemoveAt(TopLayerIdx);
			}
		}

		SetFocus(group);
	}

	public void PutAwayControlGroup(UICoreControlGroup group)
	{
		if( Focus == group)
		{
			TryToRemoveFocus();
		}

		Layer layer = Layers[group.layerIdx];
		if (layer.LastFocus == group)
		{
			layer.LastFocus = null;
		}

		layer.Groups.Remove(group);
		PutAwayGroup(group);

		if (Focus == null)
		{
			TryToFocusTopMost();
		}

        isNavigationDirty = true;
	}

	private void TryToFocusTopMost()
	{
		CleanupLayers();

		if (Layers.Count > 0)
		{
			Layer lastLayer = Layers[TopLayerIdx];

			// The remembered group is reused only if it is still in the layer and has a core
			// control. Otherwise the first non-null group with a control takes focus, and if none
			// qualifies, Focus stays null.
			if (lastLayer.LastFocus != null && lastLayer.Groups.Contains(lastLayer.LastFocus) && lastLayer.LastFocus.HasAnyCoreControl)
			{
				lastLayer.LastFocus.Focus();
			}
			else
			{
				for( int i = 0; i < lastLayer.Groups.Count; i++)
				{
					if (lastLayer.Groups[i] != null && lastLayer.Groups[i].HasAnyCoreControl)
					{
						lastLayer.Groups[i].Focus();
						break;
					}
				}
			}
		}
	}

	private void CleanupLayers()
	{
		// Only empty layers at the top are dropped; an empty layer below a non-empty one stays, so
		// the remaining groups keep their layer indices.
		while (Layers.Count > 0 && Layers[TopLayerIdx].IsEmpty)
		{
			Layers.RemoveAt(TopLayerIdx);
		}
	}

	private void PutAwayFirstInLayer([NotNull] Layer layer)
	{
		if (layer.Groups.Count == 0)
		{
			return;
		}

		UICoreControlGroup group = layer.Groups[0];

		// The entry is removed before the group is notified, so the count shrinks even when the
		// entry is null, and the loop in FocusControlGroup keeps moving.
		layer.Groups.RemoveAt(0);
		if (@group != null)
		{
			PutAwayGroup(group);
		}

        isNavigationDirty = true;
	}


	private void PutAwayGroup(UICoreControlGroup group)
	{
		group.OnPutAway();
		group.DisconnectFocusManager();
	}


	public void AddToNewLayerAndFocus(UICoreControlGroup group, bool isModal = false)
	{
		// Empty top layers are pruned first, so the index passed to the group is the new top
		// layer's index.
		CleanupLayers();
		TryToRemoveFocus();
		Layers.Add(new Layer {Groups = new List<UICoreControlGroup>{ group }, LastFocus = group});
		group.AssignFocusManager(this, Layers.Count - 1, isModal);
		group.OnAddToLayer();
		SetFocus(group);
        isNavigationDirty = true;
	}

	public void PutAwayFocusedGroup()
	{
		UICoreControlGroup group = Focus;
		TryToRemoveFocus();
		group.PutAway();
	}

	public void PutAwayEverything()
	{
		// Each pass puts away at most one group; after about 100 passes it stops with an exception
		// that lists every layer and group.
		int safety = 100;
		while (Focus != null || HasAnyLayer )
		{
			CleanupLayers();
			if (Focus == null)
			{
				TryToFocusTopMost();
				// Focus can still be null if the toppest layer still has groups in it, but none are focusable (they have disabled game objects or something)
				if (Focus == null && Layers.Count > 0)
				{
					// try to put away whatever group is first in the top layer
					foreach (UICoreControlGroup group in Layers[TopLayerIdx].Groups)
					{
						// The loop only fetches the first group, and one group is put away per
						// pass.
						group.PutAway();
						break;
					}
				}
			}
			else
			{
				PutAwayFocusedGroup();
			}

			--safety;
			if (safety < 0)
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				for (int idx = 0; idx < Layers.Count; ++idx)
				{
					Layer layer = Layers[idx];
					sb.AppendFormat("layer Idx={0} LastFocus={1} IsEmpty={2}\n", idx, layer.LastFocus, layer.IsEmpty);
                    if (layer.Groups != null)
					{
						foreach (var group in layer.Groups)
						{
							sb.AppendFormat("group {0}\n", group);
						}
					}
				}
				throw new InvalidOperationException("PutAwayEverything was stuck in a loop. " + sb);
			}
		}
	}

	public void AddToExistingTopLayerAndFocus(UICoreControlGroup group)
	{
        AddToExistingTopLayer( group, true );
    }

	// adds to the existing layer, and keeps focus on the previous control group
    public void AddToExistingTopLayer( UICoreControlGroup group, bool andFocus )
    {
		CleanupLayers();
		// With no layers this takes the AddToNewLayerAndFocus path, so the group is focused even
		// when andFocus is false.
		if (Layers.Count == 0)
		{
			AddToNewLayerAndFocus(group, false);
		}
		else
		{
			CleanupLayers();

            if(andFocus)
				TryToRemoveFocus();

            Layers[Layers.Count - 1].Groups.Add(group);
			if (Layers[Layers.Count - 1].LastFocus == null)
			{
				Layers[Layers.Count - 1].LastFocus = group;
			}

            group.AssignFocusManager(this, Layers.Count - 1, false);
			group.OnAddToLayer();

            if (andFocus)
			    SetFocus(group);
		}
        
        isNavigationDirty = true;
	}

	IEnumerator CoroTriggerNavigationChanged()
    {
        // Raises the event after the end of two frames. Update restarts this wait on each new
        // change, so a burst of changes raises it once.
        for(int i=0;i<2;i++)
            yield return new WaitForEndOfFrame();

        EvNavigationChanged?.Invoke();
    }

	void Update()
	{
		using (AnomalyScript.Detector.Block("UICoreFocusManager.Update"))
		{

			if( Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(3) )
			    IsMouseActive = true;

			Vector3 currentMouse = Input.mousePosition;

			if (Vector3.SqrMagnitude(currentMouse - lastMousePosition) > mouseMoveThreshold * mouseMoveThreshold)
			{
				lastMousePosition = currentMouse;
				IsMouseActive = true;
			}

			// If Rewired reports any other controller type as last active, IsMouseActive is
			// cleared even after mouse movement or clicks in the same frame.
			if (ReInput.controllers.GetLastActiveControllerType() != ControllerType.Mouse)
			{
				IsMouseActive = false;
			}

			if (isNavigationDirty)
			{
				isNavigationDirty = false;
				if (coroTriggerNavigationChanged != null)
					StopCoroutine(coroTriggerNavigationChanged);
				coroTriggerNavigationChanged = null;
				coroTriggerNavigationChanged = StartCoroutine( CoroTriggerNavigationChanged() );
			}

			if (Focus != null)
			{
				Player player = ReInput.players.GetPlayer(0);

				if (player.GetButtonDown(ActionUIInteractSecondary))
				{
					TryToInjectClick(UICoreClickType.Alternate, Focus.SelectedControl);
				}

				if (player.GetButtonDown(ActionUIInteractTertiary))
				{
					TryToInjectClick(UICoreClickType.Tertiary, Focus.SelectedControl);
				}
			}

			using (AnomalyScript.Detector.Block("AutoSelectionFix"))
			{
				// ------------------------------------------------------------------
				// If our current selection is broken we want to restore it.
				// Ways in which it can be broken:
				// - our current selection game object has disappeared
				// - our current selection is not a control in the focused control group
				if (this.Focus != null && IsSelectionBroken())
				{
					// A selection is repaired only after it has stayed broken longer than
					// TimeoutFixSelection in real time; with 0.1, a selection lost for one short
					// frame is left alone.
					if (Time.realtimeSinceStartup - timeOfLastValidFocus > TimeoutFixSelection)
					{
						this.Focus.SelectSomething();
						timeOfLastValidFocus = Time.realtimeSinceStartup;
					}
				}
				else
				{
					timeOfLastValidFocus = Time.realtimeSinceStartup;
				}
			}
		}
	}

	private Vector3 lastMousePosition;
	private float   timeOfLastValidFocus;

	private void LateUpdate()
	{
		layersThisFrame = Layers.Count;
	}

	private bool IsSelectionBroken()
	{
		var currentSelection = EventSystem.current.currentSelectedGameObject;
		// Our current selection's game object has disappeared
		if (currentSelection == null || !currentSelection.activeInHierarchy)
		{
			return true;
		}

		// Our current selection is not a control in the focused control group
		var uiCtrl = currentSelection.GetComponent<UICoreControl>();

		return (uiCtrl == null || uiCtrl.ControlGroup != this.Focus);
	}

	private void TryToInjectClick(UICoreClickType clickType, UICoreControl control)
	{
		if (control != null)
		{
			control.InjectClick(clickType);
		}
	}

	public bool TryToInjectClickToFocus(UICoreClickType clickType)
	{

		// Returns false without clicking when no group has focus or the focused group has no
		// selected control.
		if (Focus != null && Focus.SelectedControl != null)
		{
			TryToInjectClick(clickType, Focus.SelectedControl );
			return true;
		}

		return false;

	}


    [Serializable]
    public class Layer
    {
        public List<UICoreControlGroup> Groups;
        public UICoreControlGroup LastFocus;

        public bool IsEmpty
        {
            get
            {
                if (Groups == null || Groups.Count == 0)
                    return true;
                // A layer whose list holds only null entries counts as empty; a destroyed group
                // compares equal to null in Unity.
                return Groups.TrueForAll(it => it == null);
            }
        }
    }

}
