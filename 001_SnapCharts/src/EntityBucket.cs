/// <summary>
/// Explicitly numbered buckets 0 to 2; a default value reads as Client.
/// </summary>
public enum EntityBucket
{
    Client = 0,
    Server = 1,
    Mirror = 2,
}
