/// <summary>
/// A unit's removal as the server sends it: when (game time), which unit, and how it died.
/// </summary>
public struct EntityKillStruct
{
    public float time;
    public int shortId;
    public KillInfo killInfo;

    public EntityKillStruct(float time, int shortId, KillInfo killInfo)
    {
        this.time = time;
        this.shortId = shortId;
        this.killInfo = killInfo;
    }
}
