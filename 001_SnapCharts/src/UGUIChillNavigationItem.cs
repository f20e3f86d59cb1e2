/*
 * One menu entry. Init sets its label, icon and click action, then caches the first Selectable and
 * UICoreControl found in its children.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class UGUIChillNavigationItem : UGUIBase {
  public Text title;
  public Image icon;

  public Action callbackFunction;

  private Selectable selectable;
  public Selectable Selectable {
    get { return selectable; }
  }

  private UICoreControl coreControl;
  public UICoreControl CoreControl {
    get { return coreControl; }
  }

  public void Init(string text, Sprite sprite, Action callback) {
    title.text = text;
    icon.sprite = sprite;
    callbackFunction = callback;

    // Both lookups happen only in Init, so the properties return null until Init has run.
    selectable = GetComponentInChildren<Selectable>();
    coreControl = GetComponentInChildren<UICoreControl>();
  }
}
