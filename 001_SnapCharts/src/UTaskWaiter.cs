/*
 * Tracks pending UTask objects on a lazily created singleton. WaitFor registers tasks,
 * IsAnyRunning prunes finished ones, and the coroutines poll each frame in real time until
 * completion or timeout.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


public class UTaskWaiter : MonoBehaviour
{
	static UTaskWaiter instance;

	public static UTaskWaiter Instance
	{
		get
		{
			// On first access, creates a new GameObject to hold the component.
			if(instance == null)
			{
				var go = new GameObject("UTaskWaiter");
				instance = go.AddComponent<UTaskWaiter>();
			}
			return instance;
		}
	}

	public int TaskCount;
	List<UTask> tasks = new List<UTask>();
	public UTask WaitFor(UTask task)
	{
		if(task != null && ! task.IsCompleted)
			tasks.Add(task);
		TaskCount = tasks.Count;
		return task;
	}

	public bool IsAnyRunning()
	{
		for(int i = 0; i < tasks.Count; i ++)
		{
			if(tasks[i] == null || tasks[i].IsCompleted)
			{
				tasks.RemoveAt(i);
				// Steps back so the element shifted into slot i is checked too.
				i --;
			}
		}
		TaskCount = tasks.Count;

		return tasks.Count > 0;
	}

	public IEnumerator CoroWaitForTaskCompletionOrTimeout(float timeout, UTask task)
	{
		// Real time ignores Time.timeScale, so the timeout still runs while the game is paused.
		var t = Time.realtimeSinceStartup;
		while(! task.IsCompleted && Time.realtimeSinceStartup - t < timeout)
			yield return null;
	}

	public IEnumerator CoroWaitForCompletionOrTimeout(float timeout)
	{
		var t = Time.realtimeSinceStartup;
		while(IsAnyRunning() && Time.realtimeSinceStartup - t < timeout)
			yield return null;
	}
}
