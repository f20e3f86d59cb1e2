/*
 * Gathers evidence for an abuse report and sends it once its uploads settle or time out.
 * PrepareReport clears the previous log URL, starts a bug GIF capture and a log upload that
 * carries the chat history, then shows the report UI with Report as its submit callback.
 * GrabChatAndReport skips the UI, the GIF and the log upload. Report starts a coroutine that waits
 * first for LastBugGifUrl to become non-empty and then for the log upload to finish. ReportAbuse
 * then builds a dictionary of links and sends the report, posts a chat notice and tracks a social
 * action.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using VeldeNia.Common;

public class AbuseReporter : MonoBehaviour {

	/// <summary>
	/// Both limits are measured from the same coroutine start, so after a full 60 s GIF wait the
	/// log wait can add at most 240 s more.
	/// </summary>
	private const float WAITING_FOR_LOG_UPLOAD_TIMEOUT = 300.0f;
	private const float MAX_WAITING_FOR_GIF_UPLOADS = 60.0f;

	public LogWatcher logger;
	/// <summary>
	/// Null until the log upload callback fires; ReportAbuse sends whatever it holds at that
	/// moment.
	/// </summary>
	private string lastLogUrl;
	/// <summary>
	/// Cleared only by the upload callback; GrabChatAndReport does not set it.
	/// </summary>
	private bool isLogUploadInProgress = false;
	[HideInInspector]
	public string LastBugGifUrl;
	/// <summary>
	/// Holds the chat as of the last PrepareReport or GrabChatAndReport call, and ReportAbuse sends
	/// this snapshot.
	/// </summary>
	private string chatHistory;

	public void PrepareReport(RemotePlayerData reportedUser, string type) {

		// Reset so a URL from an earlier report can't be attached to this one.
		lastLogUrl = null;
		isLogUploadInProgress = true;
		
		GameClient.Instance.TriggerBugGif();
		if (ChatPanel.Instance != null) {
			chatHistory = ChatPanel.Instance.GenerateRawChatHistory();
		} else {
			chatHistory = string.Empty;
		}

		// The callback runs when the upload finishes; the chat history is appended to the log text
		// as its own section.
		logger.CreateLogPost((url) =>
		{
			isLogUploadInProgress = false;
			lastLogUrl = url;
		}, "\n\n--- CHAT HISTORY: ---\n" + chatHistory);

        // Report is passed as the submit callback, so the wait-and-send path starts only when the
        // user submits.
        PlayerHud.Instance.ShowAbuseReportUI(reportedUser, type, this.Report);
    }

	/// <summary>
	/// Sends at once, without starting a GIF or a new log upload, so the links sent are whatever
	/// the fields already hold.
	/// </summary>
	public void GrabChatAndReport(RemotePlayerData reportedUser, string type, string reason) {
		if (ChatPanel.Instance != null) {
			chatHistory = ChatPanel.Instance.GenerateRawChatHistory();
		} else {
			chatHistory = string.Empty;
		}

		this.Report(reportedUser, type, reason);
	}

	void Report(RemotePlayerData reportedUser, string type, string reason) {
		StartCoroutine(this.CoroWaitForLogAndSendReport(reportedUser, type, reason,
			MAX_WAITING_FOR_GIF_UPLOADS, WAITING_FOR_LOG_UPLOAD_TIMEOUT));
	}
	 
	IEnumerator CoroWaitForLogAndSendReport(RemotePlayerData reportedUser, string type, string reason,
		float maxTimeoutGif, float maxTimeoutLog) {
		// Real time is used so the waits keep running when Time.timeScale is changed.
		float t0 = Time.realtimeSinceStartup;

		Jot.Out("Abuse report post is waiting for uploads");

		// Timout either when uploard finished, or a timeout duration has passed.
		while (string.IsNullOrEmpty(this.LastBugGifUrl) && Time.realtimeSinceStartup - t0 < maxTimeoutGif) {
			yield return null;
		}

		// Example: if the GIF URL arrives after 20 s, this loop can wait up to 280 s more for the
		// log.
		while (isLogUploadInProgress && Time.realtimeSinceStartup - t0 < maxTimeoutLog) {
			yield return null;
		}

		Jot.Out("Sending abuse report.",
			isLogUploadInProgress ? "Log upload in progress." : "Log upload finished.",
			!string.IsNullOrEmpty(this.LastBugGifUrl) ? "Gif finished." : "No gif finished.");
		
		// Runs even when an upload timed out; that upload's link is then sent as it stands.
		ReportAbuse(reportedUser, type, reason);
	}

	void ReportAbuse(RemotePlayerData reportedUser, string type, string reason) {
        var logInfo = new Dictionary<string, string>();
		logInfo["player_logs"] = lastLogUrl;
		logInfo["bug_gif"] = this.LastBugGifUrl;

		GameConfig conf = GameClient.Instance.EntHand.gameConfig;
		// Falls back to "#" when the config matches none of the three known ones, so the staff
		// links become "#/user_edit/<id>".
		string staffToolsBase = "#";
		if (conf.ConnectionConfig == GameConfig.PROD_CONFIG)		{ staffToolsBase = "https://game.example/backend"; }
		else if (conf.ConnectionConfig == GameConfig.BETA_CONFIG)	{ staffToolsBase = "https://game-staging.example/backend"; }
		else if (conf.ConnectionConfig == GameConfig.TEST_CONFIG)	{ staffToolsBase = "https://game-test.example/backend"; }
		logInfo.Add("reported_allera_edit", staffToolsBase + "/user_edit/" + reportedUser.accountId);
		logInfo.Add("reported_allera_audit", staffToolsBase + "/auditing/user/" + reportedUser.accountId);

		// An empty reason is left out of the dictionary, though it is still passed to
		// SendAbuseReport on its own.
		if (! string.IsNullOrEmpty(reason)) {
			logInfo["reason"] = reason;
		}
		
		 ErrorTrackingIntegration.SendAbuseReport(reportedUser, type, reason, this.chatHistory, logInfo);

		GameClient.Instance.ClientReceiveText(string.Format(TextMachine.GetUI("abuse_reported"), reportedUser.playerName),
			GameClient.ClientTextType.ServerSays);


		// Falls back to GeneralID.None and a null name when there is no client or no persistence
		// object.
		GeneralID localAccountId = GameClient.Instance && GameClient.Instance.Persist ? GameClient.Instance.Persist.GetAccountId() : GeneralID.None;
		string localUsername = GameClient.Instance && GameClient.Instance.Persist ? GameClient.Instance.Persist.GetUsername() : null;
		// The action name is built from the type, e.g. type "chat" gives "reported_chat".
		GameServer.scribing.TrackSocialAction("reported_" + type, localAccountId, localUsername, reportedUser.accountId, reportedUser.playerName);
	}
}
