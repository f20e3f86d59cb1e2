using System;
using UnityEngine;

/// <summary>
/// The loading step that makes SBConfig.Instance and reads the game's configs into it, once
/// DarkConfigLoader has preloaded the documents. The reading runs as a coroutine on the host over
/// several frames; the step's task faults when it throws.
/// </summary>
public class StaticConfigLoader : Loadable
{
    readonly MonoBehaviour host;

    public StaticConfigLoader(MonoBehaviour host)
    {
        this.host = host;
    }

    public UTask Start(IProgress<float> progress)
    {
        SBConfig.Instance = new SBConfig();
        var task = new UTaskCoroutine(SBConfig.Instance.LoadFreeConfiguration(progress));
        host.StartCoroutine(task.GetEnumerator());
        return task;
    }
}
