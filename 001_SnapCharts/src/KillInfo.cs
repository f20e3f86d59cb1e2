/*
 * Bundles a kill reason with an optional position, bullet hit result and rotation, and sorts
 * reasons into destroy-type or not through a static check that the instance method forwards to.
 */
using UnityEngine;

public struct KillInfo
{
    public KillReason killReason;
    public Vector2 pos;

    //Bullet pos
    public BulletHitResult bulletHitResult;
    public float rotation;

    /// <summary>
    /// Each constructor must assign every field of the struct, so the fields it does not take get
    /// neutral values: Vector2.zero, BulletHitResult.None and a rotation of 0.
    /// </summary>
    public KillInfo(KillReason reason)
    {
        killReason = reason;
        pos = Vector2.zero;
        bulletHitResult = BulletHitResult.None;
        rotation = 0f;
    }

    public KillInfo(KillReason reason, Vector2 pos)
    {
        killReason = reason;
        this.pos = pos;
        bulletHitResult = BulletHitResult.None;
        rotation = 0f;
    }

    public KillInfo(KillReason reason, Vector2 pos, BulletHitResult result, float rotation)
    {
        killReason = reason;
        this.pos = pos;
        bulletHitResult = result;
        this.rotation = rotation;
    }

    /// <summary>
    /// Only the reason and the position are printed; the bullet hit result and the rotation are
    /// left out.
    /// </summary>
    public override string ToString()
    {
        return string.Format("KillInfo({0}, {1})", killReason, pos);
    }


    /// <summary>
    /// Exactly ten reasons count as destroyed, NoDamage and LootBagDestroyed among them. Any other
    /// value returns false, including enum members added later.
    /// </summary>
    public static bool reasonIsDestroyed(KillReason killReason)
    {
        switch (killReason)
        {
            case KillReason.Destroyed:
            case KillReason.DestroyedKillFamily:
            case KillReason.DestroyedKillChildren:
            case KillReason.DestroyedKillDescendants:
            case KillReason.DestroyedFromAI:
            case KillReason.DestroyedSelfDestruct:
            case KillReason.DestroyedFromDamage:
            case KillReason.BulletDestroyed:
            case KillReason.NoDamage:
            case KillReason.LootBagDestroyed:
                return true;
            default:
                return false;
        }
    }

    public bool reasonIsDestroyed()
    {
        return reasonIsDestroyed(killReason);
    }
}
