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
    /// <summary>
    /// Values 10, 11 and 17–19 are skipped; MaxEffects ends at 21.
    /// </summary>
    Scaled = 12,
    Lightning,
    Water,
    Poison,
    Bash,
    WarpToNexus = 20,
    MaxEffects,
}
