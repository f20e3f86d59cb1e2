using Copper;
using UnityEngine;

/// <summary>
/// One shot of one gun mount, as sent to the peers that replay it: who fired, when and from
/// where, which mount and at what angle, the spread seed, the target, how many bullets, and the
/// first bullet's counter (the ids run idCounter .. idCounter + multiBullets - 1).
/// </summary>
public struct GunFireSpec
{
    public int ownerId;
    public float time;
    public bool isPlayer;
    public PeerId playerAuthority;
    public Vector2 ownerPos;
    public float ownerRotation;
    public byte mountIndex;
    public uint mountId;
    public float mountRotation;
    public byte jitterSeed;
    public int targetShortId;
    public byte multiple;
    public int idCounter;

    public override string ToString()
    {
        return string.Format("GunFireSpec(owner {0} mount {1} at {2} t {3} ids from {4})", ownerId, mountIndex, ownerPos, time, idCounter);
    }
}
