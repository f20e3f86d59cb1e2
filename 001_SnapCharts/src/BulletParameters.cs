/// <summary>
/// Per-shot bullet data copied from a gun mount, with spawn pose, ownership and modifiers; the
/// effect properties combine the mount's base values with these modifiers.
/// </summary>
public struct BulletParameters
{

    public GunMountInfo gmi;

    public BulletId id;
    public Team team;

    public bool isAuthoritative;
    public float damage;
    public float damageModifier;
    public float elementAmountModifier;
    public float elementDamageModifier;

    public float lifetime;
    public int ownerId;
    public float spawnTime;

    public float EffectAmount
    {
        get
        {
            // Burn also scales with damageModifier: an effectAmount of 10 with damageModifier 1.5
            // and elementAmountModifier 2 gives 30 for Burn and 20 for any other effect.
            if (gmi.effect == EffectType.Burn)
                return gmi.effectAmount * damageModifier * elementAmountModifier;
            else
                return gmi.effectAmount * elementAmountModifier;
        }
    }
    public float EffectDamage
    {
        get
        {
            return gmi.effectDamage * damageModifier * elementDamageModifier;
        }
    }

    /// <summary>
    /// Validity depends only on gmi, so the default-valued Invalid reports false.
    /// </summary>
    public bool IsValid { get { return !(gmi == null); } }

    public static readonly BulletParameters Invalid = new BulletParameters()
    {
    };
    public override string ToString()
    {
        return string.Format("BulletParameters({0}, {1}, {2}, {3}, {4})" , id, ownerId, id.counter, spawnTime, startPosition);
    }

    public UnityEngine.Vector2 startPosition;
    public float rotation;
    public float speed;

    public int targetShortId;

    public int multiple;
    public bool showHitFX;
}
