/*
 * Keeps an ordered list of RectTransform items as a selectable menu and turns control-group
 * callbacks into C# events. AddItem writes each item's list position into its UGUIBase through
 * Setup, and removal renumbers later items, so control indices match list positions, which
 * OnSelect and OnItemClick report. Selection is read and written through ControlGroup and each
 * item's child UICoreControl. The Trigger methods let subclasses raise the same events the
 * callbacks do.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class ListFocusManager : MonoBehaviour, 
  IUGUILeftMenuController, IUICoreEvent, IUICoreEventDrag, IUICoreControlGroupEvent
{
  /// <summary>
  /// SelectItemAtIndex uses this directly, while the SelectedItemIndex getter reads a missing group
  /// as -1.
  /// </summary>
  public UICoreControlGroup ControlGroup;

  //sfx
  protected string sfxOpen = "Ui options_open";
  protected string sfxClose = "Ui options_close";
  protected string sfxActivate = "Ui activate selection";

  /// <summary>
  /// An item's position here is the index given to its UGUIBase and reported by callbacks.
  /// </summary>
  public List<RectTransform> items = new List<RectTransform>();

  #region Delegates
  public event System.Action OnClose;
  public event System.Action OnChoose;
  public event System.Action OnAlternate;
  public event System.Action OnTertiary;
  public event System.Action OnBack;
  public event System.Action<int> OnSelect;
  public event System.Action<int> OnItemClick;
  public event System.Action OnFocus;
  public event System.Action OnBlur;
  #endregion

  public void PlayOpenSound()
  {
    Audio.PlaySoundAndForget(sfxOpen);
  }
  public void PlayActivateSound()
  {
    Audio.PlaySoundAndForget(sfxActivate);
  }
  public void PlayCloseSound()
  {
    Audio.PlaySoundAndForget(sfxClose);
  }
  #region control
  //immedietly selects the item at a certain index and sets it focus
  public void SelectItemAtIndex(int index)
  {
    // Out-of-range indices, and items without a UICoreControl child, do nothing.
    RectTransform item = GetItemAtIndex(index);
    if (item != null)
    {
      UICoreControl ui = item.GetComponentInChildren<UICoreControl>();
      if (ui != null)
      {
        ui.Select();
        // Also recorded as the group's last selected control.
        ControlGroup._lastSelectedControl = ui;
      }
    }
  }

  public RectTransform GetItemAtIndex(int index)
  {
    if (items != null && 0 <= index && index < items.Count)
    {
      return items[index];
    }
    return null;
  }

  public RectTransform GetSelectedItem()
  {
    return GetItemAtIndex(SelectedItemIndex);
  }

  public int SelectedItemIndex
  {
    get
    {
      // Any failure, such as no group or no selection, reads as -1. The index is the one stored in
      // AddItem; removal renumbers later items.
      try
      {
        return ControlGroup.SelectedControl.Index;
      }
      catch
      {
        return -1;
      }
    }
    set
    {
      // Out-of-range values are ignored; in range, the Selectable on the item's first
      // UICoreControl child is selected.
      if (0 <= value && value < ItemCount)
      {
        GetItemAtIndex(value).GetComponentInChildren<UICoreControl>().GetComponent<Selectable>().Select();
      }
    }
  }

  public int ItemCount
  {
    get
    {
      return items == null ? 0 : items.Count;
    }
  }

  #endregion

  #region item manipulation
  /// <summary>
  /// Runs Cleanup on every UGUIBase under each non-null item, even when destroy is false, then
  /// empties the list; a given customDestroyMethod replaces destroying the GameObject.
  /// </summary>
  public void Clear(bool destroy = true, System.Action<RectTransform> customDestroyMethod = null)
  {
    for (int i = 0; i < ItemCount; i++)
    {
      if (items[i] == null)
      {
        continue;
      }

      CleanupItem(items[i]);
      if (destroy)
      {
        if (customDestroyMethod != null)
        {
          customDestroyMethod(items[i]);
        }
        else
        {
          Destroy(items[i].gameObject);
        }
      }
    }

    if (items != null)
    {
      items.Clear();
    }
  }

  public void AddItem(RectTransform itemTrf, RectTransform contentroot = null)
  {
    if (contentroot != null)
    {
      // Passing false keeps the item's local layout values under the new parent, and it goes last
      // among siblings just as it goes last in the list.
      itemTrf.SetParent(contentroot, false);
      itemTrf.SetAsLastSibling();
    }

    if (!items.Contains(itemTrf))
    {
      items.Add(itemTrf);
    }
    else
    {
      Debug.LogError("List item being added to the list multiple times", itemTrf);
    }

    // The new item is last, so its index is Count - 1; an item without a UGUIBase still joins the
    // list, but its control gets no index.
    UGUIBase ugui = itemTrf.GetComponent<UGUIBase>();
    if (ugui != null)
    {
      //associate it with its index
      ugui.Setup(items.Count - 1, null);
    }
    else
    {
      Debug.LogError("List item without any component that stores index information", itemTrf);
    }

  }

  public RectTransform RemoveAndReturnItemAt(int itemIdx)
  {
    RectTransform item = GetItemAtIndex(itemIdx);
    CleanupItem(item);
    items.RemoveAt(itemIdx);
    // Each later item moved down one: removing index 1 from four items renumbers the old 2 and 3
    // to 1 and 2.
    for (int i = itemIdx; i < items.Count; i++)
    {
      if (items[i] == null)
      {
        continue;
      }
      UGUIBase ugui = items[i].GetComponent<UGUIBase>();
      if (ugui == null)
      {
        continue;
      }
      //re-associate it with its new index, keeping the control's callback
      if (ugui.HasNoControlOnlyIndex)
      {
        ugui.Setup(i, null);
      }
      else
      {
        ugui.Control.Index = i;
      }
    }
    if (item != null)
    {
      // Detached and returned, not destroyed, so the caller decides what happens to it.
      item.SetParent(null, false);
    }
    return item;
  }

  protected void CleanupItem(RectTransform trf)
  {
    if (trf != null)
    {
      foreach (UGUIBase ugui in trf.GetComponentsInChildren<UGUIBase>())
      {
        ugui.Cleanup();
      }
    }
  }
  #endregion

  #region callbacks

  /// <summary>
  /// Passes the control's stored index, which equals its list position.
  /// </summary>
  public virtual void OnCoreSelect(UICoreControl obj, BaseEventData eventData)
  {
    if (OnSelect != null)
    {
      OnSelect(obj.Index);
    }
  }
  public virtual void OnCoreDeselect(UICoreControl obj, BaseEventData eventData)
  {
  }

  public virtual void OnCoreClick(UICoreControl obj, UICoreClickType clickType, BaseEventData eventData)
  {

    // A main click raises OnChoose and then OnItemClick with the item's index; alternate and
    // tertiary clicks raise only their own event.
    if (clickType == UICoreClickType.Main)
    {
      if (OnChoose != null)
      {
        OnChoose();
      }
    }
    if (clickType == UICoreClickType.Main)
    {
      if (OnItemClick != null) { OnItemClick(obj.Index); }
    }
    if (clickType == UICoreClickType.Alternate)
    {
      if (OnAlternate != null)
      {
        OnAlternate();
      }
    }
    if (clickType == UICoreClickType.Tertiary)
    {
      if (OnTertiary != null)
      {
        OnTertiary();
      }
    }
  }

  public virtual void OnCoreCancel(UICoreControl obj, BaseEventData eventData)
  {
    if (OnBack != null)
    {
      OnBack();
    }
  }

  //Control drag callbacks

  public virtual void OnCoreDrop(UICoreControl obj, UICoreControl draggedControl, PointerEventData pointerEventData)
  {
  }

  public virtual void OnCoreBeginDrag(UICoreControl obj, PointerEventData pointerEventData)
  {
  }

  public virtual void OnCoreDrag(UICoreControl obj, PointerEventData pointerEventData)
  {
  }

  public virtual void OnCoreEndDrag(UICoreControl obj, PointerEventData pointerEventData)
  {
  }

  public virtual void OnCoreLoseFocus()
  {
    if (OnBlur != null)
    {
      OnBlur();
    }
  }

  public virtual void OnCoreGainFocus()
  {
    if (OnFocus != null)
    {
      OnFocus();
    }
  }

  /// <summary>
  /// Raises OnClose, the same event TriggerOnPutAway raises.
  /// </summary>
  public virtual void OnCorePutAway()
  {
    if (OnClose != null)
    {
      OnClose();
    }
  }

  public virtual void OnCoreAddToLayer()
  {
  }
  #endregion

  #region utility
  /// <summary>
  /// Lets subclasses raise these events without a control callback.
  /// </summary>
  protected void TriggerOnPutAway()
  {
    if (OnClose != null)
    {
      OnClose();
    }

  }
  protected void TriggerOnChoose()
  {
    if (OnChoose != null)
    {
      OnChoose();
    }
  }

  protected void TriggerOnBack()
  {
    if (OnBack != null)
    {
      OnBack();
    }
  }

  protected void TriggerOnAlternate()
  {
    if (OnAlternate != null)
    {
      OnAlternate();
    }
  }
  protected void TriggerOnTertiary()
  {
    if (OnTertiary != null)
    {
      OnTertiary();
    }
  }

  #endregion
}
