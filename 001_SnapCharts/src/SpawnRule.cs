/// <summary>
/// A spawn rule that names the unit it spawns: SBConfig keeps these by territory for the basic
/// spawns and by boss name for the final bosses.
/// </summary>
public class SpawnRule : SpawnRuleDef
{
    public string unitName;
}
