/*
 * A menu that offers each plane class listed in the global config's planeClassesUsedInTutorial.
 * Init creates one card per class, initializes the cards, adds their RectTransforms to the
 * inherited items list and selects the first card. Cards report selection through SelectPlane and
 * confirmation through ChoiceMade, which stores the chosen class and dungeon and puts the control
 * group away. The close handler added in Awake destroys the menu and passes the stored pair to
 * OnCompleted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using VeldeNia.Common;

public class UGUIFirstClassChoiceMenu : ListFocusManager {
  public Text Title;
  public RectTransform TitleRect;
  public RectTransform contentLayoutGroup;

  public UGUIFirstClassChoiceItem choiceItemPrefab;

  public List<UGUIFirstClassChoiceItem> choices;

  private UGUIFirstClassChoiceItem selectedChoice;

  private RectTransform m_rectTransform;

  public Action<string, string> OnCompleted;
  private string onComplete_className;
  private string onComplete_tutorialDungeon;

  // initialization
  protected void Awake() {
    // Added in Awake so it is in place before Init. It reports whatever ReturnSelection stored
    // last, which is null for both values if no choice was made.
    OnClose += () => {
      Cleanup();

      if (OnCompleted != null) {
        OnCompleted(onComplete_className, onComplete_tutorialDungeon);
      }
    };
  }

  // only exists as a matching init to the morph and wizard ones right now
  public void Init() {
    ControlGroup = GetComponent<UICoreControlGroup>();
    GlobalConfig gc = SBConfig.Instance.GetGlobalConfig();

    for (int i = 0; i < gc.planeClassesUsedInTutorial.Length; ++i) {
      var s = gc.planeClassesUsedInTutorial[i];
      var pc = SBConfig.Instance.GetPlayerClassConfigs().GetDefault(s);

      var choice = Instantiate<UGUIFirstClassChoiceItem>(choiceItemPrefab, contentLayoutGroup.transform);

      choice.className = s;
      // Falls back to DungeonTutorialWalker when the class config has no basicTutorial.
      choice.tutorialDungeon = string.IsNullOrEmpty(pc.basicTutorial) ? "DungeonTutorialWalker" : pc.basicTutorial;
      choices.Add(choice);
    }

    // Loops over every entry in choices, including any assigned in the inspector, not only the
    // cards just created.
    for (int i = 0; i < choices.Count; ++i) {
      choices[i].Init(this);

      items.Add(choices[i].GetComponent<RectTransform>());
    }

    // focus on the menu after we're done
    choices[0].GetComponent<Button>().Select();
  }

  protected void OnButtonAdvance() {
    ChoiceMade();
  }

  public void SelectPlane(UGUIFirstClassChoiceItem choice) {
    selectedChoice = choice;

    if (selectedChoice != null) {
      selectedChoice.GetComponent<UnityEngine.UI.Selectable>().Select();
    }

    // we only need to update the other planes since the clicked one has a message already
    for (int i = 0; i < choices.Count; ++i) {
      if (choices[i] != selectedChoice) {
        // Each unselected card gets the formatted blurb, with 5 as {0} and the selected class's
        // name as {1}. The selected card keeps the text set by its own select handler.
        choices[i].blurb.text =
          string.Format(
            TextMachine.GetUI("first_plane_choice_blurb"),
            5,
            TextMachine.GetPlaneClassName(selectedChoice.className)
          );
      }
    }
  }

  public void ChoiceMade() {
    // Requires an earlier SelectPlane call; otherwise selectedChoice is null.
    ReturnSelection(selectedChoice.className, selectedChoice.tutorialDungeon);
  }

  private void ReturnSelection(string className, string tutorialDungeon) {
    onComplete_className = className;
    onComplete_tutorialDungeon = tutorialDungeon;

    PutSelfAway();
  }

  private void PutSelfAway() {
    ControlGroup.PutAway();
  }

  private void Cleanup() {
    Destroy(gameObject);
  }
}
