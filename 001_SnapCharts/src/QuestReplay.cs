/// <summary>
/// Three replay rules numbered 0 to 2; the default zero value is Never.
/// </summary>
public enum QuestReplay
{
    Never,
    Immediate,
    AfterTimeout
}
