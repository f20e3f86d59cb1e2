using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using PathologicalGames;

/// <summary>
/// The list behind a left menu: Init binds it to a UGUIGenericLeftMenu, which relays its button
/// presses and core UI events here, and the list's items go into the menu's scroll content.
/// Advance chooses the selected item, cancel only reports back (each menu decides whether that
/// closes it), and PutSelfAway closes the menu for good.
/// </summary>
public class UGUILeftMenuList : ListFocusManager
{
  /// <summary>
  /// The pool whose prefabs GetPrefab hands out.
  /// </summary>
  public const string PrefabPool = "UI";

  public UGUIGenericLeftMenu LeftMenu { get; private set; }

  /// <summary>
  /// Set by PutSelfAway; menus ignore input and updates once it is set.
  /// </summary>
  protected bool isBeingPutAway;

  /// <summary>
  /// Binds this list to the left menu: the menu relays its buttons and core events here, its
  /// control group becomes this list's, and this list goes under the menu so it closes with it.
  /// </summary>
  public virtual void Init(UGUIGenericLeftMenu leftMenu)
  {
    LeftMenu = leftMenu;
    isBeingPutAway = false;

    leftMenu.Controller = this;
    leftMenu.OnButtonAdvance = OnButtonAdvance;
    leftMenu.OnButtonAlternate = OnButtonAlternate;
    leftMenu.OnButtonCancel = OnButtonCancel;
    ControlGroup = leftMenu.ControlGroup;

    if (gameObject != leftMenu.gameObject && transform.parent == null)
    {
      transform.SetParent(leftMenu.transform, false);
    }

    leftMenu.HideTooltip();
    PlayOpenSound();
  }

  /// <summary>
  /// A menu with nothing to select (the death summary's lines) takes the menu keys itself while it
  /// has the focus: select advances it, back cancels it.
  /// </summary>
  protected virtual void Update()
  {
    if (isBeingPutAway || ControlGroup == null || !ControlGroup.HasFocus || ControlGroup.HasAnyCoreControl)
    {
      return;
    }
    Rewired.Player player = Rewired.ReInput.players.GetPlayer(0);
    if (player.GetButtonDown(RewiredActions.UI_Menu_Select))
    {
      OnButtonAdvance();
    }
    else if (player.GetButtonDown(RewiredActions.UI_Menu_Back))
    {
      OnButtonCancel();
    }
  }

  /// <summary>
  /// The menu goes with its list (the death summary's controller is destroyed as the summary ends).
  /// </summary>
  protected virtual void OnDestroy()
  {
    PutSelfAway();
  }

  #region buttons
  /// <summary>
  /// Chooses the selected item: raises OnChoose, gives the item's callback a Click and calls
  /// OnButtonChoose.
  /// </summary>
  public virtual void OnButtonAdvance()
  {
    if (isBeingPutAway)
    {
      return;
    }
    PlayActivateSound();
    TriggerOnChoose();

    UICoreControl selected = ControlGroup != null ? ControlGroup.SelectedControl : null;
    if (selected != null)
    {
      selected.TriggerCallback(UGUIEvent.Click, selected.Index);
    }
    OnButtonChoose(SelectedItemIndex, selected);
  }

  public virtual void OnButtonAlternate()
  {
    if (isBeingPutAway)
    {
      return;
    }
    TriggerOnAlternate();
  }

  /// <summary>
  /// Only reports the cancel; the menu itself decides whether that steps back or closes.
  /// </summary>
  public virtual void OnButtonCancel()
  {
    TriggerOnBack();
  }

  /// <summary>
  /// An item was chosen by a main click or by advance; obj is null when nothing is selected.
  /// </summary>
  protected virtual void OnButtonChoose(int idx, UICoreControl obj)
  {
  }

  /// <summary>
  /// Closes the menu once: its control group leaves the focus manager and the left menu with
  /// this list is destroyed.
  /// </summary>
  protected virtual void PutSelfAway()
  {
    if (isBeingPutAway)
    {
      return;
    }
    isBeingPutAway = true;
    PlayCloseSound();

    if (ControlGroup != null && ControlGroup.focusManager != null)
    {
      ControlGroup.PutAway();
    }
    if (LeftMenu != null)
    {
      LeftMenu.HideTooltip();
      Destroy(LeftMenu.gameObject);
    }
    Destroy(gameObject);
  }
  #endregion

