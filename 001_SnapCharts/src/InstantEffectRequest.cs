using UnityEngine;

/// <summary>
/// A request to play an instant effect on a unit: which unit and effect, where on it and how
/// large, and when (server time; 0 means at once). Requests sort by that time, the soonest first.
/// </summary>
public struct InstantEffectRequest : System.IComparable<InstantEffectRequest>
{
    public int shortID;
    public short fxID;
    public Vector3 offset;
    public float scale;
    public float serverTime;

    public int CompareTo(InstantEffectRequest other)
    {
        return serverTime.CompareTo(other.serverTime);
    }
}
