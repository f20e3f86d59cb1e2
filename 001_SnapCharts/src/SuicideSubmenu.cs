/*
 * Shows a confirmation menu where the local player can either destroy their own unit or back out.
 * Init connects the base list's events: back puts the menu away, item clicks go to OnButtonChoose,
 * and closing runs the cancel callback and then hides. Activate shows the menu and binds button 0
 * to self-destruct and button 1 to a do-nothing action. It then pushes the control group onto a
 * new focus layer. A choice or a cancel runs a single callback through
 * RunProtectedCallbackAndClear, which wipes every callback first. The menu is then put away when
 * PutAwayMenuOnChoose is set, which Init always sets to true.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using VeldeNia.Common;

public class SuicideSubmenu : ListFocusManager
{
    public Text Title;
    public Text Description;
    public ItemActionButton actionPrefab;
    public List<ItemActionButton> Actions;
    public Action OnCancelCallback;
    public GameObject ActionSpacerRoot, ActionsRoot;
    public bool PutAwayMenuOnChoose;
    public GameObject SelectHelp;
    public GameObject BackHelp;

    /// <summary>
    /// This field shadows Component.transform with the RectTransform that Awake fetches, so
    /// SetPositionOffset cannot be used before Awake runs.
    /// </summary>
    [HideInInspector]
    public RectTransform transform;
    private Vector2 initialAnchoredPosition;

    public bool IsOpen { get { return gameObject.activeSelf; } }
    /// <summary>
    /// This is true only while the menu is open and its control group holds focus.
    /// </summary>
    public bool IsFocusedWithActionButtons { get { return IsOpen && ControlGroup != null && ControlGroup.HasFocus; } }

    public void Init()
    {
        ActionsRoot.SetActive(false);
        ControlGroup = GetComponent<UICoreControlGroup>();
        OnBack += PutAway;

        OnItemClick += OnButtonChoose;
        // Each button's control is registered with its position in Actions, which is the same
        // index OnButtonChoose uses to look up callbacks.
        for (int i = 0; i < Actions.Count; i++)
            Actions[i].GetComponentInChildren<UICoreControl>().Setup(i, null);

        // The += adds the delegate value held right now, so a later SetupCancelCallback does not
        // change this subscription; if OnCancelCallback is null here, nothing is added.
        OnBlur += OnCancelCallback;
        OnClose += delegate
        {
            // The callbacks are cleared before the cancel callback runs, so it runs at most once
            // per opening.
            RunProtectedCallbackAndClear(OnCancelCallback);
            Hide();
        };

        PrepareAndShowActionButtons(putAwayMenuOnChoose: true);
        SetTexts();
    }

    public void SetTexts()
    {
        Title.text = TextMachine.GetUI("suicide_screen_title");
        Description.text = TextMachine.GetUI("suicide_screen_description");

        string selectCommand = TextMachine.GetUI("suicide_screen_destroy_key_command");
        string placeholdersReplacedSelectCommand = TextMachine.ReplacePlaceholders(selectCommand);
        string selectGerund = TextMachine.GetUI("menu_select");
        // After placeholder replacement, the command text is used as a format string whose {0}
        // receives the localized verb; a malformed brace in it makes string.Format throw
        // FormatException.
        string selectText = (string.Format(placeholdersReplacedSelectCommand, selectGerund));
        MultiText.SetText(SelectHelp, selectText);

        string backCommand = TextMachine.GetUI("suicide_screen_nevermind_key_command");
        string placeholdersReplacedBackCommand = TextMachine.ReplacePlaceholders(backCommand);
        string backGerund = TextMachine.GetUI("menu_close");
        string backText = (string.Format(placeholdersReplacedBackCommand, backGerund));
        MultiText.SetText(BackHelp, backText);
    }

    public void Activate()
    {
        if (gameObject != null)
            gameObject.SetActive(true);
        if (ActionsRoot != null)
            ActionsRoot.SetActive(true);

        // The buttons are rebound here on every activation because a previous choice cleared their
        // callbacks.
        ActivateAllButtons();
        UICoreFocusManager.Instance.AddToNewLayerAndFocus(ControlGroup, false);
    }

    public void PrepareAndShowActionButtons(bool putAwayMenuOnChoose)
    {
        PutAwayMenuOnChoose = putAwayMenuOnChoose;
    }

    public Action CreateSelfDestructAction()
    {
        Action action = new Action(delegate
        {
            UnitScript.localPlayerUnitScript.DieFromAI(0.2f);
        });
        return action;
    }
    public Action CreateBackAction()
    {
        // The empty action is still non-null, so choosing this button does nothing instead of
        // falling back to OnCancelCallback.
        Action action = new Action(delegate
        {});
        return action;
    }

    /// <summary>
    /// index must be within Actions, otherwise indexing throws ArgumentOutOfRangeException.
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
        // The button and OnCancelCallback receive the same delegate, so clicking it and cancelling
        // behave alike.
        SetupAction(index, cancelCallback, TextMachine.GetUI("modal_cancel"));
        SetupCancelCallback(cancelCallback);
    }

    public void PutAway()
    {
        Hide();
        if (ControlGroup != null)
            ControlGroup.PutAway();
    }

    /// <summary>
    /// The object deactivates itself at load, so the menu starts hidden until Activate; the
    /// starting anchored position is kept for SetPositionOffset.
    /// </summary>
    protected new void Awake()
    {
        transform = GetComponent<RectTransform>();
        gameObject.SetActive(false);
        initialAnchoredPosition = transform.anchoredPosition;
    }

    private void DeactivateAllButtons()
    {
        for (int i = 0; i < Actions.Count; i++)
        {
            Actions[i].gameObject.SetActive(false);
        }
    }

    private void ActivateAllButtons()
    {
        for (int i = 0; i < Actions.Count; i++)
        {
            Actions[i].gameObject.SetActive(true);
        }
        // This requires Actions to hold at least two buttons: slot 0 is destroy and slot 1 is
        // never mind.
        SetupAction(0, CreateSelfDestructAction(), TextMachine.GetUI("suicide_screen_destroy"));
        SetupAction(1, CreateBackAction(), TextMachine.GetUI("suicide_screen_nevermind"));
    }

    private void ClearCallbacks()
    {
        for (int i = 0; i < Actions.Count; i++)
            Actions[i].OnActionCallback = null;
        OnCancelCallback = null;
    }

    /// <summary>
    /// Clearing happens before the call, so callbacks the callback itself installs survive, and
    /// exceptions are logged and swallowed so that the caller's put-away step still runs.
    /// </summary>
    private void RunProtectedCallbackAndClear(Action callback)
    {
        ClearCallbacks();

        if (callback != null)
        {
            try
            {
                callback();
            }
            catch (Exception ex)
            {
                Jot.Error(ex);
            }
        }
    }

    public override void OnCoreCancel(UICoreControl obj, BaseEventData eventData)
    {
        base.OnCoreCancel(obj, eventData);
        // -1 is never a valid index, so OnButtonChoose falls back to OnCancelCallback.
        OnButtonChoose(-1);
    }

    public void OnButtonChoose(int idx)
    {
        // The flag is captured before the callback runs, because the callback may change it.
        bool didPutAwayMenuOnChoose = PutAwayMenuOnChoose;
        Action action = OnCancelCallback;
        // With two buttons, idx 1 picks the no-op action, while idx -1 or 5 picks
        // OnCancelCallback.
        if (0 <= idx && idx < Actions.Count && Actions[idx].OnActionCallback != null)
            action = Actions[idx].OnActionCallback;

        RunProtectedCallbackAndClear(action);
        if (didPutAwayMenuOnChoose)
            PutAway();
    }

    public void SetPositionOffset(float xoffset)
    {
        // Pivot and anchors move to the left middle, so x is measured from the parent's left edge;
        // for example, an initial (30, 40) with xoffset 100 becomes (130, 0).
        transform.pivot = transform.anchorMax = transform.anchorMin = new Vector2(0.0f, 0.5f);
        Vector2 position = initialAnchoredPosition + new Vector2(xoffset, 0.0f);
        position.y = 0;
        transform.anchoredPosition = position;
    }

    private void Hide()
    {
        if (gameObject != null)
            gameObject.SetActive(false);
        if (ActionsRoot != null)
            ActionsRoot.SetActive(false);
        if (ControlGroup != null)
            ControlGroup._lastSelectedControl = null;
        // This only toggles the buttons off; their callbacks stay until a choice clears them.
        DeactivateAllButtons();
    }
}
