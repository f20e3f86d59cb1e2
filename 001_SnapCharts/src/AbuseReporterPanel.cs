/*
 * Drives the abuse report form. Setup stores the reported player and the report type and fills the
 * title and intro from localized text keyed by that type. Buttons or keys then raise
 * ReportSubmitted with the typed reason, or ReportCancelled. Whoever shows the panel subscribes to
 * these events, and OnHide drops every subscriber. Each frame Update passes the panel's own cancel
 * and submit methods to the static HandleFormKeys.
 */
using UnityEngine;
using DG.Tweening;
using System;
using UnityEngine.UI;
using UnityEngine.EventSystems;

class AbuseReporterPanel : MonoBehaviour {
    public event Action ReportCancelled;
    public event Action<RemotePlayerData, string, string> ReportSubmitted;

    [SerializeField]
    Text title;

    [SerializeField]
    Text intro;

    [SerializeField]
    InputField reason;

    /// <summary>
    /// Kept from Setup so SubmitReport can pass them back with the reason; both stay null until
    /// Setup runs.
    /// </summary>
    RemotePlayerData reportedUser;
    string type;

    public void Setup(RemotePlayerData reportedUser, string type) {
        this.reportedUser = reportedUser;
        this.type = type;

        // Keys depend on the type, e.g. type "spam" reads "abuse_reporter_title_spam" and
        // "abuse_reporter_intro_spam".
        title.text = string.Format(TextMachine.GetUI("abuse_reporter_title_format"), reportedUser.playerName, TextMachine.GetUI("abuse_reporter_title_" + type));
        intro.text = TextMachine.GetUI("abuse_reporter_intro_" + type);
    }

    public void SubmitReport() {
        // With no subscriber, submitting does nothing.
        if (ReportSubmitted != null) {
            ReportSubmitted(reportedUser, type, reason.text);
        }
    }

    public void CancelReport() {
        if (ReportCancelled != null) {
            ReportCancelled();
        }
    }

    void Start() {
        if (reason != null) {
            // Focuses the reason field when the panel starts, so the user can type without
            // clicking.
            reason.ActivateInputField();
        }
    }

    public void OnHide() {
        // We don't want any lingering handlers to receive messages afterward, since we've been hidden
        this.ReportCancelled = null;
        this.ReportSubmitted = null;
    }

    /// <summary>
    /// Return submits even while the reason field is being edited.
    /// </summary>
    void Update() {
        HandleFormKeys(CancelReport, SubmitReport);
    }

    /// <summary>
    /// Escape cancels, Return submits, Tab and Shift-Tab move between the form's fields; the bug
    /// report form (BugReporterPanel) shares it.
    /// </summary>
    public static void HandleFormKeys(Action cancel, Action submit) {
        var es = EventSystem.current;
        if (Input.GetKeyDown(KeyCode.Escape)) {
            cancel();
        } else if (Input.GetKeyDown(KeyCode.Return)) {
            submit();
        }
        // Escape and Return are checked before this line, so they work with nothing selected; only
        // Tab needs a selected object.
        if (es.currentSelectedGameObject == null) return;

        // Tab key control, per http://forum.unity3d.com/threads/decent-tab-and-shift-tab-functionality.291837/#post-1942744
        if (Input.GetKeyDown(KeyCode.Tab)) {
            var current = es.currentSelectedGameObject.GetComponent<Selectable>();
            if (current == null) return;

            var shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            // Find the next element in the UI group, wrapping around to the other end when there is none.
            Selectable next;
            Selectable candidate;
            // Movement follows the Selectables' Up/Down navigation. Example: with fields A, B and
            // C stacked top to bottom, Shift-Tab on A walks down from A to C.
            if (shift) {
                next = current.FindSelectableOnUp();
                if (next == null) {
                    next = current;
                    while ((candidate = next.FindSelectableOnDown()) != null) { next = candidate; }
                }
            } else {
                next = current.FindSelectableOnDown();
                if (next == null) {
                    next = current;
                    while ((candidate = next.FindSelectableOnUp()) != null) { next = candidate; }
                }
            }

            var inputfield = next.GetComponent<InputField>();
            if (inputfield != null) {
                // A synthetic click is sent so an input field enters editing, as it would when
                // clicked.
                inputfield.OnPointerClick(new PointerEventData(es));
            }
            es.SetSelectedGameObject(next.gameObject);
        }
    }
}
