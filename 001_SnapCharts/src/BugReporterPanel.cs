using UnityEngine;
using DG.Tweening;
using System;
using UnityEngine.UI;
using UnityEngine.EventSystems;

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
        var es = EventSystem.current;
        if (Input.GetKeyDown(KeyCode.Escape)) {
            CancelReport();
        } else if (Input.GetKeyDown(KeyCode.Return)) {
            SubmitReport();
        }
        // es is read before this null check, so a scene without an EventSystem throws here.
        if (es.currentSelectedGameObject == null) return;

        // Tab key control, per http://forum.unity3d.com/threads/decent-tab-and-shift-tab-functionality.291837/#post-1942744
        if (Input.GetKeyDown(KeyCode.Tab)) {
            var current = es.currentSelectedGameObject.GetComponent<Selectable>();
            if (current == null) return;

            var shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            // Find the next element in the UI group, wrapping around to the other end when there is none.
            Selectable next;
            Selectable candidate;
            // Shift-Tab moves up and wraps to the lowest element by walking down from the current
            // one.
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
                // Simulates a click so the input field starts editing, not just gets selected.
                inputfield.OnPointerClick(new PointerEventData(es));
            }
            es.SetSelectedGameObject(next.gameObject);
        }
    }
}
