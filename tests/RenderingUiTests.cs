using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class RenderingUiTests
{
    [Fact]
    public void EnsureSelectSomethingSelectsTheFirstChildThatTakesNavigation()
    {
        var events = new GameObject("events").AddComponent<EventSystem>();
        var menu = new GameObject("menu");
        Button offLayer = null, first = null;
        foreach (var name in new[] { "off layer", "first", "second" })
        {
            var button = new GameObject(name).AddComponent<Button>();
            button.transform.SetParent(menu.transform, false);
            if (offLayer == null) offLayer = button;
            else if (first == null) first = button;
        }
        offLayer.navigation = new Navigation { mode = Navigation.Mode.None };

        menu.AddComponent<UICoreEnsureSelectSomething>();
        Assert.Same(first.gameObject, events.currentSelectedGameObject);

        Object.Destroy(menu);
        Object.Destroy(events.gameObject);
        FrameLoop.Frame();
    }
}
