using UnityEngine;
using System;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// The bug report form: a subject and a message. Raises events for the owner to act on; it does
/// not send anything itself.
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
        this.ReportCancelled = null;
        this.ReportSubmitted = null;
    }

    /// <summary>
    /// Escape cancels; Return submits unless the message box is being typed in, where it breaks
    /// the line.
    /// </summary>
    void Update() {
        if (Input.GetKeyDown(KeyCode.Escape)) {
            CancelReport();
        } else if (Input.GetKeyDown(KeyCode.Return) && (message == null || !message.isFocused)) {
            SubmitReport();
        }
    }
}
