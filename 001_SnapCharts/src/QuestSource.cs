/// <summary>
/// Three quest sources numbered 0 to 2; the default zero value is Giver.
/// </summary>
public enum QuestSource
{
    Giver,
    Trigger,
    Auto
}
