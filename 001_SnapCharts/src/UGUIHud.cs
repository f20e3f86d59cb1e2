/*
 * Displays the current plane's level, XP and combat stats. UpdatableText holds a value and
 * rewrites a Text through a format string only when that value changes. UpdatableTwo adds a second
 * value as {1}. ProgressBar sizes a foreground rect to a fraction of the background's width.
 * UGUIHud creates the texts with zeros in Awake, and Sync copies values from a PlayerRecord:
 * player stats when a unit exists, zeros otherwise.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using VeldeNia.Common;

// for displaying text that changes with events
public class UpdatableText<T> where T : IEquatable<T> {
  public Text TextField;

  public Func<T, T, bool> AreSame;
  public Func<T, string> ObjToString;

  protected string m_format;
  protected T m_value;

  public UpdatableText(Text field, T initialValue, string format="{0}") {
    TextField = field;

    m_value = initialValue;
    m_format = format;

    // A virtual call: in UpdatableTwo this runs the override before m_value2 is assigned, so the
    // derived constructor calls Refresh again.
    Refresh();
  }

  public T Value {
    get { return m_value; }
    set {
      // Equals is checked first. AreSame can also treat near values as unchanged, as AreFloatsSame
      // does for floats.
      if (m_value.Equals(value)) return;
      if (AreSame != null && AreSame(m_value, value)) return;
      m_value = value;
      Refresh();
    }
  }

  protected virtual void Refresh() {
    if (TextField == null) return;
    if (ObjToString == null) {
      // ObjToString is used only here; UpdatableTwo's override formats the raw values.
      TextField.text = string.Format(m_format, m_value);
    } else {
      TextField.text = string.Format(m_format, ObjToString(m_value));
    }
  }
}

public class UpdatableTwo<T> : UpdatableText<T> where T : IEquatable<T> {
  private T m_value2;

  public UpdatableTwo(Text field, T initialValue1, T initialValue2, string format="{0}") : base(field, initialValue1, format) {
    m_value2 = initialValue2;

    Refresh();
  }

  public T Value2 {
    get { return m_value2; }
    set {
      if (m_value2.Equals(value)) return;
      if (AreSame != null && AreSame(m_value2, value)) return;

      m_value2 = value;
      Refresh();
    }
  }

  protected override void Refresh() {
    if (TextField == null) return;
    // For example, the format "{0}/{1}" with the values 40 and 100 shows "40/100".
    TextField.text = string.Format(m_format, m_value, m_value2);
  }
}

[Serializable]
public class ProgressBar {
  public RectTransform Background;
  public RectTransform Foreground;

  private float m_value;
  public float Value {
    get {
      return m_value;
    }
    set {
      // Clamped to 0..1. A redraw is skipped when the value is within 0.01 of the last drawn
      // value. m_lastSetValue starts at infinity, so the first set always redraws.
      m_value = Mathf.Clamp01(value);
      if (Mathf.Abs(m_lastSetValue - m_value) < 0.01f)
        return;
      Refresh();
    }
  }

  private float m_lastSetValue = float.PositiveInfinity;

  public void Refresh() {
    float width = Background.rect.width;

    Vector2 offset = Foreground.offsetMax;

    // Moves the foreground's right edge in by (1 - value) of the background width. For example,
    // 0.25 with a width of 200 gives -150.
    offset.x = (m_value - 1)*width;

    Foreground.offsetMax = offset;

    m_lastSetValue = m_value;
  }
}

public class UGUIHud : MonoBehaviour {
  public Text planeLevelField;
  public Text planeXpField;

  public Text armorField;
  public Text steamField;
  public Text agilityField;
  public Text chargeField;
  public Text attackField;
  public Text repairField;

  public ProgressBar experienceProgressBar;
  public ProgressBar armorProgressBar;
  public ProgressBar steamProgressBar;

  public UpdatableText<int> planeLevel;
  public UpdatableTwo<int> planeXp;

  public UpdatableTwo<int> armor;
  public UpdatableTwo<int> steam;
  public UpdatableText<int> agility;
  public UpdatableText<int> attack;
  public UpdatableText<float> charge;
  public UpdatableText<float> repair;

  public GameObject optionsButton;

  BugReporter bugs;

  /// <summary>
  /// Tolerance used for charge and repair, so changes below 0.01 do not rewrite the text.
  /// </summary>
  bool AreFloatsSame(float a, float b) {
    return Mathf.Abs(a - b) < 0.01f;
  }

  // should set all of our text to zero at first so it's not blank
  void Awake() {
    // For example, level 7 shows as "L7".
    planeLevel = new UpdatableText<int>(planeLevelField, 0, "L{0}");
    planeXp = new UpdatableTwo<int>(planeXpField, 0, 0, "{0}");

    armor = new UpdatableTwo<int>(armorField, 0, 0, "{0}");
    steam = new UpdatableTwo<int>(steamField, 0, 0, "{0}");
    agility = new UpdatableText<int>(agilityField, 0, "{0}");
    attack = new UpdatableText<int>(attackField, 0, "{0}");
    // "{0:0.00}" shows two decimals, so 1.5 becomes "1.50".
    charge = new UpdatableText<float>(chargeField, 0, "{0:0.00}");
    repair = new UpdatableText<float>(repairField, 0, "{0:0.00}");

    charge.AreSame = AreFloatsSame;
    repair.AreSame = AreFloatsSame;

    optionsButton.SetActive(SBConfig.Instance.GetGlobalConfig().enableOptionsMenu);
  }

  public void Sync(PlayerRecord record) {
    // An incomplete record leaves everything as it was.
    if (record == null ||  record.playerData == null || record.currentPlaneRecord == null)
      return;

    // these are texts that are as they seem. display them.

    // display also tells us if the update failed or not (presence of Unit)
    Canvas.ForceUpdateCanvases();

    var plane = record.currentPlaneRecord;
    planeLevel.Value = plane.level;
    // Only Value is set; planeXp's Value2 stays 0, and the "{0}" format shows just the XP.
    planeXp.Value = plane.XP;

    float curXp = GameClient.Instance.planeXpLevelTargets.XpSincePrevLevel(plane.XP);
    float needXp = GameClient.Instance.planeXpLevelTargets.XpFromCurLevelStartToFinish(plane.XP);
    // The fraction of the current level that is done. For example, 30 XP since the previous level
    // out of 120 needed gives 0.25.
    experienceProgressBar.Value = curXp / needXp;

    if (record.unit != null) {
      var player = record.entity as PlayerScript;
      // A unit whose entity is not a PlayerScript returns here, leaving the stats as they were.
      if(player == null) return;

      armorProgressBar.Value = player.GetVisibleHitPoints() / (float) player.maxHitPoints;
      steamProgressBar.Value = player.GetVisibleEnergyPoints() / (float) player.maxEnergyPoints;

      float curHit = player.GetVisibleHitPoints();
      // A hit point count above 0 but at most 1 shows as 1, so a living plane never reads 0. For
      // example, 0.4 shows 1, where the int cast alone would give 0.
      if (0 < curHit && curHit <= 1) curHit = 1;

      armor.Value = (int) curHit;
      armor.Value2 = (int) player.maxHitPoints;

      steam.Value = (int) player.GetVisibleEnergyPoints();
      steam.Value2 = (int) player.maxEnergyPoints;

      agility.Value = (int) player.maxTurnRate;

      attack.Value = player.GetDamageRating();

      charge.Value = player.energyRegenRate;

      repair.Value = player.healthRegenRate;
    } else {
      armor.Value = 0;
      armor.Value2 = 0;

      steam.Value = 0;
      steam.Value2 = 0;

      agility.Value = 0;

      attack.Value = 0;

      charge.Value = 0;
      repair.Value = 0;
    }
  }

  public void OpenOptionsMenu() {
    PlayerHud.Instance.ToggleOptionsMenu();
  }

  public void OpenChat() {
    GameClient.Instance.chatManager.TryShow();
  }

  public void ReportBug() {
    // BugReporter is found on the first report and cached after that.
    if (bugs == null)
      bugs = FindObjectOfType<BugReporter>();

    bugs.PrepareReport();
  }

  public void Kill() {
  }
}
