/// <summary>
/// A plane class and what a player must have done to unlock it; an entry of the "unlocks" config
/// document.
/// </summary>
public class ClassUnlock
{
    public string classToUnlock;
    /// <summary>All must be met.</summary>
    public UnlockCondition[] conditions = new UnlockCondition[0];
    /// <summary>A sprite under Resources/SkillIcons shown for the class in the skill tree.</summary>
    public string skillTreeIcon;
    /// <summary>The rank at which the unlock is placed in the skill tree.</summary>
    public int skillTreeRelevantRank;
}
