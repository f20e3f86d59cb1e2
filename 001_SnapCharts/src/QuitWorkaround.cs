using UnityEngine;
using System.Diagnostics;

/// <summary>
/// This is a last resort measure. Necessary because Unity will keep the app running
/// after Quit is called for certain models of gear.
/// Unusual sequence though:
/// 1) when first launching and sitting on the menu, tapping the power button
/// works as expected.
/// 2) but when launching a map, then tapping the power button to sleep the device,
/// observe the app is still running; it wakes up after some period.
/// </summary>
public class QuitWorkaround : MonoBehaviour
{
    void OnApplicationQuit()
    {
        UnityEngine.Debug.Log("Application quitting");
        // In the editor killing the process would close the editor.
        if (!Application.isEditor)
        {
            // Cancels Unity's normal quit, then kills the process outright so it cannot keep
            // running.
            Application.CancelQuit();
            Process.GetCurrentProcess().Kill();
        }
    }
}
