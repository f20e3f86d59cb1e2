/*
 * A grid entry with a title and an optional description. Setup passes the index and callback to
 * the base Setup and then fills the texts. interactable reads and writes the first Button in the
 * children, which is found once and cached. When there is no Button, interactable reads false and
 * writes are ignored.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class UGUIGridButtonItem : UGUIBase {
  public Text TitleField;
  public Text DescriptionField;

  private Button _button;
  private Button button {
    get {
      if (_button == null) {
        _button = GetComponentInChildren<Button>();
      }
      return _button;
    }
    set {
      _button = value;
    }
  }

  public bool interactable {
    get {
      var b = button;
      return b != null && b.interactable;
    }
    set {
      var b = button;
      if(b != null) b.interactable = value;
    }
  }

  public void Setup(int index, string title, string description, Action<UGUIEvent, int> cb) {
    base.Setup(index, cb);
    TitleField.text = title;
    if (DescriptionField != null) DescriptionField.text = description;
  }
}
