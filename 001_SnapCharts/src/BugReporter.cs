using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using VeldeNia.Common;

/// <summary>
/// The bug report: uploads the player's log and a gif of the last moments, asks the player for a
/// subject and a message, and sends the report once the uploads are done or have timed out.
/// </summary>
public class BugReporter : MonoBehaviour {

	private const float WAITING_FOR_LOG_UPLOAD_TIMEOUT = 300.0f;
	private const float MAX_WAITING_FOR_GIF_UPLOADS = 60.0f;

	public LogWatcher logger;
	private string lastLogUrl;
	private bool isLogUploadInProgress = false;
	/// <summary>
	/// Set by GameClient.TriggerBugGif when the gif upload finishes.
	/// </summary>
	public static string LastBugGifUrl;

	/// <summary>
	/// Clears the log state first so the report waits for this upload rather than reusing the last
	/// one's URL.
	/// </summary>
	public void PrepareReport() {

		lastLogUrl = null;
		isLogUploadInProgress = true;

		GameClient.Instance.TriggerBugGif();

		logger.CreateLogPost((url) =>
		{
			isLogUploadInProgress = false;
			lastLogUrl = url;
		});

		PlayerHud.Instance.ShowBugReportUI(this.Report);
	}

	void Report(string subject, string message) {
		StartCoroutine(this.CoroWaitForLogAndSendReport(subject, message,
			MAX_WAITING_FOR_GIF_UPLOADS, WAITING_FOR_LOG_UPLOAD_TIMEOUT));
	}

	IEnumerator CoroWaitForLogAndSendReport(string subject, string message, float maxTimeoutGif, float maxTimeoutLog) {
		float t0 = Time.realtimeSinceStartup;

		Jot.Out("Bug report post is waiting for uploads");

		while (string.IsNullOrEmpty(LastBugGifUrl) && Time.realtimeSinceStartup - t0 < maxTimeoutGif) {
			yield return null;
		}

		while (isLogUploadInProgress && Time.realtimeSinceStartup - t0 < maxTimeoutLog) {
			yield return null;
		}

		Jot.Out("Sending bug report.",
			isLogUploadInProgress ? "Log upload in progress." : "Log upload finished.",
			!string.IsNullOrEmpty(LastBugGifUrl) ? "Gif finished." : "No gif finished.");

		SendBugReport(subject, message);
	}

	void SendBugReport(string subject, string message) {
		var custom = new Dictionary<string, string>();
		custom["message"] = message;
		// Either value may be null when its upload did not finish before the timeouts.
		custom["player_logs"] = lastLogUrl;
		custom["bug_gif"] = LastBugGifUrl;

		ErrorTrackingIntegration.SendBugReport(subject, custom);
	}
}
