/*
 * Forwards error, exception, bug-report and abuse-report calls to SentryIntegration, timing each
 * one except Setup inside an AnomalyScript.Detector block. Error and exception forwarding is
 * skipped when CommandLine.IsAutopilot is set, while bug and abuse reports are always sent. Both
 * HandleException overloads share one block name, so their time merges into one node.
 */
using UnityEngine;
using System.Collections.Generic;

public static class ErrorTrackingIntegration {

	public static void LogError(string error, string payload) {
		using(AnomalyScript.Detector.Block("ErrorTrackingIntegrationLogError")) {
			if(!CommandLine.IsAutopilot) {
				SentryIntegration.LogError(error, payload);
			}
		}
	}

	public static void HandleException(System.Exception e) {
		using(AnomalyScript.Detector.Block("ErrorTrackingIntegrationHandleException")) {
			if(!CommandLine.IsAutopilot) {
				SentryIntegration.HandleException(e);
			}
		}
	}

	public static void HandleException(System.Exception e, string payload) {
		using(AnomalyScript.Detector.Block("ErrorTrackingIntegrationHandleException")) {
			if(!CommandLine.IsAutopilot) {
				SentryIntegration.HandleException(e, payload);
			}
		}
	}

	public static void Setup() {
		SentryIntegration.Setup();
	}

	public static void SendBugReport(string subject, Dictionary<string, string> custom) {
		using(AnomalyScript.Detector.Block("SendBugReport")) {
			SentryIntegration.SendBugReport(subject, custom);
		}
	}

	public static void SendAbuseReport(RemotePlayerData reportedUser, string type, string reason, string chatHistory, Dictionary<string, string> fields) {
		using(AnomalyScript.Detector.Block("SendAbuseReport")) {
			SentryIntegration.SendAbuseReport(reportedUser, type, reason, chatHistory, fields);
		}
	}
}
