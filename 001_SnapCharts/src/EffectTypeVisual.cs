/// <summary>
/// Serializable and starting at Slow = 1, so no member is 0; Warp is 18, WarpToNexus jumps to 20,
/// and MaxEffects is 22.
/// </summary>
[System.Serializable]
public enum EffectTypeVisual
{
    Slow = 1,
    Jam,
    Burn,
    Silence,
    Weaken,
    Sicken,
    Confuse,
    Blind,
    Shielded,
    Safe,
    DamageBoosted,
    Scaled,
    Lightning,
    Water,
    Poison,
    Bash,
    DamageResisted,
    Warp,
    WarpToNexus = 20,
    ExternalShielded,

    MaxEffects,
}
