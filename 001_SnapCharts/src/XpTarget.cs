/// <summary>
/// The XP needed to reach a level; an entry of the global config's xpTargets and pilotXpTargets.
/// </summary>
public class XpTarget
{
    public int level;
    public int xp;
}
