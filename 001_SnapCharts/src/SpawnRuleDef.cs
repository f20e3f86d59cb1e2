/// <summary>
/// Holds per-territory spawn placement settings, with minimum and average spacing between spawns.
/// </summary>
public class SpawnSite
{
    public string territory;
    public float minDistanceBetween;
    public float averageDistanceBetween;
}

public class SpawnRuleDef {
	public string spawnRuleId;
    public SpawnTypeEnum spawnType;
    public int maxOnMap = -1;

    public SpawnSite[] spawnSites;

    public SpawnRuleDef()
    {
    }

	/// <summary>
	/// The copy is shallow: the spawnSites array is shared, so changing a site through the copy
	/// also changes the original.
	/// </summary>
	public SpawnRuleDef Copy(){
		SpawnRuleDef n = new SpawnRuleDef();
		n.spawnRuleId = this.spawnRuleId;
		n.spawnSites = this.spawnSites;
		n.spawnType = this.spawnType;
		n.maxOnMap = this.maxOnMap;
		return n;
	}

	public override string ToString()
	{
		// spawnSites must be set, since its Length is read here.
		return string.Format ("SpawnRuleDef({0}, {1}, {2}, {3})", spawnRuleId, spawnType, spawnSites.Length, maxOnMap);
	}
}
