using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VeldeNia.Common;

/// <summary>
/// Runs the loading steps of the start, in the order they were added, each once the task of the
/// one before has completed. A step that fails is logged and the next one runs. Progress goes
/// from 0 to 1 over all the steps, each step counting as one equal share.
/// </summary>
public class GameLoader : MonoBehaviour
{
    static GameLoader s_instance;

    /// <summary>Made on first use, on an object of its own that outlives scene loads.</summary>
    public static GameLoader Instance
    {
        get
        {
            if (s_instance == null)
            {
                var go = new GameObject("GameLoader");
                DontDestroyOnLoad(go);
                s_instance = go.AddComponent<GameLoader>();
            }
            return s_instance;
        }
    }

    readonly List<Loadable> loadables = new List<Loadable>();

    public float Progress { get; private set; }

    public void Add(Loadable loadable)
    {
        loadables.Add(loadable);
    }

    public void StartLoading()
    {
        StartCoroutine(LoadAll());
    }

    IEnumerator LoadAll()
    {
        for (int i = 0; i < loadables.Count; i++)
        {
            UTask task = null;
            try
            {
                task = loadables[i].Start(new StepProgress(this, i));
            }
            catch (Exception ex)
            {
                Jot.Error("Loading step", i, loadables[i], "failed:", ex);
            }
            while (task != null && !task.IsCompleted)
                yield return null;
            if (task != null && task.IsFaulted)
                Jot.Error("Loading step", i, loadables[i], "failed:", task.Fault);
            Progress = (float)(i + 1) / loadables.Count;
        }
    }

    class StepProgress : IProgress<float>
    {
        readonly GameLoader loader;
        readonly int step;

        public StepProgress(GameLoader loader, int step)
        {
            this.loader = loader;
            this.step = step;
        }

        public void Report(float value)
        {
            loader.Progress = (step + Mathf.Clamp01(value)) / loader.loadables.Count;
        }
    }
}
