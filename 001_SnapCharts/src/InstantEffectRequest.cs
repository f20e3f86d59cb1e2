using UnityEngine;

/// <summary>
/// A request to play an instant effect on a unit: which unit and effect, where on it and how
/// large, and when (server time; 0 means at once).
/// </summary>
public struct InstantEffectRequest
{
    public int shortID;
    public short fxID;
    public Vector3 offset;
    public float scale;
    public float serverTime;
}
