/*
 * A named hint that turns ObjectToActivate on or off through Messenger. Show and hide messages act
 * only when they carry this Name. A disconnect hides the hint when HideOnDisconnect is set. If no
 * object is assigned, all three listeners do nothing.
 */
using UnityEngine;

public class UGUIHint : MonoBehaviour {
  public string Name;

  public GameObject ObjectToActivate;

  public bool HideOnDisconnect;

  void Start() {
    Messenger.AddListener<string>("msg_show_hint", gameObject, (name) => {
      if (name == Name) {
        Show();
      }
    });

    Messenger.AddListener<string>("msg_hide_hint", gameObject, (name) => {
      if (name == Name) {
        Hide();
      }
    });

    Messenger.AddListener("disconnected", gameObject, () => {
      if (HideOnDisconnect) {
        Hide();
      }
    });
  }

  private void Show() {
    if (ObjectToActivate != null) {
      ObjectToActivate.SetActive(true);
    }
  }

  private void Hide() {
    if (ObjectToActivate != null) {
      ObjectToActivate.SetActive(false);
    }
  }
}
