using UnityEngine;
using System;
using UnityEngine.UI;

/// <summary>
/// The bug report form (subject and message). Raises events for the owner to act on; it does not
/// send anything itself.
/// </summary>
class BugReporterPanel : MonoBehaviour {
    public event Action ReportCancelled;
    public event Action<string, string> ReportSubmitted;

    [SerializeField]
    InputField subject;

    [SerializeField]
    InputField message;

    public void SubmitReport() {
        if (ReportSubmitted != null) {
            ReportSubmitted(subject.text, message.text);
        }
    }

    public void CancelReport() {
        if (ReportCancelled != null) {
            ReportCancelled();
        }
    }

    void Start() {
        if (subject != null) {
            subject.ActivateInputField();
        }
    }

    /// <summary>
    /// Cleared on hide so a later Escape or Return cannot fire a stale report or cancel.
    /// </summary>
    public void OnHide() {
        // We don't want any lingering handlers to receive messages afterward, since we've been hidden
        this.ReportCancelled = null;
        this.ReportSubmitted = null;
    }

    void Update() {
        AbuseReporterPanel.HandleFormKeys(CancelReport, SubmitReport);
    }
}
