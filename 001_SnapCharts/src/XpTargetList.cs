/*
 * Maps XP totals to levels using a table indexed by level, where levels 0 and 1 need 0 XP and each
 * XpTarget fills the slot named by its level field.
 */
using System.Collections.Generic;

// A list of XP targets by level.  Starts at level 2 (first result in levelTargets array)
public class XpTargetList {
  public XpTargetList(IList<XpTarget> levelTargets) {
    Levels = new int[levelTargets.Count+2];
    Levels[0] = 0;
    Levels[1] = 0;
    for (int i = 0; i < levelTargets.Count; ++i) {
      XpTarget targetXp = levelTargets[i];
      Levels[targetXp.level] = targetXp.xp;
    }
  }

  public IList<int> Levels { get; private set; }

  public bool IsMaxLevel(int level) {
    return level >= Levels.Count - 1;
  }

  /// <summary>
  /// Returns one below the first level whose threshold exceeds xp: with Levels 0,0,100,250, xp 150
  /// gives 2, xp 300 gives 3, and negative xp gives -1.
  /// </summary>
  public int LevelFromXp(int xp) {
    for (int i = 0; i < Levels.Count; ++i) {
      if (xp < Levels[i]) {
        return (i-1);
      }
    }
    // Xp is higher than the max target, so just return the last level.
    return (Levels.Count-1);
  }

  public int XpFromLevel(int level) {
    if (level >= Levels.Count) {
      return int.MaxValue;
    }
    return (level < 0 ? Levels[0] : Levels[level]);
  }

  public int XpFromCurLevelStartToFinish(int curXp) {
    int level = LevelFromXp(curXp);
    return (XpFromLevelStartToFinish(level));
  }

  public int XpFromLevelStartToFinish(int level) {
    // At the top level the last threshold itself is returned as the span.
    if (IsMaxLevel(level)) {
      return (Levels[Levels.Count-1]);
    }
    if (level < 0) {
      level = 0;
    }
    return (Levels[level+1] - Levels[level]);
  }

  public int XpSincePrevLevel(int curXp) {
    int level = LevelFromXp(curXp);
    // Clamps the -1 that negative XP yields.
    if (level < 0) level = 0;
    return (IsMaxLevel(level) ? 1 : curXp - Levels[level]);
  }

  public int XpSinceLevel(int curXp, int level) {
    if (IsMaxLevel(level)) {
      return (curXp - Levels[Levels.Count-1]);
    }
    if (level < 0) {
      level = 0;
    }
    return (curXp - Levels[level]);
  }
}
