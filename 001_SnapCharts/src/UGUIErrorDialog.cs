/*
 * Shows a localized error message and quits the game once it is dismissed. Init fills the body
 * text and pushes the parent control group onto a new focus layer with focus. A click calls
 * OnQuit, which asks the parent group to put itself away. The put-away handler then destroys the
 * dialog and quits the application. The other group events do nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using VeldeNia.Common;

public class UGUIErrorDialog : MonoBehaviour, IUICoreControlGroupEvent, IUICoreEvent {
  public Text BodyText;

  public RectTransform QuitButton;
  public Text QuitButtonText;

  public UGUIErrorDialog() {
  }

  public void Init(string textKey, string param = null) {
    // param fills the {0} placeholder in the localized string. Without param, the localized text
    // is shown unformatted.
    if (param != null) {
      BodyText.text = string.Format(TextMachine.GetUI(textKey), param);
    } else {
      BodyText.text = TextMachine.GetUI(textKey);
    }

    UICoreFocusManager.Instance.AddToNewLayerAndFocus(
      GetComponentInParent<UICoreControlGroup>()
      , true
    );
  }

#region IUICoreControlGroupEvent
  public void OnCoreAddToLayer() {
  }

  public void OnCoreCancel(UICoreControl obj, BaseEventData eventData) {
  }

  public void OnCoreDeselect(UICoreControl obj, BaseEventData eventData) {
  }

  public void OnCoreGainFocus() {
  }

  public void OnCoreLoseFocus() {
  }

  public void OnCoreSelect(UICoreControl obj, BaseEventData eventData) {
  }
#endregion

#region IUICoreEvent
  public void OnCoreClick(UICoreControl obj, UICoreClickType clickType, BaseEventData eventData) {
    OnQuit();
  }
#endregion

  public void OnCorePutAway() {
    // Destroy the error dialog
    Jot.Out("Quit pressed");

    // Destroy takes effect at the end of the frame, so the quit call below still runs.
    Destroy(gameObject);

    // quit the actual game
    GameClient.Instance.ApplicationDotQuit();
  }

  public void OnQuit() {
    GetComponentInParent<UICoreControlGroup>().PutAway();
  }
}
