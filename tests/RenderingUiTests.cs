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
        // Navigation mode None takes the first child out of navigation, so it must be passed over.
        offLayer.navigation = new Navigation { mode = Navigation.Mode.None };

        // Adding the component selects at once, with no frame run in between.
        menu.AddComponent<UICoreEnsureSelectSomething>();
        Assert.Same(first.gameObject, events.currentSelectedGameObject);

        Object.Destroy(menu);
        Object.Destroy(events.gameObject);
        FrameLoop.Frame();
    }

    /// <summary>The length of the reload's charging sound, which the unit's reload indicator times
    /// itself by, reads from its sound group (blank art: a silent clip).</summary>
    [Fact]
    public void TheChargingSoundsLengthIsReadFromItsSoundGroup()
    {
        ConfigLoadingTests.LoadShippedConfig();
        var audio = Object.Instantiate(SceneBuilder.BuildFirstScene().MasterAudioPrefab);
        var logged = new System.Collections.Generic.List<LogType>();
        // Records each message's log type only, to check that reading the sample length logs no
        // exception.
        Application.LogCallback onLog = (text, stack, type) => logged.Add(type);
        Application.logMessageReceived += onLog;
        try
        {
            Assert.Equal(0f, Audio.GetSampleLength(SBConfig.Instance.GetSoundsConfig().FindReloadIsChargingSample(null)));
            Assert.DoesNotContain(LogType.Exception, logged);
        }
        finally
        {
            Application.logMessageReceived -= onLog;
            Object.Destroy(audio);
            FrameLoop.Frame();
        }
    }
}
