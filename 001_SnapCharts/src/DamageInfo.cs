using UnityEngine;
using Lidgren.Network;
using Copper;

/// <summary>
/// Describes a single damage hit.
/// </summary>
public struct DamageInfo
{
    public float damage;
    public float damageBeforeReduction;

    // hit may provide the time at which the given damage should be applied.
    // we can use this to minimize the difference between visuals and death when
    // untargeted abilities hit providing the server halted for a moment.
    public double hitTime;

    public float healthBeforeDamage;
    public GeneralID accountId;
    public string characterId;
    public DamageSource damageSource;

    /// <summary>
    /// The optional damageBeforeReduction defaults to 0 when a caller leaves it out.
    /// </summary>
    public DamageInfo(float _damage, double _hitTime, float _healthBeforeDamage, GeneralID _accountId, string _characterId, DamageSource _damageSource,
        float _damageBeforeReduction = 0
        )
    {
        damage = _damage;
        hitTime = _hitTime;
        healthBeforeDamage = _healthBeforeDamage;
        accountId = _accountId;
        characterId = _characterId;
        damageSource = _damageSource;
        damageBeforeReduction = _damageBeforeReduction;
    }
}
