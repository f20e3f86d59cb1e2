/*
 * Shows a countdown to a Unix end timestamp on the Text or TextMeshProUGUI attached to the same
 * object. While the component is enabled, a coroutine refreshes the text once per second.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UGUICountdownTimer : MonoBehaviour {
    public string Format = "{0}";
    Text textUGUI;
    TextMeshProUGUI textTMP;
    string lastText;

    int endTimestamp;

    void Awake() {
        textUGUI = GetComponent<Text>();
        textTMP = GetComponent<TextMeshProUGUI>();
    }

    void OnEnable() {
        // Stops any previous loop so re-enabling never runs two loops at once.
        StopAllCoroutines();
        Refresh();
        StartCoroutine(CoUpdateTimer());
    }

    System.Collections.IEnumerator CoUpdateTimer() {
        while (true) {
            Refresh();
            yield return new WaitForSeconds(1);
        }
    }

    void Refresh() {
        string text = null;
        // At or after the end time the duration is empty, but Format is still applied to it.
        int seconds = endTimestamp - StoreAlgorithms.UnixTimestamp();
        if (seconds > 0) {
            text = TextMachine.GetDuration(seconds);
        } else {
            text = string.Empty;
        }

        text = TextMachine.FormatSafe(Format, text);

        // Labels are written only when the text changes, which avoids redundant UI updates each
        // tick.
        if (lastText != text) {
            lastText = text;
            if (textUGUI != null) { textUGUI.text = text; }
            if (textTMP != null) { textTMP.text = text; }
        }
    }

    void OnDisable() {
        StopAllCoroutines();
    }

    public void SetUntilTimestamp(int _endTimestamp) {
        endTimestamp = _endTimestamp;
        Refresh();
    }
}
