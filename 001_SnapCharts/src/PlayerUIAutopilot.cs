using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Smooth.Collections;
using System;
using VeldeNia;
using System.Linq;

/// <summary>
/// Clicks through open UI at random while the client runs in autopilot mode.
/// </summary>
public class PlayerUIAutopilot : MonoBehaviour
{
    private const float cancelProbability = 0.3f;

    private bool isTaskRunning;

    /// <summary>
    /// Pool for random injected clicks, one of three click kinds per click.
    /// </summary>
    private static UICoreClickType[] clickTypes = new[] { UICoreClickType.Main, UICoreClickType.Alternate, UICoreClickType.Tertiary };

    public static bool IsWaitingForSomething()
    {
        if (GameClient.Instance != null)
        {
            if (GameClient.Instance.ClientUIState == GameClient.ClientUIStateEnum.InitialTutorialDung)
            {
                return true;
            }
            // The login screen without any menu is still loading, so nothing is clicked.
            if (GameClient.Instance.ClientUIState == GameClient.ClientUIStateEnum.LoggingIn && !IsAnyUiOpen())
            {
                return true;
            }
            if (GameClient.Instance.ClientUIState == GameClient.ClientUIStateEnum.JoiningServer)
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsAnyUiOpen()
    {
        return (PlayerHud.Instance != null && PlayerHud.Instance.IsScrollingMenuOpen) || (UICoreFocusManager.Instance != null && UICoreFocusManager.Instance.HasAnyLayer);
    }

    public static bool IsAbleToFly()
    {
        return GameClient.Instance != null && GameClient.Instance.ClientUIState == GameClient.ClientUIStateEnum.PlayingGame && !IsAnyUiOpen();
    }

    private void Start()
    {
        // Disabling stops Update, so none of the random clicking runs outside autopilot mode.
        if (!CommandLine.IsAutopilot)
        {
            enabled = false;
        }
    }

    /// <summary>
    /// All UI actions go through here so isTaskRunning blocks a second task until the first
    /// finishes.
    /// </summary>
    private void Run(IEnumerator coro)
    {
        this.StartCoroutine(CoroWrap(coro));
    }

    private IEnumerator CoroWrap(IEnumerator coro)
    {
        // Safety in between UI updates. UI animations can be slow, and we don't want to do a potentially slow operation in the middle of an animation.
        // Meanwhile, we also don't want to clog things up with yield return new WaitForSeconds(x) before every UI interaction, because that would slow things down by a lot collectively.
        // In combination with isWaitingForSomething, this does have some potential pitfalls for testing, like forgetting yield statements.
        // One solution for this may be that instead of locking and interacting with whatever UI is open, empty the queue and take exactly one action when UI opens.
        // That way, a yield in our coro will resolve after all events are handled, and be ready to go for the next instruction.
        isTaskRunning = true;
        // Gap of 0.1 s before and after each task lets UI animations settle.
        yield return new WaitForSeconds(0.1f);
        yield return this.StartCoroutine(coro);
        yield return new WaitForSeconds(0.1f);
        isTaskRunning = false;
    }

    private void Update()
    {
        // Only one task at a time; Update starts nothing while one runs.
        if (isTaskRunning)
        {
            return;
        }

        // Returned because outside of scrollingmenu and uifocus, we don't want to press all controls.
        // Also, sometimes I think there's a loading scene going or something that isn't accounted for here?

        if (IsWaitingForSomething())
        {
            return;
        }

        if (!IsAnyUiOpen())
        {
            return;
        }

        var uiFocus = UICoreFocusManager.Instance;
        var playerHud = PlayerHud.Instance;

        // Legal notices are handled before menus and dialogues so their checkboxes get accepted
        // instead of clicked at random.
        if (uiFocus != null && uiFocus.Focus != null)
        {
            var legalNotice = uiFocus.Focus.GetComponentInChildren<LegalNoticeModalUI>();
            if (legalNotice != null)
            {
                Run(CoroLegalAccept(legalNotice));
                return;
            }
        }

        if (playerHud != null && playerHud.ActiveScrollingMenu != null)
        {
            var genericLeftMenu = playerHud.ActiveScrollingMenu.GetComponentInChildren<UGUIGenericLeftMenu>();

            if (genericLeftMenu != null)
            {
                // Roughly 30% of frames with a visible cancel button back out of the menu instead
                // of choosing.
                if (UnityEngine.Random.value < cancelProbability && genericLeftMenu.CancelButton != null && genericLeftMenu.CancelButton.gameObject.activeInHierarchy)
                {
                    // Invokes the first Button found in the menu.
                    genericLeftMenu.GetComponentInChildren<UnityEngine.UI.Button>().onClick.Invoke();
                    return;
                }

                UGUILeftMenuList leftMenuList = null;

                // The controller may not be a MonoBehaviour; the failed cast is swallowed and
                // falls back to a plain click.
                try
                {
                    leftMenuList = ((UnityEngine.MonoBehaviour)genericLeftMenu.Controller).GetComponentInChildren<UGUILeftMenuList>();
                }
                catch
                {
                }

                if (leftMenuList != null)
                {
                    Run(CoroGenericListSelectRandomAndClick(genericLeftMenu, leftMenuList));
                }
                else
                {
                    Run(CoroGenericLeftClickFocus(genericLeftMenu));
                }
                return;
            }
        }

        if (uiFocus != null && uiFocus.Focus != null)
        {
            var conversation = uiFocus.Focus.GetComponentInChildren<ConversationUI>();

            if (conversation != null)
            {
                Run(CoroConversation(conversation));

                return;
            }
        }

        // Any remaining UICore: click a random control

        if (uiFocus != null && uiFocus.Focus != null)
        {
            Run(CoroClickRandomCoreControls());
            return;
        }
    }

    private IEnumerator CoroGenericListSelectRandomAndClick(UGUIGenericLeftMenu genericLeftMenu, ListFocusManager listFocusManager)
    {
        try
        {
            // Random index over the whole list; an empty list throws and is only logged.
            listFocusManager.SelectItemAtIndex(UnityEngine.Random.Range(0, listFocusManager.ItemCount));
        }
        catch (Exception e)
        {
            Debug.LogWarningFormat("autopilot ui random selection generic menu failed: {0} {1}", e.Message, e.StackTrace);
        }

        // Just in case it causes a different menu to come up (though, it shouldn't...)
        yield return new WaitForSeconds(0.1f);

        if (genericLeftMenu != null)
        {
            yield return CoroGenericLeftClickFocus(genericLeftMenu);
        }
    }

    private IEnumerator CoroClickRandomCoreControls()
    {
        yield return new WaitForSeconds(0.1f);

        var uiFocus = UICoreFocusManager.Instance;

        try
        {
            // Tell the transition to close with close behavior.
            if (UnityEngine.Random.value < 0.1f)
            {
                uiFocus.Focus.PutAway();
            }
            else
            {
                // Picks a random group of the top layer, then a random control in it; empty
                // collections throw into the catch below.
                var controls = uiFocus.Layers[uiFocus.TopLayerIdx].Groups.Random().value.gameObject.GetComponentsInChildren<UICoreControl>().ToList();

                UICoreControl chosenControl = controls.Random().value;

                chosenControl.InjectClick(clickTypes.Random().value);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarningFormat("autopilot ui random click failed: {0} {1}", e.Message, e.StackTrace);
        }

        yield return new WaitForSeconds(0.1f);
    }

    private IEnumerator CoroConversation(ConversationUI conversation)
    {
        // cancelProbability is reused here as a 0.3 s pause around continuing.
        yield return new WaitForSeconds(cancelProbability);

        try
        {
            conversation.Continue();
        }
        catch (Exception e)
        {
            Debug.LogWarningFormat("autopilot ui conversation failed: {0} {1}", e.Message, e.StackTrace);
        }

        yield return new WaitForSeconds(cancelProbability);
    }

    private IEnumerator CoroGenericLeftClickFocus(UGUIGenericLeftMenu genericLeft)
    {
        // Waits 3 s so menu transitions finish before the click.
        yield return new WaitForSeconds(3f);

        // API changed in CoreUI - this helps present a small gap during transitions.
        // Haven't checked if this works anywhere than ui focus clicking, but it's all specialized to our ui..
        // Prior behavior had randomly selecting a button.

        try
        {
            var typed = UICoreFocusManager.Instance.TryToInjectClickToFocus(UICoreClickType.Main);

            // Only when the focus click is not taken does it fall back to a random visible
            // advance, alternate or cancel button.
            if (!typed)
            {
                // doesn't handle leftmenu lists =(
                GameObject target = null;

                if (genericLeft != null)
                {
                    var cancidates = new List<RectTransform>();

                    if (genericLeft.AdvanceButton != null)
                    {
                        cancidates.Add(genericLeft.AdvanceButton);
                    }
                    if (genericLeft.AlternateButton != null)
                    {
                        cancidates.Add(genericLeft.AlternateButton);
                    }
                    if (genericLeft.CancelButton != null)
                    {
                        cancidates.Add(genericLeft.CancelButton);
                    }
                    if (cancidates.Count > 0)
                    {
                        target = cancidates[UnityEngine.Random.Range(0, cancidates.Count)].gameObject;
                    }
                }

                if (target != null)
                {
                    // Sends a submit event, as if the button were activated from keyboard or
                    // controller.
                    UnityEngine.EventSystems.ExecuteEvents.Execute(target,
                        new UnityEngine.EventSystems.BaseEventData(UnityEngine.EventSystems.EventSystem.current),
                        UnityEngine.EventSystems.ExecuteEvents.submitHandler);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogWarningFormat("autopilot ui left click failed: {0} {1}", e.Message, e.StackTrace);
        }

        yield return new WaitForSeconds(1f);
    }

    private IEnumerator CoroLegalAccept(LegalNoticeModalUI legal)
    {
        // Waits a frame between steps so each checkbox toggle can register before the next.
        yield return null;
        foreach (var chbox in legal.GetComponentsInChildren<LegalNoticeCheckboxUI>())
        {
            if (!chbox.IsSatisfied())
            {
                // Only unsatisfied boxes are toggled; toggling a satisfied one would clear it.
                chbox.Toggle();
            }

            yield return null;
        }
        yield return null;
        legal.Accept();
    }
}
