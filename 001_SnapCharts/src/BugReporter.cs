using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using VeldeNia.Common;

/// <summary>
/// Sends a player's bug report, as AbuseReporter sends abuse reports: the report waits for the
/// bug gif and the log upload (up to their timeouts) and goes out with their links and the chat
/// history.
/// </summary>
public class BugReporter : MonoBehaviour {

	private const float WAITING_FOR_LOG_UPLOAD_TIMEOUT = 300.0f;
	private const float MAX_WAITING_FOR_GIF_UPLOADS = 60.0f;

	public LogWatcher logger;
	private string lastLogUrl;
	private bool isLogUploadInProgress = false;
	/// <summary>
	/// Set by the client when the bug gif's upload is done; cleared when a new gif starts.
	/// </summary>
	public static string LastBugGifUrl;
	private string chatHistory;

	/// <summary>
	/// Starts the gif and the log upload, then asks the player for the subject and the message.
	/// </summary>
	public void PrepareReport() {
		lastLogUrl = null;
		isLogUploadInProgress = true;

		GameClient.Instance.TriggerBugGif();
		if (ChatPanel.Instance != null) {
			chatHistory = ChatPanel.Instance.GenerateRawChatHistory();
		} else {
			chatHistory = string.Empty;
		}

		logger.CreateLogPost((url) =>
		{
			isLogUploadInProgress = false;
			lastLogUrl = url;
		}, "\n\n--- CHAT HISTORY: ---\n" + chatHistory);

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

		var custom = new Dictionary<string, string>();
		// Either link may be null when its upload did not finish before the timeouts.
		custom["player_logs"] = lastLogUrl;
		custom["bug_gif"] = LastBugGifUrl;
		custom["message"] = message;
		custom["chat_history"] = chatHistory;
		ErrorTrackingIntegration.SendBugReport(subject, custom);

		GameClient.Instance.ClientReceiveText(TextMachine.GetUI("bug_reported"), GameClient.ClientTextType.ServerSays);
	}
}