  #region items
  public RectTransform InsertItemFromPrefab(RectTransform prefab)
  {
    return InsertItemFromPrefab(prefab, LeftMenu.ScrollContent);
  }

  /// <summary>
  /// Adds a copy of prefab under parent as the last item; its index is its place in items.
  /// </summary>
  public RectTransform InsertItemFromPrefab(RectTransform prefab, Transform parent)
  {
    RectTransform item = Object.Instantiate(prefab);
    AddItem(item, (RectTransform)parent);
    return item;
  }

  /// <summary>
  /// A list item prefab of the UI pool by name; null when the pool has none of that name.
  /// </summary>
  public RectTransform GetPrefab(string name)
  {
    Transform prefab;
    if (PoolManager.Pools[PrefabPool].prefabs.TryGetValue(name, out prefab))
    {
      return prefab as RectTransform;
    }
    Debug.LogError("No list item prefab named " + name);
    return null;
  }

  /// <summary>
  /// Destroys every item and empties the list.
  /// </summary>
  public void ClearWidgets()
  {
    Clear();
  }

  /// <summary>
  /// Applies navigation to the controls of the menu's group after items changed.
  /// </summary>
  public void UpdateNavigation()
  {
    if (ControlGroup != null)
    {
      ControlGroup.UpdateNavigation();
    }
  }
  #endregion

  #region left menu parts
  public void HideTitle()
  {
    SetActive(LeftMenu.TitleRect, false);
  }

  public void HideScrollbar()
  {
    if (LeftMenu.ScrollRect != null)
    {
      Scrollbar scrollbar = LeftMenu.ScrollRect.GetComponentInChildren<Scrollbar>(true);
      SetActive(scrollbar, false);
    }
  }

  public void ShowAdvanceButton()
  {
    SetActive(LeftMenu.AdvanceButton, true);
  }

  public void HideAdvanceButton()
  {
    SetActive(LeftMenu.AdvanceButton, false);
  }

  public void ShowAlternateButton()
  {
    SetActive(LeftMenu.AlternateButton, true);
  }

  public void HideAlternateButton()
  {
    SetActive(LeftMenu.AlternateButton, false);
  }

  public bool IsAlternateButtonAvailable()
  {
    return LeftMenu.AlternateButton != null && LeftMenu.AlternateButton.gameObject.activeSelf;
  }

  public void HideCancelButton()
  {
    SetActive(LeftMenu.CancelButton, false);
  }

  public void ShowBuildVersion()
  {
    if (LeftMenu.BuildVersion != null)
    {
      LeftMenu.BuildVersion.SetActive(true);
    }
  }

  static void SetActive(Component part, bool active)
  {
    if (part != null)
    {
      part.gameObject.SetActive(active);
    }
  }
  #endregion

  #region callbacks
  /// <summary>
  /// The selected item's callback gets a Select.
  /// </summary>
  public override void OnCoreSelect(UICoreControl obj, BaseEventData eventData)
  {
    base.OnCoreSelect(obj, eventData);
    obj.TriggerCallback(UGUIEvent.Select, obj.Index);
  }

  public override void OnCoreDeselect(UICoreControl obj, BaseEventData eventData)
  {
    base.OnCoreDeselect(obj, eventData);
    obj.TriggerCallback(UGUIEvent.Deselect, obj.Index);
  }

  /// <summary>
  /// A main click chooses the clicked item through OnButtonChoose; an alternate click on an item
  /// (the menu's alternate key) is the alternate button's.
  /// </summary>
  public override void OnCoreClick(UICoreControl obj, UICoreClickType clickType, BaseEventData eventData)
  {
    if (clickType == UICoreClickType.Alternate)
    {
      OnButtonAlternate();
      return;
    }
    base.OnCoreClick(obj, clickType, eventData);
    if (clickType == UICoreClickType.Main && !isBeingPutAway)
    {
      OnButtonChoose(obj.Index, obj);
    }
  }

  /// <summary>
  /// Cancel on an item works as the cancel button.
  /// </summary>
  public override void OnCoreCancel(UICoreControl obj, BaseEventData eventData)
  {
    OnButtonCancel();
  }

  /// <summary>
  /// The focus manager put the menu's group away (another menu took over): the menu closes.
  /// </summary>
  public override void OnCorePutAway()
  {
    base.OnCorePutAway();
    PutSelfAway();
  }
  #endregion
}
