/*
 * Runs a two-button modal shown after the language changes: the first button quits the game and
 * the second only closes the menu. Init wires the focus-manager events, numbers each button and
 * fills the localized texts. Activate then shows the menu, fills the two buttons and pushes the
 * control group onto a new focus layer. A click, a cancel or a close all lead to
 * RunProtectedCallbackAndClear, which wipes every stored callback before running the chosen one.
 * Hide turns the menu and its buttons off again.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VeldeNia;

#pragma warning disable CS0109, CS0108

public class LanguageChangeRestartMenu : ListFocusManager
{
    public Text Title;
    public Text Description;
    public ItemActionButton actionPrefab;
    public List<ItemActionButton> Actions;
    public Action OnCancelCallback;
    public GameObject ActionSpacerRoot;
    public GameObject ActionsRoot;
    public bool PutAwayMenuOnChoose;
    public GameObject SelectHelp;
    public GameObject BackHelp;
    /// <summary>
    /// Cached in Awake so SetPositionOffset can edit pivot, anchors and anchoredPosition without
    /// repeated GetComponent calls.
    /// </summary>
    [HideInInspector] public new RectTransform transform;
    public bool IsOpen { get { return gameObject.activeSelf; } }
    public bool IsFocusedWithActionButtons { get { return IsOpen && ControlGroup != null && ControlGroup.HasFocus; } }

    public void Init()
    {
        // The button row stays hidden until Activate, so nothing can be chosen before the menu is
        // opened.
        ActionsRoot.SetActive(false);
        ControlGroup = GetComponent<UICoreControlGroup>();
        OnBack += PutAway;
        OnItemClick += OnButtonChoose;
        for (int i = 0; i < Actions.Count; i++)
        {
            // The loop index becomes each control's id, which is the idx that later reaches
            // OnButtonChoose through OnItemClick.
            Actions[i].GetComponentInChildren<UICoreControl>().Setup(i);
        }
        OnBlur += OnCancelCallback;
        // On close, any pending cancel callback runs once before the menu hides, and it is cleared
        // first so it cannot run a second time.
        OnClose += delegate
        {
            RunProtectedCallbackAndClear(OnCancelCallback);
            Hide();
        };

        PrepareAndShowActionButtons(true);
        SetTexts();
    }

    public void SetTexts()
    {
        Title.text = TextMachine.GetUI("language_change_restart_screen_title");
        Description.text = TextMachine.GetUI("language_change_restart_screen_description");
        string btnString1 = TextMachine.GetUI("language_change_restart_screen_close_game_key_command");
        // The localized line is used as a format string; after placeholder replacement its {0}
        // takes the localized select label, and the back hint below is built the same way.
        string finalText9 = TextMachine.ReplacePlaceholders(btnString1);
        string theText = TextMachine.GetUI("menu_select");
        string totalAppendedText = string.Format(finalText9, theText);
        MultiText.SetText(SelectHelp, totalAppendedText);

        string btnString = TextMachine.GetUI("language_change_restart_screen_not_yet_key_command");
        string finalText8 = TextMachine.ReplacePlaceholders(btnString);
        string theText2 = TextMachine.GetUI("menu_close");
        string totalAppendedText2 = string.Format(finalText8, theText2);
        MultiText.SetText(BackHelp, totalAppendedText2);
    }


    public void Activate()
    {
        if (gameObject != null)
        {
            gameObject.SetActive(true);
        }
        if (ActionsRoot != null)
        {
            ActionsRoot.SetActive(true);
        }

        // Fills slots 0 and 1, so Actions must hold at least two buttons before Activate is
        // called.
        ActivateAllButtons();
        UICoreFocusManager.Instance.AddToNewLayerAndFocus(ControlGroup);
    }

    #region Actions
    public void PrepareAndShowActionButtons(bool putAwayMenuOnChoose)
    {
        PutAwayMenuOnChoose = putAwayMenuOnChoose;
    }

    public Action CreateCloseGameAction()
    {
        Action action = () =>
        {
            GameClient.Instance.ApplicationDotQuit();
        };
        return action;
    }

    public Action CreateBackAction()
    {
        // Does nothing on purpose; choosing it only closes the menu, and that happens because
        // PutAwayMenuOnChoose is set.
        Action action = () =>
        {};

        return action;
    }

    /// <summary>
    /// Writes straight into the slot at index, replacing its labels and callback; an index outside
    /// Actions throws.
    /// </summary>
    public void SetupAction(int index, Action actionCallback, string rightText, string leftText = "")
    {
        ItemActionButton actionButton = Actions[index];
        actionButton.LeftText.text = leftText;
        actionButton.RightText.text = rightText;
        actionButton.OnActionCallback = actionCallback;
    }

    public void SetupCancelCallback(Action cancelCallback)
    {
        OnCancelCallback = cancelCallback;
    }

    public void SetupActionAsCancel(int index, Action cancelCallback)
    {
        SetupAction(index, cancelCallback, TextMachine.GetUI("modal_cancel"));
        SetupCancelCallback(cancelCallback);
    }

    public void PutAway()
    {
        Hide();
        if (ControlGroup != null)
        {
            ControlGroup.PutAway();
        }
    }
    #endregion

    #region Unity Methods
    protected void Awake()
    {
        transform = GetComponent<RectTransform>();
        gameObject.SetActive(false);
        // Records the resting position that SetPositionOffset later offsets from, so the menu does
        // not drift when the offset is set more than once.
        initialAnchoredPosition = transform.anchoredPosition;
    }
    #endregion
    #region Implementation

    void DeactivateAllButtons()
    {
        for (int i = 0; i < Actions.Count; i++)
        {
            Actions[i].gameObject.SetActive(false);
        }
    }

    void ActivateAllButtons()
    {
        for (int i = 0; i < Actions.Count; i++)
        {
            Actions[i].gameObject.SetActive(true);
        }
        SetupAction(0, CreateCloseGameAction(), TextMachine.GetUI("language_change_restart_screen_close_game"));
        SetupAction(1, CreateBackAction(), TextMachine.GetUI("language_change_restart_screen_not_yet"));
    }

    /// <summary>
    /// Clears both the per-button callbacks and the cancel callback, so a callback left from an
    /// earlier opening cannot fire later.
    /// </summary>
    void ClearCallbacks()
    {
        for (int i = 0; i < Actions.Count; i++)
        {
            Actions[i].OnActionCallback = null;
        }
        OnCancelCallback = null;
    }

    private void RunProtectedCallbackAndClear(Action callback)
    {
        // Callbacks are cleared before the call, so a callback that installs new ones keeps them,
        // and an exception is only logged, so the caller still goes on to hide the menu.
        ClearCallbacks();
        if (callback != null)
        {
            try
            {
                callback();
            }
            catch (Exception ex)
            {
                VeldeNia.Common.Jot.Error(ex);
            }
        }
    }

    public override void OnCoreCancel(UICoreControl obj, BaseEventData eventData)
    {
        base.OnCoreCancel(obj, eventData);
        // A cancel is passed on as index -1, which always falls back to OnCancelCallback.
        OnButtonChoose(-1);
    }

    public void OnButtonChoose(int idx)
    {
        // The flag is read before the callback runs, so a callback that changes
        // PutAwayMenuOnChoose does not change whether this choice closes the menu.
        bool shouldPutAwayMenu = PutAwayMenuOnChoose;
        Action callback = OnCancelCallback;
        // An out-of-range index, or a button with no callback, falls back to the cancel callback.
        if (idx >=0 && idx < Actions.Count && Actions[idx].OnActionCallback != null)
        {
            callback = Actions[idx].OnActionCallback;
        }
        RunProtectedCallbackAndClear(callback);
        if (shouldPutAwayMenu)
        {
            PutAway();
        }
    }

    private Vector2 initialAnchoredPosition;
    public void SetPositionOffset(float xoffset)
    {
        var targetPivot = new Vector2(0.0f, 0.5f);
        transform.pivot = targetPivot;

        // Pivot and both anchors move to the left-middle point, so x is measured from the parent's
        // left edge and y from its vertical centre.
        transform.anchorMax = transform.anchorMin = targetPivot;

        var targetPosition = initialAnchoredPosition + new Vector2(xoffset, 0.0f);
        // Only the x offset is kept and y is forced to centre, e.g. initial (20, 35) with xoffset
        // 100 gives (120, 0).
        targetPosition.y = 0;
        transform.anchoredPosition = targetPosition;
    }

    private void Hide()
    {
        if (gameObject != null)
        {
            gameObject.SetActive(false);
        }            
        if (ActionsRoot != null)
        {
            ActionsRoot.SetActive(false);
        }
        if (ControlGroup != null)
        {
            // Clears the group's remembered selection so the next opening does not start from the
            // previously selected control.
            ControlGroup._lastSelectedControl = null;
        }
        DeactivateAllButtons();
    }
    #endregion
}
