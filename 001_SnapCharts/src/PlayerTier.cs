/// <summary>
/// The tier a player reaches at a pilot level; an entry of the global config's playerTiers.
/// </summary>
public class PlayerTier
{
    public int level;
    public int tier;
}
