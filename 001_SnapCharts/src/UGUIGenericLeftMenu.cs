/*
 * A shared left-side menu view. It holds references to the title, the scroll area, three buttons
 * with their labels, a build version object and a large info tooltip. Buttons call the *Cb
 * methods, which invoke the matching action delegate if it is set. Every core UI event and control
 * group event is passed on to Controller while IsRelayingCoreEventsToController is true. The
 * static ActiveOne points at the most recently enabled menu.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;

using TMPro;

public class UGUIGenericLeftMenu :
  MonoBehaviour,
  IUICoreEvent,
  IUICoreEventDrag,
  IUICoreControlGroupEvent
{
  /// <summary>
  /// FormerlySerializedAs keeps values that were serialized under the old field name Title.
  /// </summary>
  [FormerlySerializedAs("Title")]
  public Text TitleUGUI;
  public TextMeshProUGUI TitleTMP;
  public RectTransform TitleRect;

  public RectTransform ScrollContent;
  public ScrollRect ScrollRect;

  public RectTransform AdvanceButton;
  public RectTransform AlternateButton;
  public RectTransform CancelButton;

  public Text AdvanceButtonText;
  public Text AlternateButtonText;
  public Text CancelButtonText;

  public GameObject BuildVersion;

  public RectTransform InfoTooltipBig;
  public Text InfoTooltipBigTitle;
  public RectTransform InfoTooltipBigHolder;
  public RectTransform InfoTooltipBigDescriptionHolder;
  public TextMeshProUGUI InfoTooltipBigDescription;

  public Action OnButtonAdvance;
  public Action OnButtonAlternate;
  public Action OnButtonCancel;

  public IUGUILeftMenuController Controller;

  [Tooltip("When the ui and the controller itself are in the same tree of objects and receive events, disable this to prevent duplicate events.")]
  public bool IsRelayingCoreEventsToController = true;

  /// <summary>
  /// Each enable overwrites this field. A disable clears it only if this instance is still the
  /// active one, so disabling an older menu leaves a newer one in place.
  /// </summary>
  static public UGUIGenericLeftMenu ActiveOne;

  public UICoreControlGroup ControlGroup
  {
    get
    {
      // Searches the children on every access without caching, and returns null if there is no
      // group.
      return GetComponentInChildren<UICoreControlGroup>();
    }
  }

  /// <summary>
  /// Write-only. It sets whichever of the two title components is assigned, so a prefab can use
  /// either Text or TextMeshPro.
  /// </summary>
  public string TitleText
  {
    set {
      if (TitleTMP != null)
        TitleTMP.text = value;
      if (TitleUGUI != null)
        TitleUGUI.text = value;
    }
  }

  /// <summary>
  /// The null checks let button hooks in a prefab stay wired even when no handler has been set.
  /// </summary>
  public void OnButtonAdvanceCb()
  {
    if (OnButtonAdvance != null)
    {
      OnButtonAdvance();
    }
  }

  public void OnButtonAlternateCb()
  {
    if (OnButtonAlternate != null)
    {
      OnButtonAlternate();
    }
  }

  public void OnButtonCancelCb()
  {
    if (OnButtonCancel != null)
    {
      OnButtonCancel();
    }
  }

  void OnEnable() {
    ActiveOne = this;
  }

  void OnDisable()
  {
    if (ActiveOne == this)
      ActiveOne = null;
  }

  /// <summary>
  /// Null-checked, unlike ShowTooltipWithDescription, which needs every tooltip reference assigned.
  /// </summary>
  public void HideTooltip() {
    if (InfoTooltipBig != null) {
      InfoTooltipBig.gameObject.SetActive(false);
    }
    if (InfoTooltipBigDescriptionHolder != null) {
      InfoTooltipBigDescriptionHolder.gameObject.SetActive(false);
    }
  }

  /// <summary>
  /// Shows the tooltip with its title and hides InfoTooltipBigHolder. The description holder is
  /// shown only for non-empty text. An empty description leaves the old text in place but hidden.
  /// </summary>
  public void ShowTooltipWithDescription(string title, string description) {
    InfoTooltipBig.gameObject.SetActive(true);
    InfoTooltipBigDescriptionHolder.gameObject.SetActive(!string.IsNullOrEmpty(description));
    InfoTooltipBigHolder.gameObject.SetActive(false);

    InfoTooltipBigTitle.text = title;

    if (!string.IsNullOrEmpty(description)) {
      InfoTooltipBigDescription.text = description;
    }
  }


  #region IUICoreEvent
  // these callbacks are how you should hook up anything on the left menu that needs to run code when uiinterface messages get through
  // if you use a prefab that derives from this, like for flight wings or new fate tree, then implement these callbacks there, not in the
  // respective core controls below.
  public void OnCoreSelect(UICoreControl obj, UnityEngine.EventSystems.BaseEventData eventData)
  {
    // While relaying is on, Controller must be assigned, or every event throws a
    // NullReferenceException.
    if (IsRelayingCoreEventsToController) {
      Controller.OnCoreSelect(obj, eventData);
    }
  }

  public void OnCoreDeselect(UICoreControl obj, UnityEngine.EventSystems.BaseEventData eventData)
  {
    if (IsRelayingCoreEventsToController) {
      Controller.OnCoreDeselect(obj, eventData);
    }
  }

  public void OnCoreClick(UICoreControl obj, UICoreClickType clickType, UnityEngine.EventSystems.BaseEventData eventData)
  {
    if (IsRelayingCoreEventsToController) {
      Controller.OnCoreClick(obj, clickType, eventData);
    }
  }

  public void OnCoreCancel(UICoreControl obj, UnityEngine.EventSystems.BaseEventData eventData)
  {
    if (IsRelayingCoreEventsToController) {
      Controller.OnCoreCancel(obj, eventData);
    }
  }

  public void OnCoreDrop(UICoreControl obj, UICoreControl draggedControl, PointerEventData pointerEventData)
  {
    if (IsRelayingCoreEventsToController) {
      Controller.OnCoreDrop(obj, draggedControl, pointerEventData);
    }
  }

  public void OnCoreBeginDrag(UICoreControl obj, PointerEventData pointerEventData)
  {
    if (IsRelayingCoreEventsToController) {
      Controller.OnCoreBeginDrag(obj, pointerEventData);
    }
  }

  public void OnCoreDrag(UICoreControl obj, PointerEventData pointerEventData)
  {
    if (IsRelayingCoreEventsToController) {
      Controller.OnCoreDrag(obj, pointerEventData);
    }
  }

  public void OnCoreEndDrag(UICoreControl obj, PointerEventData pointerEventData)
  {
    if (IsRelayingCoreEventsToController) {
      Controller.OnCoreEndDrag(obj, pointerEventData);
    }
  }
  #endregion

  #region IUICoreControlGroupEvent
  /// <summary>
  /// Group focus and put-away events follow the same relay rule as the control events above.
  /// </summary>
  public void OnCoreLoseFocus()
  {
    if (IsRelayingCoreEventsToController) {
      Controller.OnCoreLoseFocus();
    }
  }

  public void OnCoreGainFocus()
  {
    if (IsRelayingCoreEventsToController) {
      Controller.OnCoreGainFocus();
    }
  }

  public void OnCorePutAway()
  {
    if (IsRelayingCoreEventsToController) {
      Controller.OnCorePutAway();
    }
  }

  public void OnCoreAddToLayer()
  {
    if (IsRelayingCoreEventsToController) {
      Controller.OnCoreAddToLayer();
    }
  }
  #endregion

}
