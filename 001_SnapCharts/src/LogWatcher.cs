using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Keeps the most recent lines of the player's log and posts them on request (bug, abuse and error
/// reports). The posting itself is set from outside through PostLogContentOverride (SetupLogWatcher
/// uploads through the account service); it gets the content, the callback for the URL and the
/// name of the machine the log came from. Without it a post answers with an "ERROR:" text.
/// </summary>
public class LogWatcher : MonoBehaviour
{
	const int MAX_LINES = 2000;

	public static LogWatcher Instance;

	public Action<string, Action<string>, string> PostLogContentOverride;

	readonly Queue<string> lines = new Queue<string>();

	void Awake()
	{
		Instance = this;
	}

	void OnEnable()
	{
		Application.logMessageReceived += HandleLog;
	}

	void OnDisable()
	{
		Application.logMessageReceived -= HandleLog;
	}

	void OnDestroy()
	{
		if (Instance == this) {
			Instance = null;
		}
	}

	void HandleLog(string message, string stackTrace, LogType type)
	{
		switch (type) {
			case LogType.Log:
				Add(message);
				break;
			case LogType.Warning:
				Add("Warn: " + message);
				break;
			case LogType.Error:
				Add("ERROR: " + message);
				break;
			default:
				Add(type + ": " + message + "\n" + stackTrace);
				break;
		}
	}

	void Add(string line)
	{
		lines.Enqueue(line);
		while (lines.Count > MAX_LINES) {
			lines.Dequeue();
		}
	}

	public void CreateLogPost(Action<string> onUrl)
	{
		CreateLogPost(onUrl, string.Empty);
	}

	/// <summary>
	/// Posts the recent log with extraText appended; onUrl gets the URL of the post, or a text
	/// starting with "ERROR:" when it could not be posted.
	/// </summary>
	public void CreateLogPost(Action<string> onUrl, string extraText)
	{
		var content = new StringBuilder();
		foreach (var line in lines) {
			content.AppendLine(line);
		}
		content.Append(extraText);

		if (PostLogContentOverride == null) {
			onUrl("ERROR: no log upload set up");
			return;
		}
		PostLogContentOverride(content.ToString(), onUrl, SystemInfo.deviceUniqueIdentifier);
	}
}
