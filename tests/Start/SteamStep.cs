// The state that the Steam step of the start leaves when it succeeds on a player's machine, set by
// the harness's own call (tests/Start, and the tests that start a client in their process); the
// host, a setting, a stand-in or a class of the program never set it.
using System.Reflection;
using UnityEngine;

public static class SteamStep
{
    /// <summary>The SteamManager object present and initialised. Its Awake, the licence check, is not
    /// run (the object stays inactive), so the check is neither run nor passed here.</summary>
    public static GameObject Succeeded()
    {
        var type = typeof(GameServer).Assembly.GetType("SteamManager");
        var steam = new GameObject("SteamManager");
        steam.SetActive(false);
        var manager = steam.AddComponent(type);
        type.GetField("s_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, manager);
        type.GetField("m_bInitialized", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, true);
        return steam;
    }
}
