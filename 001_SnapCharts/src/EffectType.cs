[System.Serializable]
public enum EffectType
{
    None,
    Slow,
    Jam,
    Burn,
    Silence,
    Weaken,
    Sicken,
    Confuse,
    Blind,
    Shielded,
    Repulsion,
    HitRate,
    /// <summary>
    /// Value 19 is skipped; MaxEffects ends at 21.
    /// </summary>
    Scaled = 12,
    Lightning,
    Water,
    Poison,
    Bash,
    Pierce,
    ScrapCoefficient,
    WarpToNexus = 20,
    MaxEffects,
}
