/// <summary>
/// Two members; an uninitialised field of this type reads as Ignore.
/// </summary>
public enum BuffStackOverflowRule
{
    Ignore,
    ReplaceOldest
}
