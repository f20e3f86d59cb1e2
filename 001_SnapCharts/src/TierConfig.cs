/// <summary>
/// The "tierConfig" config document: how much harder each unit tier hits and how much more it
/// takes, as multipliers indexed by tier. A tier past the end of a list takes the list's last
/// value; an empty list gives 1.
/// </summary>
public class TierConfig
{
    public float[] damageMultipliers = new float[0];
    public float[] healthMultipliers = new float[0];

    public float GetDamageMultiplier(int tier)
    {
        return ByTier(damageMultipliers, tier);
    }

    public float GetHealthMultiplier(int tier)
    {
        return ByTier(healthMultipliers, tier);
    }

    static float ByTier(float[] multipliers, int tier)
    {
        if (multipliers == null || multipliers.Length == 0)
            return 1f;
        if (tier < 0)
            tier = 0;
        return multipliers[tier < multipliers.Length ? tier : multipliers.Length - 1];
    }
}
