using System.Collections.Generic;

/// <summary>
/// The bullet art rules for the guns of units of some tiers; an entry of the "gunDefaults" config
/// document. A tier belongs to one entry only.
/// </summary>
public class GunDefaults
{
    public string name;
    public List<int> tiers = new List<int>();
    public List<GunDefault> defaults = new List<GunDefault>();

    public List<int> GetTiers()
    {
        return tiers;
    }
}
