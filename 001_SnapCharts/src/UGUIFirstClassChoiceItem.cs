/*
 * One card in the first plane choice menu. The menu sets className and tutorialDungeon and then
 * calls Init. Init looks up the class's default config, builds the plane icon under meshHolder
 * with the default decoration, and fills in the name and tutorial description. Selecting a card
 * highlights it, swaps in the selected blurb and reports the card to the menu. Deselecting
 * restores the colors, the blurb and the highlight, and clicking selects the card and confirms the
 * choice.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class UGUIFirstClassChoiceItem : MonoBehaviour, IUICoreEvent {
  public Text planeName;
  public Text blurb;
  public Text description;
  public Transform meshHolder;
  public Color selectedTextColor;
  public Color normalTextColor;

  public GameObject hightlightEdge;

  private UGUIFirstClassChoiceMenu parentMenu;
  private string defaultBlurbText;

  /// <summary>
  /// These are inspector defaults; the menu overwrites both before Init.
  /// </summary>
  public string className = "quad";
  public string tutorialDungeon = "DungeonTutorialWalker";

  public void Init(UGUIFirstClassChoiceMenu menu) {
    parentMenu = menu;

    var planeConfig = SBConfig.Instance.GetPlayerClassConfigs().GetDefault(className);
    string artString = UGUIPlaneListItem.GetArt(planeConfig, planeConfig.GetDefaultVariant());

    var decoration = Decoration.GetPlaneOrDefaultDecoration(null, null, SBConfig.Instance);
    UGUIPlaneListItem.SetupPlaneIcon(
      meshHolder,
      artString,
      0.25f,
      6f,
      Color.clear,
      decoration,
      planeConfig.id
    );

    planeName.text = TextMachine.GetPlaneClassName(planeConfig.id);
    description.text = TextMachine.GetPlaneTutorialInfo(planeConfig.id);

    // Captures the prefab's blurb. The menu's SelectPlane rewrites the blurbs of unselected cards,
    // and deselect puts this captured text back instead.
    defaultBlurbText = blurb.text;
  }

  // IUICoreEvent stuff
  #region IUICoreEvent

  public void OnCoreSelect (UICoreControl obj, BaseEventData eventData) {
    planeName.color = selectedTextColor;
    description.color = selectedTextColor;

    blurb.text = TextMachine.GetUI("first_plane_choice_blurb_selected");

    hightlightEdge.SetActive(true);

    parentMenu.SelectPlane(this);
  }

  public void OnCoreDeselect (UICoreControl obj, BaseEventData eventData) {
    planeName.color = normalTextColor;
    description.color = normalTextColor;
    blurb.text = defaultBlurbText;

    hightlightEdge.SetActive(false);
  }

  public void OnCoreClick (UICoreControl obj, UICoreClickType clickType, BaseEventData eventData) {
    // SelectPlane has to run first so that ChoiceMade reads this card's className and dungeon.
    parentMenu.SelectPlane(this);
    parentMenu.ChoiceMade();
  }

  public void OnCoreCancel (UICoreControl obj, BaseEventData eventData) {}

  public void OnCoreDrop(UICoreControl obj, UICoreControl draggedControl, PointerEventData pointerEventData) { }

  #endregion
}
