/*
 * Rebinds an action from either the keyboard or the mouse. The constructor builds a second binding
 * for a mouse rebinder by matching layouts by name. Start and stop go to both rebinders. Each poll
 * tries the keyboard first and falls back to the mouse only when the keyboard finished nothing.
 */
using System.Collections;
using System.Collections.Generic;
using Rewired;

class KeyboardAndMouseRebinder : KeyboardRebinder
{
    private MouseRebinder mouseRebinder;

    public KeyboardAndMouseRebinder(BindingInfo bindingInfo) : base(bindingInfo)
    {
        // Create a mouse rebinder that has exactly the same binding that is custom defined for this particular KM rebinder

        int[] mouseLayoutIds = new int[bindingInfo.LayoutIds.Length];
        // Layouts are paired by name. Each keyboard layout id is looked up and swapped for the
        // mouse layout with the same name, keeping the index order.
        for (int i = 0; i < mouseLayoutIds.Length; i++)
        {
            var layoutForKm = ReInput.mapping.GetLayout(bindingInfo.Controller, bindingInfo.LayoutIds[i]);
            mouseLayoutIds[i] = ReInput.mapping.GetLayoutId(ControllerType.Mouse, layoutForKm.name);
        }

        var bindingInfoForMouse = new BindingInfo()
        {
            Controller = ControllerType.Mouse,
            LayoutIds = mouseLayoutIds,
            CategoryId = bindingInfo.CategoryId,
            ActionId = bindingInfo.ActionId,
            TargetAxisContribution = bindingInfo.TargetAxisContribution,
        };

        mouseRebinder = new MouseRebinder(bindingInfoForMouse);
    }

    public override void StartPolling()
    {
        // Both calls set the same shared event-ignore flags and reset completion, so their order
        // does not matter.
        mouseRebinder.StartPolling();
        base.StartPolling();
    }

    public override void StopPolling()
    {
        mouseRebinder.StopPolling();
        base.StopPolling();
    }

    public override IEnumerator PollForRebind()
    {
        yield return base.PollForRebind();

        // A keyboard commit skips the mouse poll, so one poll never binds both devices.
        if (!IsPollingComplete)
        {
            yield return mouseRebinder.PollForRebind();
            // Completion is copied from the mouse rebinder because the keyboard rebinder tracks
            // its own flag separately.
            if (mouseRebinder.IsPollingComplete)
            {
                IsPollingComplete = true;
            }
        }
    }
}
